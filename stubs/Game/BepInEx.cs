// Stand-in for BepInEx: the plugin loader (Chainloader), its paths, its log and its settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// BepInEx sets this root from the game folder and gives it no public setter; here anyone may
    /// set it, and it starts under the system temp path.
    /// </summary>
    public static class Paths
    {
        // Set by the host before the loader starts.
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails here with a NullReferenceException, where BepInEx
            // throws InvalidOperationException naming the missing attribute.
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; }

        // Loads the given plugin types, each after the plugins it depends on that are present.
        public static void Start(IEnumerable<Type> plugins)
        {
            List<Type> types = plugins.ToList();
            string Guid(Type t) => t.GetCustomAttribute<BepInPlugin>().GUID;
            var present = types.Select(Guid).ToHashSet();
            var order = new List<Type>();
            void Visit(Type t)
            {
                if (order.Contains(t)) return;
                // A missing hard dependency throws and stops every later load; BepInEx logs an
                // error and skips only the plugin that needs it.
                foreach (var d in t.GetCustomAttributes<BepInDependency>())
                {
                    Type dep = types.FirstOrDefault(o => Guid(o) == d.DependencyGUID);
                    if (dep != null) Visit(dep);
                    else if ((d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                        throw new InvalidOperationException(Guid(t) + " needs " + d.DependencyGUID);
                }
                order.Add(t);
            }
            types.ForEach(Visit);

            ManagerObject = new GameObject("BepInEx_Manager");
            var log = new ManualLogSource("BepInEx");
            foreach (Type type in order)
            {
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line written so far, as the log file has them.
        public static readonly List<string> Written = new();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Each line is appended straight to LogOutput.log after whatever earlier runs left there;
        /// BepInEx writes the file through its disk log listener, which starts it afresh each run.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Written) Written.Add(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Any pair of bounds is accepted; BepInEx throws ArgumentException unless the minimum is
        /// below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        internal override string Describe() => $"# Acceptable value range: From {Text.Write(MinValue)} to {Text.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped, while BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                File.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal void Load(T v) => value = Clamp(v);
    }

    // Settings kept in one file, section by section, each with its description and default.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> saved = new();

        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored and nothing is written before the first Bind or Save, whereas
        /// BepInEx writes the file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!System.IO.File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] => entries.First(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue, File = this };
            entry.Load(saved.TryGetValue((section, key), out string text) && Text.TryRead(text, typeof(T), out object v) ? (T)v : defaultValue);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Sections follow binding order, not the name order BepInEx sorts them by, and saved keys
        /// that nothing has bound are dropped, where BepInEx keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            var file = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase e in section)
                {
                    file.AppendLine("## " + e.Description?.Description?.Replace("\n", "\n## "));
                    file.AppendLine("# Setting type: " + e.SettingType.Name);
                    file.AppendLine("# Default value: " + Text.Write(e.DefaultValue));
                    if (e.Description?.AcceptableValues != null) file.AppendLine(e.Description.AcceptableValues.Describe());
                    file.AppendLine($"{e.Key} = {Text.Write(e.BoxedValue)}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            System.IO.File.WriteAllText(ConfigFilePath, file.ToString());
        }
    }

    // How a setting's value is written in the file and read back.
    internal static class Text
    {
        internal static string Write(object value) => value switch
        {
            float f => f.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(Color)) { value = ColorUtility.TryParseHtmlString("#" + text, out Color c) ? c : null; }
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            return value != null;
        }
    }

    /// <summary>
    /// IsDown checks only the listed modifiers, while BepInEx also requires that no other modifier
    /// is held; an unset shortcut prints as an empty string here, not as Not set.
    /// </summary>
    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public static readonly KeyboardShortcut Empty = new(KeyCode.None);

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        // Down on the frame the main key is pressed while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // Modifiers first, then the main key: "LeftControl + Mouse1".
        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[^1], keys[..^1]);
        }
    }
}
