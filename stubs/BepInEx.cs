// Stand-in for the BepInEx loader, which is not rebuilt here: the plug-in attribute, the plug-in base class and its
// settings, read from BepInEx/config/<guid>.cfg under the working directory, with only the members that the
// plug-in and the example call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, while BepInEx keeps it in the attribute's Version
        /// property.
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
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        /// Writes the message to the console, with its level and the source's name.
        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// The settings of one file. The stand-in only reads it.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path))
                return;

            string section = "";
            foreach (string text in File.ReadAllLines(path))
            {
                string line = text.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// The value on the file's `Key = Value` line under `[Section]`, else the default, clamped into the
        /// description's range.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string text;
            // A value that cannot be converted to T throws here, while BepInEx logs a warning and
            // keeps the default.
            T value = values.TryGetValue(section + "\n" + key, out text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            if (configDescription.AcceptableValues != null)
                value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value stores it as given, while the BepInEx setter clamps it into the acceptable
        /// range, raises SettingChanged and saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0)
                return minValue;
            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }
    }
}
