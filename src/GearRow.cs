/*
 * Moves another interface mod's equipment slots into a labelled row under the inventory window,
 * using Harmony patches on members found by reflection. Setup looks up that mod's private members
 * and patches its equipment Tick. The prefix moves the screen off the character page. The postfix
 * builds the row the first time it meets a new equipment instance, hides and shifts the page tabs,
 * and ticks each slot itself. Arrange records each slot's parent and layout in placements so
 * Restore can put everything back. Place positions and wraps the row, and runs again for a few
 * player-grid updates after the inventory or extra rows change, and when either offset setting
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelviTra
{
    // Puts Elrivia's equipment slots (head, chest, cape, pack) below the crafting columns, in a row
    // with a label under each. Elrivia builds those slots inside its character page over the crafting
    // area, so drawing them below the inventory means detaching them and letting them draw themselves.
    internal static class GearRow
    {
        /// <summary>
        /// The value of the screen's page field while the character page is open; BeforeTick and
        /// AfterTick both compare against it.
        /// </summary>
        private const int CharacterPage = 0;
        // The page the equipment screen is switched to while the slots are in the row.
        private const int StatsPage = 2;
        /// <summary>
        /// Vertical distance in UI units between the inventory's lowest point and the top of the
        /// row, before GearOffsetY is added.
        /// </summary>
        private const float GapBelowInventory = 8f;
        /// <summary>
        /// Horizontal space between neighbouring slots, and also the last part of the vertical step
        /// from one wrapped line of slots to the next.
        /// </summary>
        private const float SlotSpacing = 6f;
        /// <summary>
        /// Space between the bottom edge of a slot and the top of its label; it is also part of the
        /// step between wrapped lines.
        /// </summary>
        private const float LabelGap = 2f;
        private const float LabelHeight = 16f;
        // Smaller than Valheim's text, so the labels group under their icons instead of competing with
        // them. The icons themselves stay at the size Elrivia draws them.
        private const float LabelFontSize = 12f;
        /// <summary>
        /// Name of the row's GameObject, which is made a child of the player panel.
        /// </summary>
        private const string RowName = "VelviTra_GearRow";
        /// <summary>
        /// Restore finds the labels by this exact name, so no child that Elrivia gives a slot may
        /// share it.
        /// </summary>
        private const string LabelName = "VelviTra_GearLabel";

        // Valheim resizes a grid when it updates it, so the row is placed again once they have settled.
        private const int PassesAfterChange = 3;

        // What Elrivia borders its inventory window with. The bottom edge of this is what the row is
        // measured from.
        private const string WindowBackgroundName = "elrivia-panel";

        /// <summary>
        /// Reflected members of Elrivia's equipment screen and its slot type, filled by Setup. All
        /// of them except nameText must be found, or Setup gives up before patching anything.
        /// </summary>
        private static FieldInfo page;
        private static FieldInfo slots;
        private static FieldInfo nameText;
        private static FieldInfo tabCharacter;
        private static FieldInfo tabSkills;
        private static FieldInfo tabStats;
        private static MethodInfo slotRect;
        private static MethodInfo slotName;
        private static MethodInfo slotTick;
        /// <summary>
        /// Optional static members. Each may stay null, and then the code falls back: the row is
        /// measured from the player grid, and the fold tab and folded setting are left alone.
        /// </summary>
        private static FieldInfo inventoryFrame;
        private static FieldInfo gearFoldTab;
        private static ConfigEntry<bool> gearFolded;

        // One slot as it was: its parent, its place among it, and the rectangle it was laid out with.
        private sealed class Placement
        {
            /// <summary>
            /// The slot itself. Unity may destroy it while it is recorded, so every loop over
            /// placements checks it for null first.
            /// </summary>
            internal RectTransform Slot;
            internal Transform Parent;
            internal int Sibling;
            internal Vector2 AnchorMin;
            internal Vector2 AnchorMax;
            internal Vector2 Pivot;
            internal Vector2 Position;
        }

        /// <summary>
        /// Filled by Arrange in the slots' array order, which is also the order Place lays them out
        /// left to right. Cleared by Restore.
        /// </summary>
        private static readonly List<Placement> placements = new List<Placement>();
        /// <summary>
        /// Four-corner buffer that GetWorldCorners fills, reused by every measuring method so that
        /// measuring allocates nothing.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Each moved tab's anchored position from before its first move. Repeated calls measure
        /// from these original places rather than the shifted ones, and ShowCharacterTabs uses them
        /// to put the tabs back.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> movedTabs =
            new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Tabs that this code switched off. Only tabs that were active get recorded, so showing
        /// them again never turns on a tab that Elrivia had already hidden.
        /// </summary>
        private static readonly List<GameObject> hiddenTabs = new List<GameObject>();
        /// <summary>
        /// The equipment instance the row was built for. It is null while the slots sit in their
        /// own place, and AfterTick compares it with each ticking instance.
        /// </summary>
        private static object arrangedFor;
        /// <summary>
        /// The row container under the player panel. It is null before Arrange, after Restore, and
        /// once Unity has destroyed it.
        /// </summary>
        private static RectTransform row;

        // The <see cref="PassesAfterChange"/> updates of the player grid still to happen.
        private static int placingPasses;

        /// <summary>
        /// Returns false and patches nothing when the equipment type or any required member is
        /// missing. The DollCell patch and the inventory style and config lookups are optional.
        /// Without them, Elrivia's own DollCell runs, the row is measured from the player grid, and
        /// a folded gear panel is left folded.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            Type equipment = AccessTools.TypeByName("Elrivia.UI.Equipment");
            Type slotType = equipment != null ? AccessTools.Inner(equipment, "EqSlot") : null;
            if (equipment == null || slotType == null) return false;

            page = AccessTools.Field(equipment, "_page");
            slots = AccessTools.Field(equipment, "_slots");
            nameText = AccessTools.Field(equipment, "_name");
            tabCharacter = AccessTools.Field(equipment, "_tabChar");
            tabSkills = AccessTools.Field(equipment, "_tabSkills");
            tabStats = AccessTools.Field(equipment, "_tabStats");
            slotRect = AccessTools.PropertyGetter(slotType, "Rect");
            slotName = AccessTools.PropertyGetter(slotType, "Name");
            slotTick = AccessTools.Method(slotType, "Tick", new[] { typeof(Player) });
            MethodInfo tick = AccessTools.Method(equipment, "Tick", new[] { typeof(Player) });
            MethodInfo dollCell = AccessTools.Method(equipment, "DollCell", new[] { typeof(string) });
            if (page == null || slots == null || tabCharacter == null || tabSkills == null ||
                tabStats == null || slotRect == null ||
                slotName == null || slotTick == null || tick == null) return false;

            harmony.Patch(tick,
                prefix: new HarmonyMethod(typeof(GearRow), nameof(BeforeTick)),
                postfix: new HarmonyMethod(typeof(GearRow), nameof(AfterTick)));

            // Elrivia looks a slot up by its cell in the character page, which is no longer open, so the
            // lookup is answered from the slots in the row instead.
            if (dollCell != null && dollCell.ReturnType == typeof(RectTransform))
            {
                harmony.Patch(dollCell,
                    prefix: new HarmonyMethod(typeof(GearRow), nameof(BeforeDollCell)));
            }

            Type inventoryStyle = AccessTools.TypeByName("Elrivia.UI.InventoryStyle");
            Type cfg = AccessTools.TypeByName("Elrivia.UI.Cfg");
            inventoryFrame = inventoryStyle != null ? AccessTools.Field(inventoryStyle, "_frame") : null;
            gearFoldTab = inventoryStyle != null ? AccessTools.Field(inventoryStyle, "_gearTab") : null;
            // GearCollapsed is read as a static field. If it holds anything other than a bool
            // config entry, gearFolded stays null.
            gearFolded = cfg != null
                ? AccessTools.Field(cfg, "GearCollapsed")?.GetValue(null) as ConfigEntry<bool>
                : null;

            PatchRowChanges(harmony);

            // Place returns at once while no row exists, so these handlers do nothing until
            // Arrange has built one.
            VelviTraPlugin.GearOffsetX.SettingChanged += delegate { Place(); };
            VelviTraPlugin.GearOffsetY.SettingChanged += delegate { Place(); };
            return true;
        }

        // Runs the settling passes, so the row replaces itself under the crafting columns after a
        // change instead of hovering where they used to be.
        private static void PatchRowChanges(Harmony harmony)
        {
            HarmonyMethod settled = new HarmonyMethod(typeof(GearRow), nameof(RowsChanged));
            Type extraRows = AccessTools.TypeByName("Elrivia.UI.ExtraRows");
            MethodInfo onExtraChanged = extraRows != null
                ? AccessTools.Method(extraRows, "OnExtraChanged")
                : null;
            MethodInfo apply = extraRows != null
                ? AccessTools.Method(extraRows, "Apply")
                : null;
            // Elrivia's extra rows being changed or applied, and the inventory being shown, each
            // start the settling passes; only the grid update postfix spends them.
            if (onExtraChanged != null)
            {
                harmony.Patch(onExtraChanged, postfix: settled);
            }

            if (apply != null)
            {
                harmony.Patch(apply, postfix: settled);
            }

            harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show)),
                postfix: settled);
            // Every grid's UpdateGui is patched, but AfterGridUpdate only acts on the player grid.
            harmony.Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)),
                postfix: new HarmonyMethod(typeof(GearRow), nameof(AfterGridUpdate)));
        }

        private static void RowsChanged()
        {
            // The count is reset rather than added to. Several changes close together therefore
            // still give just three placements after the last one.
            placingPasses = PassesAfterChange;
        }

        private static void AfterGridUpdate(InventoryGrid __instance)
        {
            // Nothing is spent while no row exists, so passes requested before Arrange wait until
            // a row is there.
            if (placingPasses <= 0 || row == null || InventoryGui.instance == null ||
                __instance != InventoryGui.instance.m_playerGrid)
            {
                return;
            }

            // Example: after RowsChanged sets 3, the next three player-grid updates each place the
            // row as the count goes 3 to 2, 1 and 0. Later updates do nothing.
            placingPasses--;
            Place();
        }

        /// <summary>
        /// Runs before Elrivia's Tick, so that Tick already draws the stats page on any tick where
        /// the character page was selected. With the feature off, the page is left alone.
        /// </summary>
        private static void BeforeTick(object __instance)
        {
            if (!VelviTraPlugin.GearBelow.Value || (int)page.GetValue(__instance) != CharacterPage)
            {
                return;
            }

            // Moving the slots out of the character page leaves that page without anything to show, so
            // the screen is switched to the stats page instead.
            page.SetValue(__instance, StatsPage);
        }

        /// <summary>
        /// __0 is the player passed to Tick. Each tick brings the arrangement into line with the
        /// setting. Turning the setting off restores the slots. A different equipment instance, or
        /// a row that has been destroyed, makes the row be built again.
        /// </summary>
        private static void AfterTick(object __instance, Player __0)
        {
            try
            {
                if (!VelviTraPlugin.GearBelow.Value)
                {
                    if (arrangedFor != null) Restore();
                    return;
                }

                // Elrivia builds a new instance when the inventory is opened again.
                if (arrangedFor != __instance || row == null)
                {
                    if (arrangedFor != null) Restore();
                    Arrange(__instance);
                }

                // Repeated on every tick. Hide skips tabs that are already inactive and MoveTab
                // leaves a tab that is already in place, so once the tabs are arranged these calls
                // change nothing.
                HideCharacterTabs(__instance);

                // Without a player there is nothing to refresh the slots against. While the
                // feature is on, BeforeTick has normally already moved off the character page, so
                // the loop runs on most ticks.
                if (__0 == null || (int)page.GetValue(__instance) == CharacterPage) return;
                // Off the character page each slot is refreshed here.
                foreach (object slot in (Array)slots.GetValue(__instance)) slotTick.Invoke(slot, new object[] { __0 });
            }
            catch (Exception e)
            {
                // Any failure, including an exception from a reflected call, turns the feature
                // off. On the next tick AfterTick sees the setting off and restores the slots if
                // an arrangement was recorded.
                VelviTraPlugin.Log.LogWarning("Could not move the equipment slots: " + e.GetBaseException().Message);
                // Put the player back in the layout that works rather than leaving the screen
                // half-arranged.
                VelviTraPlugin.GearBelow.Value = false;
            }
        }

        /// <summary>
        /// Returning false skips Elrivia's own DollCell. Slots are matched by exact name, and when
        /// none matches the result is null. When the feature is off or this is not the arranged
        /// instance, the original method runs.
        /// </summary>
        private static bool BeforeDollCell(object __instance, string __0, ref RectTransform __result)
        {
            if (!VelviTraPlugin.GearBelow.Value || arrangedFor != __instance)
            {
                return true;
            }

            __result = null;
            foreach (object slot in (Array)slots.GetValue(__instance))
            {
                if ((string)slotName.Invoke(slot, null) == __0)
                {
                    __result = slotRect.Invoke(slot, null) as RectTransform;
                    break;
                }
            }

            return false;
        }

        private static void Arrange(object equipment)
        {
            InventoryGui gui = InventoryGui.instance;
            // If the inventory screen or its player panel is missing, nothing is built. Because
            // row stays null, AfterTick tries again on the next tick.
            if (gui == null || gui.m_player == null) return;

            row = new GameObject(RowName, typeof(RectTransform)).transform as RectTransform;
            row.SetParent(gui.m_player, false);
            // Anchored at the panel's bottom-left corner with a top-left pivot and zero size. The
            // row's anchoredPosition therefore counts from the panel's bottom-left, and the slots
            // hang down from the row's top.
            row.anchorMin = row.anchorMax = Vector2.zero;
            row.pivot = new Vector2(0f, 1f);
            row.sizeDelta = Vector2.zero;

            // The screen's name text supplies the labels' font, material and colour. Without it
            // the labels keep TextMeshPro's defaults.
            TMP_Text source = nameText?.GetValue(equipment) as TMP_Text;
            placements.Clear();

            foreach (object slot in (Array)slots.GetValue(equipment))
            {
                RectTransform rect = slotRect.Invoke(slot, null) as RectTransform;
                // A slot with no rectangle is left where it is and gets no placement, so neither
                // Place nor Restore ever touches it.
                if (rect == null) continue;
                placements.Add(new Placement
                {
                    Slot = rect,
                    Parent = rect.parent,
                    Sibling = rect.GetSiblingIndex(),
                    AnchorMin = rect.anchorMin,
                    AnchorMax = rect.anchorMax,
                    Pivot = rect.pivot,
                    Position = rect.anchoredPosition
                });
                // Passing false keeps the slot's local layout values instead of its screen
                // position. The top-left anchors and pivot then make anchoredPosition an offset
                // from the row's top-left corner.
                rect.SetParent(row, false);
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                AddLabel(rect, (string)slotName.Invoke(slot, null), source);
            }

            arrangedFor = equipment;
            // Elrivia's folded gear panel is opened again, since its slots are now in the row.
            if (gearFolded != null && gearFolded.Value) gearFolded.Value = false;
            HideCharacterTabs(equipment);
            Place();
            // Place positions the row once now, and RowsChanged asks for three more placements
            // while the player grid settles.
            RowsChanged();
        }

        // A label copied from the screen's own text so it is the same font and colour.
        private static void AddLabel(RectTransform slot, string text, TMP_Text style)
        {
            GameObject go = new GameObject(LabelName, typeof(RectTransform));
            // Created inactive, so its own Awake does not run its UI update while it has no text.
            go.SetActive(false);
            go.transform.SetParent(slot, false);

            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            // Stretched across the slot's bottom edge with a top-centre pivot. The label hangs
            // LabelGap below the slot, spans the slot's width and is LabelHeight tall.
            label.rectTransform.anchorMin = new Vector2(0f, 0f);
            label.rectTransform.anchorMax = new Vector2(1f, 0f);
            label.rectTransform.pivot = new Vector2(0.5f, 1f);
            label.rectTransform.anchoredPosition = new Vector2(0f, -LabelGap);
            label.rectTransform.sizeDelta = new Vector2(0f, LabelHeight);
            if (style != null)
            {
                label.font = style.font;
                label.fontSharedMaterial = style.fontSharedMaterial;
                label.color = style.color;
            }
            label.fontSize = LabelFontSize;
            label.alignment = TextAlignmentOptions.Top;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Wrapping is off and overflow is allowed, so a name wider than its slot runs past
            // both sides of the centred label instead of being cut.
            label.overflowMode = TextOverflowModes.Overflow;
            // Not a raycast target, so the label does not take pointer events aimed at the slot it
            // sits in.
            label.raycastTarget = false;
            label.text = text;
            go.SetActive(true);
        }

        private static RectTransform Frame()
        {
            // Null when the style field is missing or empty, or when the frame has no direct child
            // with that name; Find with a plain name looks only at direct children.
            Transform t = (inventoryFrame?.GetValue(null) as Component)?.transform;
            return t != null ? t.Find(WindowBackgroundName) as RectTransform : null;
        }

        // The lowest point the inventory window reaches, in the panel's space. Without Elrivia's border,
        // the player grid and its visible cells are measured.
        private static float InventoryBottom(RectTransform panel, RectTransform frame)
        {
            // With Elrivia's border, its lowest corner alone is the bottom. Otherwise measuring
            // starts at the panel's own bottom and is lowered by the grid root and then by each
            // active cell, so a cell lying below the root still counts.
            if (frame != null) return LowestPoint(panel, frame);
            float bottom = panel.rect.yMin;
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            RectTransform area = grid != null ? grid.m_gridRoot : null;
            if (area == null) return bottom;
            bottom = Mathf.Min(bottom, LowestPoint(panel, area));
            foreach (Transform child in area)
            {
                if (!child.gameObject.activeInHierarchy || !(child is RectTransform rect)) continue;
                bottom = Mathf.Min(bottom, LowestPoint(panel, rect));
            }
            return bottom;
        }

        // The lowest corner of a rectangle, in the panel's space.
        private static float LowestPoint(RectTransform panel, RectTransform rect)
        {
            // All four corners are checked, so a rotated or flipped rectangle still gives its real
            // lowest point.
            rect.GetWorldCorners(corners);
            float low = float.MaxValue;
            foreach (Vector3 corner in corners) low = Mathf.Min(low, panel.InverseTransformPoint(corner).y);
            return low;
        }

        // The leftmost corner of a rectangle, in the panel's space.
        private static float LeftmostPoint(RectTransform panel, RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            float left = float.MaxValue;
            foreach (Vector3 corner in corners) left = Mathf.Min(left, panel.InverseTransformPoint(corner).x);
            return left;
        }

        private static float RightmostPoint(RectTransform panel, RectTransform rect)
        {
            rect.GetWorldCorners(corners);
            float right = float.MinValue;
            foreach (Vector3 corner in corners) right = Mathf.Max(right, panel.InverseTransformPoint(corner).x);
            return right;
        }

        // The slots run left to right and wrap onto further rows when the width allows fewer per row.
        private static void Place()
        {
            if (row == null) return;
            // The parent is the player panel set in Arrange, and every measurement is converted
            // into its local space.
            RectTransform panel = (RectTransform)row.parent;
            RectTransform frame = Frame();
            // The row runs along Elrivia's window bottom, between its border's edges.
            float left = frame != null
                ? LeftmostPoint(panel, frame)
                : panel.rect.xMin;
            float usable = frame != null
                ? RightmostPoint(panel, frame) - left
                : panel.rect.width;
            // Too narrow for even one slot: the slots are not wrapped at all.
            if (usable < WidestSlot()) usable = float.MaxValue;
            float drop = panel.rect.yMin - InventoryBottom(panel, frame);
            // The row's anchor sits at the panel's left edge, so x is the border's left edge
            // measured from it. Example: a panel bottom at -300 and an inventory bottom at -340
            // give a drop of 40. With no offset, y is -(40 + 8) = -48, which is 8 below the
            // inventory.
            row.anchoredPosition = new Vector2(left - panel.rect.xMin + VelviTraPlugin.GearOffsetX.Value,
                -(drop + GapBelowInventory + VelviTraPlugin.GearOffsetY.Value));

            float x = 0f;
            float y = 0f;
            float heights = 0f;
            foreach (Placement placement in placements)
            {
                if (placement.Slot == null) continue;
                Vector2 size = placement.Slot.rect.size;
                // The x > 0 test keeps at least one slot on every line, even a slot wider than the
                // usable width.
                if (x > 0f && x + size.x > usable)
                {
                    x = 0f;
                    // The next line drops by the tallest slot of the line just ended, plus its
                    // label gap, label height and spacing. For 64-tall slots that is 64 + 2 + 16 +
                    // 6 = 88.
                    y -= heights + LabelGap + LabelHeight + SlotSpacing;
                    heights = 0f;
                }
                placement.Slot.anchoredPosition = new Vector2(x, y);
                x += size.x + SlotSpacing;
                heights = Mathf.Max(heights, size.y);
            }
        }

        private static float WidestSlot()
        {
            float widest = 0f;
            foreach (Placement placement in placements)
            {
                // Stays 0 when no slot is alive, and then usable is left as measured.
                if (placement.Slot != null) widest = Mathf.Max(widest, placement.Slot.rect.width);
            }
            return widest;
        }

        // The character tab belongs to the character page, which is no longer open, so it is hidden
        // along with Elrivia's gear fold tab, and the stats and skills tabs move into its place.
        private static void HideCharacterTabs(object equipment)
        {
            Hide((gearFoldTab?.GetValue(null) as Component)?.gameObject);
            RectTransform character = TabRoot(tabCharacter, equipment);
            RectTransform skills = TabRoot(tabSkills, equipment);
            RectTransform stats = TabRoot(tabStats, equipment);
            // The fold tab is hidden even when a page tab is missing. The three page tabs are only
            // rearranged when all of them are found.
            if (character == null || skills == null || stats == null) return;

            Hide(character.gameObject);
            // Original positions are used, so every tick gives the same result. Example: with
            // character at 0, skills at 120 and stats at 240, stats moves to 0 and skills to 0 +
            // 240 - 120 = 120.
            float laneX = OriginalX(character);
            float skillsX = OriginalX(skills);
            float statsX = OriginalX(stats);
            MoveTab(stats, laneX);
            // The skills tab keeps its distance from the stats tab.
            MoveTab(skills, laneX + statsX - skillsX);
        }

        private static RectTransform TabRoot(FieldInfo underline, object equipment)
        {
            // The field holds a component inside the tab. Its parent transform is treated as the
            // whole tab that gets hidden or moved.
            return (underline.GetValue(equipment) as Component)?.transform.parent as RectTransform;
        }

        private static void Hide(GameObject tab)
        {
            if (tab == null || !tab.activeSelf) return;
            tab.SetActive(false);
            if (!hiddenTabs.Contains(tab)) hiddenTabs.Add(tab);
        }

        private static float OriginalX(RectTransform tab)
        {
            // A tab that has not been moved yet reports its current x.
            return movedTabs.TryGetValue(tab, out Vector2 position) ? position.x : tab.anchoredPosition.x;
        }

        private static void MoveTab(RectTransform tab, float x)
        {
            // The first position is recorded only once, so later moves never overwrite the place
            // that ShowCharacterTabs goes back to.
            if (!movedTabs.ContainsKey(tab)) movedTabs[tab] = tab.anchoredPosition;
            // Assigning only when the x differs means repeated ticks make no change once the tab
            // is in place.
            if (!Mathf.Approximately(tab.anchoredPosition.x, x))
            {
                tab.anchoredPosition = new Vector2(x, tab.anchoredPosition.y);
            }
        }

        private static void ShowCharacterTabs()
        {
            // Positions are restored and then the hidden tabs are shown, skipping any that were
            // destroyed. Both lists are emptied, so the next arrangement records afresh.
            foreach (KeyValuePair<RectTransform, Vector2> entry in movedTabs)
            {
                if (entry.Key != null) entry.Key.anchoredPosition = entry.Value;
            }
            movedTabs.Clear();
            foreach (GameObject tab in hiddenTabs)
            {
                if (tab != null) tab.SetActive(true);
            }
            hiddenTabs.Clear();
        }

        private static void Restore()
        {
            // Last to first, the exact reverse of Arrange: each slot recorded its index while the
            // slots before it were already out of its parent.
            for (int p = placements.Count - 1; p >= 0; p--)
            {
                Placement placement = placements[p];
                if (placement.Slot == null || placement.Parent == null) continue;
                for (int i = placement.Slot.childCount - 1; i >= 0; i--)
                {
                    Transform child = placement.Slot.GetChild(i);
                    // Labels are found by LabelName. Destroy takes effect later, while the slot
                    // below is moved back at once.
                    if (child.name == LabelName) UnityEngine.Object.Destroy(child.gameObject);
                }
                placement.Slot.SetParent(placement.Parent, false);
                // SetParent places the slot last among its siblings, so the recorded index is
                // applied afterwards. A slot whose old parent was destroyed stays in the row and
                // is destroyed along with it.
                placement.Slot.SetSiblingIndex(placement.Sibling);
                placement.Slot.anchorMin = placement.AnchorMin;
                placement.Slot.anchorMax = placement.AnchorMax;
                placement.Slot.pivot = placement.Pivot;
                placement.Slot.anchoredPosition = placement.Position;
            }
            placements.Clear();
            ShowCharacterTabs();
            if (row != null) UnityEngine.Object.Destroy(row.gameObject);
            row = null;
            arrangedFor = null;
        }
    }
}
