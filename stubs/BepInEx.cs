// Stand-in for BepInEx, the mod loader that hosts the plug-in: BepInPlugin, BaseUnityPlugin with its Config,
// and a ConfigFile that reads BepInEx/config/GUID.cfg under the working folder and writes each bound entry to it.
using System.ComponentModel;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public readonly string GUID = GUID, Name = Name, Version = Version;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin() =>
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, unlike BepInEx, where a set raises SettingChanged and
        /// by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new();
        private readonly List<(string section, string key, string description, Func<object> value)> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Trim()) : [])
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (line.Contains('=') && !line.StartsWith('#')) values[section + "." + line.Split('=')[0].Trim()] = line.Split('=', 2)[1].Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = values.TryGetValue(section + "." + key, out string text) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text) : defaultValue };
            entries.Add((section, key, description, () => entry.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(g => g.Select(e => $"# {e.description}\n{e.key} = {e.value()}\n").Prepend($"[{g.Key}]")));
            return entry;
        }
    }
}
