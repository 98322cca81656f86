// Stand-in for the BepInEx 6 IL2CPP mod loader's API, which only the game's install holds: the plug-in
// attributes, BasePlugin, config entries bound from BepInEx/config/<GUID>.cfg (parsed and written by the
// ini-parser package) and log sources that print one line each.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using IniParser;
using IniParser.Model;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly FileIniDataParser _parser = new();
        private readonly IniData _data;

        /// <summary>The file is read once, here; a missing file counts as empty.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            _parser.Parser.Configuration.CommentString = "#";
            _data = _parser.Parser.Parse(File.Exists(path) ? File.ReadAllText(path) : "");
        }

        /// <summary>The file's value where it has the key; else the default, written into the file
        /// under [section] with the description as a comment.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string text = _data[section][key];
            if (text != null) return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
            _data[section].AddKey(key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture));
            _data[section].GetKeyData(key).Comments.Add("# " + description);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            _parser.WriteFile(_path, _data);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What the mod loader hands a plug-in: its log, its config file in the game's folder (the
    /// working directory), and components on objects of their own.</summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public T AddComponent<T>() where T : MonoBehaviour => new GameObject(typeof(T).Name).AddComponent<T>();
    }
}

// Imported by the plug-in, with nothing in them called.
namespace BepInEx.Unity.IL2CPP.Utils.Collections { internal static class Imported { } }
namespace Il2CppInterop.Runtime { internal static class Imported { } }
