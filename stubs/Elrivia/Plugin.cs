// Stand-in for the interface mod Elrivia UI 0.4.0: its plugin, theme, root canvas, fonts, extra
// inventory rows, settings and deeds. Each part does its own plain work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Elrivia.UI
{
    [BepInPlugin("elrivia.ui", "Elrivia UI", "0.4.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        internal Theme _theme;
        private Harmony _harmony;
        private HudView _hud;
        private MapView _map;
        internal ConfigEntry<bool> CraftFromChests;

        private void Awake()
        {
            Instance = this;
            Cfg.Bind(Config);
            CraftFromChests = Config.Bind("Chests", "CraftFromChests", true, "Craft with what nearby chests hold.");
            _theme = new Theme(Paths.ConfigPath);
            Fonts.Load(Paths.CachePath);
            Root.Create(_theme);
            Deeds.Model.Earned += OnEarned;
            Patch(true);
            ExtraRows.Apply();
        }

        // Builds the views once the game is there.
        private void Start()
        {
            if (_hud != null) return;
            _hud = new HudView();
            _map = new MapView();
            new CraftView();
            ItemTip.Build();
            ExtraRows.Apply();
        }

        private void Update()
        {
            _hud?.Tick();
            OreScout.Tick(Player.m_localPlayer);
            _map?.Tick();
            CraftView.Current?.Tick();
            ItemTip.Tick();
            ChestPeek.Tick();
            ChestPanel.Tick();
            Smelters.Tick();
            if (InventoryGui.IsVisible()) Equipment.Current?.Tick(Player.m_localPlayer);
            if (InventoryGui.IsVisible() && Input.GetKeyDown(KeyCode.T)) InventoryStyle.Tell(InvActions.ToChests());
            Deeds.Model.Tick(Player.m_localPlayer);
        }

        // Elrivia's patches on the game: its styled inventory screen, its crafting window, the Auto
        // switch of smelters and its console window.
        private void Patch(bool first)
        {
            _harmony ??= new Harmony("elrivia.ui");
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show)),
                postfix: new HarmonyMethod(typeof(InventoryStyle), nameof(InventoryStyle.Apply)));
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe)),
                postfix: new HarmonyMethod(typeof(CraftView), nameof(CraftView.AfterUpdateRecipe)));
            _harmony.Patch(AccessTools.Method(typeof(Smelter), nameof(Smelter.Interact)),
                prefix: new HarmonyMethod(typeof(Smelters), nameof(Smelters.BeforeInteract)));
            _harmony.Patch(AccessTools.Method(typeof(Console), nameof(Console.SetVisible)),
                postfix: new HarmonyMethod(typeof(Windows), nameof(Windows.AfterSetVisible)));
            if (first) Logger.LogInfo("Elrivia UI is on");
        }

        // Undoes all of Awake, Start and Patch.
        private void Teardown()
        {
            _harmony?.UnpatchAll(_harmony.Id);
            InventoryStyle.Remove();
            Root.Destroy();
            _hud = null;
            _map = null;
            CraftView.Current = null;
            Equipment.Current = null;
            Deeds.Model.Earned -= OnEarned;
        }

        private void OnDestroy() => Teardown();

        private void OnEarned(string deed)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Deed earned: " + deed);
        }
    }

    public static class Cfg
    {
        public static ConfigEntry<bool> GearCollapsed;
        public static ConfigEntry<int> ExtraRows;

        internal static void Bind(ConfigFile config)
        {
            GearCollapsed = config.Bind("Inventory", "GearCollapsed", false, "Fold the equipment panel.");
            ExtraRows = config.Bind("Inventory", "ExtraRows", 0, new ConfigDescription("Extra inventory rows.", new AcceptableValueRange<int>(0, 4)));
            ExtraRows.SettingChanged += (s, e) => UI.ExtraRows.OnExtraChanged();
        }
    }

    // Extra rows in the player's inventory, from the ExtraRows setting.
    public static class ExtraRows
    {
        private const int GameRows = 4;

        public static void Apply()
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().m_height = GameRows + Cfg.ExtraRows.Value;
            InventoryStyle.Fit();
        }

        public static void OnExtraChanged() => Apply();
    }

    public class ThemeData
    {
        public string glass = "#1E2330CC";
        public string raised = "#2A3040E6";
        public string raised2 = "#323A4CE6";
        public string glassLine = "#FFFFFF33";
        public string line2 = "#FFFFFF1A";
    }

    // The colours of Elrivia's windows, kept as "name = #RRGGBBAA" lines in its theme file.
    public class Theme
    {
        public const string FileName = "elrivia.theme.cfg";
        private readonly string _path;

        public ThemeData D { get; private set; }

        public event Action<ThemeData> Changed;

        public Theme(string folder)
        {
            _path = Path.Combine(folder, FileName);
            Read();
            Migrate();
        }

        // The theme file's colours, the defaults for what it lacks.
        public void Read()
        {
            D = new ThemeData();
            if (!File.Exists(_path)) return;
            foreach (string line in File.ReadAllLines(_path))
            {
                string[] parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
                FieldInfo field = parts.Length == 2 ? typeof(ThemeData).GetField(parts[0]) : null;
                if (field != null) field.SetValue(D, parts[1]);
            }
        }

        // Writes the theme back with every colour it knows.
        public void Migrate()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (FieldInfo field in typeof(ThemeData).GetFields()) lines.Add(field.Name + " = " + field.GetValue(D));
            File.WriteAllLines(_path, lines);
        }
    }

    public static class Fonts
    {
        public static TMP_FontAsset Main;

        public static void Load(string cacheFolder)
        {
            Directory.CreateDirectory(cacheFolder);
            Main = new TMP_FontAsset { name = "Elrivia-Regular" };
        }
    }

    // The root canvas; its windows take their colours from the theme and change with it.
    public static class Root
    {
        public static RectTransform Canvas;
        private static Theme _theme;
        private static readonly List<(Image Image, Func<ThemeData, string> Colour)> painted = new();

        public static void Create(Theme theme)
        {
            Canvas = Gui.Rect("Elrivia", null, typeof(Canvas));
            Canvas.sizeDelta = new Vector2(1920f, 1080f);
            Canvas.anchoredPosition = new Vector2(960f, 540f);
            Canvas.GetComponent<Canvas>().sortingOrder = 10;
            painted.Clear();
            _theme = theme;
            theme.Changed += Recolour;
        }

        // A window, a panel or a border painted with a colour of the theme.
        public static Image Paint(RectTransform rect, Func<ThemeData, string> colour)
        {
            Image image = rect.GetComponent<Image>() ?? rect.gameObject.AddComponent<Image>();
            painted.Add((image, colour));
            ColorUtility.TryParseHtmlString(colour(_theme.D), out Color c);
            image.color = c;
            return image;
        }

        // A window with its border and an inner panel.
        public static RectTransform Window(string name, Transform parent)
        {
            RectTransform window = Gui.Rect(name, parent);
            Paint(window, d => d.glass);
            Paint(Gui.Stretch(Gui.Rect("border", window)), d => d.glassLine);
            Paint(Gui.Stretch(Gui.Rect("inner", window)), d => d.raised);
            return window;
        }

        private static void Recolour(ThemeData data)
        {
            foreach (var (image, colour) in painted)
                if (image != null && ColorUtility.TryParseHtmlString(colour(data), out Color c)) image.color = c;
        }

        public static void Destroy()
        {
            if (Canvas != null) Object.Destroy(Canvas.gameObject);
            Canvas = null;
            painted.Clear();
        }
    }
}

namespace Elrivia.UI.Deeds
{
    // Deeds: finding an item for the first time earns one.
    public static class Model
    {
        private static readonly HashSet<string> found = new();

        public static event Action<string> Earned;

        public static void Tick(Player player)
        {
            if (player == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (found.Add(item.m_shared.m_name)) Earned?.Invoke("Found " + Localization.instance.Localize(item.m_shared.m_name));
        }
    }
}
