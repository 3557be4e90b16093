/*
 * Binds the plugin's settings and, when the interface overhaul is installed, hooks it through many
 * feature classes whose Setup methods each report whether their patch could be applied. Awake
 * binds the entries first and registers shared ones with the sync library when it is present. It
 * then patches food dots, which need no overhaul, and returns early without the overhaul.
 * Otherwise every feature is set up on one Harmony instance, where a failure only logs a warning
 * and leaves that feature off, and some settings get SettingChanged handlers that refresh their
 * feature live. The static entries are read by the feature classes and by ElriviaToggleInput's
 * per-frame key check.
 */
using System;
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
    /// Soft dependencies make BepInEx load those plugins first when they are installed, without
    /// requiring them, so their entries are already in Chainloader.PluginInfos when Awake checks
    /// for them.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ElriviaGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ConfigSyncGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(DvergrAutomationGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CraftyBoxesGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(RossPortalsMap.RossPortalsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class VelviTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the sync id and the Harmony id; the food dot patches use this id with a
        /// .fooddots suffix.
        /// </summary>
        public const string Guid = "com.drabevex.velvitra";
        public const string Name = "VelviTra";
        /// <summary>
        /// Passed to ConfigSync as both the current and the minimum required version.
        /// </summary>
        public const string Version = "1.1.10";

        /// <summary>
        /// Opacity settings are percentages from 0 to 300 with 100 as the default;
        /// AcceptableValueRange makes BepInEx clamp values outside that range when they are loaded
        /// or set.
        /// </summary>
        private const float DefaultWindowOpacity = 100f;
        private const float MinWindowOpacity = 0f;
        private const float MaxWindowOpacity = 300f;
        private const float DefaultPanelOpacity = 100;
        private const float MinPanelOpacity = 0;
        private const float MaxPanelOpacity = 300;
        private const float DefaultBorderOpacity = 100;
        private const float MinBorderOpacity = 0;
        private const float MaxBorderOpacity = 300;
        /// <summary>
        /// The two gaps are bound without a range, so any value is accepted.
        /// </summary>
        private const float DefaultFoodTimersGap = 8;
        private const float DefaultPinGap = 8;
        private const float DefaultSize = 8;
        private const float MinSize = 3;
        private const float MaxSize = 24;
        /// <summary>
        /// BalancedWithin is a percentage. Going by the setting's description, a food with a
        /// biggest stat of 40 and a second stat of 32 is 20 percent apart, which is inside the
        /// default 25, so it gets the balanced colour.
        /// </summary>
        private const float DefaultBalancedWithin = 25;
        private const float MinBalancedWithin = 0f;
        private const float MaxBalancedWithin = 100;
        /// <summary>
        /// Used as a symmetric range, -1000 to 1000, for both equipment slot offsets.
        /// </summary>
        private const float MaxGearOffset = 1000;
        /// <summary>
        /// BarsSpacing runs from -100 to 100, and 0 is the normal spacing.
        /// </summary>
        private const float MaxBarsSpacing = 100;
        /// <summary>
        /// Crafting text scale is a factor of the overhaul's size, from 0.5 to 1.5; the default of
        /// 0.9 draws the text slightly smaller.
        /// </summary>
        private const float DefaultCraftingTextScale = 0.9f;
        private const float MinCraftingTextScale = 0.5f;
        private const float MaxCraftingTextScale = 1.5f;
        /// <summary>
        /// The leading digit sorts this section name ahead of the other, alphabetic section names.
        /// </summary>
        private const string ElriviaSection = "0 - Elrivia";

        /// <summary>
        /// Checked in Chainloader.PluginInfos; everything past the early return in Awake needs this
        /// plugin.
        /// </summary>
        internal const string ElriviaGuid = "elrivia.ui";
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";
        /// <summary>
        /// Set once at the start of Awake and checked before every ConfigSyncCompat call, so the
        /// sync library is only touched when it is installed.
        /// </summary>
        internal static bool ConfigSyncAvailable;
        /// <summary>
        /// Registered as the library's locking entry; its description says that, while it is on,
        /// only server admins can change the shared entries.
        /// </summary>
        private static ConfigEntry<bool> ConfigLockedEntry;

        internal const string DvergrAutomationGuid = "MidngightsFX.DvergerAutomation";
        internal const string CraftyBoxesGuid = "Azumatt.AzuCraftyBoxes";

        /// <summary>
        /// Assigned first in Awake so that every later step, and the feature classes, can log; null
        /// before Awake.
        /// </summary>
        internal static ManualLogSource Log;

        // Percent of the theme's own opacity, so 100 is untouched and below it is more
        // see-through.
        internal static ConfigEntry<float> WindowOpacity;
        /// <summary>
        /// The same percent scale as WindowOpacity; a change to any of the three opacities
        /// reapplies the theme live.
        /// </summary>
        internal static ConfigEntry<float> PanelOpacity;
        internal static ConfigEntry<float> BorderOpacity;

        internal static ConfigEntry<bool> GroupPins;
        internal static ConfigEntry<bool> SharePinIcons;
        internal static ConfigEntry<string> DungeonNames;
        internal static ConfigEntry<bool> ShowCompass;
        internal static ConfigEntry<FoodPlace> FoodPosition;
        internal static ConfigEntry<float> FoodGap;
        internal static ConfigEntry<BarsPlace> BarsLayout;
        internal static ConfigEntry<float> BarsSpacing;
        internal static ConfigEntry<bool> BarsMatchHealth;
        internal static ConfigEntry<bool> WrapCraftingText;
        internal static ConfigEntry<bool> StyleUnderFavorite;
        internal static ConfigEntry<bool> UpgradeChanges;
        internal static ConfigEntry<bool> StationRequirement;
        internal static ConfigEntry<float> CraftingTextScale;
        internal static ConfigEntry<bool> ShowLeftHints;
        internal static ConfigEntry<bool> ShowRightHints;
        internal static ConfigEntry<bool> PinTooltips;
        internal static ConfigEntry<bool> TooltipsOnTop;
        internal static ConfigEntry<KeyboardShortcut> PinKey;
        internal static ConfigEntry<float> PinGap;
        internal static ConfigEntry<bool> StoreTooltips;
        internal static ConfigEntry<bool> ConsoleTab;
        internal static ConfigEntry<bool> HideUnopened;
        internal static ConfigEntry<bool> ToChestsButton;
        internal static ConfigEntry<bool> ShowChestPeek;
        internal static ConfigEntry<bool> CraftFromChests;
        internal static ConfigEntry<bool> Automation;
        internal static ConfigEntry<bool> GearBelow;
        internal static ConfigEntry<float> GearOffsetX;
        internal static ConfigEntry<float> GearOffsetY;

        // Name of an installed mod that crafts from chests or automates stations, or null.
        // While one is present, Elrivia's own crafting from chests and station automation stay off.
        internal static string OtherChestMod;
        /// <summary>
        /// The setting that takes effect: on only when the setting is on and neither of the other
        /// mods is installed. For example, CraftFromChests true with one of those mods present
        /// gives false. Valid only after Awake has bound the entry and filled OtherChestMod.
        /// </summary>
        internal static bool ElriviaCraftsFromChests
        {
            get { return CraftFromChests.Value && OtherChestMod == null; }
        }

        /// <summary>
        /// Follows the same rule as ElriviaCraftsFromChests, applied to the Automation setting.
        /// </summary>
        internal static bool ElriviaAutomates
        {
            get { return Automation.Value && OtherChestMod == null; }
        }

        /// <summary>
        /// Checks the automation mod first, so with both mods installed its display name is the one
        /// reported. Returns null when neither is loaded, which the two properties above read as no
        /// other mod.
        /// </summary>
        private static string OtherModName()
        {
            PluginInfo info;
            if (Chainloader.PluginInfos.TryGetValue(DvergrAutomationGuid, out info))
                return info.Metadata.Name;
            if (Chainloader.PluginInfos.TryGetValue(CraftyBoxesGuid, out info))
                return info.Metadata.Name;
            return null;
        }

        // Food dot on food icons, see FoodDotPatch.
        internal static ConfigEntry<bool> FoodDots;
        /// <summary>
        /// Size is clamped to 3 through 24, and BalancedWithin to 0 through 100.
        /// </summary>
        internal static ConfigEntry<float> FoodDotSize;
        internal static ConfigEntry<float> FoodDotBalance;
        /// <summary>
        /// Defaults are red for health, green for stamina, blue for eitr and white for balanced
        /// food, all fully opaque.
        /// </summary>
        internal static ConfigEntry<Color> HealthDotColor;
        internal static ConfigEntry<Color> StaminaDotColor;
        internal static ConfigEntry<Color> EitrDotColor;
        internal static ConfigEntry<Color> BalancedDotColor;

        /// <summary>
        /// Bound only after the early return in Awake, so both entries stay null when the overhaul
        /// isn't installed. The input component that reads them is added only after they are bound.
        /// </summary>
        internal static ConfigEntry<bool> ElriviaOn;
        internal static ConfigEntry<KeyboardShortcut> ElriviaKey;

        /// <summary>
        /// BepInEx stores these enum settings by member name, so renaming a member would break
        /// existing config files.
        /// </summary>
        public enum FoodPlace { Default, BottomLeft }
        public enum BarsPlace { Stacked, Row }

        private void Awake()
        {
            Log = Logger;

            // Must come before any binding: Initialize has to exist before AddLockingConfigEntry
            // and before BindShared registers entries.
            ConfigSyncAvailable = Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);
            if (ConfigSyncAvailable) ConfigSyncCompat.Initialize(Guid, Name, Version);

            // Bound and registered as the locking entry before any shared entry is added.
            ConfigLockedEntry = Config.Bind("General", "Lock Configuration", true,
                "If on, the configuration is locked and can be changed by server admins only. " +
                "Requires ConditionalConfigSync.");
            if (ConfigSyncAvailable) ConfigSyncCompat.AddLockingConfigEntry(ConfigLockedEntry);

            // The opacity entries use a plain Config.Bind, so each player keeps their own values
            // even when the server syncs the other settings.
            WindowOpacity = Config.Bind("Opacity", "WindowOpacity", DefaultWindowOpacity,
                new ConfigDescription(
                    "Opacity of Elrivia's windows and HUD panels, in percent of the theme's own opacity. " +
                    "Lower is more see-through; above 100 is more solid.",
                    new AcceptableValueRange<float>(MinWindowOpacity, MaxWindowOpacity)));
            PanelOpacity = Config.Bind("Opacity", "PanelOpacity", DefaultPanelOpacity,
                new ConfigDescription(
                    "Opacity of the cards, slots and inner panels inside Elrivia's windows, in percent of the theme's own opacity.",
                    new AcceptableValueRange<float>(MinPanelOpacity, MaxPanelOpacity)));
            BorderOpacity = Config.Bind("Opacity", "BorderOpacity", DefaultBorderOpacity,
                new ConfigDescription(
                    "Opacity of the thin borders around Elrivia's windows and panels, in percent of the theme's own opacity.",
                    new AcceptableValueRange<float>(MinBorderOpacity, MaxBorderOpacity)));

            GroupPins = Config.Bind("Map", "GroupPins", true,
                "Let Elrivia fold nearby map pins into one group when zoomed out. " +
                "Turn off to always see every pin on its own.");
            // Shared, so the server's value wins when the sync library is present and the
            // configuration is locked.
            SharePinIcons = BindShared("Map", "SharePinIcons", true,
                "Elrivia's pin icons, like the skull on a found dungeon, are shared through the " +
                "cartography table. Without this, pins you get from the table show as plain dots.");
            // The default is comma-separated Key=Name pairs; the parsing and prefix matching
            // happen in DungeonPinNames.
            DungeonNames = BindShared("Map", "DungeonNames",
                "Crypt=Burial Chambers,SunkenCrypt=Sunken Crypt,TrollCave=Troll Cave,MountainCave=Frost Cave," +
                "Mistlands_DvergrTownEntrance=Infested Mine,CharredFortress=Charred Fortress,Morgen=Morgen Hole",
                "Names for Elrivia's dungeon pins when the dungeon doesn't name itself, like the " +
                "Burial Chambers. Comma separated LocationPrefab=Name pairs; a location whose prefab " +
                "starts with the key gets that name, and the longest match wins.");

            ShowCompass = Config.Bind("HUD", "ShowCompass", true,
                "Show Elrivia's compass at the top of the screen.");
            FoodPosition = Config.Bind("HUD", "FoodTimersPosition", FoodPlace.Default,
                "Where Elrivia's food timer icons sit. Default keeps them above the action bar; " +
                "BottomLeft puts them in the bottom left corner, above the key hints.");
            FoodGap = Config.Bind("HUD", "FoodTimersGap", DefaultFoodTimersGap,
                "Space between the food timers and the key hints below them when FoodTimersPosition is BottomLeft.");
            ShowLeftHints = Config.Bind("HUD", "ShowLeftKeyHints", true,
                "Show Elrivia's key hints in the bottom left corner (Inventory, Map, Tracker).");
            // Stored by enum name, with Stacked as the default.
            BarsLayout = Config.Bind("HUD", "BarsLayout", BarsPlace.Stacked,
                "How Elrivia's health, stamina, eitr and adrenaline bars are laid out. Stacked keeps " +
                "them on top of each other above the action bar; Row puts them side by side in one " +
                "line running from the left edge of the tools bar to the right edge of the food and " +
                "mead bar.");
            BarsSpacing = Config.Bind("HUD", "BarsSpacing", 0f,
                new ConfigDescription(
                    "Changes the space between the health, stamina, eitr and adrenaline bars and " +
                    "the action, tools, food and mead bars below them. 0 is the normal spacing, " +
                    "positive numbers move the bars further away and negative numbers bring them closer.",
                    new AcceptableValueRange<float>(-MaxBarsSpacing, MaxBarsSpacing)));
            WrapCraftingText = Config.Bind("Crafting", "WrapLongText", true,
                "In the crafting window, long item names, descriptions and requirement names move onto " +
                "another line instead of being cut off. The full description is shown, pushing the stats " +
                "below it down. Names in the recipe list that still won't fit get a little smaller. " +
                "Takes effect the next time the window updates.");
            StyleUnderFavorite = Config.Bind("Crafting", "StyleButtonUnderFavorite", true,
                "Move the Style button, for picking the look of shields, capes and other gear, under the " +
                "favorite star so the item description doesn't cover it.");
            UpgradeChanges = Config.Bind("Crafting", "ShowUpgradeChanges", true,
                "On the Upgrade tab, stats that change show what you have now and what they'll be after " +
                "the upgrade, like 400 → 800, instead of only the new value.");
            StationRequirement = Config.Bind("Crafting", "ShowStationLevel", true,
                "Add the crafting station and the level it needs to the list of requirements, like " +
                "Workbench level 3 / have 2. Shown when there's room; Elrivia fits at most four " +
                "requirements.");
            CraftingTextScale = Config.Bind("Crafting", "TextSize", DefaultCraftingTextScale,
                new ConfigDescription(
                    "Size of the text in the crafting window's recipe list and item details, compared to " +
                    "Elrivia's normal size. 1 is normal. Takes effect the next time the window updates.",
                    new AcceptableValueRange<float>(MinCraftingTextScale, MaxCraftingTextScale)));
            BarsMatchHealth = Config.Bind("HUD", "BarsMatchHealthHeight", true,
                "Makes the stamina, eitr and adrenaline bars as tall as the health bar.");
            ShowRightHints = Config.Bind("HUD", "ShowRightKeyHints", true,
                "Show Elrivia's key hints in the bottom right corner (Attack, Block, and the building " +
                "hints).");

            PinTooltips = Config.Bind("Tooltips", "PinToCompare", true,
                "Press PinKey while hovering an item to keep its tooltip open. Hover other items to see " +
                "their tooltips beside it. Press PinKey again, or close the inventory, to let it go.");
            // Defaults to E with no modifiers.
            PinKey = Config.Bind("Tooltips", "PinKey", new KeyboardShortcut(KeyCode.E),
                "Key that pins or unpins an item's tooltip.");
            TooltipsOnTop = Config.Bind("Tooltips", "AboveElriviaWindows", true,
                "Draw the game's own tooltips, like the ones in the build menu, above Elrivia's windows " +
                "instead of behind them.");
            PinGap = Config.Bind("Tooltips", "PinGap", DefaultPinGap,
                "Space between the pinned tooltip and the one you're hovering.");
            ShowChestPeek = Config.Bind("Chests", "ShowChestPeek", true,
                "Show Elrivia's chest peek when you look at a chest. Turn it off to use a different chest peek mod instead.");
            // Shared. Code that acts on it should read ElriviaCraftsFromChests, which also accounts
            // for the other mods.
            CraftFromChests = BindShared("Chests", "ElriviaCraftFromChests", true,
                "Elrivia UI's crafting and building from nearby chests. Turn it off when another mod does this. " +
                "It also hides Elrivia's \"used for crafting\" switch on chests and in the chest peek. Always " +
                "off while AzuCraftyBoxes or Dvergr Automation is installed.");
            // Lives in the overhaul-wide section next to Enabled and ToggleKey instead of under
            // Chests.
            Automation = BindShared(ElriviaSection, "Automation", true,
                "Elrivia UI's station automation, where stations set to Auto top themselves up from nearby " +
                "chests, and its Automation tab in the inventory. Turn it off when another mod does this. " +
                "Always off while AzuCraftyBoxes or Dvergr Automation is installed.");
            // Evaluated once, after the two entries it overrides are bound. It relies on the soft
            // dependencies having already loaded those mods, so a mod added later counts only
            // after a restart.
            OtherChestMod = OtherModName();
            if (OtherChestMod != null)
                Log.LogInfo(OtherChestMod + " is installed, so Elrivia UI's crafting from chests and " +
                    "station automation are turned off.");
            GearBelow = Config.Bind("Equipment", "SlotsBelowInventory", false,
                "Moves Elrivia's equipment slots into a row under your inventory, with a label under " +
                "each slot, so you can see them while looking at your skills or stats. The Character " +
                "tab is removed and the Stats tab opens first.");
            GearOffsetX = Config.Bind("Equipment", "SlotsOffsetX", 0f,
                new ConfigDescription("Moves the equipment slots right. Negative moves them left.",
                    new AcceptableValueRange<float>(-MaxGearOffset, MaxGearOffset)));
            GearOffsetY = Config.Bind("Equipment", "SlotsOffsetY", 0f,
                new ConfigDescription("Moves the equipment slots down. Negative moves them up.",
                    new AcceptableValueRange<float>(-MaxGearOffset, MaxGearOffset)));
            // Both chest entries are shared, so a server can decide what players see and can
            // remove the button for everyone.
            HideUnopened = BindShared("Chests", "HideUnopenedContents", true,
                "Elrivia's chest peek shows \"Unknown\" instead of what's inside a chest you didn't " +
                "build, until you've opened it yourself once, like dungeon and treasure chests.");
            ToChestsButton = BindShared("Chests", "ToChestsButton", true,
                "Elrivia's \"To chests\" button in the inventory, and its key, which put every stack " +
                "you're carrying into nearby chests that already hold that item. Turn it off to " +
                "remove the button and the key.");
            ConsoleTab = Config.Bind("Console", "ShowConsoleLabel", false,
                "Show Elrivia's \"Console\" label at the top of the console. It's off by default " +
                "because it covers the autocomplete hints.");
            StoreTooltips = Config.Bind("Tooltips", "TraderTooltips", true,
                "Items in Haldor's and other traders' shops show Elrivia's full item tooltip, with stats " +
                "and a comparison to what you're wearing.");
            FoodDots = Config.Bind("Food Dots", "Enabled", true,
                "Food items in your inventory and in chests get a small coloured dot in the bottom left " +
                "of their icon, showing what kind of food it is.");
            FoodDotSize = Config.Bind("Food Dots", "Size", DefaultSize,
                new ConfigDescription("Size of the dot.",
                    new AcceptableValueRange<float>(MinSize, MaxSize)));
            FoodDotBalance = Config.Bind("Food Dots", "BalancedWithin", DefaultBalancedWithin,
                new ConfigDescription(
                    "If the food's second biggest stat is within this many percent of its biggest, " +
                    "it counts as balanced and gets the balanced colour.",
                    new AcceptableValueRange<float>(MinBalancedWithin, MaxBalancedWithin)));
            HealthDotColor = Config.Bind("Food Dots", "HealthColor",
                new Color(0.9f, 0.2f, 0.2f, 1f), "Dot colour for health food.");
            StaminaDotColor = Config.Bind("Food Dots", "StaminaColor",
                new Color(0.3f, 0.85f, 0.3f, 1f), "Dot colour for stamina food.");
            EitrDotColor = Config.Bind("Food Dots", "EitrColor",
                new Color(0.3f, 0.5f, 1f, 1f), "Dot colour for eitr food.");
            BalancedDotColor = Config.Bind("Food Dots", "BalancedColor",
                Color.white, "Dot colour for food with a fairly even split.");

            // Applied on its own Harmony id and before the early return, so food dots also work
            // without the overhaul; the class processor applies only that class's patches.
            new Harmony(Guid + ".fooddots").CreateClassProcessor(typeof(FoodDotPatch)).Patch();

            // Without the overhaul, nothing below runs: no feature patches, no input components,
            // and ElriviaOn and ElriviaKey stay unbound.
            if (!Chainloader.PluginInfos.ContainsKey(ElriviaGuid)) return;

            // A single Harmony instance is shared by every feature Setup below.
            var harmony = new Harmony(Guid);
            // Each Setup returns false when it can't find what it patches; the plugin only logs
            // and moves on, so one failed feature never stops the others.
            if (!PinGrouping.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; GroupPins can't be turned off.");
            if (!SharedPinIcons.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; pin icons can't be shared through the cartography table.");
            if (!DungeonPinNames.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; unnamed dungeon pins can't be named.");
            if (!CompassToggle.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; ShowCompass can't be turned off.");
            if (!HudLayout.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; the food timer and key hint settings can't be used.");

            // StyleButton and UpgradeStats are attempted only after CraftingText succeeds, and
            // StyleButton's result isn't checked.
            if (CraftingText.Setup(harmony))
            {
                StyleButton.Setup(harmony);
                if (!UpgradeStats.Setup(harmony))
                    Log.LogWarning("Elrivia UI has changed; ShowUpgradeChanges can't be used.");
            }
            else
                Log.LogWarning("Elrivia UI has changed; WrapLongText and StyleButtonUnderFavorite can't be used.");
            if (!VitalBars.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; BarsLayout can't be used.");
            // The handler is subscribed only when Setup succeeded, so Refresh never runs for a
            // feature that isn't hooked.
            if (ChestPeekToggle.Setup(harmony))
                ShowChestPeek.SettingChanged += delegate { ChestPeekToggle.Refresh(); };
            else
                Log.LogWarning("Elrivia UI has changed; its chest peek can't be turned off.");
            if (!ChestCrafting.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; its crafting from chests can't be turned off.");
            if (!AutomationToggle.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; its automation can't be turned off.");
            if (!GearRow.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; the equipment slots can't be moved below the inventory.");
            // As with the chest peek, the refresh handler exists only when the patch is in place.
            if (ToChestsToggle.Setup(harmony))
                ToChestsButton.SettingChanged += delegate { ToChestsToggle.Refresh(); };
            else
                Log.LogWarning("Elrivia UI has changed; its To chests button can't be turned off.");
            if (!UnopenedChests.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; unopened chests will show their contents in the chest peek.");
            if (!ConsoleLabel.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; the console label can't be hidden.");
            if (!StoreTips.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; trader items keep the plain tooltip.");
            if (!RossPortalsMap.Setup(harmony))
                Log.LogWarning("Elrivia UI has changed; portals hidden from the map in RossPortals may still show on Elrivia's map.");

            // Bound after all the feature patches, so turning the overhaul off at startup happens
            // with every hook already installed.
            ElriviaOn = Config.Bind(ElriviaSection, "Enabled", true,
                "Turns Elrivia UI on or off without uninstalling it. Off puts the game's own interface " +
                "back. Turning it back on while playing is attempted live; if that fails you'll be told " +
                "to restart.");
            ElriviaKey = Config.Bind(ElriviaSection, "ToggleKey", KeyboardShortcut.Empty,
                "Key that switches Elrivia UI on and off. Empty means no key.");
            // The handler forwards every change, including the flip ElriviaToggleInput makes,
            // because assigning Value raises SettingChanged.
            if (ElriviaToggle.Setup(harmony))
            {
                ElriviaOn.SettingChanged += delegate { ElriviaToggle.Apply(ElriviaOn.Value); };
                gameObject.AddComponent<ElriviaToggleInput>();
                // Binding doesn't raise SettingChanged for the loaded value, so a saved off state
                // is applied once here by hand.
                if (!ElriviaOn.Value) ElriviaToggle.Apply(false);
            }
            else
                Log.LogWarning("Elrivia UI has changed; it can't be switched on and off from here.");

            // The tooltip layer is added whenever the overhaul is present, whether or not pinning
            // could be set up.
            gameObject.AddComponent<TooltipLayer>();
            // The pin key listener is added only when the pin patches succeeded.
            if (TooltipPin.Setup(harmony)) gameObject.AddComponent<TooltipPinInput>();
            else Log.LogWarning("Elrivia UI has changed; tooltips can't be pinned.");

            // Set up last, so returning on failure skips only the opacity handlers and the initial
            // apply.
            if (!ThemeOpacity.Setup(harmony))
            {
                Log.LogWarning("Elrivia UI has changed; opacity can't be adjusted.");
                return;
            }

            // Live changes pass true, while the startup call below passes false.
            WindowOpacity.SettingChanged += delegate { ThemeOpacity.Reapply(true); };
            PanelOpacity.SettingChanged += delegate { ThemeOpacity.Reapply(true); };
            BorderOpacity.SettingChanged += delegate { ThemeOpacity.Reapply(true); };
            // Applies the loaded values once, since no SettingChanged fires for them.
            ThemeOpacity.Reapply(false);
        }

        // BepInEx's own default unless ConditionalConfigSync can push the server's value out.
        private ConfigEntry<T> BindShared<T>(string section, string key, T defaultValue, string description)
        {
            var entry = Config.Bind(section, key, defaultValue, description);
            // Without the sync library, the entry is returned bound locally and behaves like any
            // other setting; with it, the entry follows the server in SyncAlways mode.
            if (ConfigSyncAvailable) ConfigSyncCompat.AddConfigEntry(entry, serverControlled: true);
            return entry;
        }
    }

    /// <summary>
    /// Added to the plugin's own game object only after ElriviaOn and ElriviaKey are bound and the
    /// toggle patches succeeded, so Update never reads a null entry.
    /// </summary>
    internal sealed class ElriviaToggleInput : MonoBehaviour
    {
        void Update()
        {
            // The shortcut reports down on the frame its main key is pressed with its modifiers
            // held; the default empty shortcut never does, so no key is bound until a player sets
            // one. The assignment saves the entry and raises SettingChanged, which applies the
            // change.
            if (VelviTraPlugin.ElriviaKey.Value.IsDown())
                VelviTraPlugin.ElriviaOn.Value = !VelviTraPlugin.ElriviaOn.Value;
        }
    }
}
