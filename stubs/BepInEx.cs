// Stand-in for BepInEx 5: the plug-in attribute, the plug-in base class with its config file, and
// the config file itself, a real text file that keeps every section and entry between runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID;
        public BepInPlugin(string guid, string name, string version) => GUID = guid;
    }

    /// <summary>The host sets the config folder before it loads a plug-in.</summary>
    public static class Paths
    {
        public static string ConfigPath = Directory.GetCurrentDirectory();
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's config is ConfigPath/&lt;GUID&gt;.cfg.</summary>
        protected BaseUnityPlugin() =>
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Sections of "key = value" lines. Values read from the file wait until their entry is bound;
    /// Save writes bound entries and those still waiting, so no galaxy's values are lost.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (eq > 0 && !line.StartsWith("#")) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Returns the entry already bound under section and key, or binds one with the file's value.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            if (read.TryGetValue((section, key), out var text)) entry.SetText(text);
            entries[(section, key)] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in read.Keys.Concat(entries.Keys).GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (var id in section.Distinct())
                {
                    entries.TryGetValue(id, out var entry);
                    if (entry?.Description != null) text.Append("# ").Append(entry.Description).Append('\n');
                    text.Append(id.Item2).Append(" = ").Append(entry?.Text ?? read[id]).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Description { get; protected set; }
        internal abstract string Text { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value, string description)
        {
            this.file = file;
            this.value = value;
            Description = description;
        }

        /// <summary>Setting it saves the file while SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Text => value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : value.ToString();

        /// <summary>Text that doesn't parse leaves the default.</summary>
        internal override void SetText(string text)
        {
            if (value is float && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = (T)(object)f;
            else if (value is KeyboardShortcut) value = (T)(object)KeyboardShortcut.Parse(text);
        }
    }

    /// <summary>A main key and modifiers, stored as "K + LeftControl + LeftShift".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(keys[0]) && keys.Skip(1).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", keys);

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => Enum.TryParse(k.Trim(), out KeyCode key) ? key : KeyCode.None).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
