// Stand-in for the BepInEx loader: the plug-in attributes, the base class with its config file and
// log, and config entries saved to that file when set and read back when bound on the next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public readonly string GUID, Name;
        /// <summary>
        /// The version argument is dropped here, whereas BepInEx keeps it as the attribute's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1 }
        /// <summary>
        /// Both arguments are ignored here. BepInEx keeps them and does not load a plug-in whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public static class Paths {
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        public Configuration.ConfigFile Config { get; private set; }
        protected Logging.ManualLogSource Logger { get; private set; }

        protected BaseUnityPlugin() {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new Logging.ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
    }
}

namespace BepInEx.Configuration {
    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        public ConfigFile(string path) {
            this.path = path;
            var section = Section("");
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0]) {
                int split = line.IndexOf(" = ");
                if (line.StartsWith("[")) section = Section(line.Trim('[', ']'));
                else if (split > 0) section[line.Substring(0, split)] = line.Substring(split + 3);
            }
        }

        /// <summary>
        /// The description is ignored and never written here, whereas BepInEx saves it as a comment
        /// above the key in the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            string saved;
            var value = Section(section).TryGetValue(key, out saved) ? (T)Convert.ChangeType(saved, typeof(T)) : defaultValue;
            return new ConfigEntry<T>(this, section, key, value);
        }

        internal void Save(string section, string key, object value) {
            Section(section)[key] = Convert.ToString(value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, sections.Where(s => s.Value.Count > 0)
                .SelectMany(s => new[] { "[" + s.Key + "]" }.Concat(s.Value.Select(e => e.Key + " = " + e.Value))));
        }

        private Dictionary<string, string> Section(string name) {
            Dictionary<string, string> section;
            if (!sections.TryGetValue(name, out section)) sections[name] = section = new Dictionary<string, string>();
            return section;
        }
    }

    public sealed class ConfigEntry<T> {
        private readonly ConfigFile file;
        private readonly string section, key;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value) {
            this.file = file; this.section = section; this.key = key; this.value = value;
        }

        public T Value { get { return value; } set { this.value = value; file.Save(section, key, value); } }
    }
}
