// Stand-in for the BepInEx mod loader: the plugin attribute and base class, settings kept in
// memory (the real loader's .cfg file is the host's) and log lines on the console.
using System;
using System.Reflection;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string Name;

        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; private set; }
        public ManualLogSource Logger { get; private set; }

        /// <summary>The host's part: loads a plugin as the loader does, with its Config and Logger
        /// named from its attribute, and calls its Awake().</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            BepInPlugin info = typeof(T).GetCustomAttribute<BepInPlugin>();
            T plugin = new T { Config = new ConfigFile(), Logger = new ManualLogSource(info.Name) };
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(plugin, null);
            return plugin;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>Raised when an entry's value changes.</summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// Here section, key and description are ignored and every call gives a new entry. BepInEx
        /// keys entries by section and key and saves them.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return new ConfigEntry<T>(this, defaultValue);
        }

        internal void Changed()
        {
            if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Changed();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }
}
