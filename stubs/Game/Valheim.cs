// Stand-in for the game Valheim (global namespace, as the game's own assembly has it): the player,
// the inventory screen, chests, the HUD messages, the map and its table, the console and the
// store, each doing its plain work in one process that stands in for the network.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Imitates the game's types in one process: Game.Awake builds the screens, the local player and a
/// row of world pieces, and the windows, chests, stations, trader and map table reach one another
/// through static instances such as Player.m_localPlayer, InventoryGui.instance and
/// Minimap.instance. An RPC runs at once on the calling process, and every ZNetView reports this
/// process as its owner.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    // The same number on every machine for the same text.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    /// <summary>
    /// Only the "(Clone)" text is cut out in this stub, so "Ruin3 (1)" stays "Ruin3 (1)"; the game
    /// cuts the name at its first parenthesis or space.
    /// </summary>
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();
}

// Small helpers the game's screens and world are built with.
public static class Gui
{
    public static RectTransform Rect(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static RectTransform Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    // Whether the pointer is over the rect.
    public static bool Under(RectTransform rect)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        Vector3 p = Input.mousePosition;
        return rect.gameObject.activeInHierarchy && p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y;
    }

    public static TMP_Text Text(string name, Transform parent, string text, float size = 18f)
    {
        var t = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        return t;
    }
}

// The game's start: builds the screens, the player and the world's objects.
public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    private void Awake()
    {
        Localization.instance = new Localization();
        // The screen every window sits in, 1920 by 1080 with its origin at the bottom left.
        RectTransform gui = Gui.Rect("GUI", null, typeof(Canvas));
        gui.sizeDelta = new Vector2(1920f, 1080f);
        gui.anchoredPosition = new Vector2(960f, 540f);
        new GameObject("Player").AddComponent<Player>();
        new GameObject("_Minimap").AddComponent<Minimap>();
        World();
        Gui.Rect("HUD", gui).gameObject.AddComponent<MessageHud>();
        Gui.Rect("Inventory_screen", gui).gameObject.AddComponent<InventoryGui>();
        Gui.Rect("Store", gui).gameObject.AddComponent<StoreGui>();
        Gui.Rect("Console", gui).gameObject.AddComponent<Console>();
        BuildHud();
    }

    // The world's places and pieces, along the x axis from the player at 0.
    private void World()
    {
        foreach (var (prefab, x, kind, name) in new[] { ("Crypt4", 100f, 2, ""), ("Crypt2", 200f, 2, ""), ("Crypt4", 300f, 2, ""),
                     ("Ruin3", 400f, 2, ""), ("MountainCave02", 500f, 2, "Frost Hollow"), ("CopperDeposit", 600f, 1, "") })
        {
            Location location = Piece(prefab, x, typeof(Location)).GetComponent<Location>();
            location.m_pinKind = kind;
            location.m_pinName = name;
        }
        Piece("MapTable", 0f, typeof(ZNetView), typeof(MapTable));
        foreach (var (tag, x) in new[] { ("Home", 10f), ("Mine", 20f) }) Piece("portal_wood", x, typeof(ZNetView), typeof(TeleportWorld)).GetComponent<ZNetView>().GetZDO().Set("tag", tag);
        Piece("bed", 30f, typeof(ZNetView), typeof(Bed)).GetComponent<ZNetView>().GetZDO().Set("tag", "Bed");
        foreach (var (prefab, x, creator, locked, items) in new[] {
                     ("piece_chest_wood", 41f, Player.m_localPlayer.GetPlayerID(), false, new[] { ("Wood", 10), ("Resin", 3) }),
                     ("TreasureChest_meadows", 80f, 0L, false, new[] { ("Flint", 2) }),
                     ("TreasureChest_locked", 90f, 0L, true, new[] { ("Silver", 1) }),
                     ("piece_chest_ore", 72f, Player.m_localPlayer.GetPlayerID(), false, new[] { ("CopperOre", 5), ("Coal", 8) }) })
        {
            GameObject chest = Piece(prefab, x, typeof(ZNetView), typeof(Piece), typeof(Container));
            chest.GetComponent<Piece>().m_creator = creator;
            chest.GetComponent<Container>().m_locked = locked;
            foreach (var (item, stack) in items) chest.GetComponent<Container>().GetInventory().AddItem(ObjectDB.Item(item, stack));
        }
        Piece("smelter", 70f, typeof(Smelter));
        Trader haldor = Piece("Haldor", 60f, typeof(Trader)).GetComponent<Trader>();
        foreach (var (item, stack) in new[] { ("CapeLinen", 1), ("Coal", 0), ("Iron", 5) })
            haldor.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.Prefab(item), m_stack = stack });
        foreach (var (prefab, name, level, x) in new[] { ("forge", "$piece_forge", 1, 40f), ("piece_workbench", "$piece_workbench", 2, 50f) })
        {
            var station = Piece(prefab, x, typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = name;
            station.m_level = level;
            station.m_icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.zero);
            station.m_icon.name = prefab;
        }
    }

    // The build menu: its own canvas sorted at 5, the pieces on an overriding canvas at 20.
    private void BuildHud()
    {
        RectTransform hud = Gui.Rect("BuildHud", null, typeof(Canvas));
        hud.sizeDelta = new Vector2(1920f, 1080f);
        hud.anchoredPosition = new Vector2(960f, 540f);
        hud.GetComponent<Canvas>().sortingOrder = 5;
        RectTransform pieces = Gui.Rect("Pieces", hud, typeof(Canvas));
        pieces.GetComponent<Canvas>().overrideSorting = true;
        pieces.GetComponent<Canvas>().sortingOrder = 20;
        pieces.anchoredPosition = new Vector2(0f, -400f);
        RectTransform bed = Gui.Rect("piece_bed", pieces, typeof(UITooltip));
        bed.sizeDelta = new Vector2(64f, 64f);
        bed.GetComponent<UITooltip>().m_text = "Bed";
    }

    public static GameObject Piece(string prefab, float x, params Type[] components)
    {
        var go = new GameObject(prefab + "(Clone)", components);
        go.transform.position = new Vector3(x, 0f, 0f);
        return go;
    }
}

