/*
 * Renames dungeon pins as another mod's scout adds them, through a prefix on its five-parameter
 * Add. A pin of kind 2 with a blank name, or the 'Dungeon' fallback, is looked up as a game
 * Location at its position. The location prefab's name is then matched against configured
 * prefix=name pairs. Names parses that setting lazily and keeps the result until the text changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VelviTra
{
    // Names the dungeon pins Elrivia's scout adds without a name, from the location's prefab and a
    // configured list of prefix=name pairs.
    internal static class DungeonPinNames
    {
        private const string ScoutTypeName = "Elrivia.UI.OreScout";
        private const string AddMethod = "Add";
        private const int AddParameterCount = 5;
        private const int DungeonKind = 2;
        private const string ElriviaFallback = "Dungeon";
        private const char PairSeparator = ',';
        private const char NameSeparator = '=';

        private static string parsedFrom;
        private static List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>();

        internal static bool Setup(Harmony harmony)
        {
            System.Type scout = AccessTools.TypeByName(ScoutTypeName);
            // The overload is picked by name and parameter count; NameUnnamed binds at, name and
            // kind by parameter name.
            MethodInfo add = scout == null ? null
                : AccessTools.GetDeclaredMethods(scout).FirstOrDefault(
                    method => method.Name == AddMethod && method.GetParameters().Length == AddParameterCount);
            if (add == null) return false;
            harmony.Patch(add, prefix: new HarmonyMethod(typeof(DungeonPinNames), nameof(NameUnnamed)));
            return true;
        }

        private static void NameUnnamed(Vector3 at, ref string name, int kind)
        {
            // Returns unless the kind is 2 and the name is blank or exactly 'Dungeon'; pins with
            // any other name keep it.
            if (kind != DungeonKind || !string.IsNullOrWhiteSpace(name) && name != ElriviaFallback) return;

            Location location = Location.GetLocation(at, true);
            string named = location == null ? null : NameFor(Utils.GetPrefabName(location.gameObject));
            // With no match the current name is kept, and a blank one becomes 'Dungeon'.
            name = named ?? (string.IsNullOrWhiteSpace(name) ? ElriviaFallback : name);
        }

        // The longest configured prefix that the prefab starts with wins.
        private static string NameFor(string prefab)
        {
            // With pairs Cave=Cave and CaveDeep=Deep cave, prefab CaveDeep2 matches both and gets
            // Deep cave. Case is ignored, a repeated prefix keeps its first name, and no match
            // returns null.
            string best = null;
            int bestLength = 0;
            foreach (KeyValuePair<string, string> pair in Names())
            {
                if (pair.Key.Length > bestLength && prefab.StartsWith(pair.Key, System.StringComparison.OrdinalIgnoreCase))
                {
                    bestLength = pair.Key.Length;
                    best = pair.Value;
                }
            }
            return best;
        }

        // Parsed again only when the setting has changed.
        private static List<KeyValuePair<string, string>> Names()
        {
            // parsedFrom starts null, so even an empty setting is parsed on the first call.
            string setting = VelviTraPlugin.DungeonNames.Value ?? "";
            if (setting == parsedFrom) return names;

            parsedFrom = setting;
            names = new List<KeyValuePair<string, string>>();
            foreach (string entry in setting.Split(PairSeparator))
            {
                int split = entry.IndexOf(NameSeparator);
                // Entries with no '=', or starting with one, are dropped. Only the first '='
                // splits, so a=b=c gives prefix a and name b=c; pairs with an empty side after
                // trimming are skipped.
                if (split <= 0) continue;
                string prefix = entry.Substring(0, split).Trim();
                string label = entry.Substring(split + 1).Trim();
                if (prefix.Length > 0 && label.Length > 0)
                    names.Add(new KeyValuePair<string, string>(prefix, label));
            }
            return names;
        }
    }
}
