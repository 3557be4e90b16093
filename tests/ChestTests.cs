/*
 * Tests how the Elrivia UI's chest and crafting-station features follow their settings. Each test
 * starts a game with Play.Start, passing the plugin list and sometimes a config line, then checks
 * what is shown under named objects with Play.Shown. Private helpers point the player's hover at
 * an object and read back the peek texts and the recipe requirement chips. Most tests flip a
 * setting with Play.Set in the middle of the test, check the change without a restart, and end by
 * asserting that the matching "can't" text is absent from Play.Log.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class ChestTests
{
    /// <summary>
    /// Single throws unless exactly one spawned container has that prefab name plus Unity's
    /// "(Clone)" suffix, so each scene has one chest of each kind.
    /// </summary>
    private static Container Chest(string name) => Object.FindObjectsOfType<Container>().Single(c => c.name == name + "(Clone)");

    /// <summary>
    /// Sets the player's hover target and runs one frame so the hover UI can react; null clears the
    /// hover.
    /// </summary>
    private static void LookAt(Component thing)
    {
        Play.Me.m_hovering = thing != null ? thing.gameObject : null;
        Host.Frame();
    }

    /// <summary>
    /// All texts under the peek panel in hierarchy order, so a test can compare the whole panel
    /// line by line.
    /// </summary>
    private static string[] Peek() => Play.Shown("elrivia-peek").GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    /// <summary>
    /// Finds the "Req" chip whose "N" text is the item name and returns its "H" text, such as
    /// "1/2"; First throws if no chip lists the item.
    /// </summary>
    private static string Chip(string item) => Play.Shown("Reqs").Cast<Transform>()
        .First(c => c.name == "Req" && c.Find("N").GetComponent<TMP_Text>().text == item).Find("H").GetComponent<TMP_Text>().text;

    [Fact]
    public void The_chest_peek_goes_while_ShowChestPeek_is_off()
    {
        // Each test returns at once when Play.Elsewhere() is true.
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        LookAt(Chest("piece_chest_wood"));
        Assert.NotNull(Play.Shown("elrivia-peek"));
        Play.Set("Chests", "ShowChestPeek", false);
        Assert.Null(Play.Shown("elrivia-peek"));
        // A second chest confirms the peek stays hidden for a new hover target, not only the one
        // already shown.
        LookAt(Chest("TreasureChest_meadows"));
        Assert.Null(Play.Shown("elrivia-peek"));
        Assert.False(Elrivia.UI.ChestPeek.Showing);
        Assert.DoesNotContain("chest peek can't", Play.Log);
    }

    [Fact]
    public void Crafting_from_chests_follows_the_setting()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Chests] ElriviaCraftFromChests = false");
        Play.PickUp("Wood");
        Play.Me.transform.position = new Vector3(40f, 0f, 0f);
        Object.FindObjectsOfType<CraftingStation>().Single(s => s.m_name == "$piece_forge").Interact(Play.Me);
        InventoryGui.instance.SelectRecipe("SwordIron");
        Host.Frame();
        // Only the carried wood counts: 1 held against 2 needed.
        Assert.Equal("1/2", Chip("item_wood"));
        InventoryGui.instance.Hide();
        LookAt(Chest("piece_chest_wood"));
        Assert.Null(Play.Shown("Dot"));
        Assert.Null(Play.Shown("Craft"));
        Chest("piece_chest_wood").Interact(Play.Me);
        Host.Frames(2);
        Assert.Null(Play.Shown("craft-switch"));
        Assert.Null(Play.Shown("craft-text"));

        Play.Set("Chests", "ElriviaCraftFromChests", true);
        Host.Frame();
        Assert.NotNull(Play.Shown("craft-switch"));
        Assert.NotNull(Play.Shown("craft-knob"));
        // Looking away first makes the next LookAt a change of hover target.
        LookAt(null);
        LookAt(Chest("piece_chest_wood"));
        Assert.NotNull(Play.Shown("Dot"));
        InventoryGui.instance.Hide();
        Object.FindObjectsOfType<CraftingStation>().Single(s => s.m_name == "$piece_forge").Interact(Play.Me);
        InventoryGui.instance.SelectRecipe("SwordIron");
        Host.Frame();
        // 1 carried plus the 10 wood in piece_chest_wood gives 11 against the 2 needed.
        Assert.Equal("11/2", Chip("item_wood"));
        Assert.DoesNotContain("crafting from chests can't", Play.Log);
    }

    [Fact]
    public void With_AzuCraftyBoxes_crafting_from_chests_and_automation_stay_off()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia", "AzuCraftyBoxes"]);
        Assert.Contains("AzuCraftyBoxes is installed, so Elrivia UI's crafting from chests and station automation are turned off.", Play.Log);
        Play.Me.transform.position = new Vector3(40f, 0f, 0f);
        Object.FindObjectsOfType<CraftingStation>().Single(s => s.m_name == "$piece_forge").Interact(Play.Me);
        InventoryGui.instance.SelectRecipe("SwordIron");
        Host.Frame();
        // The player carries no wood here, so 0 shows that the chest's wood is ignored.
        Assert.Equal("0/2", Chip("item_wood"));
        Smelter smelter = Object.FindObjectsOfType<Smelter>().Single();
        smelter.Interact(Play.Me, false, true);
        Host.Frames(2);
        Assert.Equal(0, smelter.m_ore);
    }

    [Fact]
    public void Unopened_chests_keep_their_contents_hidden()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        LookAt(Chest("TreasureChest_meadows"));
        // Both unopened chests show "Unknown" instead of their contents.
        Assert.Equal(new[] { "Unknown", "Used for crafting", "[E] Open" }, Peek());
        LookAt(Chest("TreasureChest_locked"));
        Assert.Equal(new[] { "Unknown", "Used for crafting", "[E] Open" }, Peek());
        LookAt(Chest("piece_chest_wood"));
        // "2 / 10" matches the two stacks listed below it.
        Assert.Equal(new[] { "2 / 10", "item_wood x10", "item_resin x3", "Used for crafting", "[E] Open" }, Peek());

        Chest("TreasureChest_meadows").Interact(Play.Me);
        InventoryGui.instance.Hide();
        LookAt(Chest("TreasureChest_meadows"));
        // After the player has opened it, the meadows chest lists its one stack.
        Assert.Equal(new[] { "1 / 10", "item_flint x2", "Used for crafting", "[E] Open" }, Peek());

        // A second Player hovering the same chest is enough to put its contents back to "Unknown".
        new GameObject("Player2").AddComponent<Player>().m_hovering = Chest("TreasureChest_meadows").gameObject;
        LookAt(null);
        LookAt(Chest("TreasureChest_meadows"));
        Assert.Equal("Unknown", Peek()[0]);
        Play.Set("Chests", "HideUnopenedContents", false);
        LookAt(null);
        LookAt(Chest("TreasureChest_locked"));
        // With HideUnopenedContents off, the locked chest shows its contents, and its open prompt
        // adds "(needs access)".
        Assert.Equal(new[] { "1 / 10", "item_silver x1", "Used for crafting", "[E] Open (needs access)" }, Peek());
        Assert.DoesNotContain("unopened chests will show", Play.Log);
    }

    [Fact]
    public void To_chests_puts_stacks_into_chests_that_hold_them()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[Chests] ToChestsButton = false");
        Play.PickUp("Wood", "SwordIron");
        Play.Me.transform.position = new Vector3(40f, 0f, 0f);
        InventoryGui.instance.Show(null);
        Host.Frame(KeyCode.T);
        // The T key still runs the action while the button is off; no stack is moved yet, because
        // the player is not yet at the chests.
        Assert.Contains("Put 0 stacks into chests", Play.Messages);
        RectTransform[] buttons = Play.Shown("elrivia-inventory").Cast<Transform>().Where(t => t.name == "act").Cast<RectTransform>().ToArray();
        Assert.False(buttons[1].gameObject.activeSelf);
        // With the middle button hidden, the third button moves left into its place at 68.
        Assert.Equal(new[] { 10f, 68f }, new[] { buttons[0], buttons[2] }.Select(b => b.anchoredPosition.x));

        Play.Set("Chests", "ToChestsButton", true);
        // Turning the button on puts it back at 68 and pushes the third button to 166, with no
        // restart.
        Assert.Equal(new[] { 10f, 68f, 166f }, buttons.Select(b => b.anchoredPosition.x));
        buttons[1].GetComponent<UnityEngine.UI.Button>().Click();
        Assert.Contains("Put 1 stacks into chests", Play.Messages);
        // The wood goes into the chest that already holds wood: 10 + 1 = 11; the sword stays,
        // since no chest holds swords.
        Assert.Equal(11, Chest("piece_chest_wood").GetInventory().CountItems("$item_wood"));
        Assert.True(Play.Me.GetInventory().HaveItem("$item_swordiron"));
        Assert.DoesNotContain("To chests button can't", Play.Log);
    }

    [Fact]
    public void Automation_feeds_smelters_only_while_on()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[0 - Elrivia] Automation = false");
        Smelter smelter = Object.FindObjectsOfType<Smelter>().Single();
        LookAt(smelter);
        Assert.True(smelter.Interact(Play.Me, false, true));
        Host.Frames(2);
        // Automation off: no ore goes in, and the auto line is empty.
        Assert.Equal((0, ""), (smelter.m_ore, Play.Shown("auto-line").GetComponent<TMP_Text>().text));
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.Null(Play.Shown("Auto-tab"));
        InventoryGui.instance.Hide();

        Play.Set("0 - Elrivia", "Automation", true);
        smelter.Interact(Play.Me, false, true);
        Host.Frames(2);
        // With automation on, the same interaction leaves 5 ore and 8 fuel in the smelter.
        Assert.Equal((5, 8), (smelter.m_ore, smelter.m_fuel));
        Assert.Equal("[Alt+E] Auto: on", Play.Shown("auto-line").GetComponent<TMP_Text>().text);
        InventoryGui.instance.Show(null);
        Host.Frame();
        Assert.NotNull(Play.Shown("Auto-tab"));
        Assert.DoesNotContain("automation can't", Play.Log);
    }

    [Fact]
    public void The_console_label_follows_ShowConsoleLabel()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        Host.Frame(KeyCode.F5);
        Assert.NotNull(Play.Shown("Chat_box"));
        Assert.Null(Play.Shown("elrivia-tab"));
        Play.Set("Console", "ShowConsoleLabel", true);
        Assert.NotNull(Play.Shown("elrivia-tab"));
        // Pressing F5 twice more checks that the label is still shown after the console is toggled
        // again.
        Host.Frame(KeyCode.F5);
        Host.Frame(KeyCode.F5);
        Assert.NotNull(Play.Shown("elrivia-tab"));
        Play.Set("Console", "ShowConsoleLabel", false);
        Assert.Null(Play.Shown("elrivia-tab"));
        Assert.DoesNotContain("console label can't", Play.Log);
    }
}
