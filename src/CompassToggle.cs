/*
 * Hides another mod's compass while ShowCompass is off, through two patches that Setup applies
 * only when both Tick methods and both fields resolve.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
    // Elrivia's compass, toggled: while it's off its Tick is skipped and its root is hidden.
    internal static class CompassToggle
    {
        private static FieldInfo rootField;
        private static FieldInfo compassField;
        internal static bool Setup(Harmony harmony)
        {
            System.Type compass = AccessTools.TypeByName("Elrivia.UI.Compass");
            System.Type hud = AccessTools.TypeByName("Elrivia.UI.HudView");
            MethodInfo compassTick = compass == null ? null : AccessTools.Method(compass, "Tick");
            MethodInfo hudTick = hud == null ? null : AccessTools.Method(hud, "Tick");
            rootField = compass == null ? null : AccessTools.Field(compass, "_root");
            compassField = hud == null ? null : AccessTools.Field(hud, "_compass");
            if (compassTick == null || hudTick == null || rootField == null || compassField == null) return false;
            harmony.Patch(compassTick, prefix: new HarmonyMethod(typeof(CompassToggle), nameof(SkipTick)));
            harmony.Patch(hudTick, postfix: new HarmonyMethod(typeof(CompassToggle), nameof(AfterHud)));
            return true;
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips the compass's own Tick, so it does no work
        /// while the setting is off.
        /// </summary>
        private static bool SkipTick()
        {
            return VelviTraPlugin.ShowCompass.Value;
        }
        /// <summary>
        /// Runs after each HUD Tick while the compass is off, and deactivates the compass root if
        /// it's still active.
        /// </summary>
        private static void AfterHud(object __instance)
        {
            if (VelviTraPlugin.ShowCompass.Value) return;
            object compass = compassField.GetValue(__instance);
            RectTransform rect = compass == null ? null : rootField.GetValue(compass) as RectTransform;
            if (rect != null && rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
        }
    }
}
