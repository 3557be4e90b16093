/*
 * adds a chip for the crafting station a selected recipe needs to the inventory mod's cost list,
 * showing the station's name, the required level and the level the player has at hand. Show reads
 * the recipe and selected item from the card by reflection, gathers the existing requirement
 * chips, and rebuilds its own chip only when its text or check mark would change. Build copies one
 * of those chips and fills it in, and Place puts it in the next slot of a two-column grid, growing
 * the list to two rows when needed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelviTra
{
  // adds the crafting station a recipe needs to Elrivia's cost list as another chip
  internal static class StationChip
  {
    // the reflection targets, resolved once
    private const string CardTypeName = "Elrivia.UI.DetailCard";
    private const string ChipName = "Req";
    private const string StationChipName = "VelviTra_Station";
    private const string IconName = "I";
    private const string TitleName = "N";
    private const string AmountName = "H";
    private const string CheckName = "Icon-check";

    // no station chip is added once the list holds this many chips
    private const int MostChips = 4;
    private const int Columns = 2;

    private const float ChipWidth = 175f;
    private const float ChipHeight = 45f;
    private const float ColumnStep = 183f;
    private const float RowStep = 51f;
    private const float OneRowHeight = ChipHeight;
    private const float TwoRowHeight = 96f;
    private const float LabelX = 14f;
    private const float LabelBase = 100f;
    private const float LabelGap = 6f;

    // quality of a new craft; the upgrade tab uses the next quality of the selected item
    private const int CraftQuality = 1;
    private const float Opaque = 1f;

    private static MethodInfo selectedRecipe, selectedItem;

    /// <summary>
    /// the lookup is tried again on each call until both methods are found, then kept
    /// </summary>
    private static bool Ready()
    {
      if (selectedRecipe is not null && selectedItem is not null)
        return true;

      Type card = AccessTools.TypeByName(CardTypeName);
      if (card is null)
        return false;

      // both are looked up without parameters and invoked on the card passed to Show
      selectedRecipe = AccessTools.Method(card, "Selected", Type.EmptyTypes);
      selectedItem = AccessTools.Method(card, "SelectedItem", Type.EmptyTypes);
      return selectedRecipe is not null && selectedItem is not null;
    }

    // the required station is compared by name with the one the player stands at
    internal static void Show(object card, RectTransform list, TMP_Text label)
    {
      if (list == null)
        return;

      Transform existing = list.Find(StationChipName);

      if (!VelviTraPlugin.StationRequirement.Value || !Ready())
      {
        // a chip left over from an earlier recipe must not stay behind
        if (existing != null)
          UnityEngine.Object.Destroy(existing.gameObject);
        return;
      }

      var recipe = selectedRecipe.Invoke(card, null) as Recipe;
      InventoryGui gui = InventoryGui.instance;
      if (recipe == null || gui == null)
      {
        // with no recipe selected the chip of the last one must go too
        if (existing != null)
          UnityEngine.Object.Destroy(existing.gameObject);
        return;
      }

      int quality = CraftQuality;
      // in the upgrade tab the check is for the next quality, so a quality 2 item is checked
      // against what quality 3 needs; with no item selected it stays at quality 1
      if (gui.InUpradeTab())
      {
        var item = selectedItem.Invoke(card, null) as ItemDrop.ItemData;
        if (item is not null)
          quality = item.m_quality + 1;
      }

      CraftingStation station = recipe.GetRequiredStation(quality);
      int need = recipe.GetRequiredStationLevel(quality);
      CraftingStation beside = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
      // have stays 0 unless the player stands at a station whose name matches the required one;
      // its level is then read with GetLevel(true)
      int have = beside != null && station != null && beside.m_name == station.m_name ? beside.GetLevel(true) : 0;

      var requirements = new List<RectTransform>();
      // only direct children named Req count, in child order, which is also the order Place
      // measures the grid from
      foreach (Transform child in list)
      {
        if (child.name == ChipName && child is RectTransform requirement)
          requirements.Add(requirement);
      }

      // a list without requirement chips has nothing to copy or to measure a slot from, and one
      // with four or more is left as it is; either way an earlier station chip is removed
      if (station == null || requirements.Count == 0 || requirements.Count >= MostChips)
      {
        if (existing != null)
          UnityEngine.Object.Destroy(existing.gameObject);
        return;
      }

      // example: a station needing level 3 while the player stands at level 2 gives "level 3 /
      // have 2" and no check mark
      bool met = have >= need;
      string amount = "level " + need + " / have " + have;
      string name = Localization.instance.Localize(station.m_name);
      var made = existing as RectTransform;
      // a chip whose title, amount and check already match is kept, so repeated calls for the same
      // recipe only reposition it
      if (made == null || AmountOf(made) != amount || TitleOf(made) != name || !CheckMatches(made, met))
      {
        if (made != null)
          UnityEngine.Object.DestroyImmediate(made.gameObject);

        made = Build(requirements, list, met, station, name, amount);
      }

      Place(made, requirements, list, label);
    }

    // a copy of an existing chip, so it keeps Elrivia's look
    private static RectTransform Build(List<RectTransform> chips, RectTransform list, bool met,
      CraftingStation station, string name, string amount)
    {
      // prefer a chip whose check mark already agrees
      RectTransform source = chips.Find(chip => HasCheck(chip) == met) ?? chips[0];
      // false keeps the copied chip's local layout values; the copy becomes the list's last child
      var made = UnityEngine.Object.Instantiate(source, list, false);
      made.name = StationChipName;
      // the copied texts already have the scaled size, so Resize must not scale them again
      CraftingText.KeepScaled(source, made);
      made.gameObject.SetActive(true);

      // a copied CanvasGroup can still be faded out, so the copy would show as a gap
      foreach (CanvasGroup group in made.GetComponentsInChildren<CanvasGroup>(true))
        group.alpha = Opaque;

      made.sizeDelta = new Vector2(ChipWidth, ChipHeight);

      // a copied chip lacking one of the named children keeps that part as copied
      var icon = made.Find(IconName)?.GetComponent<Image>();
      if (icon != null)
        icon.sprite = station.m_icon;

      var title = made.Find(TitleName)?.GetComponent<TMP_Text>();
      if (title != null)
        title.text = name;

      var text = made.Find(AmountName)?.GetComponent<TMP_Text>();
      if (text != null)
        text.text = amount;

      Transform check = made.Find(CheckName);
      if (check != null)
        check.gameObject.SetActive(met);

      return made;
    }

    // the next free grid slot after the existing chips; a chip past the first row grows the list
    // to two rows and moves the label up
    private static void Place(RectTransform made, List<RectTransform> chips, RectTransform list,
      TMP_Text label)
    {
      // the station chip takes slot chips.Count, counted from the first chip: column index % 2,
      // row index / 2. With three chips and the first at (10, -5), index 3 lands at (193, -56).
      int index = chips.Count;

      Vector2 first = chips[0].anchoredPosition;
      var slot = new Vector2(first.x + index % Columns * ColumnStep,
        first.y - index / Columns * RowStep);
      if (made.anchoredPosition != slot)
        made.anchoredPosition = slot;

      // only a chip at index 2 or more grows the list, and only while it is still one chip high;
      // the label then goes to (14, 202)
      if (index + 1 > Columns && Mathf.Approximately(list.sizeDelta.y, OneRowHeight))
      {
        list.sizeDelta = new Vector2(list.sizeDelta.x, TwoRowHeight);
        if (label != null)
          label.rectTransform.anchoredPosition = new Vector2(LabelX,
            LabelBase + TwoRowHeight + LabelGap);
      }
    }

    private static bool CheckMatches(Transform chip, bool met)
    {
      Transform check = chip.Find(CheckName);
      // a chip without a check mark counts as matching, so a missing mark never forces a rebuild
      return check == null || check.gameObject.activeSelf == met;
    }

    private static bool HasCheck(Transform chip)
    {
      Transform check = chip.Find(CheckName);
      return check != null && check.gameObject.activeSelf;
    }

    private static string TitleOf(Transform chip)
    {
      return chip.Find(TitleName)?.GetComponent<TMP_Text>()?.text;
    }

    private static string AmountOf(Transform chip)
    {
      return chip.Find(AmountName)?.GetComponent<TMP_Text>()?.text;
    }
  }
}
