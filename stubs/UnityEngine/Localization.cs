// A stand-in for Unity's Localization package, written for this project: locales, the selected locale, and
// string tables loaded from CSV files (a column Key, then one column per locale).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }

        public LocaleIdentifier(string code) { Code = code; }
    }

    public sealed class Locale
    {
        public LocaleIdentifier Identifier { get; }

        public Locale(string code) { Identifier = new LocaleIdentifier(code); }
    }
}

namespace UnityEngine.Localization.Tables
{
    public sealed class StringTableEntry
    {
        public string Value { get; set; }
    }

    public sealed class StringTable
    {
        internal readonly Dictionary<string, StringTableEntry> entries = new Dictionary<string, StringTableEntry>();

        /// <summary>The entry for the key, or null.</summary>
        public StringTableEntry GetEntry(string key) => entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public sealed class LocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public sealed class LocalizedStringDatabase
    {
        internal readonly Dictionary<(string, Locale), StringTable> tables = new Dictionary<(string, Locale), StringTable>();

        /// <summary>The named table in that locale, or null where there is none.</summary>
        public StringTable GetTable(string tableReference, Locale locale) =>
            locale != null && tables.TryGetValue((tableReference, locale), out StringTable table) ? table : null;
    }

    public static class LocalizationSettings
    {
        static Locale selected;

        public static LocalesProvider AvailableLocales { get; } = new LocalesProvider();
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static event Action<Locale> SelectedLocaleChanged;

        public static Locale SelectedLocale
        {
            get => selected;
            set
            {
                if (value == selected) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Stand-in only: loads the table named after the CSV file. Its locale columns become available
        /// locales, and the first is selected while none is.
        /// </summary>
        public static void LoadStringTable(string csvPath)
        {
            using var parser = new TextFieldParser(csvPath) { HasFieldsEnclosedInQuotes = true };
            parser.SetDelimiters(",");
            string[] header = parser.ReadFields();
            string name = Path.GetFileNameWithoutExtension(csvPath);
            var locales = header.Skip(1).Select(code =>
            {
                Locale locale = AvailableLocales.Locales.FirstOrDefault(l => l.Identifier.Code == code);
                if (locale == null) AvailableLocales.Locales.Add(locale = new Locale(code));
                return locale;
            }).ToArray();
            var tables = locales.Select(locale => StringDatabase.tables[(name, locale)] = new StringTable()).ToArray();
            while (!parser.EndOfData)
            {
                string[] row = parser.ReadFields();
                for (int i = 0; i < tables.Length && i + 1 < row.Length; i++)
                    tables[i].entries[row[0]] = new StringTableEntry { Value = row[i + 1] };
            }
            if (selected == null) selected = locales.FirstOrDefault();
        }
    }
}