public class Localization
{
    public static Localization instance;

    private static readonly Dictionary<string, string> words = new()
    {
        ["$item_weight"] = "Weight", ["$item_durability"] = "Durability", ["$item_quality"] = "Quality", ["$item_food_health"] = "Health",
        ["$item_food_stamina"] = "Stamina", ["$item_food_eitr"] = "Eitr", ["$piece_forge"] = "Forge", ["$piece_workbench"] = "Workbench",
    };

    // Known "$name" tokens in the player's language; others are shown without their sign.
    public string Localize(string text) =>
        text == null ? null : System.Text.RegularExpressions.Regex.Replace(text, @"\$[a-z_]+", m => words.TryGetValue(m.Value, out string w) ? w : m.Value.Substring(1));
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> buttons = new() { ["Use"] = KeyCode.E };

    public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }

    public static MessageHud instance;
    // The messages at the top left, newest last.
    public RectTransform m_messageList;

    private void Awake()
    {
        instance = this;
        m_messageList = Gui.Rect("TopLeftMessages", transform);
    }

    /// <summary>
    /// In this stub, each call adds one more text object under the list and none is ever removed;
    /// the game's top-left messages fade out after a while.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => Gui.Text("Message", m_messageList, text);
}

public static class ObjectDB
{
    private const ItemDrop.ItemData.ItemType Food = ItemDrop.ItemData.ItemType.Consumable, Stuff = ItemDrop.ItemData.ItemType.Material;

    // name, type, health, stamina, eitr
    private static readonly (string, ItemDrop.ItemData.ItemType, float, float, float)[] items =
    {
        ("CookedMeat", Food, 30, 10, 0), ("Honey", Food, 8, 35, 0), ("YggdrasilPorridge", Food, 27, 13, 80), ("MushroomMagecap", Food, 25, 25, 25),
        ("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0, 0, 0), ("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder, 0, 0, 0),
        ("ShieldWood", ItemDrop.ItemData.ItemType.Shield, 0, 0, 0), ("HelmetBronze", ItemDrop.ItemData.ItemType.Helmet, 0, 0, 0),
        ("Wood", Stuff, 0, 0, 0), ("Iron", Stuff, 0, 0, 0), ("LinenThread", Stuff, 0, 0, 0), ("Silver", Stuff, 0, 0, 0),
        ("LeatherScraps", Stuff, 0, 0, 0), ("Resin", Stuff, 0, 0, 0), ("Flint", Stuff, 0, 0, 0), ("CopperOre", Stuff, 0, 0, 0), ("Coal", Stuff, 0, 0, 0),
    };

