/*
 * Moves the crafting window's style button in under the recipe card's favourite star and lifts the
 * style list above the other panels. Setup patches InventoryGui.UpdateRecipe with Place and, when
 * found, OnShowVariantSelection with RaiseDialog. On every refresh, Place takes the card that
 * CraftingText last recorded and spaces it once through MakeRoom. It then sizes and positions the
 * button from the star's world corners. CraftingText calls CardRebuilt after each rebuild, which
 * clears spacedCard so that the next Place spaces the fresh layout again.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VelviTra;

internal static class StyleButton
{
    static readonly Vector3[] corners = new Vector3[CornerCount];

    private const string FavoriteName = "Fav";
    private const float Width = 64f;
    private const float GapBelowFavorite = 6f;
    private const float GapBelowStyle = 6f;
    private const float SmallestShift = 0.5f;
    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that order, so
    /// index 3 is the star's bottom-right.
    /// </summary>
    private const int BottomRightCorner = 3;           // in corners[]
    private const int CornerCount = 4;
    private const float Middle = 0.5f;
    private const float Full = 1f;

    private const int AboveElriviaButtons = 2;

    static RectTransform spacedCard;    // the card already spaced; the patch runs on every refresh


    internal static void Setup(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)), postfix: new HarmonyMethod(typeof(StyleButton), nameof(Place)));

        // The variant list, raised above the panel it opens from.
        MethodInfo show = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.OnShowVariantSelection));
        if (show != null)
        {
            harmony.Patch(show, postfix: new HarmonyMethod(typeof(StyleButton), nameof(RaiseDialog)));
        }
    }


    // CraftingText rebuilds the whole card when a recipe card is built.
    internal static void CardRebuilt()
    {
        spacedCard = null;
    }


    // Snug under the favorite star rather than out at the far bottom edge, so it reads as
    // one group with it instead of hovering on its own.
    static void Place(InventoryGui __instance)
    {
        if (!VelviTraPlugin.StyleUnderFavorite.Value) { return; }

        Button button = __instance.m_variantButton;
        if (button == null || !button.gameObject.activeInHierarchy) { return; }

        RectTransform card = CraftingText.ShownCard;
        RectTransform fav = card != null ? card.Find(FavoriteName) as RectTransform : null;
        if (fav == null || !fav.gameObject.activeInHierarchy) { return; }

        // MakeRoom shifts children from wherever they currently are, so running it on every
        // refresh would push the rows down again each time; running it once per built card keeps
        // the gap fixed.
        if (spacedCard != card)
        {
            MakeRoom(card, fav);
            spacedCard = card;
        }

        RectTransform rt = (RectTransform)button.transform;

        // Sized in the star's units, scaled by the ratio of the two parents.
        float sx = fav.lossyScale.x / rt.lossyScale.x;
        float sy = fav.lossyScale.y / rt.lossyScale.y;

        // The star's own box, so the panel's stretched box cannot throw it off.
        fav.GetWorldCorners(corners);

        rt.anchorMin = rt.anchorMax = new Vector2(Middle, Middle);
        // With a top-right pivot, setting position puts the button's top-right corner 6 star units
        // below the star's bottom-right corner, with their right edges aligned.
        rt.pivot = new Vector2(Full, Full);
        rt.sizeDelta = new Vector2(Width * sx, fav.rect.height * sy);
        rt.position = corners[BottomRightCorner] + Vector3.down * GapBelowFavorite * fav.lossyScale.y;
        rt.SetAsLastSibling();
    }


    // Make room under the favorite for the style button: everything below the star moves
    // down just far enough, and the card grows by the same.
    static void MakeRoom(RectTransform card, RectTransform favorite)
    {
        // Each child's anchoredPosition.y is treated as its top edge, with y growing upward.
        // Example: a star with top -10 and height 20 has its bottom at -30, so want is -30 - 6 -
        // 20 - 6 = -62.
        float favoriteTop = favorite.anchoredPosition.y;
        float favoriteBottom = favoriteTop - favorite.rect.height;
        float want = favoriteBottom - GapBelowFavorite - favorite.rect.height - GapBelowStyle;

        float lowest = float.NegativeInfinity;
        foreach (Transform child in card)
        {
            if (child == favorite) { continue; }
            if (child is not RectTransform rt || !rt.gameObject.activeSelf) { continue; }
            if (rt.anchoredPosition.y >= favoriteBottom) { continue; }   // not below the star

            lowest = Mathf.Max(lowest, rt.anchoredPosition.y);
        }

        float extra = lowest - want;
        // Continuing the example, a first active row below the star at -40 gives extra 22. Nothing
        // moves when no active row sits below the star or when the shift would be under half a
        // unit.
        if (float.IsNegativeInfinity(lowest) || extra < SmallestShift) { return; }

        foreach (Transform child in card)
        {
            if (child == favorite) { continue; }
            if (child is not RectTransform rt) { continue; }
            if (rt.anchoredPosition.y >= favoriteBottom) { continue; }  // not below the star

            rt.anchoredPosition -= new Vector2(0f, extra);
        }

        card.sizeDelta += new Vector2(0f, extra);
    }


    // Out in front of everything else, for the same reason the tooltips are.
    static void RaiseDialog(InventoryGui __instance)
    {
        if (!VelviTraPlugin.StyleUnderFavorite.Value || __instance.m_variantDialog == null) { return; }

        GameObject root = __instance.m_variantDialog.gameObject;
        Transform inParent = root.transform.parent;
        Canvas panel = inParent != null ? inParent.GetComponentInParent<Canvas>() : null;
        if (panel == null) { return; }

        Canvas canvas = root.GetComponent<Canvas>();
        if (canvas == null) { canvas = root.AddComponent<Canvas>(); }

        // A Canvas that does its own sorting needs its own GraphicRaycaster for the list's buttons
        // to receive clicks.
        if (root.GetComponent<GraphicRaycaster>() == null) { root.AddComponent<GraphicRaycaster>(); }

        canvas.overrideSorting = true;
        // Example: a root canvas at order 10 puts the list at 12, drawn over sibling canvases
        // whatever their place in the hierarchy.
        canvas.sortingOrder = panel.rootCanvas.sortingOrder + AboveElriviaButtons;
    }
}
