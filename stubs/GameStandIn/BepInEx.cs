// Stand-in for BepInEx (plug-in base, logging, config file, chainloader registry) and for the one HarmonyX member
// that Lib.Harmony lacks. Not BepInEx itself.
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
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            // The stub registers the plug-in itself when it is constructed; in BepInEx the
            // chainloader fills PluginInfos before it creates the plug-in.
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Bootstrap.Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            // Unlike BepInEx, which creates the plug-in's .cfg under its config folder and writes
            // bound entries back to it, this ConfigFile only reads a file that already exists, at
            // a path relative to the working directory, and never writes.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the process console; BepInEx instead routes log lines through its log
        /// listeners, such as its console and log file.
        /// </summary>
        private void Log(string level, object data) { System.Console.WriteLine("[" + level + ": " + SourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "Key = Value" lines under "[Section]" headers from its file, if it exists.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    _values[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            if (_values.TryGetValue(section + "/" + key, out string text)) entry.Value = (T)Convert(text, typeof(T));
            return entry;
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigDescription _description;
        private T _value;
        internal ConfigEntry(ConfigDescription description) { _description = description; }
        public T Value
        {
            get { return _value; }
            set { _value = _description.AcceptableValues == null ? value : (T)_description.AcceptableValues.Clamp(value); }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }
        public bool IsDown() { return Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers)); }

        /// <summary>"Main + Modifier + ..." as the config file writes it.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks: it hands on to UnpatchAll(Id).</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
