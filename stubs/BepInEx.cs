// Stand-in for BepInEx 5, the plug-in loader: a working replacement of the members Higgs Model
// calls, written from its callers. A plug-in's settings live in BepInEx/config/<GUID>.cfg under the
// working directory (the game's folder); log lines go to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // Nothing checks dependencies here: the host loads the plug-ins itself.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        /// <summary>Path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"), metadata);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin owner;
        private readonly string path;

        /// <summary>Reads the values the user left in the file, if there is one.</summary>
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) written[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The value the user wrote in the file, else the default; the file is written anew.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (written.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { } // an unreadable value keeps the default
            }
            // A second Bind of the same section and key adds a second entry here, which is then
            // written twice to the file, whereas BepInEx hands back the entry it already holds for
            // that key.
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID);
            // Only bound entries are written, so a value the file held for a key nobody has bound
            // yet drops out of the file here, where BepInEx keeps such orphaned entries; the value
            // stays in memory for a later Bind.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    text.AppendLine().AppendLine("## " + e.Description.Description);
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + ConfigEntryBase.ToText(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) text.AppendLine("# " + e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(e.Key + " = " + ConfigEntryBase.ToText(e.BoxedValue));
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        internal static string ToText(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>A value the acceptable values refuse is taken as the first of them.</summary>
        public T Value
        {
            get => value;
            // Setting a value here neither raises a change event nor saves the file, whereas
            // BepInEx's entry does both, saving when the file's SaveOnConfigSet is on.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => Value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues) { this.acceptableValues = acceptableValues; }

        public override object Clamp(object value) => acceptableValues.Contains((T)value) ? value : acceptableValues[0];

        public override string ToDescriptionString() => "Acceptable values: " + string.Join(", ", acceptableValues);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Lines go only to the console here, where BepInEx hands them to all its log listeners,
        /// such as its log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
