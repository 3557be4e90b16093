/*
 * After each Tick of another mod's HUD, hides its left and right hint panels as the settings ask,
 * and can move its food row to sit on the left hints. Setup needs Tick and both hint fields. The
 * food row, pool, buff root and hint placeholder fields are optional, and a missing one just skips
 * its step. The food row's first anchors and position are remembered, so choosing another
 * placement puts it back.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
    internal static class HudLayout
    {
        private const int BottomLeft = 0;
        private const int TopLeft = 1;
        /// <summary>
        /// Runs on every Tick, so the hint panels are hidden again on each pass while the settings
        /// ask. A failure is logged and the tick goes on.
        /// </summary>
        private static void AfterHud(object __instance)
        {
            try
            {
                RectTransform leftHints = hintsLeftField.GetValue(__instance) as RectTransform;
                RectTransform rightHints = hintsRightField.GetValue(__instance) as RectTransform;
                // The placeholder field is optional and is only hidden together with the right
                // hints.
                RectTransform rightPlace = hintsPlaceField == null ? null : hintsPlaceField.GetValue(__instance) as RectTransform;
                Hide(leftHints, !VelviTraPlugin.ShowLeftHints.Value);
                Hide(rightHints, !VelviTraPlugin.ShowRightHints.Value);
                if (!VelviTraPlugin.ShowRightHints.Value) Hide(rightPlace, true);
                PlaceFood(__instance, leftHints);
            }
            catch (System.Exception e)
            {
                VelviTraPlugin.Log.LogWarning("Elrivia HUD tweak failed: " + e.Message);
            }
        }
        private static void Hide(RectTransform rect, bool hide)
        {
            // Only ever deactivates, and only while still active; a false hide does nothing.
            if (hide && rect != null && rect.gameObject.activeSelf) rect.gameObject.SetActive(false);
        }
        private static void PlaceFood(object hud, RectTransform hints)
        {
            RectTransform row = foodRowField == null ? null : foodRowField.GetValue(hud) as RectTransform;
            if (row == null) return;
            // The move needs the left hints panel; with no panel or another placement, a row moved
            // earlier is restored.
            if (VelviTraPlugin.FoodPosition.Value == VelviTraPlugin.FoodPlace.BottomLeft && hints != null)
            {
                // Recorded once per row object, so the values taken after a move never replace the
                // originals.
                if (movedRow != row)
                {
                    movedRow = row;
                    rowPosition = row.anchoredPosition;
                    rowAnchorMin = row.anchorMin;
                    rowAnchorMax = row.anchorMax;
                }
                if (foodPoolField != null && buffRootField != null && foodPoolField.GetValue(hud) is System.Collections.IList pool)
                {
                    // Active buffs are packed left to right 54 apart, whatever their slot in the
                    // pool: three shown give x 0, 54 and 108. Inactive ones take no slot.
                    int shown = 0;
                    foreach (object buff in pool)
                    {
                        RectTransform rect = buff == null ? null : buffRootField.GetValue(buff) as RectTransform;
                        if (rect == null || !rect.gameObject.activeSelf) continue;
                        Vector2 target = new Vector2(shown * 54f, 0f);
                        if (rect.anchoredPosition != target) rect.anchoredPosition = target;
                        shown++;
                    }
                }
                // Unity returns corners as bottom-left, top-left, top-right, bottom-right. With
                // the hints shown, the row sits on their top-left, lifted by FoodGap in the row
                // parent's space; with them hidden it takes their bottom-left, with no lift.
                hints.GetWorldCorners(corners);
                Vector3 anchor = hints.gameObject.activeSelf ? corners[TopLeft] : corners[BottomLeft];
                Vector3 lift = row.parent == null ? Vector3.zero
                    : row.parent.TransformVector(new Vector3(0f, VelviTraPlugin.FoodGap.Value, 0f));
                if (!hints.gameObject.activeSelf) lift = Vector3.zero;
                Vector3 wanted = anchor + lift;
                row.GetWorldCorners(rowCorners);
                // The row's bottom-left is moved onto the target in world space, keeping its
                // depth. Moves under 0.01 units (0.0001 squared) are skipped, so the row isn't
                // rewritten every tick.
                Vector3 move = wanted - rowCorners[BottomLeft];
                move.z = 0f;
                if (move.sqrMagnitude > SmallestMoveSquared) row.position += move;
            }
            else if (movedRow == row)
            {
                // Anchors are set before anchoredPosition so the recorded values undo the
                // world-space move; clearing movedRow lets the next move record afresh.
                row.anchorMin = rowAnchorMin;
                row.anchorMax = rowAnchorMax;
                row.anchoredPosition = rowPosition;
                movedRow = null;
            }
        }
        /// <summary>
        /// Reused corner buffers, so GetWorldCorners allocates nothing per tick.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        private static readonly Vector3[] rowCorners = new Vector3[4];
        private static FieldInfo foodRowField;
        private static FieldInfo foodPoolField;
        private static FieldInfo buffRootField;
        private static FieldInfo hintsLeftField;
        private static FieldInfo hintsRightField;
        private static FieldInfo hintsPlaceField;
        private static RectTransform movedRow;
        private static Vector2 rowPosition;
        private static Vector2 rowAnchorMin;
        private static Vector2 rowAnchorMax;
        private const float SmallestMoveSquared = 0.0001f;
        internal static bool Setup(Harmony harmony)
        {
            System.Type hud = AccessTools.TypeByName("Elrivia.UI.HudView");
            // The buff type is found by its nested name with '+', so its Root field can be read
            // from the pool's items.
            System.Type buff = AccessTools.TypeByName("Elrivia.UI.HudView+Buff");
            MethodInfo tick = hud == null ? null : AccessTools.Method(hud, "Tick");
            if (tick == null) return false;
            foodRowField = AccessTools.Field(hud, "_foodRow");
            foodPoolField = AccessTools.Field(hud, "_foodPool");
            buffRootField = buff == null ? null : AccessTools.Field(buff, "Root");
            hintsLeftField = AccessTools.Field(hud, "_hintsL");
            hintsRightField = AccessTools.Field(hud, "_hintsR");
            hintsPlaceField = AccessTools.Field(hud, "_hintsPlace");
            if (hintsLeftField == null || hintsRightField == null) return false;
            harmony.Patch(tick, postfix: new HarmonyMethod(typeof(HudLayout), nameof(AfterHud)));
            return true;
        }
    }
}
