// Stand-in for the I2 Localization plug-in (namespace I2.Loc): language sources with their languages and terms, and the plural rules of the languages.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    public enum ePluralType
    {
        Zero,
        One,
        Two,
        Few,
        Many,
        Plural,
    }

    public enum eTermType
    {
        Text,
    }

    [Serializable]
    public class TermData
    {
        public string Term = string.Empty;
        public eTermType TermType = eTermType.Text;

        /// <summary>One translation a language, in the order of the source's languages.</summary>
        public string[] Languages = new string[0];
    }

    [Serializable]
    public class LanguageData
    {
        const byte DisabledFlag = 1;

        public string Name;
        public string Code;
        public byte Flags;

        public bool IsEnabled() => (Flags & DisabledFlag) == 0;

        /// <summary>
        /// Whether bold keywords that begin with numbers get wrapped in &lt;nobr&gt;: not for the
        /// Chinese, Japanese and Korean scripts, whose lines break between any two characters anyway.
        /// </summary>
        public bool ShouldInsertNobreaks()
        {
            string code = (Code ?? string.Empty).ToLowerInvariant();
            return !(code.StartsWith("zh") || code.StartsWith("ja") || code.StartsWith("ko"));
        }
    }

    [Serializable]
    public class LanguageSourceData
    {
        public List<TermData> mTerms = new List<TermData>();
        public List<LanguageData> mLanguages = new List<LanguageData>();

        [NonSerialized]
        Dictionary<string, TermData> mDictionary;

        /// <summary>The term, or null when this source doesn't hold it.</summary>
        public TermData GetTermData(string term, bool allowCategoryMistmatch = false)
        {
            if (string.IsNullOrEmpty(term))
                return null;
            return Dictionary.TryGetValue(term, out TermData data) ? data : null;
        }

        public bool ContainsTerm(string term) => GetTermData(term) != null;

        /// <summary>Adds a term with no translations yet; an existing term is returned as it is.</summary>
        public TermData AddTerm(string term, eTermType termType, bool SaveSource = true)
        {
            TermData data = GetTermData(term);
            if (data != null)
                return data;
            data = new TermData { Term = term, TermType = termType, Languages = new string[mLanguages.Count] };
            mTerms.Add(data);
            Dictionary[term] = data;
            return data;
        }

        /// <summary>Gives the term a new key; false when the key is taken or the term isn't in this source.</summary>
        public bool RenameTerm(TermData termData, string newTerm)
        {
            if (termData == null || string.IsNullOrEmpty(newTerm) || !mTerms.Contains(termData) || ContainsTerm(newTerm))
                return false;
            Dictionary.Remove(termData.Term);
            termData.Term = newTerm;
            Dictionary[newTerm] = termData;
            return true;
        }

        /// <summary>The index of the language by name; with AllowDiscartingRegion "English (Canada)" also finds "English".</summary>
        public int GetLanguageIndex(string language, bool AllowDiscartingRegion = true, bool SkipDisabled = true)
        {
            if (string.IsNullOrEmpty(language))
                return -1;
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if ((!SkipDisabled || mLanguages[i].IsEnabled()) && string.Equals(mLanguages[i].Name, language, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            if (!AllowDiscartingRegion)
                return -1;
            string plain = WithoutRegion(language);
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if ((!SkipDisabled || mLanguages[i].IsEnabled()) && string.Equals(WithoutRegion(mLanguages[i].Name), plain, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public int GetLanguageIndexFromCode(string Code, bool exactMatch = true, bool ignoreDisabled = false)
        {
            if (string.IsNullOrEmpty(Code))
                return -1;
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if ((!ignoreDisabled || mLanguages[i].IsEnabled()) && string.Equals(mLanguages[i].Code, Code, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            if (exactMatch)
                return -1;
            string plain = CodeWithoutRegion(Code);
            for (int i = 0; i < mLanguages.Count; i++)
            {
                if ((!ignoreDisabled || mLanguages[i].IsEnabled()) && string.Equals(CodeWithoutRegion(mLanguages[i].Code), plain, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public List<string> GetLanguagesCode(bool allowRegions = true, bool skipDisabled = true)
        {
            List<string> codes = new List<string>(mLanguages.Count);
            foreach (LanguageData language in mLanguages)
            {
                if (skipDisabled && !language.IsEnabled())
                    continue;
                string code = allowRegions ? language.Code : CodeWithoutRegion(language.Code);
                if (!codes.Contains(code))
                    codes.Add(code);
            }
            return codes;
        }

        Dictionary<string, TermData> Dictionary
        {
            get
            {
                // The terms list is open to callers: the lookup is rebuilt when it no longer matches it.
                if (mDictionary == null || mDictionary.Count != mTerms.Count)
                {
                    mDictionary = new Dictionary<string, TermData>(StringComparer.Ordinal);
                    foreach (TermData term in mTerms)
                    {
                        if (term != null && !string.IsNullOrEmpty(term.Term))
                            mDictionary[term.Term] = term;
                    }
                }
                return mDictionary;
            }
        }

        static string WithoutRegion(string language)
        {
            int cut = language.IndexOfAny(new[] { '(', '[' });
            return (cut < 0 ? language : language.Substring(0, cut)).Trim();
        }

        static string CodeWithoutRegion(string code)
        {
            if (code == null)
                return string.Empty;
            int cut = code.IndexOf('-');
            return cut < 0 ? code : code.Substring(0, cut);
        }
    }

    /// <summary>An asset that holds a language source.</summary>
    public class LanguageSourceAsset : ScriptableObject
    {
        public LanguageSourceData mSource = new LanguageSourceData();
    }

    /// <summary>The languages' plural rules, by language code.</summary>
    public static class GoogleLanguages
    {
        enum Rule
        {
            OnlyPlural,   // Chinese, Japanese, Korean...: one form for every number
            OneIsSingular, // English, German, Spanish...: 1, and the rest
            ZeroOneSingular, // French, Portuguese: 0 and 1, and the rest
            Slavic,        // Russian, Ukrainian: ends in 1, ends in 2-4, the rest
            Polish,        // 1, ends in 2-4, the rest
            Czech,         // 1, 2-4, the rest
        }

        static Rule RuleOf(string code)
        {
            string lang = (code ?? string.Empty).ToLowerInvariant();
            int cut = lang.IndexOf('-');
            if (cut >= 0)
                lang = lang.Substring(0, cut);
            switch (lang)
            {
                case "zh":
                case "ja":
                case "ko":
                case "vi":
                case "th":
                case "id":
                case "ms":
                    return Rule.OnlyPlural;
                case "fr":
                case "pt":
                    return Rule.ZeroOneSingular;
                case "ru":
                case "uk":
                case "be":
                    return Rule.Slavic;
                case "pl":
                    return Rule.Polish;
                case "cs":
                case "sk":
                    return Rule.Czech;
                default:
                    return Rule.OneIsSingular;
            }
        }

        /// <summary>Whether the language uses the named plural form ("Zero", "One", "Two", "Few", "Many" or "Plural").</summary>
        public static bool LanguageHasPluralType(string langCode, string pluralType)
        {
            if (!Enum.TryParse(pluralType, true, out ePluralType type))
                return false;
            if (type == ePluralType.Plural)
                return true;
            switch (RuleOf(langCode))
            {
                case Rule.OnlyPlural:
                    return false;
                case Rule.Slavic:
                case Rule.Polish:
                    return type == ePluralType.One || type == ePluralType.Few || type == ePluralType.Many;
                case Rule.Czech:
                    return type == ePluralType.One || type == ePluralType.Few;
                default:
                    return type == ePluralType.One;
            }
        }

        /// <summary>The plural form that the language uses for this amount.</summary>
        public static ePluralType GetPluralType(string langCode, int amount)
        {
            int n = Math.Abs(amount);
            int n10 = n % 10;
            int n100 = n % 100;
            switch (RuleOf(langCode))
            {
                case Rule.OnlyPlural:
                    return ePluralType.Plural;
                case Rule.ZeroOneSingular:
                    return n <= 1 ? ePluralType.One : ePluralType.Plural;
                case Rule.Slavic:
                    if (n10 == 1 && n100 != 11)
                        return ePluralType.One;
                    if (n10 >= 2 && n10 <= 4 && (n100 < 12 || n100 > 14))
                        return ePluralType.Few;
                    return ePluralType.Many;
                case Rule.Polish:
                    if (n == 1)
                        return ePluralType.One;
                    if (n10 >= 2 && n10 <= 4 && (n100 < 12 || n100 > 14))
                        return ePluralType.Few;
                    return ePluralType.Many;
                case Rule.Czech:
                    if (n == 1)
                        return ePluralType.One;
                    return n >= 2 && n <= 4 ? ePluralType.Few : ePluralType.Plural;
                default:
                    return n == 1 ? ePluralType.One : ePluralType.Plural;
            }
        }
    }
}
