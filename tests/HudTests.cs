/*
 * Checks how VelviTra's HUD settings move and hide Elrivia's compass, key hints, food timers and
 * vital bars. Each test changes settings with Play.Set, runs frames, and compares anchored
 * positions, sizes or world corners. Positions captured before a change serve as the reference
 * afterwards. Each test also checks that Play.Log holds no failure message for its setting.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class HudTests
{
    /// <summary>
    /// Returns one world corner: 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right.
    /// </summary>
    private static Vector3 Corner(RectTransform rect, int index)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return corners[index];
    }

    [Fact]
    public void The_compass_hides_while_ShowCompass_is_off()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"], "[HUD] ShowCompass = false");
        Host.Frame();
        Assert.Null(Play.Shown("compass"));
        Play.Set("HUD", "ShowCompass", true);
        Host.Frame();
        Assert.NotNull(Play.Shown("compass"));
        Assert.DoesNotContain("ShowCompass can't", Play.Log);
    }

    [Fact]
    public void Key_hints_hide_and_food_timers_sit_on_the_left_hints()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        RectTransform hints = Play.Shown("hints-left"), food = Play.Shown("food");
        // Elrivia's own food position, kept to check that Default restores it.
        Vector2 elrivias = food.anchoredPosition;
        Play.PickUp("CookedMeat", "Honey");
        Play.Eat("CookedMeat", "Honey");
        Play.Set("HUD", "FoodTimersPosition", VelviTra.VelviTraPlugin.FoodPlace.BottomLeft);
        Host.Frame();
        // BottomLeft puts the food row's bottom-left corner 8 above the left hints' top-left
        // corner, and the two timers sit 54 apart.
        Assert.Equal(Corner(hints, 1) + new Vector3(0f, 8f), Corner(food, 0));
        Assert.Equal(new[] { 0f, 54f }, new[] { food.GetChild(0), food.GetChild(1) }.Select(b => ((RectTransform)b).anchoredPosition.x));

        Play.Set("HUD", "ShowLeftKeyHints", false);
        Play.Set("HUD", "ShowRightKeyHints", false);
        Host.Frame();
        Assert.Null(Play.Shown("hints-left"));
        Assert.Null(Play.Shown("hints-right"));
        Assert.Null(Play.Shown("hints-place"));
        // With the hints hidden, the food row drops to the hints' bottom-left corner; hints is
        // still the object captured before the change.
        Assert.Equal(Corner(hints, 0), Corner(food, 0));

        Play.Set("HUD", "FoodTimersPosition", VelviTra.VelviTraPlugin.FoodPlace.Default);
        Host.Frame();
        Assert.Equal(elrivias, food.anchoredPosition);
        Assert.DoesNotContain("food timer and key hint settings can't", Play.Log);
    }

    [Fact]
    public void Vital_bars_lie_in_a_row_and_rise_by_the_spacing()
    {
        if (Play.Elsewhere()) return;
        Play.Start(["Elrivia"]);
        RectTransform health = Play.Shown("health"), stamina = Play.Shown("stamina"), eitr = (RectTransform)Play.Shown("health").parent.Find("eitr"),
            adrenaline = Play.Shown("adrenaline"), power = Play.Shown("power");
        // Before any change, adrenaline and its label are both 20 high.
        Assert.Equal(20f, adrenaline.sizeDelta.y);
        Assert.Equal(20f, adrenaline.Find("label").GetComponent<RectTransform>().sizeDelta.y);

        Play.Set("HUD", "BarsLayout", VelviTra.VelviTraPlugin.BarsPlace.Row);
        Host.Frames(10);
        // In a row each bar is 394 wide and starts 402 after the one before, leaving a gap of 8:
        // -332, 70, 472.
        Assert.Equal(new[] { -332f, 70f, 472f }, new[] { health, stamina, adrenaline }.Select(b => b.anchoredPosition.x));
        Assert.All(new[] { health, stamina, adrenaline }, b => Assert.Equal(new Vector2(394f, 20f), b.sizeDelta));
        Assert.Equal(-72f, health.anchoredPosition.y);
        // Power is expected at (795, -63) in the row layout.
        Assert.Equal(new Vector2(795f, -63f), power.anchoredPosition);

        Play.PickUp("YggdrasilPorridge");
        Play.Eat("YggdrasilPorridge");
        Play.Set("HUD", "BarsSpacing", 10f);
        Host.Frames(20);
        // Eating porridge adds eitr as a fourth bar; with spacing 10 the bars step by 301.5, and
        // eitr stands at -62, 10 above the row's -72.
        Assert.Equal(new[] { -332f, -30.5f, 271f, 572.5f }, new[] { health, stamina, eitr, adrenaline }.Select(b => b.anchoredPosition.x));
        Assert.Equal(-62f, eitr.anchoredPosition.y);

        Play.Set("HUD", "BarsLayout", VelviTra.VelviTraPlugin.BarsPlace.Stacked);
        Host.Frames(20);
        // Stacked puts health at (0, 70), 400 wide, while spacing is 10.
        Assert.Equal(new Vector2(0f, 70f), health.anchoredPosition);
        Assert.Equal(400f, health.sizeDelta.x);

        Play.Set("HUD", "BarsSpacing", 0f);
        Play.Set("HUD", "BarsMatchHealthHeight", false);
        Host.Frames(10);
        // With spacing 0 health drops to y 60, and with BarsMatchHealthHeight off the other bars
        // keep heights of 14, 14 and 10.
        Assert.Equal(new Vector2(0f, 60f), health.anchoredPosition);
        Assert.Equal(new Vector2(420f, 20f), power.anchoredPosition);
        Assert.Equal(new[] { 14f, 14f, 10f }, new[] { stamina, eitr, adrenaline }.Select(b => b.sizeDelta.y));
        Assert.Equal(10f, adrenaline.Find("value").GetComponent<RectTransform>().sizeDelta.y);
        Assert.DoesNotContain("BarsLayout can't", Play.Log);
    }
}