    private static readonly Dictionary<string, ItemDrop> prefabs = new();
    private static List<Recipe> recipes;

    public static ItemDrop Prefab(string name)
    {
        if (prefabs.TryGetValue(name, out ItemDrop prefab)) return prefab;
        var (n, type, health, stamina, eitr) = items.First(i => i.Item1 == name);
        var drop = new GameObject(n).AddComponent<ItemDrop>();
        drop.gameObject.SetActive(false);
        bool stacks = type == Food || type == Stuff;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + n.ToLowerInvariant(), m_itemType = type, m_food = health, m_foodStamina = stamina, m_foodEitr = eitr,
            m_maxStackSize = stacks ? 50 : 1, m_maxDurability = stacks ? 0 : 200, m_durabilityPerLevel = 50, m_weight = stacks ? 0.5f : 1.5f,
            m_variants = n == "CapeLinen" ? 3 : 0, m_icon = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0, 0, 1, 1), Vector2.zero),
            m_description = n == "CapeLinen" ? "A long cape woven from the finest linen thread, light on the shoulders and warm in the cold winds " +
                "of the mountains, with a clasp of silver that catches the light of the evening sun." : "$item_" + n.ToLowerInvariant() + "_description",
        };
        drop.m_itemData.m_shared.m_icon.name = n;
        drop.m_itemData.m_dropPrefab = drop.gameObject;
        return prefabs[name] = drop;
    }

    // A new item of that prefab, as one picked up.
    public static ItemDrop.ItemData Item(string name, int stack = 1)
    {
        ItemDrop.ItemData item = Prefab(name).m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    // What the player can craft: item, station, its level, and what it takes.
    public static List<Recipe> Recipes => recipes ??= new List<Recipe>
    {
        Recipe("SwordIron", "$piece_forge", 2, ("Wood", 2), ("Iron", 20)),
        Recipe("CapeLinen", "$piece_workbench", 3, ("LinenThread", 20), ("Silver", 1), ("LeatherScraps", 4)),
        Recipe("ShieldWood", "$piece_workbench", 1, ("Wood", 10), ("Resin", 4), ("LeatherScraps", 2), ("Flint", 1)),
    };

    private static Recipe Recipe(string item, string station, int level, params (string, int)[] resources) => new()
    {
        m_item = Prefab(item), m_minStationLevel = level, m_stationName = station,
        m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Prefab(r.Item1), m_amount = r.Item2 }).ToArray(),
    };
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Shield, Helmet, Chest, Shoulder, Utility }

        public SharedData m_shared;
        public int m_quality = 1;
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_food, m_foodStamina, m_foodEitr;
            public int m_maxStackSize = 1;
            public float m_maxDurability, m_durabilityPerLevel, m_weight;
            public int m_variants;
            public string m_description;
            public Sprite m_icon;
        }

        // "Label: value" lines of the item's stats at that quality.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride = -1, bool showPrice = false)
        {
            // The crafting, worldLevel, stackOverride and showPrice arguments are ignored in this
            // stub, and it gives only weight, food or durability, and quality; the game's tooltip
            // uses these arguments and shows much more.
            SharedData s = item.m_shared;
            var lines = new List<string> { "$item_weight: " + s.m_weight.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) };
            if (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0)
                lines.Add($"$item_food_health: {s.m_food}\n$item_food_stamina: {s.m_foodStamina}\n$item_food_eitr: {s.m_foodEitr}");
            else if (s.m_maxDurability > 0)
                lines.Add("$item_durability: " + (s.m_maxDurability + Math.Max(0, qualityLevel - 1) * s.m_durabilityPerLevel));
            lines.Add("$item_quality: " + qualityLevel);
            return string.Join("\n", lines);
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new();
    public int m_width, m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public ItemDrop.ItemData GetItemAt(int x, int y) => items.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    // Stacks onto a stack of the same item first, then takes the first free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // In this stub, a stack joins another only when all of it fits: 30 Wood onto a stack of
        // 40, with a maximum of 50, takes a new slot instead. The game tops up the partial stack
        // and puts only the rest elsewhere.
        ItemDrop.ItemData stack = items.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize);
        if (stack != null) { stack.m_stack += item.m_stack; return true; }
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); items.Add(item); return true; }
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => items.Remove(item);
    public bool HaveItem(string name) => items.Any(i => i.m_shared.m_name == name);
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long nextID = 1001;
    private long m_playerID = nextID++;
    private readonly List<Food> m_foods = new();
    private readonly List<ItemDrop.ItemData> m_equipped = new();
    public CraftingStation m_currentStation;
    // What the player looks at.
    public GameObject m_hovering;

    private void Awake() => m_localPlayer = this;

    public long GetPlayerID() => m_playerID;
    public List<Food> GetFoods() => m_foods;
    public float GetMaxEitr() => m_foods.Sum(f => f.m_item.m_shared.m_foodEitr);

    // Eats one of the stack, if fewer than three foods are eaten.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_foods.Count >= 3 || m_foods.Any(f => f.m_item.m_shared.m_name == item.m_shared.m_name)) return false;
        // Every food lasts a fixed 1200 in this stub; the game takes each food's time from its
        // item data.
        m_foods.Add(new Food { m_item = item, m_time = 1200f });
        if (--item.m_stack <= 0) m_inventory.RemoveItem(item);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => m_equipped.Contains(item);

    // Eats a food, equips or unequips anything else that can be worn or wielded.
    public void UseItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) EatFood(item);
        else if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material && !m_equipped.Remove(item)) m_equipped.Add(item);
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }
}

