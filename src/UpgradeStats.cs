/*
 * rewrites the upgrade tab's tooltip text before the card builds it, so each "label: value" line
 * whose value differs from the item's current quality reads "label: old → new". Setup patches the
 * card's Build with a prefix that receives the tooltip string by reference. ShowChanges maps
 * labels to values from the tooltip at the current quality, compares each incoming line against
 * that map, and lets Same decide whether two values differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
  // marks the stats of the upgrade tooltip that differ from the item's current quality with
  // the old value and an arrow
  internal static class UpgradeStats
  {
    private const string CardTypeName = "Elrivia.UI.DetailCard";
    private const string LabelSeparator = ": ";
    private const string Arrow = " → ";
    private const char LineBreak = '\n';
    private const int NoStackOverride = -1;

    private static readonly Regex Tags = new Regex("<[^>]+>");
    private static readonly Regex Numbers = new Regex(@"-?\d+(?:[.,]\d+)?");
    private static MethodInfo selectedItem;

    internal static bool Setup(Harmony harmony)
    {
      Type card = AccessTools.TypeByName(CardTypeName);
      MethodInfo build = card is null ? null : AccessTools.Method(card, "Build");
      selectedItem = card is null ? null : AccessTools.Method(card, "SelectedItem", Type.EmptyTypes);
      // the prefix binds Build's string parameter by its name tooltip, so Setup refuses to patch
      // when no such parameter exists
      if (build is null || selectedItem is null || selectedItem.ReturnType != typeof(ItemDrop.ItemData))
        return false;

      ParameterInfo[] parameters = build.GetParameters();
      if (Array.FindIndex(parameters,
        parameter => parameter.Name == "tooltip" && parameter.ParameterType == typeof(string)) < 0)
      {
        return false;
      }

      harmony.Patch(build, prefix: new HarmonyMethod(typeof(UpgradeStats), nameof(ShowChanges)));
      return true;
    }

    private static void ShowChanges(object __instance, ref string tooltip)
    {
      InventoryGui gui = InventoryGui.instance;
      // the tooltip is left untouched outside the upgrade tab, with the feature off, or with no
      // text
      if (!VelviTraPlugin.UpgradeChanges.Value || gui == null || !gui.InUpradeTab()
        || string.IsNullOrEmpty(tooltip))
      {
        return;
      }

      var item = selectedItem.Invoke(__instance, null) as ItemDrop.ItemData;
      if (item?.m_shared is null)
        return;

      // the tooltip at the item's current quality
      string current = Localization.instance.Localize(
        ItemDrop.ItemData.GetTooltip(item, item.m_quality, true, Game.m_worldLevel, NoStackOverride, false));
      Dictionary<string, string> values = Values(current);
      if (values.Count == 0)
        return;

      string[] lines = tooltip.Split(LineBreak);
      for (int i = 0; i < lines.Length; i++)
      {
        // tags are stripped before matching, so a rewritten line loses its markup; lines without
        // ": " after their first character are left as they are
        string plain = Tags.Replace(lines[i], "").Trim();
        int separator = plain.IndexOf(LabelSeparator, StringComparison.Ordinal);
        if (separator <= 0)
          continue;

        string label = plain.Substring(0, separator).Trim();
        string after = plain.Substring(separator + LabelSeparator.Length).Trim();

        // example: current "Durability: 200" and incoming "Durability: 250" give "Durability: 200
        // → 250"; labels absent from the current tooltip stay unchanged
        if (values.TryGetValue(label, out string before) && !Same(before, after))
          lines[i] = label + LabelSeparator + before + Arrow + after;
      }

      tooltip = string.Join(LineBreak.ToString(), lines);
    }

    // values with the same numbers count as unchanged, whatever their formatting
    private static bool Same(string before, string after)
    {
      if (string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
        return true;

      // numbers are compared after parsing, with a comma read as a decimal point: "1,5" and "1.50"
      // both give 1.5, and "2.0" matches "2"; values without numbers count as different unless
      // their text matches ignoring case
      string[] oldNumbers = NumbersIn(before);
      string[] newNumbers = NumbersIn(after);
      return oldNumbers.Length > 0 && oldNumbers.SequenceEqual(newNumbers);
    }

    private static string[] NumbersIn(string value)
    {
      return Numbers.Matches(value).Cast<Match>().Select(match =>
        float.TryParse(match.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
          ? number.ToString(CultureInfo.InvariantCulture)
          : match.Value)
        .ToArray();
    }

    private static Dictionary<string, string> Values(string tooltip)
    {
      var values = new Dictionary<string, string>();
      if (string.IsNullOrEmpty(tooltip))
        return values;

      foreach (string line in tooltip.Split(LineBreak))
      {
        string plain = Tags.Replace(line, "").Trim();
        int separator = plain.IndexOf(LabelSeparator, StringComparison.Ordinal);
        if (separator <= 0)
          continue;

        string label = plain.Substring(0, separator).Trim();
        // the first line with a label wins, so a repeated label keeps its first value
        if (!values.ContainsKey(label))
          values[label] = plain.Substring(separator + LabelSeparator.Length).Trim();
      }

      return values;
    }
  }
}
