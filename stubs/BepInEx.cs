// Stand-in for BepInEx: plug-in attribute and base class, config files, log sources.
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
    public class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    public static class Paths
    {
        /// <summary>The host may change it before loading a plug-in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Untyped entry, so ConfigFile can hold, parse and write them all.</summary>
    public abstract class ConfigEntryBase
    {
        internal ConfigFile file;
        internal string Section, Key, Description;
        internal object Default;
        internal abstract Type Type { get; }
        internal abstract object Boxed { get; set; }

        /// <summary>A value that does not parse leaves the entry as it is.</summary>
        internal void TryParse(string s)
        {
            var c = CultureInfo.InvariantCulture;
            try
            {
                if (Type.IsEnum) Boxed = Enum.Parse(Type, s, true);
                else if (Type == typeof(Vector3))
                {
                    // Vector3 values are read and written here as three space-separated invariant
                    // numbers. BepInEx itself stores Vector3 settings as JSON through Unity's
                    // JsonUtility, so a value saved by one is not parsed by the other.
                    var p = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Boxed = new Vector3(float.Parse(p[0], c), float.Parse(p[1], c), float.Parse(p[2], c));
                }
                else Boxed = Convert.ChangeType(s, Type, c);
            }
            catch { }
        }

        /// <summary>Invariant culture; floats in their shortest round-trip form.</summary>
        internal static string Format(object v) =>
            v is Vector3 w ? FormattableString.Invariant($"{w.x} {w.y} {w.z}") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        /// <summary>Setting it saves the file.</summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }

        internal override Type Type => typeof(T);
        internal override object Boxed { get => value; set => this.value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private Dictionary<(string, string), string> saved = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Reload();
        }

        /// <summary>The value saved in the file, else the default; then the file is rewritten.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> old) return old;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, Default = defaultValue, value = defaultValue };
            if (saved.TryGetValue((section, key), out var s)) entry.TryParse(s);
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            saved = new();
            var section = "";
            foreach (var raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : [])
            {
                var line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) saved[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in entries)
                if (saved.TryGetValue((e.Section, e.Key), out var s)) e.TryParse(s);
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file but never bound is lost on
        /// the next save. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in entries.Select(e => e.Section).Distinct())
            {
                sb.Append($"[{section}]\n\n");
                foreach (var e in entries.Where(e => e.Section == section))
                    sb.Append($"## {e.Description.Replace("\n", "\n## ")}\n# Setting type: {e.Type.Name}\n# Default value: {ConfigEntryBase.Format(e.Default)}\n{e.Key} = {ConfigEntryBase.Format(e.Boxed)}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>Stand-in only: raised with every printed line, so tests can watch the log.</summary>
        public static event Action<string>? Logged;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{sourceName}] {data}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }
}
