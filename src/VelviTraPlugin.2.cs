/*
 * Scales, wraps and rearranges the text of another mod's recipe card and recipe list, and keeps
 * the game's tooltips drawn above all panels. TooltipLayer works alone: each LateUpdate it reads
 * the game's private static tooltip field and lifts the shown tooltip's child canvases.
 * CraftingText patches the card's Build and Reqs, the list's Section and
 * InventoryGui.UpdateRecipe, all found by name, and Setup returns false before patching when the
 * card type, its root field or Build is missing. AfterBuild records the showing card and
 * AfterRequirements the card whose requirements were filled, and AfterVanillaRecipe uses both. The
 * resized table keeps every text scaled only once.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace VelviTra;

internal sealed class TooltipLayer : MonoBehaviour
{
    private const int AboveEverythingUnder = 1;

    /// <summary>
    /// The private static field is read directly every frame, so whichever tooltip object the game
    /// is showing gets picked up without patching it.
    /// </summary>
    static readonly AccessTools.FieldRef<GameObject> shown =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    // Every canvas right under the shown tooltip goes one above the highest it sits inside.
    void LateUpdate()
    {
        if (!VelviTraPlugin.TooltipsOnTop.Value) { return; }

        GameObject tooltip = shown();
        if (tooltip == null || !tooltip.activeInHierarchy) { return; }

        // Example: a root canvas at order 5 holding a nested overriding canvas at 20 gives order
        // 21.
        int order = HighestAbove(tooltip.transform) + AboveEverythingUnder;
        foreach (Transform child in tooltip.transform)
        {
            Canvas canvas = child.GetComponent<Canvas>();
            // Each child without a Canvas is given one, so that it can carry its own sorting
            // order.
            if (canvas == null) { canvas = child.gameObject.AddComponent<Canvas>(); }

            if (!canvas.overrideSorting || canvas.sortingOrder != order)
            {
                canvas.overrideSorting = true;
                canvas.sortingOrder = order;
            }
        }
    }

    // Highest sorting order among every Canvas the tooltip sits inside, itself included.
    private static int HighestAbove(Transform tooltip)
    {
        int highest = int.MinValue;
        for (Transform node = tooltip; node != null; node = node.parent)
        {
            Canvas c = node.GetComponent<Canvas>();
            if (c == null) { continue; }
            // A nested canvas without overrideSorting draws at its parent's order, so only
            // overriding and root canvases are counted.
            if (!c.overrideSorting && !c.isRootCanvas) { continue; }

            highest = Mathf.Max(highest, c.sortingOrder);
        }
        return highest == int.MinValue ? 0 : highest;
    }
}

internal static class CraftingText
{
    private const float SmallestTextScale = 0.75f;
    /// <summary>
    /// This half-unit tolerance is both the smallest growth worth applying and the margin that
    /// separates rows truly below a text from rows level with it.
    /// </summary>
    private const float SmallestGrowth = 0.5f;

    private const float TextGap = 4f;
    private const string DescriptionName = "Desc";     // Elrivia's DetailCard
    private const string TypeName = "Type";
    private const string RecipeNameName = "Name";
    private const string UpgradeLineName = "VelviTra_UpgradeTo";

    private const float UpgradeLineHeight = 18f;
    private const float UpgradeLineGap = 4f;
    private const float UpgradeFontSize = 14f;
    private const float DetailsAboveRequires = 20f;

    /// <summary>
    /// Only cardRoot is required by Setup. The others may be null, and their uses either check for
    /// that or are patched only when found.
    /// </summary>
    private static FieldInfo cardRoot;
    private static FieldInfo cardRequirements;
    private static FieldInfo cardRequiresLabel;
    private static FieldInfo cardView;
    private static FieldInfo listContent;

    /// <summary>
    /// Marks texts whose font size already includes the scale. Keys are held weakly, so recording a
    /// text does not keep it alive after its card is destroyed.
    /// </summary>
    private static readonly ConditionalWeakTable<TMP_Text, object> resized = new ConditionalWeakTable<TMP_Text, object>();

    // So the style button sits under the card that is showing.
    internal static RectTransform ShownCard => shownCard;
    static RectTransform shownCard;
    static object shownCardObject;      // the same card, for showing the upgrade line in it
    static object requirementsCard;     // the one that is showing, for the station chip in it

    internal static bool Setup(Harmony harmony)
    {
        Type detailCard = AccessTools.TypeByName("Elrivia.UI.DetailCard");
        Type recipeView = AccessTools.TypeByName("Elrivia.UI.RecipeView");
        if (detailCard == null) { return false; }

        cardRoot = AccessTools.Field(detailCard, "_root");
        cardRequirements = AccessTools.Field(detailCard, "_reqs");
        cardRequiresLabel = AccessTools.Field(detailCard, "_reqLabel");
        cardView = AccessTools.Field(detailCard, "_view");

        MethodInfo build = AccessTools.Method(detailCard, "Build");
        MethodInfo reqs = AccessTools.Method(detailCard, "Reqs");
        // Without Reqs, requirements are not resized by that patch, and the upgrade line is placed
        // only from AfterVanillaRecipe.
        if (cardRoot == null || build == null) { return false; }

        harmony.Patch(build, postfix: new HarmonyMethod(typeof(CraftingText), nameof(AfterBuild)));
        if (reqs != null)
        {
            harmony.Patch(reqs, postfix: new HarmonyMethod(typeof(CraftingText), nameof(AfterRequirements)));
        }

        listContent = recipeView != null ? AccessTools.Field(recipeView, "_content") : null;
        MethodInfo listSection = recipeView != null ? AccessTools.Method(recipeView, "Section") : null;
        if (listContent != null && listSection != null)
        {
            harmony.Patch(listSection, postfix: new HarmonyMethod(typeof(CraftingText), nameof(AfterSection)));
        }

        // After vanilla's own recipe update, for the parts of the window left to it.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)),
                      postfix: new HarmonyMethod(typeof(CraftingText), nameof(AfterVanillaRecipe)));

        return true;
    }


    static RectTransform RootOf(object card)
    {
        return cardRoot.GetValue(card) as RectTransform;
    }

    // After Elrivia builds its recipe card: resize its text, remember it as the one showing,
    // and let long text wrap
    static void AfterBuild(object __instance)
    {
        RectTransform root = RootOf(__instance);
        if (root == null) { return; }

        // Resize runs before Grow so that heights are measured at the scaled font size.
        Resize(root);

        shownCard = root;
        shownCardObject = __instance;
        StyleButton.CardRebuilt();          // the whole card was rebuilt - the star is back in its own place

        if (!VelviTraPlugin.WrapCraftingText.Value) { return; }

        // The Type text loses its line limit before Grow measures it, so its preferred height
        // covers every wrapped line.
        Unlimit(Child(root, TypeName));

        FitCutText(root);
        // Type is grown before Desc, so any rows Type pushes down are already in place when Desc
        // measures its own room.
        Grow(root, Child(root, TypeName));
        Grow(root, Child(root, DescriptionName));
    }

    // The text of the direct child with this name
    static TMP_Text Child(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name) { return child.GetComponent<TMP_Text>(); }
        }
        return null;
    }

    // Wrapped, and never cut off
    static void Unlimit(TMP_Text text)
    {
        if (text == null) { return; }

        text.textWrappingMode = TextWrappingModes.Normal;
        text.maxVisibleLines = int.MaxValue;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    // The upgrade level's cost, as a highlighted line under Requires, copied from vanilla's craft type text
    static void PlaceUpgradeLine(object card, TMP_Text vanilla)
    {
        // Any missing field or text leaves the card untouched.
        TMP_Text requires = cardRequiresLabel?.GetValue(card) as TMP_Text;
        RectTransform view = cardView?.GetValue(card) as RectTransform;
        if (requires == null || view == null || vanilla == null) { return; }

        Transform root = requires.rectTransform.parent;
        TMP_Text line = root.Find(UpgradeLineName)?.GetComponent<TMP_Text>();

        // The line shows only on the upgrade tab, and only while the vanilla craft type text is
        // active and non-empty.
        bool upgrading = InventoryGui.instance != null
                         && InventoryGui.instance.InUpradeTab()
                         && vanilla.gameObject.activeSelf
                         && !string.IsNullOrEmpty(vanilla.text);

        if (line == null && !upgrading) { return; }   // built lazily, the first time an upgrade tab is open

        if (line == null) { line = MakeUpgradeLine(card, root, requires); }

        // Each property is written only when it differs, so repeated recipe updates leave
        // unchanged text alone.
        if (line.gameObject.activeSelf != upgrading) { line.gameObject.SetActive(upgrading); }
        if (upgrading && line.text != vanilla.text) { line.text = vanilla.text; }
        if (upgrading && line.color != vanilla.color) { line.color = vanilla.color; }

        Vector2 at = requires.rectTransform.anchoredPosition;
        // Anchored y grows upward. Example: Requires at y 100 puts the line at 122.
        float lineY = at.y + UpgradeLineHeight + UpgradeLineGap;
        if (upgrading && line.rectTransform.anchoredPosition != new Vector2(at.x, lineY))
        {
            line.rectTransform.anchoredPosition = new Vector2(at.x, lineY);
        }

        // the details start above the line while it shows, and above Requires otherwise
        float details = (upgrading ? lineY : at.y) + DetailsAboveRequires;
        if (!Mathf.Approximately(view.offsetMin.y, details))
        {
            view.offsetMin = new Vector2(view.offsetMin.x, details);
        }
    }

    static TMP_Text MakeUpgradeLine(object card, Transform parent, TMP_Text requires)
    {
        GameObject go = new(UpgradeLineName, typeof(RectTransform));
        // The line is created inactive and parented without keeping its world position, so it
        // lives in card space and stays hidden until PlaceUpgradeLine turns it on.
        go.SetActive(false);
        go.transform.SetParent(parent, false);

        TextMeshProUGUI line = go.AddComponent<TextMeshProUGUI>();
        line.font = requires.font;
        line.fontSharedMaterial = requires.fontSharedMaterial;
        line.fontSize = UpgradeFontSize * VelviTraPlugin.CraftingTextScale.Value;
        line.textWrappingMode = TextWrappingModes.NoWrap;
        line.overflowMode = TextOverflowModes.Overflow;
        line.alignment = TextAlignmentOptions.MidlineLeft;
        line.raycastTarget = false;
        resized.Add(line, null);          // built at its final size: no resize pass, and no doubling

        RectTransform align = requires.rectTransform;
        // Copying the anchors and pivot from Requires makes the line's anchoredPosition, set in
        // PlaceUpgradeLine, measure from the same reference as the label's.
        line.rectTransform.anchorMin = align.anchorMin;
        line.rectTransform.anchorMax = align.anchorMax;
        line.rectTransform.pivot = align.pivot;
        RectTransform reqsRt = cardRequirements?.GetValue(card) as RectTransform;
        // The line takes the width of the requirements area, or the Requires label's width when
        // that area is not found.
        float width = reqsRt != null ? reqsRt.sizeDelta.x : align.sizeDelta.x;
        line.rectTransform.sizeDelta = new Vector2(width, UpgradeLineHeight);

        return line;
    }

    // The station chip, only on the card whose requirements are currently showing.
    static void ShowStation()
    {
        // The reqs == null test after the type check catches a destroyed Unity object, which
        // Unity's == reports as null.
        if (requirementsCard == null
            || cardRequirements?.GetValue(requirementsCard) is not RectTransform reqs || reqs == null
            || !reqs.gameObject.activeInHierarchy)
        { return; }

        // A failure logs only the innermost exception's message, and the recipe update that called
        // this goes on.
        try
        {
            StationChip.Show(requirementsCard, reqs, cardRequiresLabel?.GetValue(requirementsCard) as TMP_Text);
        }
        catch (Exception e)
        {
            VelviTraPlugin.Log.LogWarning("Could not show the station requirement: " + e.GetBaseException().Message);
        }
    }

    // Runs right after the vanilla UpdateRecipe body: what is there is what is showing
    static void AfterVanillaRecipe(InventoryGui __instance)
    {
        TMP_Text craftType = __instance.m_itemCraftType;
        if (craftType == null) { return; }

        bool elriviaShows = shownCard != null && shownCard.gameObject.activeInHierarchy;
        // The vanilla craft type text is hidden while the card shows, because its content appears
        // in the upgrade line instead. It comes back once no card shows. Example: enabled true
        // with the card showing makes both sides equal, so it is set false.
        if (craftType.enabled == elriviaShows) { craftType.enabled = !elriviaShows; }   // never redraw what is already as wanted

        // ShowStation runs even with no card showing, since it makes its own checks.
        ShowStation();

        if (!elriviaShows) { return; }

        try
        {
            PlaceUpgradeLine(shownCardObject, craftType);
        }
        catch (Exception e)
        {
            VelviTraPlugin.Log.LogWarning("Could not show the upgrade line: " + e.GetBaseException().Message);
            // Clearing shownCard stops this method and StyleButton.Place, which reads ShownCard,
            // from using that card until the next Build sets it again. The vanilla text is
            // re-enabled on the next update.
            shownCard = null;
        }
    }

    // After the card's requirements are filled in
    static void AfterRequirements(object __instance)
    {
        // Falls back to the card root when the requirements field is missing or does not hold a
        // Component.
        Component reqs = cardRequirements?.GetValue(__instance) as Component ?? RootOf(__instance);
        if (reqs == null) { return; }

        requirementsCard = __instance;

        Resize(reqs);
        if (VelviTraPlugin.WrapCraftingText.Value) { FitCutText(reqs); }

        // The upgrade level's cost moves to a highlighted line under Requires.
        InventoryGui inv = InventoryGui.instance;
        if (inv == null || inv.m_itemCraftType == null) { return; }

        try
        {
            PlaceUpgradeLine(__instance, inv.m_itemCraftType);
        }
        catch (Exception e)
        {
            VelviTraPlugin.Log.LogWarning("Could not show the upgrade line: " + e.GetBaseException().Message);
        }
    }

    // A section of the recipe list
    static void AfterSection(object __instance)
    {
        Component section = listContent.GetValue(__instance) as Component;
        if (section == null) { return; }

        Resize(section);
        if (!VelviTraPlugin.WrapCraftingText.Value) { return; }

        // Inactive texts are included. Only Name texts not yet auto-sizing are fitted, which also
        // keeps a second pass from fitting them again.
        foreach (TMP_Text text in section.GetComponentsInChildren<TMP_Text>(true))
        {
            if (text.name == RecipeNameName && !text.enableAutoSizing) { Fit(text); }
        }
    }

    // Each piece of text is scaled exactly once, however often it is seen again
    static void Resize(Component root)
    {
        float scale = VelviTraPlugin.CraftingTextScale.Value;
        // At a scale of 1 nothing is recorded, so texts stay free to be scaled by a later pass at
        // another scale.
        if (Mathf.Approximately(scale, 1f)) { return; }

        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            // Example: scale 0.8 turns a size-20 font into 16 on the first pass; later passes find
            // the text here and leave it at 16. Auto-sizing limits are scaled as well, because
            // they decide the drawn size.
            if (resized.TryGetValue(text, out _)) { continue; }   // seen before

            resized.Add(text, null);
            text.fontSize *= scale;
            if (text.enableAutoSizing)
            {
                text.fontSizeMax *= scale;
                text.fontSizeMin *= scale;
            }
        }
    }

    // A copy of scaled texts, such as the station chip, counts as scaled wherever its original does
    internal static void KeepScaled(Component original, Component copy)
    {
        TMP_Text[] from = original.GetComponentsInChildren<TMP_Text>(true), to = copy.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < from.Length && i < to.Length; i++)
        {
            if (resized.TryGetValue(from[i], out _)) { resized.AddOrUpdate(to[i], null); }
        }
    }

    // Text that would be cut off with an ellipsis is fitted instead
    static void FitCutText(Component root)
    {
        foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            // Only ellipsis-cut text is changed, and auto-sizing text is skipped, so text that Fit
            // has already handled is left alone on later passes.
            if (text.overflowMode != TextOverflowModes.Ellipsis || text.enableAutoSizing) { continue; }

            Fit(text);
        }
    }

    // Wraps, and shrinks to no less than three quarters of its size
    static void Fit(TMP_Text text)
    {
        float textSize = text.fontSize;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.maxVisibleLines = int.MaxValue;
        text.fontSizeMax = textSize;
        // Example: a size-20 font auto-sizes between 15 and 20. Turning auto-sizing on also makes
        // later FitCutText and AfterSection passes skip this text.
        text.fontSizeMin = textSize * SmallestTextScale;
        text.enableAutoSizing = true;
    }

    // Makes the text as tall as it needs, pushing every row below it down by no more than
    // that, so its own gap is not widened, and growing the card by the same
    static void Grow(RectTransform root, TMP_Text text)
    {
        if (text == null) { return; }

        RectTransform rt = text.rectTransform;

        // A height of 0 asks TextMeshPro for the preferred height at the rect's width, that is,
        // with the text wrapped to that width.
        float needed = text.GetPreferredValues(text.text, rt.rect.width, 0f).y;
        float top = rt.anchoredPosition.y;
        // room starts as the text's own height and shrinks to the distance to the nearest row
        // below. Rows within half a unit of the text's top count as level with it.
        float room = rt.rect.height;

        foreach (Transform child in root)
        {
            if (child == rt) { continue; }
            if (child is not RectTransform below || !below.gameObject.activeSelf) { continue; }

            if (below.anchoredPosition.y < top - SmallestGrowth)
            {
                room = Mathf.Min(room, top - below.anchoredPosition.y);
            }
        }

        // Example: needed 40, height 20 and the next row 30 below give room 20 and extra 40 + 4 -
        // 20 = 24. Rows below move down 24, the text grows by 20 and the card by 24.
        float extra = needed + TextGap - room;
        if (extra < SmallestGrowth) { return; }

        foreach (Transform child in root)
        {
            if (child == rt) { continue; }
            if (child is not RectTransform below) { continue; }

            if (below.anchoredPosition.y < top - SmallestGrowth)
            {
                below.anchoredPosition -= new Vector2(0f, extra);
            }
        }

        if (needed > rt.rect.height)
        {
            rt.sizeDelta += new Vector2(0f, needed - rt.rect.height);
        }
        root.sizeDelta += new Vector2(0f, extra);
    }
}
