/*
 * Adds a BepInEx plugin that binds its settings and patches the game and the UI plugin whose GUID
 * is ElriviaGuid through Harmony. Food-type dots on inventory slots are patched unconditionally.
 * Every other patch is installed only when that UI plugin is loaded. Each helper class resolves
 * its targets by reflection in a Setup call, which returns false when a target is missing so the
 * plugin can log a warning and carry on. Patched methods read the static ConfigEntry fields on
 * every call, so most setting changes take effect on the next UI refresh.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VelviTra
{
  /// <summary>
  /// Both dependencies are soft, so BepInEx loads this plugin even when neither is installed. Awake
  /// checks for the UI plugin itself before patching it.
  /// </summary>
  [BepInPlugin(Guid, Name, Version)]
  [BepInDependency(ElriviaGuid, BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("com.rossdwest.rossportals", BepInDependency.DependencyFlags.SoftDependency)]
  public class VelviTraPlugin : BaseUnityPlugin
  {
    public const string Guid = "com.drabevex.velvitra";
    public const string Name = "VelviTra";
    public const string Version = "1.0.3";

    /// <summary>
    /// Used both in the dependency attribute and in Awake's Chainloader lookup. These two must stay
    /// the same string, or the UI patches will never be installed.
    /// </summary>
    internal const string ElriviaGuid = "elrivia.ui";

    /// <summary>
    /// Opacity values are percentages of the theme's own opacity. 100 leaves the theme unchanged,
    /// and the 0–300 range is enforced through AcceptableValueRange on the bound entries.
    /// </summary>
    private const float DefaultWindowOpacity = 100f;
    private const float MinWindowOpacity = 0f;
    private const float MaxWindowOpacity = 300f;
    private const float DefaultPanelOpacity = 100f;
    private const float MinPanelOpacity = 0f;
    private const float MaxPanelOpacity = 300f;
    private const float DefaultBorderOpacity = 100f;
    private const float MinBorderOpacity = 0f;
    private const float MaxBorderOpacity = 300f;
    /// <summary>
    /// The two gap defaults are bound without an acceptable range, so any float the config file
    /// holds is passed on as is.
    /// </summary>
    private const float DefaultFoodTimersGap = 8f;
    private const float DefaultPinGap = 8f;
    /// <summary>
    /// Bounds for the food dot's edge length. It is applied as both width and height of the dot's
    /// RectTransform.
    /// </summary>
    private const float DefaultSize = 8f;
    private const float MinSize = 3f;
    private const float MaxSize = 24f;
    /// <summary>
    /// Percent tolerance used by ColourFor. 0 makes only exact ties balanced, and 100 makes every
    /// food balanced.
    /// </summary>
    private const float DefaultBalancedWithin = 25f;
    private const float MinBalancedWithin = 0f;
    private const float MaxBalancedWithin = 100f;

    /// <summary>
    /// Assigned first in Awake. The patch classes log through it, so it must be set before any
    /// patch can run.
    /// </summary>
    internal static ManualLogSource Log;

    internal static ConfigEntry<float> WindowOpacity;
    internal static ConfigEntry<float> PanelOpacity;
    internal static ConfigEntry<float> BorderOpacity;
    internal static ConfigEntry<bool> GroupPins;
    internal static ConfigEntry<bool> ShowCompass;
    internal static ConfigEntry<FoodPlace> FoodPosition;
    internal static ConfigEntry<float> FoodGap;
    internal static ConfigEntry<bool> ShowLeftHints;
    internal static ConfigEntry<bool> ShowRightHints;
    internal static ConfigEntry<bool> PinTooltips;
    internal static ConfigEntry<KeyboardShortcut> PinKey;
    internal static ConfigEntry<float> PinGap;
    internal static ConfigEntry<bool> StoreTooltips;
    internal static ConfigEntry<bool> ConsoleTab;
    internal static ConfigEntry<bool> HideUnopened;
    internal static ConfigEntry<bool> FoodDots;
    internal static ConfigEntry<float> FoodDotSize;
    internal static ConfigEntry<float> FoodDotBalance;
    internal static ConfigEntry<Color> HealthDotColor;
    internal static ConfigEntry<Color> StaminaDotColor;
    internal static ConfigEntry<Color> EitrDotColor;
    internal static ConfigEntry<Color> BalancedDotColor;

    /// <summary>
    /// Default leaves the timers where the UI plugin puts them. BottomLeft is the only value that
    /// FoodGap applies to.
    /// </summary>
    public enum FoodPlace
    {
      Default,
      BottomLeft,
    }

    private void Awake()
    {
      // Configuration is bound before any patching, because patch callbacks and the Setup methods
      // read these entries.
      Log = Logger;

      // Config.Bind returns the existing entry when the section and key are already in the file.
      // Renaming a key therefore orphans the user's old value.
      WindowOpacity = Config.Bind(
          "Opacity",
          "WindowOpacity",
          DefaultWindowOpacity,
          new ConfigDescription(
              "Opacity of Elrivia's windows and HUD panels, in percent of the theme's own opacity. Lower is more see-through; above 100 is more solid.",
              new AcceptableValueRange<float>(MinWindowOpacity, MaxWindowOpacity)));

      PanelOpacity = Config.Bind(
          "Opacity",
          "PanelOpacity",
          DefaultPanelOpacity,
          new ConfigDescription(
              "Opacity of the cards, slots and inner panels inside Elrivia's windows, in percent of the theme's own opacity.",
              new AcceptableValueRange<float>(MinPanelOpacity, MaxPanelOpacity)));

      BorderOpacity = Config.Bind(
          "Opacity",
          "BorderOpacity",
          DefaultBorderOpacity,
          new ConfigDescription(
              "Opacity of the thin borders around Elrivia's windows and panels, in percent of the theme's own opacity.",
              new AcceptableValueRange<float>(MinBorderOpacity, MaxBorderOpacity)));

      GroupPins = Config.Bind(
          "Map",
          "GroupPins",
          true,
          "Let Elrivia fold nearby map pins into one group when zoomed out. Turn off to always see every pin on its own.");

      ShowCompass = Config.Bind(
          "HUD",
          "ShowCompass",
          true,
          "Show Elrivia's compass at the top of the screen.");

      FoodPosition = Config.Bind(
          "HUD",
          "FoodTimersPosition",
          FoodPlace.Default,
          "Where Elrivia's food timer icons sit. Default keeps them above the action bar; BottomLeft puts them in the bottom left corner, above the key hints.");

      FoodGap = Config.Bind(
          "HUD",
          "FoodTimersGap",
          DefaultFoodTimersGap,
          "Space between the food timers and the key hints below them when FoodTimersPosition is BottomLeft.");

      ShowLeftHints = Config.Bind(
          "HUD",
          "ShowLeftKeyHints",
          true,
          "Show Elrivia's key hints in the bottom left corner (Inventory, Map, Tracker).");

      ShowRightHints = Config.Bind(
          "HUD",
          "ShowRightKeyHints",
          true,
          "Show Elrivia's key hints in the bottom right corner (Attack, Block, and the building hints).");

      PinTooltips = Config.Bind(
          "Tooltips",
          "PinToCompare",
          true,
          "Press PinKey while hovering an item to keep its tooltip open. Hover other items to see their tooltips beside it. Press PinKey again, or close the inventory, to let it go.");

      // Stored as a KeyboardShortcut, so modifiers can be added in the config file. The default is
      // a single E.
      PinKey = Config.Bind(
          "Tooltips",
          "PinKey",
          new KeyboardShortcut(KeyCode.E),
          "Key that pins or unpins an item's tooltip.");

      PinGap = Config.Bind(
          "Tooltips",
          "PinGap",
          DefaultPinGap,
          "Space between the pinned tooltip and the one you're hovering.");

      HideUnopened = Config.Bind(
          "Chests",
          "HideUnopenedContents",
          true,
          "Elrivia's chest peek shows \"Unknown\" instead of what's inside a chest you didn't build, until you've opened it yourself once, like dungeon and treasure chests.");

      ConsoleTab = Config.Bind(
          "Console",
          "ShowConsoleLabel",
          false,
          "Show Elrivia's \"Console\" label at the top of the console. It's off by default because it covers the autocomplete hints.");

      StoreTooltips = Config.Bind(
          "Tooltips",
          "TraderTooltips",
          true,
          "Items in Haldor's and other traders' shops show Elrivia's full item tooltip, with stats and a comparison to what you're wearing.");

      FoodDots = Config.Bind("Food Dots", "Enabled", true,
          "Food items in your inventory and in chests get a small coloured dot in the bottom left of their icon, showing what kind of food it is.");
      FoodDotSize = Config.Bind("Food Dots", "Size", DefaultSize,
          new ConfigDescription("Size of the dot.", new AcceptableValueRange<float>(MinSize, MaxSize)));
      // The description's percentage is what ColourFor turns into the factor (1 − value/100) on
      // the biggest stat.
      FoodDotBalance = Config.Bind("Food Dots", "BalancedWithin", DefaultBalancedWithin,
          new ConfigDescription("If the food's second biggest stat is within this many percent of its biggest, it counts as balanced and gets the balanced colour.", new AcceptableValueRange<float>(MinBalancedWithin, MaxBalancedWithin)));
      HealthDotColor = Config.Bind("Food Dots", "HealthColor", new Color(0.90f, 0.20f, 0.20f, 1f), "Dot colour for health food.");
      StaminaDotColor = Config.Bind("Food Dots", "StaminaColor", new Color(0.30f, 0.85f, 0.30f, 1f), "Dot colour for stamina food.");
      EitrDotColor = Config.Bind("Food Dots", "EitrColor", new Color(0.30f, 0.50f, 1.00f, 1f), "Dot colour for eitr food.");
      BalancedDotColor = Config.Bind("Food Dots", "BalancedColor", Color.white, "Dot colour for food with a fairly even split.");

      // The food dots work without Elrivia, so they get their own Harmony instance.
      new Harmony($"{Guid}.fooddots").PatchAll(typeof(FoodDotPatch));

      // Everything below patches Elrivia.UI itself. Without Elrivia, none of these
      // patches apply.
      if (!Chainloader.PluginInfos.ContainsKey(ElriviaGuid))
        return;

      // One Harmony instance, separate from the food-dot one, holds all patches on the UI plugin.
      // Its ID is the bare plugin GUID.
      Harmony harmony = new Harmony(Guid);

      // Each Setup runs independently. A false result only logs a warning, so the remaining
      // features still install.
      if (!PinGrouping.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; GroupPins can't be turned off.");

      if (!CompassToggle.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; ShowCompass can't be turned off.");

      if (!HudLayout.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; the food timer and key hint settings can't be used.");

      if (!UnopenedChests.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; unopened chests will show their contents in the chest peek.");

      if (!ConsoleLabel.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; the console label can't be hidden.");

      if (!StoreTips.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; trader items keep the plain tooltip.");

      if (!RossPortalsMap.Setup(harmony))
        Log.LogWarning("Elrivia UI has changed; portals hidden from the map in RossPortals may still show on Elrivia's map.");

      // The per-frame input component is added only when the pin patches succeeded. Without them,
      // its Update would have nothing to drive.
      if (TooltipPin.Setup(harmony))
        gameObject.AddComponent<TooltipPinInput>();
      else
        Log.LogWarning("Elrivia UI has changed; tooltips can't be pinned.");

      // A failed opacity setup returns before the handlers below are attached. It is the last step
      // so that this early return skips nothing else.
      if (!ThemeOpacity.Setup(harmony))
      {
        Log.LogWarning("Elrivia UI has changed; opacity can't be adjusted.");
        return;
      }

      // All three opacity settings trigger the same reapply call with true. The startup call below
      // passes false.
      WindowOpacity.SettingChanged += (s, e) => ThemeOpacity.Reapply(true);
      PanelOpacity.SettingChanged += (s, e) => ThemeOpacity.Reapply(true);
      BorderOpacity.SettingChanged += (s, e) => ThemeOpacity.Reapply(true);

      ThemeOpacity.Reapply(false);
    }
  }

  // Adds a small coloured dot in the bottom-left of any inventory slot holding food,
  // showing what kind of food it is (health / stamina / eitr / balanced).
  [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
  internal static class FoodDotPatch
  {
    /// <summary>
    /// Fixed child name used to find a slot's existing dot. Each icon gets at most one dot, which
    /// is reused across refreshes.
    /// </summary>
    private const string DotName = "VelviTra_FoodDot";
    /// <summary>
    /// Lazily built by Dot() and shared by every slot's Image.
    /// </summary>
    private static Sprite dot;

    /// <summary>
    /// Harmony fills ___m_elements and ___m_inventory from InventoryGrid's private fields of those
    /// names. This runs after every UpdateGui.
    /// </summary>
    private static void Postfix(List<InventoryElement> ___m_elements, Inventory ___m_inventory)
    {
      // Any exception below is caught and logged by message only, so a bad slot stops the loop
      // without breaking the grid's own update.
      if (___m_elements == null) return;
      try
      {
        // When the setting is off, item stays null for every slot. Existing dots are then hidden
        // through the non-food branch rather than destroyed.
        bool show = VelviTraPlugin.FoodDots.Value;
        foreach (InventoryElement element in ___m_elements)
        {
          if (element == null || element.m_icon == null) continue;
          Transform existing = element.m_icon.transform.Find(DotName);
          // Slots are matched to items by their grid Position. Empty positions give null and are
          // treated as non-food.
          ItemDrop.ItemData item = show && ___m_inventory != null ? ___m_inventory.GetItemAt(element.Position.x, element.Position.y) : null;
          bool isFood = item != null && IsFood(item.m_shared);

          if (!isFood)
          {
            // Dots are deactivated, never destroyed, so a slot that later holds food reuses the
            // same object.
            if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
            continue;
          }

          // A child with the dot name but no Image yields null and the slot is skipped.
          Image image = existing != null ? existing.GetComponent<Image>() : Create(element.m_icon.transform);
          if (image == null) continue;
          if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);

          float size = VelviTraPlugin.FoodDotSize.Value;
          RectTransform rt = image.rectTransform;
          // Size and colour are written only when they differ, which avoids touching the graphic
          // on every refresh. The size check compares width only, since both sides are always set
          // together.
          if (rt.sizeDelta.x != size) rt.sizeDelta = new Vector2(size, size);
          Color colour = ColourFor(item.m_shared);
          if (image.color != colour) image.color = colour;
        }
      }
      catch (Exception ex)
      {
        VelviTraPlugin.Log.LogWarning("Food dots failed: " + ex.Message);
      }
    }

    /// <summary>
    /// Counts as food only when it is a Consumable with a positive health, stamina or eitr value.
    /// Consumables with all three at zero get no dot.
    /// </summary>
    private static bool IsFood(ItemDrop.ItemData.SharedData shared)
    {
      return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
          (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
    }

    // Which single stat is the food mainly for. If the second biggest stat is close to the
    // biggest (within Balance percent of it), it counts as a mix instead.
    private static Color ColourFor(ItemDrop.ItemData.SharedData shared)
    {
      // Negatives are clamped to zero so they cannot skew the top, second or total. Example with
      // Balance 25: hp 20, sp 15, ep 0 gives top 20 and second 15. Since 15 ≥ 20 × 0.75, the food
      // is balanced.
      float hp = Mathf.Max(0f, shared.m_food), sp = Mathf.Max(0f, shared.m_foodStamina), ep = Mathf.Max(0f, shared.m_foodEitr);
      float top = Mathf.Max(hp, Mathf.Max(sp, ep));
      float total = hp + sp + ep;
      // With three values, the total minus the largest and the smallest leaves the middle one. For
      // hp 10, sp 30, ep 0 that is 40 − 30 − 0 = 10.
      float second = total - top - Mathf.Min(hp, Mathf.Min(sp, ep));
      // Any tie at the top makes second equal top, so ties always land here. The checks below
      // therefore see a unique maximum. For hp 10, sp 30, ep 0, 10 < 22.5, so the code falls
      // through to stamina.
      if (top > 0f && second >= top * (1f - VelviTraPlugin.FoodDotBalance.Value / 100f)) return VelviTraPlugin.BalancedDotColor.Value;
      if (top == ep) return VelviTraPlugin.EitrDotColor.Value;
      if (top == hp) return VelviTraPlugin.HealthDotColor.Value;
      return VelviTraPlugin.StaminaDotColor.Value;
    }

    // bottom-left corner of the slot icon, with a small dark outline for contrast.
    private static Image Create(Transform icon)
    {
      // The RectTransform is requested at creation so the cast below cannot fail. SetParent with
      // false keeps local coordinates relative to the icon.
      GameObject go = new GameObject(DotName, typeof(RectTransform), typeof(Image));
      go.transform.SetParent(icon, false);
      RectTransform rt = (RectTransform)go.transform;
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.zero;
      rt.pivot = Vector2.zero;
      // Anchors and pivot at (0,0) pin the dot's own bottom-left corner 2 units in from the icon's
      // bottom-left.
      rt.anchoredPosition = new Vector2(2f, 2f);
      Image img = go.GetComponent<Image>();
      img.sprite = Dot();
      // The dot ignores raycasts so pointer hover and clicks still reach the slot beneath it.
      img.raycastTarget = false;
      return img;
    }

    private static Sprite Dot()
    {
      // The texture is built once. Later calls return the cached sprite.
      if (dot != null) return dot;
      Texture2D tex = new Texture2D(32, 32, TextureFormat.ARGB32, false);
      float r = 16f, edge = 3f;
      Vector2 c = new Vector2(r, r);
      for (int y = 0; y < 32; y++)
      {
        for (int x = 0; x < 32; x++)
        {
          float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), c);
          // Alpha fades over the last unit of radius for a soft edge. Pixels beyond radius 16,
          // such as the corners, are fully transparent.
          float a = Mathf.Clamp01(r - d);
          // round outline band, solid fill.
          float v = d > r - edge ? 0.35f : 1f;
          tex.SetPixel(x, y, new Color(v, v, v, a));
        }
      }
      tex.Apply();
      Vector2 pivot = new Vector2(0.5f, 0.5f);
      // The grey band, 0.35, is multiplied by the Image colour at draw time, so the outline is a
      // darker shade of whatever colour ColourFor picks.
      dot = Sprite.Create(tex, new Rect(0, 0, 32, 32), pivot);
      return dot;
    }
  }

  /// <summary>
  /// Hides the contents of chests nobody built in the UI plugin's chest peek. It records per
  /// player, on the chest's network data, that the chest was opened. Fill is wrapped by a prefix
  /// that decides whether to hide and a postfix that rewrites the peek's labels.
  /// </summary>
  internal static class UnopenedChests
  {
    private const string UsedLabelName = "Used";
    private const string UnknownText = "Unknown";
    private const string LockedOpenAction = "Open (needs access)";
    private const string OpenAction = "Open";

    /// <summary>
    /// Static field read with a null instance in AfterFill, so it must refer to a static member.
    /// </summary>
    private static FieldInfo rootField;

    internal static bool Setup(Harmony harmony)
    {
      Type peek = AccessTools.TypeByName("Elrivia.UI.ChestPeek");
      MethodInfo fill = peek != null ? AccessTools.Method(peek, "Fill") : null;
      rootField = peek != null ? AccessTools.Field(peek, "_root") : null;
      MethodInfo open = AccessTools.Method(typeof(Container), "RPC_OpenResponse");
      // All three targets must resolve before anything is patched, so a partial match installs
      // nothing.
      if (fill == null || rootField == null || open == null) return false;

      harmony.Patch(fill,
          prefix: new HarmonyMethod(typeof(UnopenedChests), "BeforeFill"),
          postfix: new HarmonyMethod(typeof(UnopenedChests), "AfterFill"));

      harmony.Patch(open, postfix: new HarmonyMethod(typeof(UnopenedChests), "AfterOpen"));

      return true;
    }

    /// <summary>
    /// The flag key hashes a fixed prefix plus the player ID, so each player has a separate opened
    /// flag on the same chest.
    /// </summary>
    private static int Key(Player player)
    {
      return ("VelviTra_Opened_" + player.GetPlayerID()).GetStableHashCode();
    }

    /// <summary>
    /// Runs after the game's open response RPC. Only a granted response with a local player and a
    /// valid ZDO records the flag.
    /// </summary>
    private static void AfterOpen(Container __instance, bool granted, ZNetView ___m_nview)
    {
      Player player = Player.m_localPlayer;
      ZDO zdo = ___m_nview != null && ___m_nview.IsValid() ? ___m_nview.GetZDO() : null;
      if (!granted || player == null || zdo == null) return;

      // Writes only when the flag is not yet set, so reopening a chest does not rewrite the same
      // value.
      if (!zdo.GetBool(Key(player))) zdo.Set(Key(player), true);
    }

    // A chest that nobody built stays hidden until the local player has opened it once.
    internal static bool Hidden(Container container)
    {
      if (!VelviTraPlugin.HideUnopened.Value || container == null) return false;
      Player player = Player.m_localPlayer;
      if (player == null) return false;
      Piece piece = container.GetComponentInParent<Piece>();
      // A non-zero creator means the piece was built by a player, and such chests are never
      // hidden.
      if (piece != null && piece.GetCreator() != 0L) return false;
      ZNetView nview = container.GetComponentInParent<ZNetView>();
      ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
      // A chest without network data counts as unopened and stays hidden.
      return zdo == null || !zdo.GetBool(Key(player));
    }

    /// <summary>
    /// Harmony maps __0 and __2 to Fill's first and third arguments. __state carries the hide
    /// decision from this prefix to AfterFill.
    /// </summary>
    private static void BeforeFill(Container __0, ref bool __2, out bool __state)
    {
      __state = Hidden(__0);
      // When hidden, Fill's third argument is forced to false before Fill runs.
      if (__state) __2 = false;
    }

    private static void AfterFill(bool __state)
    {
      if (!__state) return;

      Transform root = rootField.GetValue(null) as Transform;
      if (root == null) return;

      // Passing true includes inactive children, so labels are rewritten even if they are
      // currently hidden.
      TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
      for (int i = 0; i < texts.Length; i++)
      {
        TMP_Text text = texts[i];
        // Labels are matched by object name for the "Used" label and by text content for the
        // access phrase. These strings must match what Fill produces.
        if (text.name == UsedLabelName)
          text.text = UnknownText;
        else if (text.text.Contains(LockedOpenAction))
          text.text = text.text.Replace(LockedOpenAction, OpenAction);
      }
    }
  }

  // Shows or hides Elrivia's label at the top of the console.
  internal static class ConsoleLabel
  {
    /// <summary>
    /// Setup returns false only when the console method can't be found. No patch is installed in
    /// that case.
    /// </summary>
    internal static bool Setup(Harmony harmony)
    {
      Type windows = AccessTools.TypeByName("Elrivia.UI.Windows");
      MethodInfo console = windows != null ? AccessTools.Method(windows, "ConsoleWindow") : null;
      if (console == null) return false;

      harmony.Patch(console, postfix: new HarmonyMethod(typeof(ConsoleLabel), "AfterConsole"));
      // Changing the setting applies at once to the live console's window. The postfix covers
      // windows built later.
      VelviTraPlugin.ConsoleTab.SettingChanged += (s, e) => Apply(Console.instance != null ? Console.instance.m_chatWindow : null);
      return true;
    }

    private static void AfterConsole(Transform __0) => Apply(__0);

    private static void Apply(Transform window)
    {
      if (window == null) return;
      // Find searches only direct children of the window. The label is toggled only when its
      // active state differs from the setting.
      Transform tab = window.Find("elrivia-tab");
      if (tab != null && tab.gameObject.activeSelf != VelviTraPlugin.ConsoleTab.Value)
        tab.gameObject.SetActive(VelviTraPlugin.ConsoleTab.Value);
    }
  }

  // Shows the same tooltip on trader prefabs, since the data is the shop item.
  internal static class StoreTips
  {
    /// <summary>
    /// Cached in Setup and invoked by reflection in AfterFill, since the tooltip type is resolved
    /// only at runtime.
    /// </summary>
    private static MethodInfo forMethod;

    internal static bool Setup(Harmony harmony)
    {
      Type tip = AccessTools.TypeByName("Elrivia.UI.ItemTip");
      // The overload is selected by its full six-parameter signature. A change to any parameter
      // type makes Setup fail instead of binding the wrong method.
      forMethod = tip != null ? AccessTools.Method(tip, "For", new[] { typeof(UITooltip), typeof(Func<ItemDrop.ItemData>), typeof(int), typeof(bool), typeof(bool), typeof(string) }) : null;
      MethodInfo fillList = AccessTools.Method(typeof(StoreGui), "FillList");
      if (forMethod == null || fillList == null) return false;
      harmony.Patch(fillList, postfix: new HarmonyMethod(typeof(StoreTips), "AfterFill"));
      return true;
    }

    private static void AfterFill(List<GameObject> ___m_itemList, Trader ___m_trader)
    {
      if (!VelviTraPlugin.StoreTooltips.Value || ___m_itemList == null || ___m_trader == null) return;
      try
      {
        // The list is rebuilt on every refresh, so this re-runs each time it is filled.
        List<Trader.TradeItem> items = ___m_trader.GetAvailableItems();
        // Trader items and list entries are paired by index. Extra entries on either side are left
        // untouched.
        int count = Mathf.Min(items.Count, ___m_itemList.Count);
        for (int i = 0; i < count; i++)
        {
          ItemDrop prefab = items[i].m_prefab;
          GameObject entry = ___m_itemList[i];
          UITooltip tip = entry != null ? entry.GetComponentInChildren<UITooltip>(true) : null;
          if (prefab == null || tip == null) continue;
          // The prefab's item data is cloned so the tooltip's stack and drop-prefab settings never
          // write into the shared prefab data.
          ItemDrop.ItemData data = prefab.m_itemData.Clone();
          data.m_dropPrefab = prefab.gameObject;
          data.m_stack = Mathf.Max(1, items[i].m_stack);
          // data is declared inside the loop, so each lambda captures its own item rather than the
          // last one.
          Func<ItemDrop.ItemData> getItem = () => data;
          // The arguments after the delegate are passed as -1, false, false and null, in the order
          // of the signature resolved in Setup.
          forMethod.Invoke(null, new object[] { tip, getItem, -1, false, false, null });
        }
      }
      catch (Exception ex)
      {
        VelviTraPlugin.Log.LogWarning("Trader tooltips failed: " + ex.Message);
      }
    }
  }

  // Runs the tooltip pin's per-frame check.
  internal sealed class TooltipPinInput : MonoBehaviour
  {
    /// <summary>
    /// Exceptions are caught and logged here, so a failure is reported on every frame it occurs
    /// without ending the component.
    /// </summary>
    private void Update()
    {
      try { TooltipPin.Update(); }
      catch (Exception ex) { VelviTraPlugin.Log.LogWarning("Tooltip pin failed: " + ex.Message); }
    }
  }
}
