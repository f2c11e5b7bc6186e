// Stand-in for the mod loader BepInEx 5 (BepInEx.Configuration): a plain replacement, not the loader's code.
// A config file holds "[Section]" headers and "key = value" lines; '#' lines are comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, string value)> bound = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// The value the file holds for that section and key, else the default; a value that the
        /// description's acceptable values do not hold falls back to the default. The file is
        /// written back with the entry, its description as a comment over it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
                catch (OverflowException)
                {
                }
            }
            if (configDescription.AcceptableValues?.IsValid(value) == false)
                value = defaultValue;
            bound.Add((section, key, configDescription.Description, Convert.ToString(value, CultureInfo.InvariantCulture)));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (var section in bound.GroupBy(entry => entry.section))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var entry in section)
                    text.AppendLine().AppendLine("## " + entry.description).AppendLine(entry.key + " = " + entry.value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// In this stub Value is read-only. In BepInEx, ConfigEntry&lt;T&gt;.Value also has a
        /// setter.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] acceptableValues;

        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        public override bool IsValid(object value) => value is T item && acceptableValues.Contains(item);
    }
}