public class InventoryElement
{
    public GameObject m_go;
    public Image m_icon;
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    private const float SlotSize = 70f;

    public RectTransform m_gridRoot;
    // The item in the slot the pointer is over, if any.
    public ItemDrop.ItemData m_hovered;
    private List<InventoryElement> m_elements = new();
    private Inventory m_inventory;

    private void Awake() => m_gridRoot = Gui.Rect("Root", transform);

    public void SetInventory(Inventory inventory) => m_inventory = inventory;

    // A slot per cell of the inventory, its icon showing the item there.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int w = m_inventory.GetWidth(), h = m_inventory.GetHeight();
        m_gridRoot.sizeDelta = new Vector2(w * SlotSize, h * SlotSize);
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements) Object.Destroy(e.m_go);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    RectTransform slot = Gui.Rect("Slot", m_gridRoot);
                    slot.anchorMin = slot.anchorMax = slot.pivot = new Vector2(0f, 1f);
                    slot.sizeDelta = new Vector2(SlotSize - 6f, SlotSize - 6f);
                    slot.anchoredPosition = new Vector2(x * SlotSize, -y * SlotSize);
                    Image icon = Gui.Rect("icon", slot, typeof(Image)).GetComponent<Image>();
                    Gui.Stretch(icon.rectTransform);
                    m_elements.Add(new InventoryElement { m_go = slot.gameObject, m_icon = icon, Position = new Vector2i(x, y) });
                }
        }
        m_hovered = null;
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_icon.gameObject.SetActive(item != null);
            if (item != null && Gui.Under((RectTransform)e.m_go.transform)) m_hovered = item;
        }
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_root;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_itemCraftType;
    public Button m_variantButton;
    public VariantDialog m_variantDialog;
    public Container m_currentContainer;
    public List<Recipe> m_availableRecipes = new();
    private Recipe m_selectedRecipe;
    private ItemDrop.ItemData m_selectedItem;
    private bool visible, upgradeTab;

    private void Awake()
    {
        instance = this;
        m_root = Gui.Stretch(Gui.Rect("root", transform));
        m_player = Gui.Rect("Player", m_root);
        m_player.sizeDelta = new Vector2(580f, 320f);
        m_player.anchoredPosition = new Vector2(-300f, 100f);
        Gui.Stretch(Gui.Rect("Bkg", m_player, typeof(Image)));
        m_playerGrid = Gui.Rect("PlayerGrid", m_player).gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.SetInventory(Player.m_localPlayer.GetInventory());
        RectTransform container = Gui.Rect("Container", m_root);
        container.sizeDelta = new Vector2(580f, 180f);
        container.anchoredPosition = new Vector2(-300f, -200f);
        m_containerGrid = Gui.Rect("ContainerGrid", container).gameObject.AddComponent<InventoryGrid>();
        RectTransform crafting = Gui.Rect("Crafting", m_root);
        crafting.anchoredPosition = new Vector2(-600f, 100f);
        crafting.sizeDelta = new Vector2(400f, 560f);
        m_itemCraftType = Gui.Text("craftType", crafting, "");
        m_variantButton = Gui.Rect("VariantButton", crafting).gameObject.AddComponent<Button>();
        m_variantButton.AddListener(OnShowVariantSelection);
        ((RectTransform)m_variantButton.transform).anchoredPosition = new Vector2(150f, -250f);
        m_variantDialog = Gui.Rect("VariantDialog", crafting).gameObject.AddComponent<VariantDialog>();
        m_variantDialog.gameObject.SetActive(false);
        m_root.gameObject.SetActive(false);
    }

    public static bool IsVisible() => instance != null && instance.visible;

    public void Show(Container container)
    {
        visible = true;
        m_currentContainer = container;
        m_containerGrid.SetInventory(container?.GetInventory());
        m_containerGrid.gameObject.SetActive(container != null);
        m_root.gameObject.SetActive(true);
    }

    public void Hide()
    {
        visible = false;
        m_currentContainer = null;
        m_selectedRecipe = null;
        Player.m_localPlayer.m_currentStation = null;
        m_root.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!visible) return;
        Player player = Player.m_localPlayer;
        if (ZInput.GetButtonDown("Use") && m_playerGrid.m_hovered != null) player.UseItem(m_playerGrid.m_hovered);
        UpdateRecipe(player, 0.02f);
        m_playerGrid.UpdateGui(player, null);
        if (m_currentContainer != null) m_containerGrid.UpdateGui(player, null);
    }

    public Recipe GetSelectedRecipe() => m_selectedRecipe;
    public ItemDrop.ItemData GetSelectedItem() => upgradeTab ? m_selectedItem : null;

    public void OnTabCraftPressed() => upgradeTab = false;
    public void OnTabUpgradePressed() => upgradeTab = true;

    // The player clicks a recipe in the list, by the item it makes; null clears the choice.
    public void SelectRecipe(string item) => m_selectedRecipe = ObjectDB.Recipes.FirstOrDefault(r => r.m_item.name == item);

    // The recipe list (on the upgrade tab, what the player carries), the craft type text with the
    // quality an upgrade leads to, and the Style button for items with variants.
    public void UpdateRecipe(Player player, float dt)
    {
        m_availableRecipes = ObjectDB.Recipes.Where(r => !upgradeTab || player.GetInventory().HaveItem(r.m_item.m_itemData.m_shared.m_name)).ToList();
        if (!m_availableRecipes.Contains(m_selectedRecipe)) m_selectedRecipe = null;
        m_selectedItem = m_selectedRecipe == null ? null
            : player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_name == m_selectedRecipe.m_item.m_itemData.m_shared.m_name);
        bool upgrading = upgradeTab && m_selectedItem != null;
        m_itemCraftType.gameObject.SetActive(upgrading);
        m_itemCraftType.text = upgrading ? "Upgrade to quality " + (m_selectedItem.m_quality + 1) : "";
        m_itemCraftType.color = new Color(1f, 0.8f, 0.2f);
        m_variantButton.gameObject.SetActive(m_selectedRecipe != null && m_selectedRecipe.m_item.m_itemData.m_shared.m_variants > 1);
    }

    public bool InUpradeTab() => upgradeTab;

    public void OnShowVariantSelection() => m_variantDialog.gameObject.SetActive(true);
}

