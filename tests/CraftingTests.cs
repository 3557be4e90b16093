/*
 * Drives the game's crafting window with the Elrivia plugin loaded and asserts how VelviTra's
 * crafting settings reshape the recipe card. It covers text size and wrapping, the upgrade line,
 * the Style button, upgrade stat changes and the station chip. Helpers reach the card through
 * Play.Shown and open a station by interacting with it after hiding the inventory. They select a
 * recipe and then run one frame, so the card is rebuilt before assertions read it. Most tests flip
 * a setting with Play.Set partway through, then check that the card follows and that Play.Log
 * holds no failure message.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class CraftingTests
{
    private static RectTransform Card => Play.Shown("card");
    private static TMP_Text Text(string name) => Card.Find(name).GetComponent<TMP_Text>();
    /// <summary>
    /// Texts of every child named Stat, in hierarchy order, so the stat lines compare as one list.
    /// </summary>
    private static string[] Stats => Card.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "Stat").Select(t => t.text).ToArray();

    private static void AtStation(string name)
    {
        InventoryGui.instance.Hide();
        // Single throws unless exactly one station in the scene carries that name.
        Object.FindObjectsOfType<CraftingStation>().Single(s => s.m_name == name).Interact(Play.Me);
    }

    private static void Select(string recipe)
    {
        InventoryGui.instance.SelectRecipe(recipe);
        Host.Frame();
    }

    [Fact]
    public void Crafting_text_is_scaled_once_and_long_text_wraps()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Crafting] StyleButtonUnderFavorite = false");
        AtStation("$piece_workbench");
        // Selecting a second recipe rebuilds the card again, so the sizes below show scaling does
        // not compound: the minimum 13.5 is 0.75 of 18, and 12.15 is 0.75 of 16.2.
        Select("SwordIron");
        Select("CapeLinen");
        Host.Frame();
        Assert.Equal((18f, true, 13.5f), (Text("Name").fontSize, Text("Name").enableAutoSizing, Text("Name").fontSizeMin));
        TMP_Text listed = Play.Shown("recipes").GetComponentsInChildren<TMP_Text>().First(t => t.name == "Name");
        // RoundedComparer absorbs float error, since 16.2 and 12.15 need not come out exact.
        Assert.Equal((16.2f, true, 12.15f), (listed.fontSize, listed.enableAutoSizing, listed.fontSizeMin), new RoundedComparer());
        // Wrapping pushes the first Stat down from its resting y of -146, and the card must grow
        // past 560 by the same amount; a Stat at -170 gives moved 24 and needs a height of 584.
        float moved = -146f - Card.Find("Stat").GetComponent<RectTransform>().anchoredPosition.y, grown = Card.sizeDelta.y - 560f;
        Assert.True(moved > 10f && Mathf.Approximately(moved, grown), $"moved {moved}, grown {grown}");
        Assert.Equal(TextWrappingModes.Normal, Text("Desc").textWrappingMode);

        Play.Set("Crafting", "WrapLongText", false);
        Select("SwordIron");
        Select("CapeLinen");
        Assert.Equal((TextOverflowModes.Ellipsis, false), (Text("Desc").overflowMode, Text("Desc").enableAutoSizing));
        // With wrapping off the Stat is back at -146 and the name keeps 18, so switching the
        // setting does not shrink it a second time.
        Assert.Equal(-146f, Card.Find("Stat").GetComponent<RectTransform>().anchoredPosition.y);
        Assert.Equal(18f, Text("Name").fontSize);
        Assert.DoesNotContain("WrapLongText and StyleButtonUnderFavorite can't", Play.Log);
    }

    [Fact]
    public void The_upgrade_line_stands_above_Requires_on_the_upgrade_tab()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Crafting] ShowStationLevel = false");
        Play.PickUp("SwordIron");
        AtStation("$piece_forge");
        InventoryGui.instance.OnTabUpgradePressed();
        Select("SwordIron");
        TMP_Text game = InventoryGui.instance.m_itemCraftType, line = Text("VelviTra_UpgradeTo");
        // The game's own craft type text is expected to be disabled and replaced by
        // VelviTra_UpgradeTo in the same colour, 22 above Requires.
        Assert.False(game.enabled);
        Assert.Equal(("Upgrade to quality 2", game.color, true), (line.text, line.color, line.gameObject.activeSelf));
        Vector2 requires = Text("Requires").rectTransform.anchoredPosition;
        Assert.Equal(requires + new Vector2(0f, 22f), line.rectTransform.anchoredPosition);
        // View's lower edge sits 42 above Requires, which is 20 above the upgrade line; on the
        // craft tab below it falls back to 20 above Requires.
        Assert.Equal(requires.y + 42f, Card.Find("View").GetComponent<RectTransform>().offsetMin.y);

        InventoryGui.instance.OnTabCraftPressed();
        Host.Frame();
        Assert.Null(Play.Shown("VelviTra_UpgradeTo"));
        Assert.Equal(Text("Requires").rectTransform.anchoredPosition.y + 20f, Card.Find("View").GetComponent<RectTransform>().offsetMin.y);
        // Selecting no recipe is expected to hand the game's craft type text back enabled.
        Select(null);
        Assert.True(game.enabled);
    }

    [Fact]
    public void The_Style_button_sits_under_the_favorite_star()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Crafting] StyleButtonUnderFavorite = false");
        AtStation("$piece_workbench");
        Select("CapeLinen");
        var button = (RectTransform)InventoryGui.instance.m_variantButton.transform;
        GameObject list = InventoryGui.instance.m_variantDialog.gameObject;
        // With StyleButtonUnderFavorite off the button stays at (150, -250), and the opened list
        // gets no Canvas of its own.
        Assert.Equal(new Vector2(150f, -250f), button.anchoredPosition);
        InventoryGui.instance.m_variantButton.Click();
        Assert.Null(list.GetComponent<Canvas>());
        list.SetActive(false);

        Play.Set("Crafting", "StyleButtonUnderFavorite", true);
        Select("SwordIron");
        Select("CapeLinen");
        float type = Card.Find("Type").GetComponent<RectTransform>().anchoredPosition.y;
        Host.Frame();
        // One more frame must not move the Type label, and the label must lie lower than -82.
        Assert.Equal(type, Card.Find("Type").GetComponent<RectTransform>().anchoredPosition.y);
        Assert.True(type < -52f - 30f);
        var star = new Vector3[4];
        var mine = new Vector3[4];
        ((RectTransform)Card.Find("Fav")).GetWorldCorners(star);
        button.GetWorldCorners(mine);
        // World corners run bottom-left, top-left, top-right, bottom-right, so the button's
        // top-right corner sits 6 units below the star's bottom-right corner.
        Assert.Equal(star[3] + new Vector3(0f, -6f), mine[2]);
        Assert.Equal(new Vector2(64f, 32f), button.sizeDelta);
        // Clicking twice and still finding a single GraphicRaycaster shows that opening the list
        // again does not stack raycasters; its Canvas overrides sorting with order 2.
        InventoryGui.instance.m_variantButton.Click();
        InventoryGui.instance.m_variantButton.Click();
        Assert.Equal((true, 2), (list.GetComponent<Canvas>().overrideSorting, list.GetComponent<Canvas>().sortingOrder));
        Assert.Single(list.GetComponentsInChildren<GraphicRaycaster>());
    }

    [Fact]
    public void Upgrade_changes_show_the_old_and_the_new_value()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        Play.PickUp("SwordIron");
        AtStation("$piece_forge");
        InventoryGui.instance.OnTabUpgradePressed();
        Select("SwordIron");
        // On the upgrade tab, changed stats read old → new and unchanged Weight stays single; with
        // ShowUpgradeChanges off, the same tab shows the new values alone.
        Assert.Equal(new[] { "Weight: 1.5", "Durability: 200 → 250", "Quality: 1 → 2" }, Stats);
        InventoryGui.instance.OnTabCraftPressed();
        Host.Frame();
        Assert.Equal(new[] { "Weight: 1.5", "Durability: 200", "Quality: 1" }, Stats);
        Play.Set("Crafting", "ShowUpgradeChanges", false);
        InventoryGui.instance.OnTabUpgradePressed();
        Host.Frame();
        Assert.Equal(new[] { "Weight: 1.5", "Durability: 250", "Quality: 2" }, Stats);
        Assert.DoesNotContain("ShowUpgradeChanges can't", Play.Log);
    }

    [Fact]
    public void The_station_chip_tells_the_level_needed_and_had()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        // The local functions look the chip up again on every call, so each read sees the chip
        // present at that moment, and Chip() is null once the chip is gone.
        Transform Chip() => Card.Find("Reqs").Find("VelviTra_Station");
        string Says() => Chip().Find("N").GetComponent<TMP_Text>().text + ": " + Chip().Find("H").GetComponent<TMP_Text>().text
            + (Chip().Find("Icon-check").gameObject.activeSelf ? " ✓" : "");

        AtStation("$piece_forge");
        Select("SwordIron");
        Assert.Equal("Forge: level 2 / have 1", Says());
        float[] Sizes(Transform chip) => new[] { "N", "H" }.Select(n => chip.Find(n).GetComponent<TMP_Text>().fontSize).ToArray();
        Host.Frames(3);
        // After three frames the chip's N and H font sizes must equal those of the existing Req
        // entry.
        Assert.Equal(Sizes(Card.Find("Reqs").Find("Req")), Sizes(Chip()));
        Assert.Equal("forge", Chip().Find("I").GetComponent<Image>().sprite.name);
        Assert.Equal(96f, ((RectTransform)Card.Find("Reqs")).sizeDelta.y);
        Assert.Equal(new Vector2(14f, 202f), Text("Requires").rectTransform.anchoredPosition);

        // Raising the forge to level 2 should flip the chip to have 2 with the tick; a second
        // sword on the upgrade tab then asks for level 3.
        Object.FindObjectsOfType<CraftingStation>().Single(s => s.m_name == "$piece_forge").m_level = 2;
        Host.Frame();
        Assert.Equal("Forge: level 2 / have 2 ✓", Says());
        Play.PickUp("SwordIron");
        InventoryGui.instance.OnTabUpgradePressed();
        Host.Frame();
        Assert.Equal("Forge: level 3 / have 2", Says());

        AtStation("$piece_workbench");
        InventoryGui.instance.OnTabCraftPressed();
        Select("SwordIron");
        // At the workbench the sword's chip still names the forge, now with have 0.
        Assert.Equal("Forge: level 2 / have 0", Says());
        Select("CapeLinen");
        Assert.Equal("Workbench: level 3 / have 2", Says());
        Assert.Equal(new Vector2(183f, -51f), ((RectTransform)Chip()).anchoredPosition);
        Host.Frames(2);
        Assert.Equal(Sizes(Card.Find("Reqs").Find("Req")), Sizes(Chip()));
        // ShieldWood shows no chip, and turning ShowStationLevel off removes the chip from a
        // recipe that had one.
        Select("ShieldWood");
        Host.Frame();
        Assert.Null(Chip());
        Select("SwordIron");
        Play.Set("Crafting", "ShowStationLevel", false);
        Host.Frames(2);
        Assert.Null(Chip());
    }
}

/// <summary>
/// Compares (font size, auto-size flag, minimum size) triples, using Mathf.Approximately on both
/// floats; GetHashCode returns 0 for every value, so Equals alone decides.
/// </summary>
internal class RoundedComparer : System.Collections.Generic.IEqualityComparer<(float, bool, float)>
{
    public bool Equals((float, bool, float) a, (float, bool, float) b) =>
        Mathf.Approximately(a.Item1, b.Item1) && a.Item2 == b.Item2 && Mathf.Approximately(a.Item3, b.Item3);
    public int GetHashCode((float, bool, float) o) => 0;
}
