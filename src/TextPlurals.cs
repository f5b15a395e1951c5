using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using I2.Loc;
using LansaLix.Logging;

public class TextPlurals
{
    // NOTE: Parsing code makes some assertions about this regex; be sure to keep in sync!
    private static readonly Regex _regexPluralTag = new("(?i)\\[i2p_((?:Zero)|(?:One)|(?:Two)|(?:Few)|(?:Many)|(?:Plural))]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    
    private string _parsedTranslation = string.Empty;
    /// <summary>
    /// One slot per ePluralType value, indexed by the enum's int value; slots stay null until a
    /// variant is first set.
    /// </summary>
    private TextPlural[] _plurals = new TextPlural[Enum.GetNames(typeof(ePluralType)).Length];

    public TextPlurals() {}

    public TextPlurals(string translation) => Set(translation);

    /// <summary>
    /// Keeps the variant objects and clears their text rather than dropping them.
    /// </summary>
    public void Clear()
    {
        _parsedTranslation = string.Empty;

        foreach (var t in _plurals)
        {
            t?.Clear();
        }
    }

    /// <summary>
    /// Shortcut for parsing the given translation
    /// </summary>
    public TextPlurals Set(string translation)
    {
        ParseTranslation(translation);

        return this;
    }

    private TextPlural GetPlural(ePluralType type) => _plurals[(int)type];

    private TextPlural GetOrCreatePlural(ePluralType type)
    {
        // Variants are created lazily, so most callers of GetPlural must handle null.
        if (GetPlural(type) == default)
        {
            _plurals[(int)type] = new TextPlural();
        }

        return GetPlural(type);
    }

    public void ClearPlural(ePluralType type)
    {
        GetPlural(type)?.Clear();
    }

    public bool HasPlural(ePluralType type)
    {
        var plural = GetPlural(type);

        if (plural == null)
        {
            return false;
        }
        else
        {
            // Plural counts as present with any text at all, even whitespace, while the other
            // forms need non-whitespace text, so a blank variant falls back to Plural.
            if (type == ePluralType.Plural)
            {
                return plural.HasText();
            }
            else
            {
                return plural.HasNonWhitespaceText();
            }
        }
    }

    public string GetMainText()
    {
        return GetPluralText(ePluralType.Plural);
    }

    public string GetPluralText(ePluralType type, bool useFallbackText = true, bool fillInFewWithPlural = false)
    {
        if (HasPlural(type))
        {
            return GetPlural(type).GetText();
        }
        else if (fillInFewWithPlural && type == ePluralType.Few && HasPlural(ePluralType.Plural)) // Some translations don't include a Few translation, but use the Plural version in all contexts where Few would be used (Russian). In those cases, we want to fill in the Few entry using the Plural version rather than relying on the fallback in all cases.
        {
            return GetPlural(ePluralType.Plural).GetText();
        }
        else if (useFallbackText && HasPlural(ePluralType.Plural)) // All fallbacks are against the Plural version, regardless of whether the outlying version is Few, Zero, etc.
        {
            return GetPlural(ePluralType.Plural).GetText();
        }
        else
        {
            return string.Empty;
        }
    }

    public void SetPluralText(ePluralType type, string? text)
    {
        GetOrCreatePlural(type).SetText(text);
    }
    
    private void ParseTranslation(string? translation)
    {
        // Parsing always starts from a cleared state, so variants from an earlier translation
        // never survive; null or empty input leaves everything empty.
        Clear();

        if (string.IsNullOrEmpty(translation))
        {
            return;
        }

        _parsedTranslation = translation;

        var pluralMatches = _regexPluralTag.Matches(translation);

        {
            // Special case: Anything before the first "i2p_Xxx" block is in the main plural
            var indexLimit = pluralMatches.Count == 0 ? translation.Length : pluralMatches[0].Index;

            // Text before the first tag always lands in the Plural slot, so an untagged
            // translation becomes the whole main text; a later [i2p_Plural] tag overwrites it.
            GetOrCreatePlural(ePluralType.Plural).SetText(translation, 0, indexLimit);
        }

        for (int matchIndex = 0; matchIndex < pluralMatches.Count; ++matchIndex)
        {
            var match = pluralMatches[matchIndex];
            // Regex asserts that this group will match, and that it will be valid, and that Enum.TryParse will be case-insensitive
            if (!Enum.TryParse<ePluralType>(match.Groups[1].Value, true, out var pluralType))
            {
                Log.Error(LogGroups.Localization, $"TextPlurals.ParseTranslation: Unable to parse plural tag: {match.Groups[1].Value}");
                continue;
            };
            // The variant text runs from just after this tag up to the next tag or the end of the
            // string; for "a[i2p_One]b[i2p_Few]c", One gets "b" and Few gets "c".
            var startIndex = match.Index + match.Length;
            var endIndex = matchIndex + 1 < pluralMatches.Count ? pluralMatches[matchIndex + 1].Index : translation.Length;
            GetOrCreatePlural(pluralType).SetText(translation, startIndex, endIndex - startIndex);
        }
    }

    public string GenerateTranslation(List<ePluralType>? pluralsToGenerate = default, 
        bool useFallbackText = true, 
        bool fillInFewWithPlural = false,
        bool showInitialTag = false,
        bool removeDuplicates = false)
    {
        // Capacity starts at the parsed length, with 20 as a floor for empty or short input.
        var sb = new System.Text.StringBuilder(Math.Max(20, _parsedTranslation.Length));

        if (showInitialTag)
        {
            sb.Append($"[i2p_{ePluralType.Plural}]");
        }
       
        sb.Append(GetPluralText(ePluralType.Plural));
        
        foreach (var pluralType in (ePluralType[])Enum.GetValues(typeof(ePluralType)))
        {
            if (pluralType == ePluralType.Plural) continue;
            // When an explicit list is given, each listed form is written even if it has no own
            // text, relying on the fallback options to fill it.
            if (pluralsToGenerate != default)
            {
                if (!pluralsToGenerate.Contains(pluralType))
                { 
                    continue;
                }
            }
            else if (!HasPlural(pluralType) && !(fillInFewWithPlural && pluralType == ePluralType.Few))
            {
                continue;
            }
        
            var pluralText = GetPluralText(pluralType, useFallbackText, fillInFewWithPlural);

            // Skips a variant that is identical to the main text, so the generated string carries
            // only forms that differ.
            if (removeDuplicates && pluralText == GetMainText())
            {
                continue;
            }
            
            sb.Append($"[i2p_{pluralType}]");
            sb.Append(pluralText);
        }
        
        return sb.ToString();
    }
}
