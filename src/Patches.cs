/*
 * Patches another inventory mod's UI through reflection and Harmony, with one static class per
 * tweak. Each Setup looks up that mod's types and members by name, returns false when a required
 * one is missing, and patches only what it found. The patches then read the plugin's settings on
 * every call, so a changed setting takes effect the next time the patched method runs. Some
 * classes cache a UI object the first time they find it and reuse it in a later Refresh or
 * postfix. TooltipPinInput is a component whose per-frame Update forwards to TooltipPin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VelviTra
{
    // Lets the player hide Elrivia's "To chests" inventory action. The remaining
    // action buttons are laid out again so no gap is left behind.
    internal static class ToChestsToggle
    {
        private const string ButtonLabel = "To chests";
        private const float ButtonGap = 6f;

        private static FieldInfo actsField;
        private static RectTransform button;
        private static float firstButtonX;

        /// <summary>
        /// Returns false without patching anything when Action, ToChests or _acts is missing, or
        /// when ToChests does not return int, because the prefix writes an int result. LayNarrow
        /// and Apply are optional, so without them the relayout runs only when Refresh is called
        /// directly.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            var styleType = AccessTools.TypeByName("Elrivia.UI.InventoryStyle");
            var actionsType = AccessTools.TypeByName("Elrivia.UI.InvActions");
            var actionMethod = styleType != null ? AccessTools.Method(styleType, "Action") : null;
            var layoutMethod = styleType != null ? AccessTools.Method(styleType, "LayNarrow") : null;
            var applyMethod = styleType != null ? AccessTools.Method(styleType, "Apply") : null;
            var toChestsMethod = actionsType != null ? AccessTools.Method(actionsType, "ToChests") : null;
            actsField = styleType != null ? AccessTools.Field(styleType, "_acts") : null;

            if (actionMethod == null || toChestsMethod == null || actsField == null
                || toChestsMethod.ReturnType != typeof(int))
            {
                return false;
            }

            harmony.Patch(toChestsMethod, prefix: new HarmonyMethod(typeof(ToChestsToggle), nameof(BeforeToChests)));
            harmony.Patch(actionMethod, postfix: new HarmonyMethod(typeof(ToChestsToggle), nameof(AfterAction)));
            if (layoutMethod != null)
            {
                harmony.Patch(layoutMethod, postfix: new HarmonyMethod(typeof(ToChestsToggle), nameof(Refresh)));
            }
            if (applyMethod != null)
            {
                harmony.Patch(applyMethod, postfix: new HarmonyMethod(typeof(ToChestsToggle), nameof(Refresh)));
            }
            return true;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so with the setting off
        /// the action does nothing and reports 0 to its caller.
        /// </summary>
        private static bool BeforeToChests(ref int __result)
        {
            if (VelviTraPlugin.ToChestsButton.Value)
            {
                return true;
            }
            __result = 0;
            return false;
        }

        /// <summary>
        /// __2 is the third argument of Action, matched against the button label. The button Action
        /// has just created is taken to be the last entry in _acts. The first entry's x is stored
        /// as the starting point for Refresh's relayout.
        /// </summary>
        private static void AfterAction(string __2)
        {
            if (__2 != ButtonLabel)
            {
                return;
            }

            List<RectTransform> buttons = Buttons();
            if (buttons.Count == 0)
            {
                return;
            }

            button = buttons[buttons.Count - 1];
            firstButtonX = buttons[0].anchoredPosition.x;
        }

        /// <summary>
        /// Runs after Elrivia's own layout, so the positions set here replace Elrivia's. Until
        /// AfterAction has captured the button, this does nothing.
        /// </summary>
        internal static void Refresh()
        {
            if (button == null)
            {
                return;
            }

            bool enabled = VelviTraPlugin.ToChestsButton.Value;
            // Only writes the active state when it differs, which avoids calling SetActive on
            // every layout pass.
            if (button.gameObject.activeSelf != enabled)
            {
                button.gameObject.SetActive(enabled);
            }

            // Active buttons are packed left to right from the first button's x. For example, with
            // firstButtonX 10 and widths 80 and 60, the first button goes to 10 and the second to
            // 10 + 80 + 6 = 96. A hidden button is skipped, and it does not advance x.
            float x = firstButtonX;
            foreach (RectTransform candidate in Buttons())
            {
                if (!candidate.gameObject.activeSelf)
                {
                    continue;
                }
                candidate.anchoredPosition = new Vector2(x, candidate.anchoredPosition.y);
                x += candidate.sizeDelta.x + ButtonGap;
            }
        }

        /// <summary>
        /// Reads the static _acts list and keeps the first element of each tuple row when it is a
        /// RectTransform. Rows of any other shape are dropped. When the list is missing, the result
        /// is empty, and both callers treat that as nothing to do.
        /// </summary>
        private static List<RectTransform> Buttons()
        {
            var result = new List<RectTransform>();
            var acts = actsField.GetValue(null) as IList;
            if (acts == null)
            {
                return result;
            }

            foreach (object row in acts)
            {
                var tuple = row as System.Runtime.CompilerServices.ITuple;
                var candidate = tuple?[0] as RectTransform;
                if (candidate != null)
                {
                    result.Add(candidate);
                }
            }
            return result;
        }
    }

    // Switches Elrivia's smelter automation on or off. Turning it off stops the
    // work and also hides the inventory tab that belongs to that feature.
    internal static class AutomationToggle
    {
        private const string TabName = "Auto-tab";
        private static Transform tab;

        /// <summary>
        /// Tick and a bool-returning Interact are required. AutoLine is patched only when it
        /// returns string, because the prefix writes a string result. Apply is patched only when
        /// found.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            var smeltersType = AccessTools.TypeByName("Elrivia.UI.Smelters");
            var styleType = AccessTools.TypeByName("Elrivia.UI.InventoryStyle");
            var tickMethod = smeltersType != null ? AccessTools.Method(smeltersType, "Tick") : null;
            var interactMethod = smeltersType != null ? AccessTools.Method(smeltersType, "Interact") : null;
            var autoLineMethod = smeltersType != null ? AccessTools.Method(smeltersType, "AutoLine") : null;
            var applyMethod = styleType != null ? AccessTools.Method(styleType, "Apply") : null;
            if (tickMethod == null || interactMethod == null
                || interactMethod.ReturnType != typeof(bool))
            {
                return false;
            }

            harmony.Patch(tickMethod, prefix: new HarmonyMethod(typeof(AutomationToggle), nameof(BeforeTick)));
            harmony.Patch(interactMethod, prefix: new HarmonyMethod(typeof(AutomationToggle), nameof(BeforeInteract)));
            if (autoLineMethod != null && autoLineMethod.ReturnType == typeof(string))
            {
                harmony.Patch(autoLineMethod, prefix: new HarmonyMethod(typeof(AutomationToggle), nameof(BeforeAutoLine)));
            }
            if (applyMethod != null)
            {
                harmony.Patch(applyMethod, postfix: new HarmonyMethod(typeof(AutomationToggle), nameof(AfterStyle)));
            }
            return true;
        }

        /// <summary>
        /// Returning false from this prefix skips Tick entirely while automation is off.
        /// </summary>
        private static bool BeforeTick()
        {
            return VelviTraPlugin.ElriviaAutomates;
        }

        /// <summary>
        /// With automation off, Interact is skipped and its caller receives true.
        /// </summary>
        private static bool BeforeInteract(ref bool __result)
        {
            if (VelviTraPlugin.ElriviaAutomates)
            {
                return true;
            }
            __result = true;
            return false;
        }

        /// <summary>
        /// With automation off, AutoLine is skipped and its caller receives an empty string.
        /// </summary>
        private static bool BeforeAutoLine(ref string __result)
        {
            if (VelviTraPlugin.ElriviaAutomates)
            {
                return true;
            }
            __result = string.Empty;
            return false;
        }

        /// <summary>
        /// The tab is looked up by name only until it is found, then the cached Transform is
        /// reused. The search includes inactive children, so a tab hidden earlier can still be
        /// found and shown again. When the tab is not found, the search runs again on the next
        /// Apply.
        /// </summary>
        private static void AfterStyle()
        {
            if (tab == null)
            {
                var gui = InventoryGui.instance;
                if (gui == null)
                {
                    return;
                }
                foreach (Transform candidate in gui.GetComponentsInChildren<Transform>(true))
                {
                    if (candidate.name == TabName)
                    {
                        tab = candidate;
                        break;
                    }
                }
                if (tab == null)
                {
                    return;
                }
            }
            bool enabled = VelviTraPlugin.ElriviaAutomates;
            if (tab.gameObject.activeSelf != enabled)
            {
                tab.gameObject.SetActive(enabled);
            }
        }
    }

    // Hides Elrivia's chest peek panel while the setting is off.
    internal static class ChestPeekToggle
    {
        private static MethodInfo destroy;
        private static FieldInfo showing;

        /// <summary>
        /// Tick and a parameterless Destroy are required. Showing is optional, and BeforeTick
        /// checks it before use.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Elrivia.UI.ChestPeek");
            showing = type != null ? AccessTools.Field(type, "Showing") : null;
            var tick = type != null ? AccessTools.Method(type, "Tick") : null;
            destroy = type != null ? AccessTools.Method(type, "Destroy", Type.EmptyTypes) : null;
            if (tick == null || destroy == null)
            {
                return false;
            }

            harmony.Patch(tick, prefix: new HarmonyMethod(typeof(ChestPeekToggle), nameof(BeforeTick)));
            return true;
        }

        /// <summary>
        /// With the panel off, Tick is skipped. A static bool Showing flag that is still true is
        /// cleared. Fields of any other type are left untouched.
        /// </summary>
        private static bool BeforeTick()
        {
            if (VelviTraPlugin.ShowChestPeek.Value)
            {
                return true;
            }

            if (showing != null && showing.FieldType == typeof(bool) && (bool)showing.GetValue(null))
            {
                showing.SetValue(null, false);
            }
            return false;
        }

        /// <summary>
        /// Destroy is only called when the setting is off. Exceptions thrown by the invoked method
        /// come wrapped, so GetBaseException is used to log the underlying message.
        /// </summary>
        internal static void Refresh()
        {
            if (VelviTraPlugin.ShowChestPeek.Value)
            {
                return;
            }

            try
            {
                destroy.Invoke(null, null);
            }
            catch (Exception e)
            {
                VelviTraPlugin.Log.LogWarning("Could not hide Elrivia's chest peek: " + e.GetBaseException().Message);
            }
        }
    }

    // Remembers on each chest, per player, whether the local player has opened it,
    // and masks the chest peek's details for chests that player has not opened yet.
    internal static class UnopenedChests
    {
        private const string UsedLabelName = "Used";
        private const string UnknownText = "Unknown";
        private const string LockedOpenAction = "Open (needs access)";
        private const string OpenAction = "Open";
        private static FieldInfo rootField;

        /// <summary>
        /// Needs ChestPeek's Fill and _root and the game's Container.RPC_OpenResponse. Fill gets
        /// both a prefix and a postfix, so its hidden decision is made once and carried across.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Elrivia.UI.ChestPeek");
            var fillMethod = type != null ? AccessTools.Method(type, "Fill") : null;
            rootField = type != null ? AccessTools.Field(type, "_root") : null;
            var openResponse = AccessTools.Method(typeof(Container), "RPC_OpenResponse");
            if (fillMethod == null || rootField == null || openResponse == null)
            {
                return false;
            }

            harmony.Patch(fillMethod,
                prefix: new HarmonyMethod(typeof(UnopenedChests), nameof(BeforeFill)),
                postfix: new HarmonyMethod(typeof(UnopenedChests), nameof(AfterFill)));
            harmony.Patch(openResponse,
                postfix: new HarmonyMethod(typeof(UnopenedChests), nameof(AfterOpen)));
            return true;
        }

        /// <summary>
        /// Each player gets their own flag on the same chest, because the player ID is part of the
        /// hashed key. The stable hash gives every client the same key.
        /// </summary>
        private static int Key(Player player)
        {
            return ("VelviTra_Opened_" + player.GetPlayerID()).GetStableHashCode();
        }

        /// <summary>
        /// Postfix on the open response. ___m_nview is the container's private network view,
        /// injected by Harmony. The flag is stored only when access was granted, and the write is
        /// skipped when the flag is already set.
        /// </summary>
        private static void AfterOpen(Container __instance, bool granted, ZNetView ___m_nview)
        {
            var player = Player.m_localPlayer;
            ZDO zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
            if (!granted || player == null || zdo == null)
            {
                return;
            }

            if (!zdo.GetBool(Key(player), false))
            {
                zdo.Set(Key(player), true);
            }
        }

        // Containers built by a player are never hidden. Any other container stays
        // hidden until the local player has opened it, as long as the setting is on.
        internal static bool Hidden(Container container)
        {
            if (!VelviTraPlugin.HideUnopened.Value || container == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            // A creator ID other than zero marks a piece built by a player.
            Piece piece = container.GetComponentInParent<Piece>();
            if (piece != null && piece.GetCreator() != 0L)
            {
                return false;
            }

            ZNetView view = container.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A container without a valid ZDO counts as hidden.
            return zdo == null || !zdo.GetBool(Key(player), false);
        }

        /// <summary>
        /// __0 is Fill's first argument (the container) and __2 is its third, which is forced to
        /// false for hidden chests. __state hands this call's decision to AfterFill.
        /// </summary>
        private static void BeforeFill(Container __0, ref bool __2, out bool __state)
        {
            __state = Hidden(__0);
            if (__state)
            {
                __2 = false;
            }
        }

        /// <summary>
        /// Rewrites the labels Fill has just built under _root, and only for chests the prefix
        /// marked hidden. The label named Used shows Unknown instead. The locked open action is
        /// shown as a plain Open, so the panel does not reveal the access state.
        /// </summary>
        private static void AfterFill(bool __state)
        {
            if (!__state)
            {
                return;
            }
            Transform root = rootField.GetValue(null) as Transform;
            if (root == null)
            {
                return;
            }

            foreach (TMP_Text label in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (label.name == UsedLabelName)
                {
                    label.text = UnknownText;
                }
                else if (label.text.Contains(LockedOpenAction))
                {
                    label.text = label.text.Replace(LockedOpenAction, OpenAction);
                }
            }
        }
    }

    /// <summary>
    /// Shows or hides the elrivia-tab child of the console window to match the ConsoleTab setting,
    /// both when Elrivia builds the window and whenever the setting changes.
    /// </summary>
    internal static class ConsoleLabel
    {
        internal static bool Setup(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Elrivia.UI.Windows");
            var method = type != null ? AccessTools.Method(type, "ConsoleWindow") : null;
            if (method == null)
            {
                return false;
            }

            harmony.Patch(method, postfix: new HarmonyMethod(typeof(ConsoleLabel), nameof(AfterConsole)));
            // Applies a changed setting at once to the current console's chat window, without
            // waiting for Elrivia to rebuild it.
            VelviTraPlugin.ConsoleTab.SettingChanged += delegate
            {
                Apply(Console.instance != null ? Console.instance.m_chatWindow : null);
            };
            return true;
        }

        /// <summary>
        /// __0 is the first argument of ConsoleWindow, taken to be the window Transform that holds
        /// the tab.
        /// </summary>
        private static void AfterConsole(Transform __0)
        {
            Apply(__0);
        }

        private static void Apply(Transform window)
        {
            if (window == null)
            {
                return;
            }
            // Transform.Find with a plain name only searches the window's direct children.
            Transform tab = window.Find("elrivia-tab");
            if (tab != null && tab.gameObject.activeSelf != VelviTraPlugin.ConsoleTab.Value)
            {
                tab.gameObject.SetActive(VelviTraPlugin.ConsoleTab.Value);
            }
        }
    }

    // Adds Elrivia's item tooltips to the rows of the trader's store.
    internal static class StoreTips
    {
        private static MethodInfo forMethod;

        /// <summary>
        /// Looks up ItemTip.For by its exact parameter list, so a For overload with any other
        /// signature is not used. Without it, or without StoreGui.FillList, nothing is patched.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            var type = AccessTools.TypeByName("Elrivia.UI.ItemTip");
            forMethod = type != null
                ? AccessTools.Method(type, "For",
                    new[] { typeof(UITooltip), typeof(Func<ItemDrop.ItemData>), typeof(int), typeof(bool), typeof(bool), typeof(string) })
                : null;
            var fill = AccessTools.Method(typeof(StoreGui), "FillList");
            if (forMethod == null || fill == null)
            {
                return false;
            }
            harmony.Patch(fill, postfix: new HarmonyMethod(typeof(StoreTips), nameof(AfterFill)));
            return true;
        }

        /// <summary>
        /// The injected fields are the store's private row list and current trader. Rows are paired
        /// with GetAvailableItems by index, and only up to the shorter of the two lists. For
        /// example, 5 offers and 4 rows give tooltips to the first 4 rows.
        /// </summary>
        private static void AfterFill(List<GameObject> ___m_itemList, Trader ___m_trader)
        {
            if (!VelviTraPlugin.StoreTooltips.Value || ___m_itemList == null || ___m_trader == null)
            {
                return;
            }
            try
            {
                List<Trader.TradeItem> offers = ___m_trader.GetAvailableItems();
                int count = Mathf.Min(offers.Count, ___m_itemList.Count);
                for (int i = 0; i < count; i++)
                {
                    ItemDrop prefab = offers[i].m_prefab;
                    GameObject row = ___m_itemList[i];
                    var tooltip = row != null ? row.GetComponentInChildren<UITooltip>(true) : null;
                    if (prefab == null || tooltip == null)
                    {
                        continue;
                    }

                    // The tooltip describes a copy of the offered item, not the prefab's own data.
                    ItemDrop.ItemData offer = prefab.m_itemData.Clone();
                    offer.m_dropPrefab = prefab.gameObject;
                    // A stack of 0 or less is shown as 1.
                    offer.m_stack = Mathf.Max(1, offers[i].m_stack);
                    // offer is declared inside the loop, so each row's delegate returns that row's
                    // own item.
                    Func<ItemDrop.ItemData> source = delegate { return offer; };
                    // The tooltip's item comes from the delegate, not a fixed item. The other
                    // arguments are passed to For unchanged.
                    forMethod.Invoke(null, new object[] { tooltip, source, -1, false, false, null });
                }
            }
            catch (Exception e)
            {
                // Any failure stops the remaining rows and is logged as a warning. The exception
                // does not escape FillList.
                VelviTraPlugin.Log.LogWarning("Trader tooltips failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// A component whose per-frame Update calls TooltipPin.Update. Any exception from that call is
    /// logged as a warning and is not rethrown.
    /// </summary>
    internal sealed class TooltipPinInput : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                TooltipPin.Update();
            }
            catch (Exception e)
            {
                VelviTraPlugin.Log.LogWarning("Tooltip pin failed: " + e.Message);
            }
        }
    }
}
