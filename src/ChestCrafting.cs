/*
 * Hides Elrivia's offer to craft from chests while the plugin's ElriviaCraftsFromChests flag is off.
 * Setup patches the getter of Stock's On property so it reports false. It then postfixes the chest
 * panel's Tick and the chest peek's Fill, so the switch is hidden or shown each time those views
 * update. Only the On getter is required: without it Setup returns false and patches nothing, and
 * each view patch is added only when its members are found.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
    // Elrivia offers crafting on the screen opened from a chest, toggled by a switch. While crafting
    // from chests is turned off, that offer is withheld and its switch is hidden.
    internal static class ChestCrafting
    {
        // The part of Elrivia's chest view that is that switch, as named in its own layout.
        private static readonly string[] PanelSwitchParts = { "_craftSw", "_craftLine", "_craftKnob", "_craftText" };

        // The same switch, as named in the standalone chest view.
        private static readonly string[] PeekSwitchParts = { "Dot", "Craft" };

        /// <summary>
        /// Static field of the standalone view that holds the root under which its switch parts are
        /// searched for.
        /// </summary>
        private static FieldInfo peekRoot;
        /// <summary>
        /// The static fields of the chest panel found among PanelSwitchParts; names that are not
        /// found are skipped.
        /// </summary>
        private static readonly System.Collections.Generic.List<FieldInfo> panelParts =
            new System.Collections.Generic.List<FieldInfo>();

        internal static bool Setup(Harmony harmony)
        {
            System.Type stock = AccessTools.TypeByName("Elrivia.UI.Stock");
            System.Type panel = AccessTools.TypeByName("Elrivia.UI.ChestPanel");
            System.Type peek = AccessTools.TypeByName("Elrivia.UI.ChestPeek");

            MethodInfo exists = stock != null ? AccessTools.PropertyGetter(stock, "On") : null;
            if (exists == null) return false;
            harmony.Patch(exists,
                prefix: new HarmonyMethod(typeof(ChestCrafting), nameof(BeforeOn)));

            MethodInfo tick = panel != null ? AccessTools.Method(panel, "Tick") : null;
            if (tick != null)
            {
                foreach (string name in PanelSwitchParts)
                {
                    // These fields are read again on every Tick, so parts that Elrivia rebuilds are
                    // still found.
                    FieldInfo part = AccessTools.Field(panel, name);
                    if (part != null) panelParts.Add(part);
                }
                harmony.Patch(tick, postfix: new HarmonyMethod(typeof(ChestCrafting), nameof(AfterPanel)));
            }

            peekRoot = peek != null ? AccessTools.Field(peek, "_root") : null;
            MethodInfo fill = peek != null ? AccessTools.Method(peek, "Fill") : null;
            if (peekRoot != null && fill != null)
            {
                harmony.Patch(fill, postfix: new HarmonyMethod(typeof(ChestCrafting), nameof(AfterPeek)));
            }
            return true;
        }

        // Reports crafting from chests as off unless it is enabled.
        private static bool BeforeOn(ref bool __result)
        {
            // Returning true lets Elrivia's own getter decide while the flag is on. Otherwise the
            // getter is skipped and the result is false.
            if (VelviTraPlugin.ElriviaCraftsFromChests) return true;
            __result = false;
            return false;
        }

        // The chest panel's switch is shown only while crafting from chests is enabled.
        private static void AfterPanel()
        {
            // The flag is read on every call, so a change to it shows on the chest panel's next
            // Tick.
            bool offered = VelviTraPlugin.ElriviaCraftsFromChests;
            foreach (FieldInfo field in panelParts)
            {
                SetShown(field.GetValue(null) as Component, offered);
            }
        }

        // The standalone view's switch, drawn by Elrivia a moment before, is shown or hidden the same way.
        private static void AfterPeek()
        {
            Component root = peekRoot.GetValue(null) as Component;
            if (root == null) return;
            bool offered = VelviTraPlugin.ElriviaCraftsFromChests;
            // Inactive children are included, so a hidden switch can be found and shown again once
            // the flag is on. Every descendant with a matching name is affected, not only direct
            // children.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (System.Array.IndexOf(PeekSwitchParts, child.name) >= 0) SetShown(child, offered);
            }
        }

        private static void SetShown(Component part, bool show)
        {
            // The active state is changed only when it differs, so repeated calls do nothing once
            // the parts are set.
            if (part != null && part.gameObject.activeSelf != show) part.gameObject.SetActive(show);
        }
    }
}
