/*
 * Copies the icon kind of a player's own saved map pins onto a map table and back onto matching
 * pins for whoever reads that table. Setup looks up the PinKinds Of and Set methods and the
 * table's Start, OnWrite and four-parameter OnRead, and patches only when all of them are found.
 * On a write, pin kinds are collected by rounded map position and sent by RPC, and the table's
 * owner merges them into a text entry on the table's ZDO. On a read, that entry is parsed and each
 * matching pin that has no kind yet is given the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra;

/// <summary>Shares Elrivia's map pin icon choice between players using the same map table.</summary>
internal static class SharedPinIcons
{
    private const string KindsTypeName = "Elrivia.UI.PinKinds";
    private const string RpcName = "VelviTra_PinIcons";
    private const string ZdoKey = "VelviTra_PinIcons";
    private const char EntrySeparator = ';';
    private const char PartSeparator = ':';
    private const int EntryParts = 3;
    private const int NoKind = 0;
    private const int ReadParameterCount = 4;
    private const int KeyShift = 32;
    private const long LowBits = 0xFFFFFFFF;
    private const Minimap.PinType IconPinType = Minimap.PinType.Icon3;
    private const long OwnPin = 0;
    private static readonly AccessTools.FieldRef<MapTable, ZNetView> TableView = AccessTools.FieldRefAccess<MapTable, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    private static MethodInfo? kindOf;
    private static MethodInfo? setKind;

    internal static bool Setup(Harmony harmony)
    {
        Type? type = AccessTools.TypeByName(KindsTypeName);
        kindOf = type != null ? AccessTools.Method(type, "Of", [typeof(Minimap.PinData)]) : null;
        setKind = type != null ? AccessTools.Method(type, "Set", [typeof(Minimap.PinData), typeof(int)]) : null;
        // Checking the return type lets KindOf cast the reflected result to int. Returning false
        // means no patch is applied.
        if (kindOf == null || kindOf.ReturnType != typeof(int) || setKind == null)
        {
            return false;
        }

        MethodInfo? start = AccessTools.Method(typeof(MapTable), nameof(MapTable.Start));
        MethodInfo? write = AccessTools.Method(typeof(MapTable), nameof(MapTable.OnWrite), [typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData)]);
        // OnRead is picked by its name and parameter count rather than by exact parameter types.
        MethodInfo? read = AccessTools.GetDeclaredMethods(typeof(MapTable)).FirstOrDefault(method => method.Name == nameof(MapTable.OnRead) && method.GetParameters().Length == ReadParameterCount);
        if (start == null || write == null || read == null)
        {
            return false;
        }

        harmony.Patch(start, postfix: new HarmonyMethod(typeof(SharedPinIcons), nameof(AfterStart)));
        harmony.Patch(write, postfix: new HarmonyMethod(typeof(SharedPinIcons), nameof(AfterWrite)));
        harmony.Patch(read, postfix: new HarmonyMethod(typeof(SharedPinIcons), nameof(AfterRead)));
        return true;
    }

    private static void AfterStart(MapTable __instance)
    {
        ZNetView? view = TableView(__instance);
        if (view == null || !view.IsValid())
        {
            return;
        }
        // Every client registers the handler, but Store changes data only on the owner of the
        // table's view.
        view.Register<string>(RpcName, (_, entries) => Store(view, entries));
    }

    private static void AfterWrite(MapTable __instance, bool __result)
    {
        // Runs only when the original write succeeded and sharing is enabled.
        if (!__result || !VelviTraPlugin.SharePinIcons.Value || Minimap.instance == null)
        {
            return;
        }
        ZNetView? view = TableView(__instance);
        if (view == null || !view.IsValid())
        {
            return;
        }

        Dictionary<long, int> entries = [];
        foreach (Minimap.PinData pin in Pins(Minimap.instance))
        {
            // Only icon pins that are saved and have owner id OwnPin are shared. Pins with no kind
            // are skipped.
            if (pin.m_type == IconPinType && pin.m_save && pin.m_ownerID == OwnPin)
            {
                int kind = KindOf(pin);
                if (kind > NoKind)
                {
                    // Two pins whose positions round to the same whole x and z share a key, so the
                    // later one in the list wins.
                    entries[KeyOf(pin.m_pos)] = kind;
                }
            }
        }
        if (entries.Count > 0)
        {
            view.InvokeRPC(RpcName, Write(entries));
        }
    }

    private static void Store(ZNetView view, string entries)
    {
        if (!view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZDO zdo = view.GetZDO();
        // Entries already stored are kept, and incoming ones replace those with the same key, so
        // writes from several players accumulate.
        Dictionary<long, int> stored = Read(zdo.GetString(ZdoKey, ""));
        foreach (KeyValuePair<long, int> entry in Read(entries))
        {
            stored[entry.Key] = entry.Value;
        }
        zdo.Set(ZdoKey, Write(stored));
    }

    private static void AfterRead(MapTable __instance)
    {
        if (!VelviTraPlugin.SharePinIcons.Value || Minimap.instance == null)
        {
            return;
        }
        ZNetView? view = TableView(__instance);
        if (view == null || !view.IsValid())
        {
            return;
        }
        Dictionary<long, int> entries = Read(view.GetZDO().GetString(ZdoKey, ""));
        if (entries.Count == 0)
        {
            return;
        }

        // Iterates over a snapshot, so the pin list can change during the Set calls without
        // breaking the loop.
        foreach (Minimap.PinData pin in Pins(Minimap.instance).ToList())
        {
            // Pins that already have a kind keep it. Only pins without one take the stored value.
            if (pin.m_type == IconPinType && KindOf(pin) <= NoKind && entries.TryGetValue(KeyOf(pin.m_pos), out int kind))
            {
                setKind!.Invoke(null, [pin, kind]);
            }
        }
    }

    private static int KindOf(Minimap.PinData pin) => (int)kindOf!.Invoke(null, [pin]);

    private static long KeyOf(Vector3 position) => Join(Mathf.RoundToInt(position.x), Mathf.RoundToInt(position.z));

    /// <summary>
    /// The &amp; binds before the |, and the uint cast stops a negative z from filling the high
    /// bits with ones. For example, x = -3 and z = 5 give 0xFFFFFFFD00000005, which Write splits
    /// back into -3 and 5.
    /// </summary>
    private static long Join(int x, int z) => ((long)x << KeyShift) | (uint)z & LowBits;

    private static Dictionary<long, int> Read(string text)
    {
        Dictionary<long, int> entries = [];
        if (string.IsNullOrEmpty(text))
        {
            return entries;
        }
        foreach (string entry in text.Split(EntrySeparator))
        {
            string[] parts = entry.Split(PartSeparator);
            // Entries with fewer than three parts, non-numeric parts or a kind of zero or less are
            // dropped. Extra parts are ignored.
            if (parts.Length >= EntryParts && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int z) && int.TryParse(parts[2], out int kind) && kind > NoKind)
            {
                entries[Join(x, z)] = kind;
            }
        }
        return entries;
    }

    /// <summary>
    /// Produces x:z:kind entries joined by semicolons, the form Read parses, for example
    /// -3:5:2;10:-7:1.
    /// </summary>
    private static string Write(Dictionary<long, int> entries) => string.Join(EntrySeparator.ToString(), entries.Select(entry => $"{(int)(entry.Key >> KeyShift)}{PartSeparator}{(int)(entry.Key & LowBits)}{PartSeparator}{entry.Value}"));
}
