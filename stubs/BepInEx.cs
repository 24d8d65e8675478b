// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): the plug-in base class,
// its .cfg settings file and its log source, as the plug-in calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public class PluginInfo { public string Location { get; internal set; } }

    public static class Paths { public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
            Info = new PluginInfo { Location = GetType().Assembly.Location };
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// This is empty in this stub. BepInEx's Chainloader holds the loaded plug-ins (PluginInfos)
    /// and does the loading that Game does here.
    /// </summary>
    public static class Chainloader { }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        /// <summary>
        /// This writes straight to standard output, whereas BepInEx passes each message to its log
        /// listeners, such as the console and LogOutput.log.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings in BepInEx's form: "[Section]" lines, then "Key = value" lines; "#" lines are comments.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> fileValues = new();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (fileValues.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                { Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. Reason: {e.Message}"); }
            }
            entries[(section, key)] = entry;
            // This saves only when the key was not in the file, whereas BepInEx saves after every
            // Bind while SaveOnConfigSet is on, its default.
            if (!fileValues.ContainsKey((section, key))) Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and values read from the file that nothing bound, sections and keys sorted.</summary>
        public void Save()
        {
            // BepInEx also writes a header naming the plug-in and, per setting, its type, default
            // value and acceptable values; this stub writes only the description.
            var lines = new List<string>();
            var all = entries.Keys.Union(fileValues.Keys).OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            foreach (var group in all.GroupBy(k => k.Item1))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var k in group)
                {
                    if (entries.TryGetValue(k, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description)) lines.Add("## " + e.Description.Description.Replace("\n", "\n## "));
                        lines.Add(k.Item2 + " = " + e.GetSerializedValue());
                    }
                    else lines.Add(k.Item2 + " = " + fileValues[k]);
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
        protected ConfigEntryBase(ConfigDescription description) => Description = description;
        internal string GetSerializedValue() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var v => v?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public override object BoxedValue => value;
        internal ConfigEntry(T defaultValue, ConfigDescription description) : base(description) => Value = defaultValue;
        /// <summary>The live value; a value outside the description's acceptable range is clamped into it.</summary>
        public T Value
        {
            get => value;
            // Setting Value here only clamps. In BepInEx a changed value also raises
            // SettingChanged and, with SaveOnConfigSet, saves the file.
            set => this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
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
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