public class VariantDialog : MonoBehaviour { }

public class ZDO
{
    private readonly Dictionary<int, object> values = new();

    public bool GetBool(int hash, bool defaultValue = false) => values.TryGetValue(hash, out object v) ? (bool)v : defaultValue;
    public void Set(int hash, bool value) => values[hash] = value;
    public string GetString(string name, string defaultValue = "") => values.TryGetValue(name.GetStableHashCode(), out object v) ? (string)v : defaultValue;
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo = new();
    private readonly Dictionary<string, Action<long, object>> rpcs = new();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    // One process stands in for the network, so this client owns everything.
    public bool IsOwner() => true;

    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = (sender, arg) => handler(sender, (T)arg);

    // Runs on the owner, which is this process.
    public void InvokeRPC(string name, params object[] parameters)
    {
        // In this stub, the handler gets the local player's id as the sender, and only the first
        // parameter; the game routes the call with the sending peer's network id.
        if (rpcs.TryGetValue(name, out var rpc)) rpc(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L, parameters.FirstOrDefault());
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }

    public long GetCreator() => m_creator;
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    public Inventory m_inventory = new(5, 2);
    // Behind a ward the player is not on.
    public bool m_locked;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Inventory GetInventory() => m_inventory;
    /// <summary>
    /// The player's id is ignored in this stub, and access turns only on m_locked; the game also
    /// checks the chest's privacy setting against its creator and the player.
    /// </summary>
    public bool CheckAccess(long playerID) => !m_locked;

