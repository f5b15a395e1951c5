/*
 * Collects one entry per exported row and keeps it in two places: an insertion-ordered list, and a
 * grouping by term key so all rows of one term, such as its plural forms, can be fetched together.
 * AddEntry is the only method that fills both collections, and Clear empties both.
 */
using System.Collections.Generic;

namespace I2.Loc
{
    public sealed class ExportInfo
    {
        [System.Serializable]
        public sealed class ExportInfoEntry
        {
            public string termKey;
            public ePluralType plural;
            public string keyColumnValue;
            public string desc;
            public bool changed;
            public DiffInfo.IsEnglishSameResult englishSameResult;
            public string englishPrev;
            public string[] translations;

            public ExportInfoEntry(string termKey, ePluralType plural, string keyColumnValue, string desc, bool changed,
                DiffInfo.IsEnglishSameResult englishSameResult, string englishPrev, string[] translations)
            {
                this.termKey = termKey;
                this.plural = plural;
                this.keyColumnValue = keyColumnValue;
                this.desc = desc;
                this.changed = changed;
                this.englishSameResult = englishSameResult;
                this.englishPrev = englishPrev;
                // The array is copied so later changes to the caller's array do not reach this
                // entry.
                this.translations = translations.Clone() as string[];
            }
        }

        private List<ExportInfoEntry> entries = new List<ExportInfoEntry>();
        /// <summary>
        /// Term key to that term's entries, in the order they were added.
        /// </summary>
        private Dictionary<string, List<ExportInfoEntry>> termEntriesDict = new Dictionary<string, List<ExportInfoEntry>>();

        /// <summary>
        /// Returns the internal list, so changes made by callers alter this object's state.
        /// </summary>
        public List<ExportInfoEntry> GetEntries()
        {
            return entries;
        }

        public Dictionary<string, List<ExportInfoEntry>> GetTermEntriesDict()
        {
            return termEntriesDict;
        }

        public void Clear()
        {
            entries.Clear();
            termEntriesDict.Clear();
        }

        public void AddEntry(ExportInfoEntry entryNew)
        {
            entries.Add(entryNew);
            if (!termEntriesDict.ContainsKey(entryNew.termKey))
            {
                termEntriesDict.Add(entryNew.termKey, new List<ExportInfoEntry>());
            }

            termEntriesDict[entryNew.termKey].Add(entryNew);
        }

        public List<ExportInfoEntry> GetPluralEntries(string termKey)
        {
            if (!termEntriesDict.TryGetValue(termKey, out var exportInfoEntryList))
            {
                // An unknown term yields a new empty list; adding to it registers nothing here.
                return new List<ExportInfoEntry>();
            }

            return exportInfoEntryList;
        }
    }
}
