// Stand-in for the I2 Localization plug-in (namespace I2.Loc), in the game's own form of it, kept with the game's code since it calls game types: the term lookup over the registered language sources, the current language, and the parameters and plural forms of a translation, resolved through the registered parameter managers and the caller's context.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace I2.Loc
{
    /// <summary>Resolves the {[param]} parameters of translations.</summary>
    public interface ILocalizationParamsManager
    {
        TranslationToken ParseParam(string param, ILocalizationParameterContext context);

        string GetParameterValue(TranslationToken token, ILocalizationParameterContext context);

        int? GetParameterPluralAmount(TranslationToken token, ILocalizationParameterContext context);
    }

    public static class LocalizationManager
    {
        /// <summary>The sources that the translations are looked up in, in order.</summary>
        public static List<LanguageSourceData> Sources = new List<LanguageSourceData>();

        public static List<ILocalizationParamsManager> ParamManagers = new List<ILocalizationParamsManager>();

        /// <summary>The names of the language source assets that UpdateSources loads from the resources.</summary>
        static readonly string[] GlobalSources = { "I2Languages" };

        /// <summary>When set, a term with no translation shows as &gt;&gt;term&lt;&lt; so that it stands out.</summary>
        public static bool WrapUntranslatedText;

        static readonly Regex ParamPattern = new Regex(@"\{\[(?<param>[^\]]*)\]\}", RegexOptions.CultureInvariant);

        static bool s_initialized;
        static string s_language = string.Empty;
        static string s_languageCode = string.Empty;
        static CultureInfo s_culture = CultureInfo.InvariantCulture;

        public static string CurrentLanguage
        {
            get
            {
                EnsureLanguage();
                return s_language;
            }
            set
            {
                EnsureLanguage();
                string supported = GetSupportedLanguage(value);
                if (!string.IsNullOrEmpty(supported) && supported != s_language)
                    SetLanguage(supported);
            }
        }

        public static string CurrentLanguageCode
        {
            get
            {
                EnsureLanguage();
                return s_languageCode;
            }
            set
            {
                EnsureLanguage();
                foreach (LanguageSourceData source in Sources)
                {
                    int index = source.GetLanguageIndexFromCode(value);
                    if (index >= 0)
                    {
                        if (source.mLanguages[index].Name != s_language)
                            SetLanguage(source.mLanguages[index].Name);
                        return;
                    }
                }
            }
        }

        public static CultureInfo CurrentCulture
        {
            get
            {
                EnsureLanguage();
                return s_culture;
            }
        }

        public static void InitializeIfNeeded()
        {
            if (s_initialized)
                return;
            s_initialized = true;
            UpdateSources();
        }

        /// <summary>Adds the global source assets found in the resources.</summary>
        public static void UpdateSources()
        {
            foreach (string name in GlobalSources)
            {
                LanguageSourceAsset asset = Resources.Load<LanguageSourceAsset>(name);
                if (asset != null)
                    AddSource(asset.mSource);
            }
        }

        static void AddSource(LanguageSourceData source)
        {
            if (source != null && !Sources.Contains(source))
                Sources.Add(source);
        }

        /// <summary>The name of a language that the sources hold ("English (Canada)" finds "English"), or empty.</summary>
        public static string GetSupportedLanguage(string Language, bool ignoreDisabled = false)
        {
            InitializeIfNeeded();
            foreach (bool discardRegion in new[] { false, true })
            {
                foreach (LanguageSourceData source in Sources)
                {
                    int index = source.GetLanguageIndex(Language, discardRegion, ignoreDisabled);
                    if (index >= 0)
                        return source.mLanguages[index].Name;
                }
            }
            return string.Empty;
        }

        public static string GetLanguageCode(string Language)
        {
            InitializeIfNeeded();
            foreach (LanguageSourceData source in Sources)
            {
                int index = source.GetLanguageIndex(Language, true, false);
                if (index >= 0)
                    return source.mLanguages[index].Code;
            }
            return string.Empty;
        }

        /// <summary>The language of the machine, by its English name (e.g. "English (United States)").</summary>
        public static string GetCurrentDeviceLanguage(bool force = false)
        {
            return CultureInfo.CurrentUICulture.EnglishName;
        }

        public static TermData GetTermData(string term, bool allowCategoryMistmatch = false)
        {
            InitializeIfNeeded();
            foreach (LanguageSourceData source in Sources)
            {
                TermData data = source.GetTermData(term, allowCategoryMistmatch);
                if (data != null)
                    return data;
            }
            return null;
        }

        /// <summary>Whether the term has a translation in the current language.</summary>
        public static bool IsTranslatableTerm(string term)
        {
            return TryGetTranslation(term, out _, applyParameters: false);
        }

        /// <summary>The translation of the term; a term with no translation comes back as itself.</summary>
        public static string GetTranslation(string Term, bool isCaseSensitive = true, bool removeSuffixes = true, bool fixForRTL = true,
            bool applyParameters = true, string ForceLanguage = null, ILocalizationParameterContext parameterContext = null)
        {
            if (TryGetTranslation(Term, out string translation, isCaseSensitive, removeSuffixes, fixForRTL, applyParameters, ForceLanguage, parameterContext))
                return translation;
            if (string.IsNullOrEmpty(Term))
                return string.Empty;
            return WrapUntranslatedText ? ">>" + Term + "<<" : Term;
        }

        /// <summary>
        /// Looks the term up in the sources, in the given language or the current one. With applyParameters the
        /// plural form that the parameters call for is taken and the parameters are filled in; without it,
        /// removeSuffixes keeps only the main form. The game's languages all run left to right, so fixForRTL
        /// changes nothing.
        /// </summary>
        public static bool TryGetTranslation(string Term, out string Translation, bool isCaseSensitive = true, bool removeSuffixes = true,
            bool fixForRTL = true, bool applyParameters = true, string ForceLanguage = null, ILocalizationParameterContext parameterContext = null)
        {
            Translation = null;
            if (string.IsNullOrEmpty(Term))
                return false;
            InitializeIfNeeded();
            string language = string.IsNullOrEmpty(ForceLanguage) ? CurrentLanguage : ForceLanguage;
            foreach (LanguageSourceData source in Sources)
            {
                TermData data = source.GetTermData(Term) ?? (isCaseSensitive ? null : source.mTerms.Find(t => t != null && string.Equals(t.Term, Term, StringComparison.OrdinalIgnoreCase)));
                if (data == null)
                    continue;
                int index = source.GetLanguageIndex(language, true, false);
                if (index < 0 || index >= data.Languages.Length || string.IsNullOrEmpty(data.Languages[index]))
                    continue;
                string text = data.Languages[index];
                if (applyParameters)
                    ApplyParams(ref text, source.mLanguages[index].Code, index, parameterContext);
                else if (removeSuffixes)
                    text = new TextPlurals(text).GetMainText();
                Translation = text;
                return true;
            }
            return false;
        }

        public static void ApplyLocalizationParams(ref string translation, ILocalizationParameterContext parameterContext = null)
        {
            ApplyParams(ref translation, CurrentLanguageCode, LanguageIndexOf(CurrentLanguage), parameterContext);
        }

        /// <summary>The value of a global replacement parameter, e.g. "ability" for {[ability]}.</summary>
        public static string GetReplacementTranslation(string keyword)
        {
            string text = "{[" + keyword + "]}";
            ApplyLocalizationParams(ref text);
            return text;
        }

        /// <summary>Localizes every live Localize component again.</summary>
        public static void LocalizeAll(bool Force = false)
        {
            foreach (Localize localize in UnityEngine.Object.FindObjectsOfType<Localize>())
                localize.OnLocalize(Force);
        }

        // ---- the current language ----

        static void EnsureLanguage()
        {
            InitializeIfNeeded();
            if (!string.IsNullOrEmpty(s_language) && LanguageIndexOf(s_language) >= 0)
                return;
            // The machine's language when the sources hold it, else the first language they hold.
            string start = GetSupportedLanguage(GetCurrentDeviceLanguage(), true);
            if (string.IsNullOrEmpty(start))
            {
                foreach (LanguageSourceData source in Sources)
                {
                    LanguageData first = source.mLanguages.Find(l => l.IsEnabled());
                    if (first != null)
                    {
                        start = first.Name;
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(start))
                SetLanguage(start);
        }

        static void SetLanguage(string language)
        {
            s_language = language;
            s_languageCode = GetLanguageCode(language);
            try
            {
                s_culture = string.IsNullOrEmpty(s_languageCode) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(s_languageCode);
            }
            catch (CultureNotFoundException)
            {
                s_culture = CultureInfo.InvariantCulture;
            }
            LocalizeAll(true);
        }

        static int LanguageIndexOf(string language)
        {
            foreach (LanguageSourceData source in Sources)
            {
                int index = source.GetLanguageIndex(language, true, false);
                if (index >= 0)
                    return index;
            }
            return -1;
        }

        // ---- parameters and plural forms ----

        /// <summary>
        /// Takes the plural form that the first parameter with a plural amount calls for (the main form when
        /// none has one), applies the game's translation replacements to it, then fills in its parameters.
        /// </summary>
        static void ApplyParams(ref string translation, string languageCode, int languageIndex, ILocalizationParameterContext context)
        {
            if (string.IsNullOrEmpty(translation))
                return;
            TextPlurals plurals = new TextPlurals(translation);
            TranslationParsed parsed = new TranslationParsed(languageIndex);
            Dictionary<TranslationToken, string> sources = new Dictionary<TranslationToken, string>();

            string main = plurals.GetMainText();
            LocalizationUtil.ApplyTranslationReplacements(ref main);
            TranslationPluralParsed form = Tokenize(parsed, ePluralType.Plural, main, context, sources);
            int? amount = null;
            foreach (TranslationToken token in form.tokens)
            {
                if (token.type == TranslationToken.Type.Text)
                    continue;
                amount = PluralAmount(token, context);
                if (amount.HasValue)
                {
                    parsed.pluralParamToken = token;
                    break;
                }
            }
            ePluralType pluralType = amount.HasValue ? GoogleLanguages.GetPluralType(languageCode, amount.Value) : ePluralType.Plural;
            if (pluralType != ePluralType.Plural && plurals.HasPlural(pluralType))
            {
                string text = plurals.GetPluralText(pluralType);
                LocalizationUtil.ApplyTranslationReplacements(ref text);
                form = Tokenize(parsed, pluralType, text, context, sources);
            }

            StringBuilder sb = new StringBuilder(form.translation.Length + 16);
            foreach (TranslationToken token in form.tokens)
            {
                if (token is TranslationTokenText literal)
                {
                    sb.Append(literal.translation);
                    continue;
                }
                string value = ParameterValue(token, context);
                sb.Append(value ?? sources[token]);
            }
            translation = sb.ToString();
        }

        // Splits one plural form into literal text and the parameters that a manager or the context knows;
        // a parameter that nobody knows stays as literal text.
        static TranslationPluralParsed Tokenize(TranslationParsed parsed, ePluralType pluralType, string text, ILocalizationParameterContext context,
            Dictionary<TranslationToken, string> sources)
        {
            TranslationPluralParsed form = parsed.CreatePluralParsed(pluralType, text);
            int at = 0;
            foreach (Match match in ParamPattern.Matches(text))
            {
                TranslationToken token = ParseParam(match.Groups["param"].Value, context);
                if (token == null)
                    continue;
                if (match.Index > at)
                    form.tokens.Add(new TranslationTokenText(text.Substring(at, match.Index - at)));
                form.tokens.Add(token);
                sources[token] = match.Value;
                at = match.Index + match.Length;
            }
            if (at < text.Length)
                form.tokens.Add(new TranslationTokenText(text.Substring(at)));
            return form;
        }

        static TranslationToken ParseParam(string param, ILocalizationParameterContext context)
        {
            foreach (ILocalizationParamsManager manager in ParamManagers.ToArray())
            {
                TranslationToken token = manager.ParseParam(param, context);
                if (token != null)
                    return token;
            }
            return context?.ParseLocalizationParameter(param);
        }

        static string ParameterValue(TranslationToken token, ILocalizationParameterContext context)
        {
            foreach (ILocalizationParamsManager manager in ParamManagers.ToArray())
            {
                string value = manager.GetParameterValue(token, context);
                if (value != null)
                    return value;
            }
            return context?.GetLocalizationParameterValue(token);
        }

        static int? PluralAmount(TranslationToken token, ILocalizationParameterContext context)
        {
            foreach (ILocalizationParamsManager manager in ParamManagers.ToArray())
            {
                int? amount = manager.GetParameterPluralAmount(token, context);
                if (amount.HasValue)
                    return amount;
            }
            return context?.GetLocalizationParameterPluralAmount(token);
        }
    }
}