    // The player asks to open it; the owner, this process, answers.
    public bool Interact(Humanoid user)
    {
        RPC_OpenResponse(((Player)user).GetPlayerID(), CheckAccess(((Player)user).GetPlayerID()));
        return true;
    }

    // The owner's answer to the player asking to open the chest.
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted) InventoryGui.instance.Show(this);
    }
}

// A smelter: takes ore and coal, and makes metal of them over time.
public class Smelter : MonoBehaviour
{
    public string m_oreItem = "$item_copperore", m_fuelItem = "$item_coal";
    public int m_ore, m_fuel, m_maxOre = 10, m_maxFuel = 20;

    // Use puts in one of what the player carries; alt-use does nothing in the game itself.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (alt) return false;
        Inventory inventory = user.GetInventory();
        ItemDrop.ItemData ore = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == m_oreItem);
        if (ore == null || m_ore >= m_maxOre) return false;
        m_ore++;
        if (--ore.m_stack <= 0) inventory.RemoveItem(ore);
        return true;
    }
}

// The console: F5 shows and hides its window.
public class Console : MonoBehaviour
{
    public static Console instance;
    public RectTransform m_chatWindow;

    private void Awake()
    {
        instance = this;
        m_chatWindow = Gui.Rect("Chat_box", transform);
        m_chatWindow.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) SetVisible(!m_chatWindow.gameObject.activeSelf);
    }

    public void SetVisible(bool visible) => m_chatWindow.gameObject.SetActive(visible);
}

// A UI element with a tooltip: while the pointer is over it, the game shows its text.
public class UITooltip : MonoBehaviour
{
    // The tooltip object now shown, and the element it is for.
    private static GameObject m_tooltip;
    public static UITooltip m_current;
    public string m_text = "";

    private void Update()
    {
        bool over = Gui.Under((RectTransform)transform);
        if (over && m_current != this)
        {
            if (m_current != null) m_current.Exit();
            m_current = this;
            if (m_text.Length == 0) return;
            RectTransform tip = Gui.Rect("Tooltip", GetComponentInParent<Canvas>().transform);
            Gui.Rect("Bkg", tip, typeof(UnityEngine.UI.Image));
            Gui.Text("Text", tip, m_text);
            m_tooltip = tip.gameObject;
        }
        else if (!over && m_current == this) Exit();
    }

    private void Exit()
    {
        if (m_tooltip != null) Object.Destroy(m_tooltip);
        m_tooltip = null;
        m_current = null;
    }

    private void OnDestroy()
    {
        if (m_current == this) Exit();
    }
}

