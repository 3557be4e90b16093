/*
 * Each test reruns itself in a separate process through Play.Elsewhere, starts the game with the
 * Elrivia mod, and checks how VelviTra's tooltip settings change what the player sees: pinning a
 * tooltip to compare items, lifting game tooltips above nearby canvases, and using Elrivia's item
 * tooltip on trader rows. The tests hover elements with PointAt, which moves the pointer and then
 * runs frames. They change settings mid-play with Play.Set and check that each feature goes away
 * when it is switched off. The helpers find the pinned tip by its object name and read its name
 * text and the corners of its "card" child.
 */
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

public class TooltipTests
{
    private static RectTransform Pinned => Play.Shown("VelviTra_PinnedTip");

    // Moves the pointer onto the middle of the rect.
    private static void PointAt(Transform rect)
    {
        var corners = new Vector3[4];
        ((RectTransform)rect).GetWorldCorners(corners);
        // Corners 0 and 2 are bottom-left and top-right, so their midpoint is the centre: corners
        // at (10,20) and (50,60) give (30,40).
        Host.Point((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f);
        // Two frames run before returning, so callers read the tooltip only after both have run.
        Host.Frame();
        Host.Frame();
    }

    /// <summary>
    /// Grid children follow slot order; slot 0 holds the first item picked up.
    /// </summary>
    private static Transform Slot(int x) => InventoryGui.instance.m_playerGrid.m_gridRoot.GetChild(x);

    private static string Name(RectTransform tip) => tip.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Name").text;

    private static Vector3[] Corners(RectTransform tip)
    {
        var corners = new Vector3[4];
        ((RectTransform)tip.Find("card")).GetWorldCorners(corners);
        return corners;
    }

    [Fact]
    public void The_pin_key_keeps_a_tooltip_to_compare()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        Play.PickUp("SwordIron", "Honey");
        InventoryGui.instance.Show(null);
        Host.Frame();
        PointAt(Slot(0));
        RectTransform live = Play.Shown("elrivia-tooltip");
        Assert.Equal("Compare: E", live.Find("keys").GetComponentsInChildren<TMP_Text>().Last().text);
        Host.Frame(KeyCode.E);
        Host.Frame();
        // The pin key compares the item instead of equipping it.
        Assert.False(Play.Me.IsItemEquiped(Play.Me.GetInventory().GetItemAt(0, 0)));
        Assert.Equal("item_swordiron", Name(Pinned));
        Assert.Equal(Corners(live)[0].x - 8f, Corners(Pinned)[3].x);
        Assert.Equal(Corners(live)[1].y, Corners(Pinned)[1].y);

        PointAt(Slot(1));
        Assert.Equal(("item_swordiron", "item_honey"), (Name(Pinned), Name(live)));
        Host.Frame(KeyCode.E);
        Host.Frame();
        // Pinning a different item replaces the pin rather than adding a second one.
        Assert.Equal("item_honey", Assert.Single(Object.FindObjectsOfType<RectTransform>(), r => r.name == "VelviTra_PinnedTip").GetComponentsInChildren<TMP_Text>()[0].text);
        // Pressing again over the item that is already pinned removes the pin.
        Host.Frame(KeyCode.E);
        Host.Frame();
        Assert.Null(Pinned);

        // Honey is pinned again, then the key is pressed with the pointer away from the slots,
        // which also clears the pin.
        Host.Frame(KeyCode.E);
        Host.Point(0f, 0f);
        Host.Frame();
        Host.Frame(KeyCode.E);
        Host.Frame();
        Assert.Null(Pinned);

        Host.Point(40f, 1000f);
        // The inventory is moved to x = 60, so the pin opens on the right: its left edge is 8
        // units past the live card's right edge.
        InventoryGui.instance.m_playerGrid.m_gridRoot.parent.parent.position = new Vector3(60f, 1000f);
        PointAt(Slot(0));
        Host.Frame(KeyCode.E);
        Host.Frame();
        Assert.Equal(Corners(live)[2].x + 8f, Corners(Pinned)[0].x);
        // Closing the inventory takes the pin with it.
        InventoryGui.instance.Hide();
        Host.Frame();
        Assert.Null(Pinned);

        Play.Set("Tooltips", "PinKey", new KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftControl));
        InventoryGui.instance.Show(null);
        PointAt(Slot(0));
        // The key hint follows the rebound shortcut.
        Assert.Equal("Compare: Ctrl + RMB", live.Find("keys").GetComponentsInChildren<TMP_Text>().Last().text);
        Host.Frame(KeyCode.LeftControl, KeyCode.Mouse1);
        Host.Frame();
        Assert.NotNull(Pinned);
        // Turning pinning off removes a pin that is already shown and restores the game's drop
        // hint.
        Play.Set("Tooltips", "PinToCompare", false);
        Host.Frame();
        Assert.Null(Pinned);
        Assert.Equal("Drop: Ctrl + LMB", live.Find("keys").GetComponentsInChildren<TMP_Text>().Last().text);
        Play.Set("Tooltips", "PinKey", new KeyboardShortcut(KeyCode.E));
        // With pinning off, E reaches the game and equips the item.
        Host.Frame(KeyCode.E);
        Assert.True(Play.Me.IsItemEquiped(Play.Me.GetInventory().GetItemAt(0, 0)));
        Assert.DoesNotContain("tooltips can't be pinned", Play.Log);
    }

    [Fact]
    public void Game_tooltips_draw_above_the_canvases_around_them()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        PointAt(Play.Shown("piece_bed"));
        Transform tooltip = Play.Shown("Pieces").Find("Tooltip");
        Assert.Equal(2, tooltip.childCount);
        // Both tooltip children get a sorting override at order 21.
        Assert.All(tooltip.Cast<Transform>(), child => Assert.Equal((true, 21), (child.GetComponent<Canvas>().overrideSorting, child.GetComponent<Canvas>().sortingOrder)));

        Play.Set("Tooltips", "AboveElriviaWindows", false);
        // The pointer leaves and returns so the tooltip is built again under the new setting.
        Host.Point(0f, 0f);
        Host.Frame();
        PointAt(Play.Shown("piece_bed"));
        Assert.All(Play.Shown("Pieces").Find("Tooltip").Cast<Transform>(), child => Assert.Null(child.GetComponent<Canvas>()));
    }

    [Fact]
    public void Trader_rows_show_Elrivias_item_tooltip()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        Trader haldor = Object.FindObjectsOfType<Trader>().Single();
        haldor.Interact(Play.Me);
        Transform[] rows = Play.Shown("list").Cast<Transform>().ToArray();
        PointAt(rows[1]);
        RectTransform tip = Play.Shown("elrivia-tooltip");
        Assert.Equal("item_coal", Name(tip));
        // Rows 1 and 2 are checked for stack sizes 1 and 5, and the game's own tooltip must stay
        // hidden.
        Assert.EndsWith("Stack: 1", tip.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Stats").text);
        PointAt(rows[2]);
        Assert.EndsWith("Stack: 5", tip.GetComponentsInChildren<TMP_Text>().First(t => t.name == "Stats").text);
        Assert.Null(Play.Shown("Tooltip"));

        Play.Set("Tooltips", "TraderTooltips", false);
        // The store is reopened so its rows pick up the disabled setting, and the game's tooltip
        // shows instead.
        StoreGui.instance.Hide();
        haldor.Interact(Play.Me);
        PointAt(Play.Shown("list").GetChild(1));
        Assert.Null(Play.Shown("elrivia-tooltip"));
        Assert.Equal("item_coal", Play.Shown("Tooltip").Find("Text").GetComponent<TMP_Text>().text);
        Assert.DoesNotContain("trader items keep the plain tooltip", Play.Log);
    }
}
