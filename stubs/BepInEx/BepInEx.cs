// Stand-in for BepInEx: the plug-in attribute and base class, config file, log source and plug-in loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped and no Version property exists, unlike BepInEx, which
        /// keeps the version as a parsed Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder is rooted at the process's working directory, whereas BepInEx roots it at the
        /// game's own folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Host-side: loads a plug-in as BepInEx does, on a new manager object.
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t));
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        // Host-side: every line written by any log source.
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            // The line goes straight to the console and the static event; BepInEx instead raises
            // the source's LogEvent and leaves the output to its log listeners.
            Console.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text => Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    _saved[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var value = defaultValue;
            if (_saved.TryGetValue((section, key), out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            // Only bound entries are written, so saved keys that were never bound are lost on the
            // first save; BepInEx keeps such entries and also writes type and default-value lines.
            foreach (var group in _entries.Values.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group) lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Text });
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX's UnpatchSelf, handed on to Lib.Harmony: removes only this instance's patches.
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
