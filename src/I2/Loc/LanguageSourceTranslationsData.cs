/*
 * Unity asset that stores per-term translation data in a serialized list and mirrors it in a
 * dictionary keyed by term key for lookups. OnAfterDeserialize rebuilds the dictionary from the
 * list after loading. Each method that adds, renames or removes a term updates both collections so
 * they stay in step.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;


namespace I2.Loc
{
    public sealed class LanguageSourceTranslationsData : ScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField] private List<TermTranslationsData> terms = new List<TermTranslationsData>();

        /// <summary>
        /// Not serialized, so it is filled only by OnAfterDeserialize and later edits; keys compare
        /// ordinally, so case matters.
        /// </summary>
        [NonSerialized] private Dictionary<string, TermTranslationsData> termsDict =
            new Dictionary<string, TermTranslationsData>(StringComparer.Ordinal);

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            termsDict.Clear();
            foreach (TermTranslationsData term in terms)
            {
                // Indexer assignment means a repeated key in the list leaves the later term in the
                // dictionary instead of throwing.
                termsDict[term.key] = term;
            }
        }

        public void Clear()
        {
            terms.Clear();
            termsDict.Clear();
        }

        public IReadOnlyList<TermTranslationsData> GetTerms()
        {
            return terms;
        }

        public TermTranslationsData GetTerm(string termKey)
        {
            return termsDict.TryGetValue(termKey, out TermTranslationsData term) ? term : null;
        }

        public TermTranslationsData GetOrCreateTerm(string termKey, int numLanguages)
        {
            Log.Assert(!String.IsNullOrEmpty(termKey), LogGroups.Tools);
            if (termsDict.TryGetValue(termKey, out TermTranslationsData term))
            {
                return term;
            }
            // New terms go into the list as well as the dictionary so they are kept when the asset
            // is serialized.
            term = new TermTranslationsData(termKey, numLanguages);
            terms.Add(term);
            termsDict.Add(termKey, term);
            return term;
        }

        public void RenameTerm(string termKey, string termKeyNew)
        {
            if (termKey != termKeyNew && !string.IsNullOrEmpty(termKey))
            {
                if (termsDict.ContainsKey(termKeyNew))
                {
                    // If termKey exists, the rename still proceeds and the dictionary entry for
                    // termKeyNew then points at the renamed term.
                    Log.Error(LogGroups.Tools, "RenameTerm: New term name already exists. It will be overwritten. old: " + termKey + ", new: " + termKeyNew);
                }

                if (termsDict.TryGetValue(termKey, out TermTranslationsData term))
                {
                    // The list holds this same object, so setting its key carries the rename into
                    // the serialized data.
                    term.key = termKeyNew;
                    termsDict.Remove(termKey);
                    termsDict[termKeyNew] = term;
                }
            }
        }

        public void RemoveTerm(string termKey)
        {
            if (termsDict.TryGetValue(termKey, out TermTranslationsData term))
            {
                terms.Remove(term);
                termsDict.Remove(termKey);
            }
        }
    }
}
