// Stand-in for BepInEx (BepInEx, .Configuration, .Logging, .Bootstrap): plug-in base, .cfg config files, console logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Without a BepInPlugin attribute, the stub falls back to the type name for the log source
        /// and config file; BepInEx itself refuses to create such a plugin.
        /// </summary>
        protected BaseUnityPlugin() { var m = GetType().GetCustomAttribute<BepInPlugin>(); Logger = new ManualLogSource(m?.Name ?? GetType().Name); Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (m?.GUID ?? GetType().Name) + ".cfg"), false); }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both constructors ignore their arguments here, so no dependency is recorded; BepInEx
        /// keeps the GUID, version and flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }
    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
}
namespace BepInEx.Bootstrap { internal static class Chainloader { } }
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        /// <summary>
        /// Lines go straight to standard output here; in BepInEx a log source raises events that
        /// its registered listeners write.
        /// </summary>
        void Log(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
namespace BepInEx.Configuration
{
    // Entries are written as "Key = value" under "[Section]"; values read from the file are applied when the key is bound.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new(); readonly Dictionary<(string, string), string> read = new();
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath; string section = "";
            if (File.Exists(configPath)) foreach (var l in File.ReadAllLines(configPath).Select(l => l.Trim()))
                    if (l.StartsWith("[") && l.EndsWith("]")) section = l[1..^1]; else if (!l.StartsWith("#") && l.Contains('=')) read[(section, l[..l.IndexOf('=')].Trim())] = l[(l.IndexOf('=') + 1)..].Trim();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (read.TryGetValue((section, key), out var text)) try { e.SetSerializedValue(text); } catch (Exception) { }
            entries[(section, key)] = e; Save(); return e;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key).SelectMany(g => new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(e => new[] {
                "## " + e.Description.Description, "# Setting type: " + e.SettingType.Name, "# Default value: " + ConfigEntryBase.Write(e.DefaultValue), e.Description.AcceptableValues?.ToDescriptionString(), e.Key + " = " + e.GetSerializedValue(), "" }.Where(s => s != null)))));
        }
    }
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        public string Section { get; internal set; } public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract Type SettingType { get; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => Write(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value) : SettingType.IsEnum ? Enum.Parse(SettingType, value) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) { this.file = file; Section = section; Key = key; Description = description; DefaultValue = defaultValue; value = Clamp(defaultValue); }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        /// <summary>
        /// Setting a value always saves the file here and raises no change event; in BepInEx,
        /// saving depends on SaveOnConfigSet and SettingChanged fires.
        /// </summary>
        public T Value { get => value; set { this.value = Clamp(value); file.Save(); } }
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
    }
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here; BepInEx throws for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; } public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }
    // Written in the .cfg as the main key followed by its modifiers, joined by " + ".
    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => keys?[0] ?? KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.down.Contains);
        public override string ToString() => keys == null ? "None" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string str) { try { var k = str.Split('+').Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim())).ToArray(); return new KeyboardShortcut(k[0], k[1..]); } catch (Exception) { return default; } }
    }
}
