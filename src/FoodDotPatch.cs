/*
 * Adds a coloured dot to inventory slots that hold food after each inventory grid refresh. The
 * postfix walks the grid's slot elements and looks up the item in each slot. It creates a dot once
 * per slot icon and reuses it, and hides it again when the slot no longer holds food or the
 * setting is off. ColourFor picks the colour from the item's health, stamina and eitr values, and
 * every dot shares one generated sprite.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VelviTra;

/// <summary>
/// A coloured dot in the bottom left of any food item in the inventory grid.
/// The colour goes by which of health, stamina and eitr the food restores
/// most, or the balanced colour when the two largest are close enough
/// together.
/// </summary>
[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
internal static class FoodDotPatch
{
    private const string DotName = "VelviTra_FoodDot";

    private static Sprite dot;

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the grid's private m_elements and
    /// m_inventory fields.
    /// </summary>
    private static void Postfix(System.Collections.Generic.List<InventoryElement> ___m_elements, Inventory ___m_inventory)
    {
        if (___m_elements == null) return;

        // Any failure stops the pass and is only logged.
        try
        {
            bool on = VelviTraPlugin.FoodDots.Value;
            foreach (InventoryElement element in ___m_elements)
            {
                if (element == null || element.m_icon == null)
                    continue;
                Transform dotT = element.m_icon.transform.Find(DotName);

                // With the setting off, item stays null, so the branch below hides every existing
                // dot.
                var item = on && ___m_inventory != null
                    ? ___m_inventory.GetItemAt(element.Position.x, element.Position.y) : null;
                if (item == null || !IsFood(item.m_shared))
                {
                    // The slot carries over between refreshes, so a dot left
                    // behind from a previous item has to come back off.
                    if (dotT != null && dotT.gameObject.activeSelf)
                        dotT.gameObject.SetActive(false);
                    continue;
                }

                Image img = dotT != null ? dotT.GetComponent<Image>() : Create(element.m_icon.transform);
                if (img == null) continue;
                if (!img.gameObject.activeSelf)
                    img.gameObject.SetActive(true);

                float size = VelviTraPlugin.FoodDotSize.Value;
                RectTransform rt = img.rectTransform;
                // The dot is always square, so checking the width is enough. Size and colour are
                // written only when they differ.
                if (rt.sizeDelta.x != size)
                    rt.sizeDelta = new Vector2(size, size);

                Color colour = ColourFor(item.m_shared);
                if (img.color != colour)
                    img.color = colour;
            }
        }
        catch (System.Exception e)
        {
            VelviTraPlugin.Log.LogWarning($"Food dots failed: {e.Message}");
        }
    }

    /// <summary>
    /// Only a consumable with at least one positive stat counts as food.
    /// </summary>
    private static bool IsFood(ItemDrop.ItemData.SharedData shared) =>
        shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
        && (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);

    private static Color ColourFor(ItemDrop.ItemData.SharedData shared)
    {
        float health = Mathf.Max(0f, shared.m_food);
        float stamina = Mathf.Max(0f, shared.m_foodStamina);
        float eitr = Mathf.Max(0f, shared.m_foodEitr);

        float top = Mathf.Max(health, Mathf.Max(stamina, eitr));
        // The sum minus the largest and the smallest leaves the middle value, which is the second
        // largest stat.
        float others = health + stamina + eitr - top - Mathf.Min(health, Mathf.Min(stamina, eitr));
        // Health 50 and stamina 40 with a balance of 25 give a bar of 50 × 0.75 = 37.5, and 40
        // meets it, so the food is balanced. With a balance of 10 the bar is 45, so health wins.
        if (top > 0f && others >= top * (1f - VelviTraPlugin.FoodDotBalance.Value / 100f))
            return VelviTraPlugin.BalancedDotColor.Value;

        // Ties go to eitr first, then health over stamina.
        if (top == eitr) return VelviTraPlugin.EitrDotColor.Value;
        // With a balance of zero or more, an exact tie at the top already counts as balanced
        // above.
        if (top == health) return VelviTraPlugin.HealthDotColor.Value;
        return VelviTraPlugin.StaminaDotColor.Value;
    }

    private static Image Create(Transform icon)
    {
        var go = new GameObject(DotName, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(icon, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.pivot = Vector2.zero;
        // Anchors and pivot sit at the icon's bottom-left corner, so the dot is placed 2 units in
        // from that corner.
        rt.anchoredPosition = new Vector2(2f, 2f);

        var img = go.GetComponent<Image>();
        img.sprite = Dot();
        // Clicks pass through the dot to the slot beneath.
        img.raycastTarget = false;
        return img;
    }

    private static Sprite Dot()
    {
        // Built once and cached, so every dot shares this sprite and its texture.
        if (dot != null) return dot;

        const int size = 32;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        float r = size / 2f;
        var centre = new Vector2(r, r);
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Alpha is 1 up to one unit inside the radius of 16 and fades to 0 at the radius.
            float distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), centre);
            float alpha = Mathf.Clamp01(r - distance); // the edge comes soft instead of in single pixels
            float shade = distance > r - 3f ? 0.35f : 1f; // a darker rim
            tex.SetPixel(x, y, new Color(shade, shade, shade, alpha));
        }
        tex.Apply();

        var pivot = new Vector2(0.5f, 0.5f);
        dot = Sprite.Create(tex, new Rect(0, 0, size, size), pivot);
        return dot;
    }
}
