/*
 * Scales the alpha of selected color strings in the loaded theme data while keeping their unscaled
 * values aside. Setup resolves the theme types, keeps only the named fields that are strings, and
 * patches Read and, if present, Migrate. After a load, Remember snapshots the original strings and
 * marks that data object as scaled, and Scale then rewrites them from that snapshot. Before
 * Migrate runs, Restore puts the originals back, and its postfix scales them again. Reapply does
 * the same on demand for the plugin's current theme and can raise the theme's Changed event.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra;

/// <summary>Scales the opacity of Elrivia's window, panel, and border colors after they are loaded, without changing the theme file.</summary>
internal static class ThemeOpacity
{
    private static readonly string[] Windows = ["glass"];
    private static readonly string[] Panels = ["raised", "raised2"];
    private static readonly string[] Borders = ["glassLine", "line2"];
    /// <summary>
    /// Only names found on ThemeData as string fields end up here, so later loops skip the missing
    /// ones.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> fields = new();
    private static readonly Dictionary<string, string> originals = new();
    private static Type? themeType;
    private static MethodInfo? getter;
    private static FieldInfo? changedField, pluginInstance, pluginTheme;
    /// <summary>
    /// Holds the data object whose fields currently contain scaled values. Restore acts only on
    /// that same object.
    /// </summary>
    private static object? scaledData;
    private const float Percent = 100f;

    internal static bool Setup(Harmony harmony)
    {
        themeType = AccessTools.TypeByName("Elrivia.UI.Theme");
        Type? dataType = AccessTools.TypeByName("Elrivia.UI.ThemeData");
        Type? plugin = AccessTools.TypeByName("Elrivia.UI.Plugin");
        if (themeType == null || dataType == null || plugin == null)
        {
            return false;
        }

        foreach (string name in AllNames())
        {
            FieldInfo? field = AccessTools.Field(dataType, name);
            if (field != null && field.FieldType == typeof(string))
            {
                fields[name] = field;
            }
        }
        getter = AccessTools.PropertyGetter(themeType, "D");
        changedField = AccessTools.Field(themeType, "Changed");
        pluginInstance = AccessTools.Field(plugin, "Instance");
        pluginTheme = AccessTools.Field(plugin, "_theme");
        MethodInfo? read = AccessTools.Method(themeType, "Read");
        MethodInfo? migrate = AccessTools.Method(themeType, "Migrate");
        // The glass field is required. The other colors are optional, and Changed and the plugin
        // fields may be null.
        if (getter == null || read == null || !fields.ContainsKey("glass"))
        {
            return false;
        }

        harmony.Patch(read, postfix: new HarmonyMethod(typeof(ThemeOpacity), nameof(AfterLoad)));
        if (migrate != null)
        {
            harmony.Patch(migrate, prefix: new HarmonyMethod(typeof(ThemeOpacity), nameof(BeforeSave)), postfix: new HarmonyMethod(typeof(ThemeOpacity), nameof(AfterLoad)));
        }
        return true;
    }

    private static IEnumerable<string> AllNames()
    {
        foreach (string name in Windows)
        {
            yield return name;
        }
        foreach (string name in Panels)
        {
            yield return name;
        }
        foreach (string name in Borders)
        {
            yield return name;
        }
    }

    private static void AfterLoad(object __instance)
    {
        try
        {
            object? data = getter!.Invoke(__instance, null);
            if (data == null)
            {
                return;
            }

            Remember(data);
            Scale(data);
        }
        catch (Exception error)
        {
            VelviTraPlugin.Log.LogWarning($"Could not adjust Elrivia's opacity: {error.Message}");
        }
    }

    private static void BeforeSave(object __instance)
    {
        try
        {
            object? data = getter!.Invoke(__instance, null);
            if (data != null)
            {
                Restore(data);
            }
        }
        catch (Exception error)
        {
            VelviTraPlugin.Log.LogWarning($"Could not restore Elrivia's theme before saving: {error.Message}");
        }
    }

    private static void Remember(object data)
    {
        originals.Clear();
        foreach (KeyValuePair<string, FieldInfo> entry in fields)
        {
            // A null field value is stored as null and later skipped by ScaleAll.
            originals[entry.Key] = entry.Value.GetValue(data) as string;
        }
        scaledData = data;
    }

    private static void Restore(object data)
    {
        // This is an identity check, so data loaded after the last scaling is left alone, since
        // its values were never changed here.
        if (data != scaledData)
        {
            return;
        }

        foreach (KeyValuePair<string, string> entry in originals)
        {
            if (fields.TryGetValue(entry.Key, out FieldInfo? field))
            {
                field.SetValue(data, entry.Value);
            }
        }
        scaledData = null;
    }

    private static void Scale(object data)
    {
        // Settings are percentages, so 50 becomes a factor of 0.5 and 100 leaves alpha unchanged.
        ScaleAll(data, Windows, VelviTraPlugin.WindowOpacity.Value / Percent);
        ScaleAll(data, Panels, VelviTraPlugin.PanelOpacity.Value / Percent);
        ScaleAll(data, Borders, VelviTraPlugin.BorderOpacity.Value / Percent);
    }

    private static void ScaleAll(object data, string[] names, float factor)
    {
        foreach (string name in names)
        {
            // Scaling always starts from the remembered original value, so repeated calls do not
            // compound.
            if (!fields.TryGetValue(name, out FieldInfo? field) || !originals.TryGetValue(name, out string? hex) || string.IsNullOrEmpty(hex))
            {
                continue;
            }
            // Hex values without a leading # are accepted, and a six-digit color parses with alpha
            // 1.
            if (!ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out Color color))
            {
                continue;
            }
            // For example, #FFFFFF80 has alpha 128/255, and at a factor of 0.5 it becomes 64/255,
            // written as #FFFFFF40. Results above 1 are clamped.
            color.a = Mathf.Clamp01(color.a * factor);
            field.SetValue(data, "#" + ColorUtility.ToHtmlStringRGBA(color));
        }
    }

    private static object? Theme()
    {
        // Reads the static Instance field and then its _theme value, returning null if either is
        // unavailable.
        object? instance = pluginInstance != null ? pluginInstance.GetValue(null) : null;
        if (instance == null || pluginTheme == null)
        {
            return null;
        }
        return pluginTheme.GetValue(instance);
    }

    internal static void Reapply(bool notify)
    {
        try
        {
            object? theme = Theme();
            object? data = theme != null ? getter!.Invoke(theme, null) : null;
            if (data == null)
            {
                return;
            }
            // Restoring first stops Remember from taking already scaled values as the originals.
            if (data == scaledData)
            {
                Restore(data);
            }
            Remember(data);
            Scale(data);
            if (!notify || changedField == null)
            {
                return;
            }
            if (changedField.GetValue(theme) is Delegate handler)
            {
                // Invokes whatever handlers are attached to Changed, passing the data as the only
                // argument.
                handler.DynamicInvoke(data);
            }
        }
        catch (Exception error)
        {
            VelviTraPlugin.Log.LogWarning($"Could not refresh Elrivia's look: {error.Message}");
        }
    }
}
