/*
 * Extension methods that route lookups through the I2 LocalizationManager: plain term translation,
 * Ink English lines mapped to term keys, translation forced into a chosen language or into
 * English, term renaming, and platform-specific key variants. LocalizeInk degrades in steps: with
 * Ink localization off it only fills parameters, lines that need no localization pass through, and
 * an unknown line is logged and wrapped in visible markers.
 */
using I2.Loc;
using LansaLix;
using LansaLix.Logging;

public static class LocalizationExtensions
{

    public static string Localize(this string text, ILocalizationParameterContext context = null)
    {
        return LocalizationManager.GetTranslation(text, parameterContext: context);
    }

    /// <summary>
    /// The number fills the term's {[codeint0]} parameter and picks its plural form.
    /// </summary>
    public static string Localize(this string text, int number)
    {
        return LocalizationUtil.LocalizeWithNumberPlural(text, number);
    }
    public static string LocalizeInk(this string englishText, ILocalizationParameterContext context = null)
    {
        // With Ink localization off the English text is still run through parameter substitution,
        // so placeholders are filled even though nothing is translated.
        if ( ! LocalizationUtil.IsInkLocalizationTurnedOn() )
        {
            string str = englishText;
            LocalizationManager.ApplyLocalizationParams(ref str, parameterContext: context);
            return str;
        }

        // Lines that don't need localization are returned unchanged.
        if (!LocalizationUtil.ShouldLocalizeInkText(englishText))
        {
            return englishText;
        }

        string key = LocalizationUtil.GetInkKey( englishText );
        // An unmapped line is logged and returned wrapped in markers so it stands out on screen,
        // e.g. "Hello" becomes "KEY>>Hello<<".
        if ( key == LocalizationUtil.InkNullKey )
        {
            Log.Warning(LogGroups.Localization, $"{nameof(LocalizeInk)}: English text not found [DDI]: {englishText}");
            return "KEY>>" + englishText + "<<";
        }

        // The key found for the line is translated like any other term, with the same parameter
        // context.
        return key.Localize(context); 
    }

    public static bool HasTranslation(this string key)
    {
        return LocalizationManager.IsTranslatableTerm(key);
    }

    public static string LocalizeInLanguage(this string key, int languageIndex, ILocalizationParameterContext context = null)
    {
        var source = LocalizationUtil.GetMainLanguageSource();
        // An out-of-range index leaves language null; a warning is logged but the lookup still
        // goes ahead with a null forced language.
        var language = source.mLanguages.HasIndex(languageIndex) ? source.mLanguages[languageIndex].Name : null;
        if (language == null)
        {
            Log.Warning(LogGroups.Localization, $"{nameof(LocalizeInLanguage)}: language index {languageIndex} not found");
        }
        var isCaseSensitive = true;
        var removeSuffixes = true;
        return LocalizationManager.GetTranslation(key, isCaseSensitive, removeSuffixes: removeSuffixes, fixForRTL: true, parameterContext: context, ForceLanguage: language);
    }

    public static string LocalizeEnglish(this string key, bool applyParameters = true, ILocalizationParameterContext context = null)
    {
        // An unknown key yields an empty string rather than null.
        var termData = LocalizationManager.GetTermData(key);
        if (termData == null)
        {
            return string.Empty;
        }

        return termData.GetEnglishTranslation(applyParameters, context);
    }

    public static int GetEnglishIdx(this TermData termData)
    {
        // The index comes from the language source that owns this term, looked up by the English
        // language name.
        return termData.Term.GetLanguageSource().GetLanguageIndex(LocalizationUtil.EnglishLanguage, false, false);
    }

    public static string GetEnglishTranslation(this TermData termData, bool applyParameters = true, ILocalizationParameterContext context = null)
    {
        if (termData == null)
        {
            return string.Empty;
        }
        var isCaseSensitive = true;
        var removeSuffixes = true;
        var fixForRTL = true;
        var language = LocalizationUtil.EnglishLanguage;
        // A failed lookup also yields an empty string; passing applyParameters false leaves
        // placeholders in the English text unfilled.
        if (!LocalizationManager.TryGetTranslation(
            termData.Term,
            out var str,
            isCaseSensitive,
            removeSuffixes: removeSuffixes,
            fixForRTL: fixForRTL, 
            applyParameters: applyParameters,
            ForceLanguage: language,
            parameterContext: context))
        {
            return string.Empty;
        }
        return str;
    }

    public static bool Rename(this TermData termData, string termNew)
    {
        // Returns whatever the owning source reports for the rename.
        return termData.Term.GetLanguageSource().RenameTerm(termData, termNew);
    }

    /// <summary>
    /// This returns the localization key with the platform-based suffix attached, if such a version exists.
    /// For example, for key "logo" on Steam, we check to see if "logo_Steam" is a valid key and, if so, we
    /// return that instead.
    /// </summary>
    public static string GetLocKeyForPlatform(this string key)
    {
        // If PlatformServices is null the platform name concatenates as empty, so key "logo"
        // checks "logo_" and, when that has no translation, returns "logo".
        string platformKey = key + "_" + AppManager.PlatformServices?.GetPlatformName();
        if (platformKey.HasTranslation())
        {
            return platformKey;
        }

        return key;
    }
}
