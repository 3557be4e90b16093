/*
 * lets the player freeze a copy of the inventory mod's item tooltip and keeps that copy beside the
 * live one for comparison. Setup finds the tooltip type's static root, card and item fields by
 * reflection, then patches its Tick, its key hints, the inventory's Update and the game's button
 * query. Update toggles the pin on the pin key, Pin clones the live root under the same parent,
 * and AfterTick moves the clone next to the live card after every placement. blockUse is set
 * before the inventory's Update and cleared after it, so the button postfix can hide the use press
 * the same key would cause.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
  internal static class TooltipPin
  {
    // Elrivia's tooltip root, card panel and item, read through reflection -- Setup reports failure
    // if any of them cannot be found
    private static FieldInfo rootField, cardField, itemField;

    // the pinned copy sits under the same parent as the live tooltip
    private static GameObject pinned;
    private static RectTransform pinnedCard;
    private static ItemDrop.ItemData pinnedItem;

    // rect.corners order: bottom-left, top-left, top-right, bottom-right
    private const int BottomLeft = 0;
    private const int TopLeft = 1;
    private const int TopRight = 2;
    private const float SmallestMoveSquared = 0.0001f;
    private const string CompareLabel = "Compare";
    private const string HintMethodName = "g__Hint";

    // held for the duration of an inventory Update so the pin key does not also use the item
    private static bool blockUse;
    private static readonly Vector3[] live = new Vector3[4];
    private static readonly Vector3[] mine = new Vector3[4];
    private static readonly Vector3[] screen = new Vector3[4];

    /// <summary>
    /// returns false, patching nothing, only when the tooltip type, Tick or one of the three fields
    /// is missing; the hint patch and the inventory patches are optional, so true can come back
    /// with either of them absent
    /// </summary>
    internal static bool Setup(Harmony harmony)
    {
      Type tip = AccessTools.TypeByName("Elrivia.UI.ItemTip");
      MethodInfo tick = tip is null ? null : AccessTools.Method(tip, "Tick");
      rootField = tip is null ? null : AccessTools.Field(tip, "_root");
      cardField = tip is null ? null : AccessTools.Field(tip, "_card");
      itemField = tip is null ? null : AccessTools.Field(tip, "_item");

      if (tick is null || rootField is null || cardField is null || itemField is null)
        return false;

      harmony.Patch(tick, postfix: new HarmonyMethod(typeof(TooltipPin), nameof(AfterTick)));
      PatchKeyHints(harmony, tip);

      MethodInfo update = AccessTools.Method(typeof(InventoryGui), "Update");
      MethodInfo buttonDown = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
      if (update is not null && buttonDown is not null)
      {
        // the finalizer runs even when Update throws, so blockUse cannot stay set into later
        // frames and swallow ordinary use presses
        harmony.Patch(update,
          prefix: new HarmonyMethod(typeof(TooltipPin), nameof(BeforeInventory)),
          finalizer: new HarmonyMethod(typeof(TooltipPin), nameof(AfterInventory)));
        harmony.Patch(buttonDown, postfix: new HarmonyMethod(typeof(TooltipPin), nameof(ButtonDown)));
      }

      return true;
    }

    // adds a compare hint after the last of Elrivia's key hints
    private static void PatchKeyHints(Harmony harmony, Type tip)
    {
      MethodInfo keys = AccessTools.Method(tip, "Keys");
      if (keys is null)
        return;

      try
      {
        harmony.Patch(keys, transpiler: new HarmonyMethod(typeof(TooltipPin), nameof(AddCompareHint)));
      }
      catch (Exception failure)
      {
        VelviTraPlugin.Log.LogWarning("Could not add the compare key to Elrivia's tooltip hints: "
          + failure.GetBaseException().Message);
      }
    }

    /// <summary>
    /// finds the last call to the hint method, which must be preceded by a local-address load, and
    /// inserts a second call of that method right after it, passing the compare label, the key
    /// names and that same local address. The inserted block starts with a ShowCompareHint test
    /// that branches past it to the following instruction when it is false. Throwing here makes the
    /// patch fail, and PatchKeyHints then logs a warning while setup carries on.
    /// </summary>
    private static IEnumerable<CodeInstruction> AddCompareHint(IEnumerable<CodeInstruction> instructions,
      ILGenerator generator)
    {
      var code = new List<CodeInstruction>(instructions);
      int hint = code.FindLastIndex(i => i.opcode == OpCodes.Call
        && i.operand is MethodInfo method && method.Name.Contains(HintMethodName));
      if (hint < 1 || hint + 1 >= code.Count || !LoadsLocalAddress(code[hint - 1]))
        throw new InvalidOperationException("Elrivia's key hints have changed");

      var localAddress = code[hint - 1];
      var afterHint = code[hint + 1];
      var noComparison = generator.DefineLabel();
      var compareHint = new List<CodeInstruction>
      {
        new(OpCodes.Call, AccessTools.Method(typeof(TooltipPin), nameof(ShowCompareHint))),
        new(OpCodes.Brfalse, noComparison),
        new(OpCodes.Ldstr, CompareLabel),
        new(OpCodes.Call, AccessTools.Method(typeof(TooltipPin), nameof(CompareKeys))),
        new(localAddress.opcode, localAddress.operand),
        new(OpCodes.Call, code[hint].operand)
      };
      // labels that pointed at the instruction after the original call now point at the inserted
      // block, so jumps that reached the next step pass through the compare hint first
      compareHint[0].MoveLabelsFrom(afterHint);
      afterHint.labels.Add(noComparison);
      code.InsertRange(hint + 1, compareHint);

      return code;
    }

    private static bool LoadsLocalAddress(CodeInstruction instruction)
    {
      return instruction.opcode == OpCodes.Ldloca || instruction.opcode == OpCodes.Ldloca_S;
    }

    private static bool ShowCompareHint()
    {
      return VelviTraPlugin.PinTooltips.Value && InventoryGui.IsVisible();
    }

    // the pin key and its modifiers, as shown in the hint
    private static string[] CompareKeys()
    {
      // modifiers come first, then the main key, each named by KeyName; LeftControl with Mouse1
      // reads as Ctrl and RMB
      BepInEx.Configuration.KeyboardShortcut pin = VelviTraPlugin.PinKey.Value;
      return pin.Modifiers.Append(pin.MainKey)
        .Select(KeyName)
        .ToArray();
    }

    /// <summary>
    /// both sides of Shift, Ctrl and Alt share one name, mouse buttons get short names, number-row
    /// keys become their digit (Alpha7 gives "7"), and any other key uses its enum name
    /// </summary>
    private static string KeyName(KeyCode key)
    {
      switch (key)
      {
        case KeyCode.LeftShift:
        case KeyCode.RightShift:
          return "Shift";
        case KeyCode.LeftControl:
        case KeyCode.RightControl:
          return "Ctrl";
        case KeyCode.LeftAlt:
        case KeyCode.RightAlt:
          return "Alt";
        case KeyCode.Mouse0:
          return "LMB";
        case KeyCode.Mouse1:
          return "RMB";
        case KeyCode.Mouse2:
          return "MMB";
        default:
          return key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9
            ? (key - KeyCode.Alpha0).ToString()
            : key.ToString();
      }
    }

    /// <summary>
    /// true only on frames the pin key fires while Update would act on it, that is with something
    /// hovered or something already pinned
    /// </summary>
    private static void BeforeInventory()
    {
      blockUse = VelviTraPlugin.PinTooltips.Value
        && VelviTraPlugin.PinKey.Value.IsDown()
        && (Hovering() || pinned != null);
    }

    /// <summary>
    /// returning the exception unchanged lets Harmony rethrow it; the finalizer only clears the
    /// flag
    /// </summary>
    private static Exception AfterInventory(Exception __exception)
    {
      blockUse = false;
      return __exception;
    }

    // while the pin key is handled, the inventory must not also use or equip the hovered item
    private static void ButtonDown(string name, ref bool __result)
    {
      // Use and JoyUse are the only names blocked, and only when the query would have returned
      // true
      if (blockUse && __result && (name == "Use" || name == "JoyUse"))
        __result = false;
    }

    /// <summary>
    /// the same test Update makes inline: the live root exists, is active in the hierarchy and the
    /// static item field holds an item
    /// </summary>
    private static bool Hovering()
    {
      RectTransform root = LiveRoot();
      return root != null && root.gameObject.activeInHierarchy && itemField.GetValue(null) is not null;
    }

    private static RectTransform LiveRoot()
    {
      return rootField.GetValue(null) as RectTransform;
    }

    /// <summary>
    /// unpins whenever the inventory is hidden or the feature is off, so no clone outlives the
    /// inventory. With the key pressed, it unpins when nothing is hovered or the hovered item is
    /// the pinned one (same reference), and otherwise pins the hovered item, replacing any earlier
    /// pin.
    /// </summary>
    internal static void Update()
    {
      if (!InventoryGui.IsVisible() || !VelviTraPlugin.PinTooltips.Value)
      {
        Unpin();
        return;
      }

      if (!VelviTraPlugin.PinKey.Value.IsDown())
        return;

      RectTransform root = LiveRoot();
      var item = itemField.GetValue(null) as ItemDrop.ItemData;
      bool hovering = root != null && root.gameObject.activeInHierarchy && item is not null;
      if (!hovering || pinned != null && ReferenceEquals(item, pinnedItem))
        Unpin();
      else
        Pin(root, item);
    }

    private static void Pin(RectTransform root, ItemDrop.ItemData item)
    {
      // at most one clone exists at a time
      Unpin();

      pinned = UnityEngine.Object.Instantiate(root.gameObject, root.parent);
      pinned.name = "VelviTra_PinnedTip";
      pinned.SetActive(true);

      // the clone's own group is fully opaque and ignores raycasts, so clicks pass through to the
      // inventory beneath it
      CanvasGroup ownGroup = pinned.GetComponent<CanvasGroup>() ?? pinned.AddComponent<CanvasGroup>();
      ownGroup.alpha = 1f;
      ownGroup.blocksRaycasts = false;
      ownGroup.interactable = false;

      // a copy taken mid-fade can hold transparent groups that still block clicks, so opaque it all
      foreach (CanvasGroup group in pinned.GetComponentsInChildren<CanvasGroup>(true))
      {
        group.blocksRaycasts = false;
        if (group != ownGroup && group.alpha < 1f && group.gameObject.activeSelf)
          group.alpha = 1f;
      }

      // Instantiate put the clone last; moving it to the live root's index shifts the live root
      // one place later, so the live tooltip draws over the pin
      pinned.transform.SetSiblingIndex(root.GetSiblingIndex());
      // when the card cannot be traced into the clone, the whole clone stands in as the card, and
      // AfterTick then measures and aligns the clone's root
      pinnedCard = FindCopy(root, cardField.GetValue(null) as RectTransform, pinned.transform)
        ?? pinned.transform as RectTransform;
      pinnedItem = item;
    }

    // the pinned clone mirrors root, so the original card's child indices walk down to the copied
    // card; a path that does not fit the copy gives null
    private static RectTransform FindCopy(Transform root, RectTransform original, Transform copy)
    {
      if (original == null)
        return null;

      // child indices from root down to original
      var path = new List<int>();
      // example: a card that is child 0 of root's child 2 gives path [2, 0], and the walk takes
      // copy.GetChild(2).GetChild(0); when original is root itself the path is empty and the copy
      // is returned
      for (Transform step = original; step != null && step != root; step = step.parent)
        path.Insert(0, step.GetSiblingIndex());

      Transform candidate = copy;
      foreach (int index in path)
      {
        if (index >= candidate.childCount)
          return null;
        candidate = candidate.GetChild(index);
      }

      return candidate as RectTransform;
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, but the fields are cleared at once, so pinned
    /// reads as null straight away and a following Pin proceeds
    /// </summary>
    private static void Unpin()
    {
      if (pinned != null)
        UnityEngine.Object.Destroy(pinned);

      pinned = null;
      pinnedCard = null;
      pinnedItem = null;
    }

    // runs after Elrivia has placed the live tooltip
    private static void AfterTick()
    {
      // without a pin, or with the live tooltip gone or hidden, the clone stays where it last was
      if (pinned == null || pinnedCard == null)
        return;

      RectTransform liveRoot = LiveRoot();
      RectTransform liveCard = cardField.GetValue(null) as RectTransform;
      if (liveRoot == null || liveCard == null || !liveRoot.gameObject.activeInHierarchy)
        return;

      // live, mine and screen are reused buffers, so a tick allocates no corner arrays
      liveCard.GetWorldCorners(live);
      pinnedCard.GetWorldCorners(mine);

      // the configured gap, in world units
      float liveGap = liveRoot.parent != null ? liveRoot.parent.TransformVector(VelviTraPlugin.PinGap.Value, 0f, 0f).x : VelviTraPlugin.PinGap.Value;
      // width of the pinned card in world units, left edge to right edge
      float width = mine[TopRight].x - mine[BottomLeft].x;

      // left of the live card; if that leaves the screen, right of it instead
      float x = live[BottomLeft].x - liveGap - width;
      Canvas canvas = liveRoot.GetComponentInParent<Canvas>();
      var liveCanvas = canvas != null ? canvas.rootCanvas.transform as RectTransform : null;
      if (liveCanvas != null)
      {
        liveCanvas.GetWorldCorners(screen);
        if (x < screen[BottomLeft].x)
          x = live[TopRight].x + liveGap;
      }

      // tops align
      float dx = x - mine[BottomLeft].x;
      float dy = live[TopLeft].y - mine[TopLeft].y;
      var delta = new Vector3(dx, dy, 0f);
      // moves shorter than 0.01 world units are skipped, so a pin already in place is not
      // rewritten every tick
      if (delta.sqrMagnitude > SmallestMoveSquared)
        pinned.transform.position += delta;
    }
  }
}
