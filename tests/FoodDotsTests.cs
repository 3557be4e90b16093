/*
 * Checks the coloured dot that VelviTra puts on food icons in the player and container grids, with
 * and without Elrivia. The Dot helpers find the dot under a slot's icon and count an inactive dot
 * as absent. The tests cover the settings file written at start, dot colour per food, removal,
 * chests, the Enabled switch and the BalancedWithin threshold.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class FoodDotsTests
{
    /// <summary>
    /// Grid children run row by row, eight to a row, so (2, 0) is child 2 and (0, 1) would be child
    /// 8.
    /// </summary>
    private static Image Dot(int x, int y) => Dot(InventoryGui.instance.m_playerGrid.m_gridRoot.GetChild(y * 8 + x));

    private static Image Dot(Transform slot)
    {
        Transform dot = slot.Find("icon").Find("VelviTra_FoodDot");
        // Returns null both when no dot exists and when it exists but is inactive.
        return dot != null && dot.gameObject.activeSelf ? dot.GetComponent<Image>() : null;
    }

    [Fact]
    public void Start_without_Elrivia_writes_every_setting_and_keeps_a_saved_one()
    {
        if (Play.Elsewhere()) return;
        Play.Start([], "[Food Dots] Size = 12");
        string file = Play.SettingsFile;
        // The saved Size of 12 must survive while every other entry is written out with its
        // default.
        foreach (string line in new[] { "[Food Dots]", "## Size of the dot.", "# Default value: 8", "Size = 12", "Enabled = true",
                     "HealthColor = E63333FF", "[Opacity]", "WindowOpacity = 100", "[Map]", "DungeonNames = Crypt=Burial Chambers", "[General]", "Lock Configuration = true" })
            Assert.Contains(line, file);
        Assert.DoesNotContain("ToggleKey", file);
        // Without Elrivia, UpdateGui must be the only patched method.
        Assert.Equal(new[] { "UpdateGui" }, Harmony.GetAllPatchedMethods().Select(m => m.Name));
        Assert.DoesNotContain("Elrivia UI has changed", Play.Log);

        Play.PickUp("CookedMeat");
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.Equal(new Vector2(12f, 12f), Dot(0, 0).rectTransform.sizeDelta);
    }

    [Fact]
    public void Food_dots_show_what_each_food_is_for()
    {
        if (Play.Elsewhere()) return;
        Play.Start([]);
        Play.PickUp("CookedMeat", "Honey", "YggdrasilPorridge", "MushroomMagecap", "SwordIron");
        InventoryGui.instance.Show(null);
        Host.Frame();
        // Each food gets its own colour: CookedMeat, Honey and YggdrasilPorridge each differ,
        // MushroomMagecap is white, and the sword gets no dot.
        Assert.Equal(new Color(0.9f, 0.2f, 0.2f), Dot(0, 0).color);
        Assert.Equal(new Color(0.3f, 0.85f, 0.3f), Dot(1, 0).color);
        Assert.Equal(new Color(0.3f, 0.5f, 1f), Dot(2, 0).color);
        Assert.Equal(Color.white, Dot(3, 0).color);
        Assert.Null(Dot(4, 0));
        // The dot anchors at the icon's bottom-left and is 8 by 8 by default.
        Assert.Equal(new Vector2(0f, 0f), (Vector2)Dot(0, 0).rectTransform.anchorMin);
        Assert.Equal(new Vector2(8f, 8f), Dot(0, 0).rectTransform.sizeDelta);

        // Removing the honey at (1, 0) must clear its dot on the next frame, while the meat keeps
        // its own.
        Play.Me.GetInventory().RemoveItem(Play.Me.GetInventory().GetItemAt(1, 0));
        Host.Frame();
        Assert.Null(Dot(1, 0));
        Assert.NotNull(Dot(0, 0));

        Container chest = Object.FindObjectsOfType<Container>().Single(c => c.name == "piece_chest_wood(Clone)");
        chest.GetInventory().AddItem(ObjectDB.Item("Honey"));
        chest.Interact(Play.Me);
        Host.Frame();
        Transform slots = InventoryGui.instance.m_containerGrid.m_gridRoot;
        // Dots also appear in the chest grid; the added honey is expected in the third slot, and
        // the first slot has none.
        Assert.Equal(new Color(0.3f, 0.85f, 0.3f), Dot(slots.GetChild(2)).color);
        Assert.Null(Dot(slots.GetChild(0)));

        // Turning Enabled off hides dots that were already showing.
        Play.Set("Food Dots", "Enabled", false);
        Host.Frame();
        Assert.Null(Dot(0, 0));
        Assert.Null(Dot(2, 0));
    }

    [Fact]
    public void Balanced_within_decides_between_the_top_stat_and_balanced()
    {
        if (Play.Elsewhere()) return;
        // Honey: stamina 35 and health 8; within 80 percent counts as balanced, 70 does not.
        Play.Start([], "[Food Dots] BalancedWithin = 80");
        Play.PickUp("Honey");
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.Equal(Color.white, Dot(0, 0).color);
        // Lowering BalancedWithin from 80 to 70 turns the same honey from white to the green it
        // had as a food of its own kind.
        Play.Set("Food Dots", "BalancedWithin", 70f);
        Host.Frame();
        Assert.Equal(new Color(0.3f, 0.85f, 0.3f), Dot(0, 0).color);
    }
}