// A trader's store: a row per item offered, each with a plain tooltip.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    private List<GameObject> m_itemList = new();
    private Trader m_trader;
    private RectTransform m_listRoot;

    private void Awake()
    {
        instance = this;
        m_listRoot = Gui.Rect("list", transform);
        m_listRoot.sizeDelta = new Vector2(300f, 400f);
        gameObject.SetActive(false);
    }

    public void Show(Trader trader)
    {
        m_trader = trader;
        gameObject.SetActive(true);
        FillList();
    }

    public void Hide() => gameObject.SetActive(false);

    private void FillList()
    {
        foreach (GameObject row in m_itemList) Object.DestroyImmediate(row);
        m_itemList.Clear();
        foreach (Trader.TradeItem offer in m_trader.GetAvailableItems())
        {
            RectTransform row = Gui.Rect("ItemElement", m_listRoot, typeof(UITooltip));
            row.anchoredPosition = new Vector2(0f, 150f - m_itemList.Count * 40f);
            row.sizeDelta = new Vector2(280f, 36f);
            row.GetComponent<UITooltip>().m_text = Localization.instance.Localize(offer.m_prefab.m_itemData.m_shared.m_name);
            m_itemList.Add(row.gameObject);
        }
    }
}

public class Trader : MonoBehaviour
{
    public List<TradeItem> m_items = new();

    public List<TradeItem> GetAvailableItems() => m_items;

    public void Interact(Player user) => StoreGui.instance.Show(this);

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
    }
}

public class Switch : MonoBehaviour { }

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    private List<PinData> m_pins = new();

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
    }

    private void Awake() => instance = this;

    public List<PinData> GetPins() => m_pins;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

// A cartography table: writes the player's own pins to its ZDO and reads them back as plain pins.
public class MapTable : MonoBehaviour
{
    private const string Data = "pins";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Start() { }

    public bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        var lines = m_nview.GetZDO().GetString(Data, "").Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (Minimap.PinData pin in Minimap.instance.GetPins().Where(p => p.m_save && p.m_ownerID == 0L))
            lines.Add(string.Join("|", pin.m_pos.x, pin.m_pos.z, (int)pin.m_type, pin.m_name, ((Player)user).GetPlayerID()));
        m_nview.GetZDO().Set(Data, string.Join(";", lines.Distinct()));
        return true;
    }

    public bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item, bool showMessage)
    {
        foreach (string line in m_nview.GetZDO().GetString(Data, "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] p = line.Split('|');
            var pos = new Vector3(float.Parse(p[0]), 0f, float.Parse(p[1]));
            if (Minimap.instance.GetPins().Any(o => Vector3.Distance(o.m_pos, pos) < 1f)) continue;
            Minimap.instance.AddPin(pos, (Minimap.PinType)int.Parse(p[2]), p[3], true, long.Parse(p[4]));
        }
        return true;
    }
}

// A place in the world the game generated, such as a dungeon's entrance.
public class Location : MonoBehaviour
{
    private const float Radius = 20f;
    private static readonly List<Location> all = new();
    // What a scout makes of it: the kind of pin, and its own name if it has one.
    public int m_pinKind = 2;
    public string m_pinName = "";

    private void Awake() => all.Add(this);

    public static List<Location> GetAll() => all.Where(l => l != null).ToList();

    public static Location GetLocation(Vector3 point, bool checkDungeons = true) =>
        GetAll().FirstOrDefault(l => Vector3.Distance(l.transform.position, point) < Radius);
}

public class TeleportWorld : MonoBehaviour { }

public class Bed : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public string m_name;
    public Sprite m_icon;
    public int m_level = 1;

    /// <summary>
    /// In this stub, checkExtensions is ignored and the level is just m_level; the game adds the
    /// extensions built near the station.
    /// </summary>
    public int GetLevel(bool checkExtensions = true) => m_level;

    // The player steps up to it: its crafting screen opens.
    public void Interact(Player user)
    {
        user.m_currentStation = this;
        InventoryGui.instance.Show(null);
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public string m_stationName;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources;

    public CraftingStation GetRequiredStation(int quality) =>
        Object.FindObjectsOfType<CraftingStation>().FirstOrDefault(s => s.m_name == m_stationName);

    public int GetRequiredStationLevel(int quality) => m_minStationLevel + Math.Max(0, quality - 1);
}
