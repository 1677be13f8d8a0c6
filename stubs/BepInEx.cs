// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class with its settings
// file and logger. The example host does the loader's part of finding and starting the plug-in.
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

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>As under the loader, the settings live in BepInEx/config/GUID.cfg below the working directory.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here, and nothing is written until the next Bind; in
        /// BepInEx a set raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// Reads the values saved in the file (`Key = Value` under `[Section]`) and writes the file out again
    /// with every bound entry and its description, so that a user finds it after the first start.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']');
                }
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    saved[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            // Binding the same section and key twice adds a second entry here, written twice to
            // the file; BepInEx instead returns the entry already bound.
            if (saved.TryGetValue(section + "]" + key, out string text))
            {
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            bound.Add((section, key, description + Environment.NewLine + "# Default value: " + Text(defaultValue), () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using StreamWriter writer = new StreamWriter(path);
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var entry in group)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description);
                    writer.WriteLine(entry.Key + " = " + Text(entry.Value()));
                }
                writer.WriteLine();
            }
        }

        private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + sourceName + "] " + data);
    }
}
