/*
 * Checks the VelviTra option that moves the equipment slots out of Elrivia's doll into a labelled
 * row under the inventory, then moves them back when the option is turned off. The test writes
 * Elrivia's own config directly and measures placement in world corners and anchored positions. It
 * also checks which Elrivia tabs hide and return and that reopening the inventory does not
 * duplicate the row.
 */
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class EquipmentTests
{
    /// <summary>
    /// Writes straight to the Elrivia plugin's own config entry rather than through Play.Set.
    /// </summary>
    private static void SetElrivia(string section, string key, object value) =>
        Chainloader.PluginInfos["elrivia.ui"].Instance.Config[section, key].BoxedValue = value;

    /// <summary>
    /// World y of the bottom-left corner, index 0 of GetWorldCorners.
    /// </summary>
    private static float Bottom(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners[0].y;
    }

    [Fact]
    public void Equipment_slots_stand_in_a_row_below_the_inventory()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Equipment] SlotsBelowInventory = true");
        Play.PickUp("HelmetBronze");
        Play.Me.UseItem(Play.Me.GetInventory().GetItemAt(0, 0));
        // GearCollapsed is set true before showing, yet the saved file is expected to read false
        // afterwards.
        SetElrivia("Inventory", "GearCollapsed", true);
        InventoryGui.instance.Show(null);
        Host.Frames(4);
        RectTransform row = Play.Shown("VelviTra_GearRow"), panel = Play.Shown("elrivia-panel");
        Transform[] slots = row.Cast<Transform>().ToArray();
        Assert.Equal(new[] { "Head", "Chest", "Cape", "Pack" }, slots.Select(s => s.Find("VelviTra_GearLabel").GetComponent<TMP_Text>().text));
        // Slots are spaced 70 apart from 0, and the row stands 8 below the panel's bottom edge.
        Assert.Equal(new[] { 0f, 70f, 140f, 210f }, slots.Select(s => ((RectTransform)s).anchoredPosition.x));
        Assert.Equal(Bottom(panel) - 8f, row.position.y);
        Assert.Null(Play.Shown("tab-char"));
        Assert.Null(Play.Shown("Gear-tab"));
        Assert.Equal((0f, 120f), (Play.Shown("tab-stats").anchoredPosition.x, Play.Shown("tab-skills").anchoredPosition.x));
        Assert.NotNull(Play.Shown("page-stats"));
        Assert.Contains("GearCollapsed = false", System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "elrivia.ui.cfg")));
        Assert.Equal("HelmetBronze", slots[0].Find("icon").GetComponent<Image>().sprite.name);
        var corners = new Vector3[4];
        ((RectTransform)InventoryGui.instance.m_playerGrid.m_gridRoot.GetChild(0)).GetWorldCorners(corners);
        // Pointing 5 units inside the first inventory slot, where the used helmet lies, is
        // expected to light the Head slot's glow.
        Host.Point(corners[0].x + 5f, corners[0].y + 5f);
        Host.Frames(2);
        Assert.True(slots[0].Find("glow").gameObject.activeSelf);

        Vector2 at = row.anchoredPosition;
        Play.Set("Equipment", "SlotsOffsetX", 20f);
        Play.Set("Equipment", "SlotsOffsetY", 10f);
        // Offsets move the row right by X and down by Y; one extra inventory row lowers it by a
        // further 70, to -80 in all.
        Assert.Equal(at + new Vector2(20f, -10f), row.anchoredPosition);
        SetElrivia("Inventory", "ExtraRows", 1);
        Host.Frames(4);
        Assert.Equal(at + new Vector2(20f, -80f), row.anchoredPosition);

        Play.Set("Equipment", "SlotsBelowInventory", false);
        Host.Frame();
        Assert.Null(Play.Shown("VelviTra_GearRow"));
        // Turning the row off returns every slot to doll in sibling order 0 to 3, without labels,
        // and brings the character tab back.
        Assert.Equal(new[] { "doll" }, slots.Select(s => s.parent.name).Distinct());
        Assert.Equal(new[] { 0, 1, 2, 3 }, slots.Select(s => s.GetSiblingIndex()));
        Assert.Equal(new Vector2(80f, -80f), ((RectTransform)slots[3]).anchoredPosition);
        Assert.DoesNotContain(slots, s => s.Find("VelviTra_GearLabel") != null);
        Assert.Equal(240f, Play.Shown("tab-stats").anchoredPosition.x);
        Assert.NotNull(Play.Shown("tab-char"));

        Play.Set("Equipment", "SlotsBelowInventory", true);
        InventoryGui.instance.Hide();
        InventoryGui.instance.Show(null);
        Host.Frames(2);
        // Showing again after re-enabling must give exactly four slots, not a second set.
        Assert.Equal(4, Play.Shown("VelviTra_GearRow").childCount);
        Assert.DoesNotContain("Elrivia UI has changed", Play.Log);
    }
}
