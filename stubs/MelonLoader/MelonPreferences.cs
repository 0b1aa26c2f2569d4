// Stand-in for MelonLoader's preferences (not the real loader): categories and entries kept in memory, saved to
// <UserData>/MelonPreferences.cfg as "[Category]" / "Key = value" lines and read back when a category is created.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static partial class MelonPreferences
    {
        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        // A category is created fresh each time and takes its saved values from the file.
        public static MelonPreferences_Category CreateCategory(string identifier) =>
            new MelonPreferences_Category(identifier, ReadFile().TryGetValue(identifier, out var saved) ? saved : null);

        // Category -> (key -> raw text), in file order.
        internal static Dictionary<string, List<KeyValuePair<string, string>>> ReadFile()
        {
            var result = new Dictionary<string, List<KeyValuePair<string, string>>>();
            if (!File.Exists(FilePath)) return result;
            List<KeyValuePair<string, string>> current = null;
            foreach (string rawLine in File.ReadAllLines(FilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!result.TryGetValue(name, out current)) result[name] = current = new List<KeyValuePair<string, string>>();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0 || current == null) continue;
                // The whole text after '=' is kept as the value, so a trailing "# note" stays in
                // it and makes the value fail to parse, whereas MelonLoader reads this file as
                // TOML, which strips such comments.
                current.Add(new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
            }
            return result;
        }

        // Writes the category's entries into the file, keeping the other categories and unknown keys.
        internal static void WriteCategory(MelonPreferences_Category category)
        {
            var file = ReadFile();
            if (!file.TryGetValue(category.Identifier, out var lines)) file[category.Identifier] = lines = new List<KeyValuePair<string, string>>();
            foreach (MelonPreferences_Entry entry in category.Entries)
            {
                int index = lines.FindIndex(pair => pair.Key == entry.Identifier);
                var pair = new KeyValuePair<string, string>(entry.Identifier, entry.GetValueText());
                if (index >= 0) lines[index] = pair; else lines.Add(pair);
            }
            var text = new StringBuilder();
            foreach (var section in file)
            {
                if (text.Length > 0) text.AppendLine();
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var pair in section.Value) text.Append(pair.Key).Append(" = ").AppendLine(pair.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllText(FilePath, text.ToString());
        }

        internal static string Format(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case string s: return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                case Enum e: return "\"" + e + "\"";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "\"" + value + "\"";
            }
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
                    text = text.Substring(1, text.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                if (type == typeof(string)) value = text;
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public partial class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        private readonly List<KeyValuePair<string, string>> _saved;

        /// <summary>
        /// Each CreateCategory call ends here with a new category that is not registered anywhere,
        /// whereas MelonLoader's CreateCategory returns the category already made under that
        /// identifier and throws on an empty identifier.
        /// </summary>
        internal MelonPreferences_Category(string identifier, List<KeyValuePair<string, string>> saved)
        {
            Identifier = identifier;
            _saved = saved ?? new List<KeyValuePair<string, string>>();
        }

        public string Identifier { get; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => _entries;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            foreach (MelonPreferences_Entry existing in _entries)
                if (existing.Identifier == identifier) return (MelonPreferences_Entry<T>)existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value);
            int index = _saved.FindIndex(pair => pair.Key == identifier);
            if (index >= 0 && MelonPreferences.TryParse(_saved[index].Value, typeof(T), out object value)) entry.Value = (T)value;
            _entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.WriteCategory(this);
            if (printmsg) MelonLogger.Msg("Saved preferences to " + MelonPreferences.FilePath);
        }
    }

    public abstract partial class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public MelonPreferences_Category Category { get; protected set; }
        internal abstract string GetValueText();
    }

    public partial class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue)
        {
            Category = category;
            Identifier = identifier;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        internal override string GetValueText() => MelonPreferences.Format(Value);
    }
}
