/*
 * Rearranges the vital bars of another mod's HUD, which it reaches only through reflection, after
 * each of that HUD's layout passes. Setup resolves the HUD's bar fields and the bar type's root,
 * width method and height field, then hangs AfterLayout on the HUD's Gauges method. Each pass
 * first matches bar heights to health. It then either moves the power gauge and lays the shown
 * bars side by side, or raises them in place by the spacing. Each bar's first position, width and
 * height are kept in two dictionaries, so Restore and RestoreHeights can put them back when a
 * setting changes or a move fails.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
    // Elrivia's vital bars: laid out in a row or raised by a spacing, and matched to health's height.
    internal static class VitalBars
    {
        // The row's edges: 1198 wide.
        private const float RowLeft = -332f;
        /// <summary>
        /// With RowLeft at -332 the right edge comes to 866; the row math uses only the 1198 span
        /// between the two.
        /// </summary>
        private const float RowRight = RowLeft + 1198f;
        private const float RowBottom = 92f;
        private const float BarGap = 8f;                             // between bars

        // Elrivia's power gauge, moved along with the row.
        private const float ElriviaPowerX = 499f;
        private const float ElriviaPowerTop = 24f;

        private const float PowerSize = 64f;
        private const float SidebarsTop = 110f;
        private const float SidebarsHeight = 58f;
        private const float PowerGap = 8f;

        /// <summary>
        /// Resolved once by Setup. Health through gauges, and barRoot, barWidth and barHeight, are
        /// required, so AfterLayout uses them without null checks; barLabel, barNumber and power
        /// may stay null.
        /// </summary>
        private static FieldInfo health, stamina, eitr, gauges, barRoot, barHeight;
        private static FieldInfo barLabel, barNumber;
        private static FieldInfo power;
        /// <summary>
        /// Null means no gauge is moved; powerWas only means something while this is set.
        /// </summary>
        private static RectTransform movedPower;                     // the gauge that was moved
        private static Vector2 powerWas;                             // its own position, to put back
        private static MethodInfo barWidth;

        /// <summary>
        /// A bar's anchored x and y and its width as first seen, before this class changed any of
        /// them.
        /// </summary>
        private sealed class Original
        {
            internal float X, Y, Width;
        }

        // Each bar's position and width before it was moved, so a change of choice can put the bars
        // back first.
        private static readonly Dictionary<object, Original> originals = new Dictionary<object, Original>();

        // Each bar's own height before it was matched.
        private static readonly Dictionary<object, float> heights = new Dictionary<object, float>();

        /// <summary>
        /// Returns false and patches nothing when the HUD type, its Bar type, Gauges or any
        /// required field is missing. Every lookup happens before the patch, so the postfix never
        /// runs half-resolved. A layout change restores all bars at once, and the next Gauges pass
        /// lays them out under the new choice.
        /// </summary>
        internal static bool Setup(Harmony harmony)
        {
            System.Type hud = AccessTools.TypeByName("Elrivia.UI.HudView");
            System.Type barType = hud == null ? null
                : AccessTools.Inner(hud, "Bar") ?? AccessTools.TypeByName("Elrivia.UI.Bar");
            MethodInfo gaugesMethod = hud == null ? null : AccessTools.Method(hud, "Gauges");

            // Not this game's Elrivia --- leave well enough alone.
            if (barType == null || gaugesMethod == null) return false;

            health = AccessTools.Field(hud, "_hp");
            stamina = AccessTools.Field(hud, "_st");
            eitr = AccessTools.Field(hud, "_ei");
            gauges = AccessTools.Field(hud, "_gauges");
            power = AccessTools.Field(hud, "_power");
            barRoot = AccessTools.Field(barType, "Root");
            barWidth = AccessTools.Method(barType, "Width", new[] { typeof(float), typeof(float) });
            barHeight = AccessTools.Field(barType, "_h");
            // Each bar's label and number.
            barLabel = AccessTools.Field(barType, "_label");
            barNumber = AccessTools.Field(barType, "_val");
            if (barHeight == null || health == null || stamina == null || eitr == null || gauges == null
                || barRoot == null || barWidth == null)
                return false;

            harmony.Patch(gaugesMethod, postfix: new HarmonyMethod(typeof(VitalBars), nameof(AfterLayout)));
            VelviTraPlugin.BarsLayout.SettingChanged += (s, e) => Restore();
            VelviTraPlugin.BarsMatchHealth.SettingChanged += (s, e) => { if (!VelviTraPlugin.BarsMatchHealth.Value) RestoreHeights(); };
            return true;
        }

        private static RectTransform RootOf(object bar)
        {
            // Showing and MatchHeights treat null as nothing to do; Raise and PlaceInRow only get
            // bars that already passed Showing.
            return bar == null ? null : barRoot.GetValue(bar) as RectTransform;
        }

        private static bool Showing(object bar)
        {
            RectTransform root = RootOf(bar);
            // activeSelf is the object's own flag only, so a bar under an inactive parent still
            // counts as shown.
            return root != null && root.gameObject.activeSelf;
        }

        /// <summary>
        /// Harmony passes the HUD as __instance. Heights are matched first, so a row placement
        /// below reads the matched height.
        /// </summary>
        private static void AfterLayout(object __instance)
        {
            MatchHeights(__instance);

            bool row = VelviTraPlugin.BarsLayout.Value == VelviTraPlugin.BarsPlace.Row;
            float spacing = VelviTraPlugin.BarsSpacing.Value;

            // In a row the gauge moves too; otherwise it goes back where it was.
            if (row) MovePower(__instance);
            else RestorePower();

            // Nothing to undo if the bars stay put and nothing's asked of us, and no point doing its
            // work on them every pass otherwise.
            if (!row && Mathf.Approximately(spacing, 0f))
            {
                // Stacked with no spacing leaves the bars where Elrivia put them. Any earlier move
                // is undone once, and later passes return here without touching them.
                if (originals.Count > 0) Restore();
                return;
            }

            try
            {
                // The order here is health, stamina, eitr, then the gauges array, and it sets each
                // bar's left-to-right place in the row.
                shown.Clear();
                shown.Add(health.GetValue(__instance));
                shown.Add(stamina.GetValue(__instance));
                shown.Add(eitr.GetValue(__instance));
                System.Array more = gauges.GetValue(__instance) as System.Array;
                if (more != null) foreach (object g in more) shown.Add(g);
                shown.RemoveAll(bar => !Showing(bar));               // hidden bars count for nothing
                if (shown.Count == 0) return;

                if (!row)
                {
                    // Stacked, raised by their spacing --- their size and side untouched.
                    foreach (object bar in shown) Raise(bar, spacing);
                    return;
                }

                // Example with three shown bars: (1198 − 2 × 8) / 3 = 394 wide, at x -332, 70 and
                // 472, so the last one ends at 866, exactly RowRight. A single bar gets all 1198.
                float width = (RowRight - RowLeft - BarGap * (shown.Count - 1)) / shown.Count;
                for (int i = 0; i < shown.Count; i++)
                    PlaceInRow(shown[i], RowLeft + i * (width + BarGap), width, spacing);
            }
            catch (System.Exception fail)
            {
                // On any failure the bars are put back and both settings are reset to stacked with
                // no spacing, so later passes take the early return instead of failing again.
                VelviTraPlugin.Log.LogWarning("Could not move Elrivia's bars: " + fail.GetBaseException().Message);
                Restore();
                VelviTraPlugin.BarsLayout.Value = VelviTraPlugin.BarsPlace.Stacked;
                VelviTraPlugin.BarsSpacing.Value = 0f;
            }
        }

        // Health's the example --- everything else is brought to its height.
        private static void MatchHeights(object hud)
        {
            if (!VelviTraPlugin.BarsMatchHealth.Value) return;

            try
            {
                RectTransform healthRoot = RootOf(health.GetValue(hud));
                if (healthRoot == null) return;
                // Health's current height is the target; with no health root, nothing is resized.
                float height = healthRoot.sizeDelta.y;

                others.Clear();
                others.Add(stamina.GetValue(hud));
                others.Add(eitr.GetValue(hud));
                System.Array more = gauges.GetValue(hud) as System.Array;
                if (more != null) foreach (object g in more) others.Add(g);

                foreach (object bar in others)
                {
                    RectTransform root = RootOf(bar);
                    // Bars already at the target are skipped and never recorded. Only a bar's
                    // first seen height is kept, so a later pass never overwrites it with a
                    // matched one.
                    if (root == null || Mathf.Approximately(root.sizeDelta.y, height)) continue;
                    if (!heights.ContainsKey(bar)) heights[bar] = root.sizeDelta.y;
                    SetHeight(bar, root, height);
                }
            }
            catch (System.Exception fail)
            {
                VelviTraPlugin.Log.LogWarning("Could not resize Elrivia's bars: " + fail.GetBaseException().Message);
                RestoreHeights();
                VelviTraPlugin.BarsMatchHealth.Value = false;
            }
        }

        // The label and the number get the bar's height too.
        private static void SetHeight(object bar, RectTransform root, float height)
        {
            // The bar's own _h field is written alongside its rect so the two stay in step.
            root.sizeDelta = new Vector2(root.sizeDelta.x, height);
            barHeight.SetValue(bar, height);
            foreach (FieldInfo field in new[] { barLabel, barNumber })
            {
                // Either field may be null or may hold no Component; both cases are skipped.
                RectTransform rect = (field?.GetValue(bar) as Component)?.transform as RectTransform;
                if (rect != null) rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
            }
        }

        private static void RestoreHeights()
        {
            // Each recorded bar goes back to its first height through SetHeight, and bars whose
            // root is gone are skipped. Then all records are dropped, so the next matching pass
            // records afresh.
            foreach (KeyValuePair<object, float> h in heights)
            {
                RectTransform root = RootOf(h.Key);
                if (root != null) SetHeight(h.Key, root, h.Value);
            }
            heights.Clear();
        }

        private static void Remember(object bar, RectTransform root)
        {
            // Only the first call per bar records, so the values taken after a move never replace
            // the true originals.
            if (!originals.ContainsKey(bar))
                originals[bar] = new Original { X = root.anchoredPosition.x, Y = root.anchoredPosition.y,
                                                Width = root.sizeDelta.x };
        }

        // Writes the y only when it differs.
        private static void SetY(RectTransform root, float y)
        {
            // Skipping equal values keeps each pass from assigning anchoredPosition when nothing
            // moved.
            if (!Mathf.Approximately(root.anchoredPosition.y, y))
                root.anchoredPosition = new Vector2(root.anchoredPosition.x, y);
        }

        private static void Raise(object bar, float spacing)
        {
            RectTransform root = RootOf(bar);
            Remember(bar, root);
            // The offset is always taken from the recorded y, never the current one, so it doesn't
            // build up: y 10 with spacing 5 stays 15 on every pass.
            SetY(root, originals[bar].Y + spacing);
        }

        // x and width in the row's own coordinates.
        private static void PlaceInRow(object bar, float x, float width, float spacing)
        {
            RectTransform root = RootOf(bar);
            Remember(bar, root);
            // Called with x, then width, the same order Restore uses to put the recorded values
            // back.
            barWidth.Invoke(bar, new[] { (object)x, width });

            // Example: a bar 20 high with spacing 4 gives y = 92 − 20 − 4 = 68, written as -68; a
            // larger spacing makes it less negative and so higher.
            float y = RowBottom - root.sizeDelta.y - spacing;
            SetY(root, -y);                                          // anchored to the bottom
        }

        // The gauge is moved by a fixed offset from where it started.
        private static void MovePower(object hud)
        {
            // power is optional; with no field, or no RectTransform in it, the gauge is left
            // alone.
            RectTransform rect = power?.GetValue(hud) as RectTransform;
            if (rect == null) return;

            // Remembered once, since the restore has to put it back where it started.
            if (rect != movedPower)
            {
                // A different gauge object first sends the old one back, then the new one's
                // starting position is taken.
                RestorePower();
                movedPower = rect;
                powerWas = rect.anchoredPosition;
            }

            float height = 107f;
            // The target is always the start plus (499 − 124, 24 − 107) = (375, -83), so repeated
            // passes don't drift.
            Vector2 target = powerWas
                + new Vector2(ElriviaPowerX - 124f, ElriviaPowerTop - height);
            if (rect.anchoredPosition != target) rect.anchoredPosition = target;
        }

        private static void RestorePower()
        {
            if (movedPower != null) movedPower.anchoredPosition = powerWas;
            movedPower = null;
        }

        /// <summary>
        /// Scratch lists reused by MatchHeights and AfterLayout, and cleared at the start of each
        /// use.
        /// </summary>
        private static readonly List<object> others = new List<object>();
        private static readonly List<object> shown = new List<object>();

        /// <summary>
        /// Puts the gauge back, then each recorded bar's x, width and y, skipping bars whose root
        /// is gone. The records are then dropped, so the next move records afresh.
        /// </summary>
        private static void Restore()
        {
            RestorePower();
            foreach (KeyValuePair<object, Original> keep in originals)
            {
                RectTransform root = RootOf(keep.Key);
                if (root == null) continue;
                barWidth.Invoke(keep.Key, new[] { (object)keep.Value.X, keep.Value.Width });
                root.anchoredPosition = new Vector2(root.anchoredPosition.x, keep.Value.Y);
            }
            originals.Clear();
        }
    }
}
