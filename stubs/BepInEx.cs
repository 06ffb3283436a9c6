// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its log source that
// prints to the console, and its config file of [Section] and Key = value lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        /// <summary>
        /// This stub drops the version argument; BepInEx keeps it as the plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string configFilePath;
        private readonly List<(string section, string key, string value)> entries = new List<(string, string, string)>();

        public ConfigFile(string configPath)
        {
            configFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (equals > 0 && !line.StartsWith("#"))
                {
                    entries.Add((section, line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
                }
            }
        }

        /// <summary>Gives the value that the file holds, else the default, which is then written into the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            foreach (var entry in entries.Where(e => e.section == section && e.key == key))
            {
                return new ConfigEntry<T>((T)converter.ConvertFromInvariantString(entry.value));
            }
            string text = converter.ConvertToInvariantString(defaultValue);
            entries.Add((section, key, defaultValue is bool ? text.ToLowerInvariant() : text));
            Directory.CreateDirectory(Path.GetDirectoryName(configFilePath));
            File.WriteAllLines(configFilePath, entries.GroupBy(e => e.section)
                .SelectMany(group => new[] { $"[{group.Key}]" }.Concat(group.Select(e => $"{e.key} = {e.value}")).Append("")));
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;

        /// <summary>
        /// Value is read-only in this stub, whereas a BepInEx ConfigEntry lets it be set.
        /// </summary>
        public T Value { get; }
    }
}
