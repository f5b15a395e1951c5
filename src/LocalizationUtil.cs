using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using I2.Loc;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public static class LocalizationUtil
{
	public enum GeneratedTextDisplayType
	{
		Show, Wrap, Hide,
	}

	private enum LanguageTypes
	{
		English, French, German, Russian, Portuguese, Chinese, Spanish, Chinese_Traditional,	Korean, Japanese,
	}

	private static InkLocalizationHelper _inkHelper;

	public static GeneratedTextDisplayType GeneratedTextDisplay { get; set; } = GeneratedTextDisplayType.Wrap;

	public static readonly string EnglishLanguage = "English";		
	public static readonly string InkKeyPrefix = "InkLoc-";
	public static readonly string NullKey = "EmptyString-0000000000000000-00000000000000000000000000000000-v2";
	public static readonly string InkNullKey = InkKeyPrefix + "0000";
	public static readonly string LanguageNameKeyPrefix = "LanguageName_";
	public static readonly string PluralParamUnknown = "PluralParamUnknown"; // Keep in sync with term in TermData!!!
	public static readonly string PluralParamNot = "PluralParamNot";
	public static readonly string HalfLineBreak = "<size=35%><br><br></size>";
	public static readonly string SpreadsheetExportNotApplicablePlural = "----------";
	public static readonly Regex DoubleNoBr = new Regex(@"(.?<nobr>)(((?!<\/nobr>).)*?)(<nobr>)(.*?)(<\/nobr>)(.?)");
	public static readonly int MainSourceIndex = 0;  // Keep in sync with ordering in LocalizationManagerAssets.asset!!!
	public static readonly int InkSourceIndex = 1;   //      ''
	public static readonly Regex RegexInvalidKeyChars = new Regex(@"[\[\]\s]");

	// runtime storage
	private static StringBuilder _stringBuilderReplaceKeywordNumberWithBold = new StringBuilder(20);
	
	// When changing these regular expressions, make sure to test it doesn't hang or crash the game.
	// It's easy to introduce regexps which can do somersaults and exponentially explode.
	private static readonly Regex _regexPlainBrackets = new Regex(@"(?<!{)\[[^\]]*](?!})");
	private static readonly string _regexKeyword = @"x?\{\[[^\]]*]}+x?";
	private static readonly string _regexPower = @"(?i)x?\-?\+?\{\[(status?|effect?|trait?|trigger?|charactertrigger?|upgrade?|roommodifier?|triggereffect?|bonusdamage?|bonushp?|costreduction?|costreductionabs?|bonusheal?|bonussize?|statusmultiplier?|power?|pyrehealthpower?|pyreattackpower?|secondarypower?|tertiarypower?|power_unmodified?|power_noadders?|powerabs?|minpower?|maxpower?|effectcardname)\d\.[^\]]*]}+x?";
	private static readonly string _regexUnBoxedCardName = @"\bunboxedcardname\b";
	private static readonly string _regexUnboxedNamePower = @"(?i)x?\{\[(status?|effect?|trait?|trigger?|charactertrigger?|upgrade?|roommodifier?|triggereffect?|bonusdamage?|bonushp?|costreduction?|costreductionabs?|bonusheal?|bonussize?|statusmultiplier?|power?|pyrehealthpower?|pyreattackpower?|secondarypower?|tertiarypower?|power_unmodified?|power_noadders?|powerabs?|minpower?|maxpower?|effectcardname)\d\.unboxedcardname[^\]]*]}+x?";
	private static readonly string _regexNumber = @"(?i)(?<=^|\s|]}|>)X?[\-\+]?\d+X?(?=\s|\{\[|,|\.|<)";
	private static readonly string _regexSpace = @"[\s-[\n\r]]";

	// Matches numbers that appear after keywords, such as Intelligence and Resilience, which are decided by player input.
	// Also supports 'X' power costs like "{[Effect0.X]}* Overclock 1" for Hailstorm.		
	private static readonly Regex _regexKeywordThenNumber = new Regex(@"(?i)"+ _regexKeyword + _regexSpace + "*(?:" + _regexNumber + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		
	// Matches numbers that appear before keywords, such as 2 {[Status0.Bones]}
	private static readonly Regex _regexNumberThenKeyword = new Regex(@"(?i)(?:(?:" + _regexNumber + "))" + _regexSpace + "*" + _regexKeyword, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	// Matches any position tokens "{[Status0.Lunge]}" puts search strings "Lunge" in bold.		
	private static readonly Regex _regexPowerSearch = new Regex(_regexPower ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		
	// Matches keywords that appear before position tokens. Like in english we substituting {[TriggerEvent.SUMMON]} with {[Trigger.SUMMON]}{[Effect0.summonany]} 
	private static readonly Regex _regexKeywordThenPowerSearch = new Regex(@"(?i)"+_regexKeyword + _regexSpace + "*(?:" + _regexPower + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	
	// Matches position tags that appear before keywords
	private static readonly Regex _regexPowerThenKeywordSearch = new Regex(@"(?i)(?:(?:" + _regexPower +"))" + _regexSpace + "*" + _regexKeyword, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		
	// Matches "unboxedcardname" which we do not want to put bold
	private static readonly Regex _regexUnboxedCardNameSearch = new Regex(_regexUnboxedNamePower ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	
	// Matches negative numbers that appear after keywords or position tokens.  Does not put search strings in bold.
	private static readonly Regex _regexNegativeNumber = new Regex(@"(?i)(?<=^|\s|]}|>)(-\d+X?)(?=\s|\{\[|,|\.|<)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	// Matches keymapping tokens
	private static readonly Regex _regexKeyMapping = new Regex(@"(?i)\{\[Key\.([^\]]*)]}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		
	// Be super careful with this					
	private static Dictionary<string,string> _translationReplacementCache = new Dictionary<string, string>();					
	private const int TranslationReplacementCacheSize = 1000;					
		
	// Matches parameters that might be used for plural matching, but missed the 'paramint' prefix.
	// This is a of the other kinds of paramers 'StringParamStringParam'
	private static readonly Regex _regexPossiblePluralParam = new Regex(@"(?i){?\[(?<EffectParam>(?:effect|paramint|codeint|statusmultiplier|trait)[^\]]*)]}?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		
	private static readonly I2.Loc.ePluralType[] _pluralExportOrder = new []{ I2.Loc.ePluralType.Zero, I2.Loc.ePluralType.One, I2.Loc.ePluralType.Two, I2.Loc.ePluralType.Few, I2.Loc.ePluralType.Many, I2.Loc.ePluralType.Plural, };
	/// <summary>
	/// Drops the inner &lt;nobr&gt; opener and its matching &lt;/nobr&gt; when a &lt;nobr&gt; span
	/// opens inside another; the outer opener (group 1) and the text before and after are kept.
	/// </summary>
	public static string RemoveNestedNoBr(this string str) {
		return DoubleNoBr.Replace(str, (Match match) => {
			return match.Groups[1].Value + match.Groups[2].Value + match.Groups[5].Value + match.Groups[7].Value;
		});
	}

	public static string CurrentLanguage => LocalizationManager.CurrentLanguage;

	public static string CurrentLanguageCode => LocalizationManager.CurrentLanguageCode;
	
	public static CultureInfo CurrentCulture => LocalizationManager.CurrentCulture;

	public static LanguageSourceData GetLanguageSource(this string key)
	{
		Log.Assert(!string.IsNullOrWhiteSpace(key), LogGroups.Tools);
		if ( ! IsInkKeyFormat(key) )
		{
			return GetMainLanguageSource();
		}
		return GetInkLanguageSource();
	}

	public static LanguageSourceData GetMainLanguageSource()
	{
		InitLanguageSources();
		return LocalizationManager.Sources[MainSourceIndex];
	}
	
	public static LanguageSourceData GetInkLanguageSource()
	{
		InitLanguageSources();
		return LocalizationManager.Sources[InkSourceIndex];
	}
	
	private static void InitLanguageSources()
	{
		if (LocalizationManager.Sources.Count == 0)
		{
			// new behavior, since if we don't call UpdateSources we will fire off internal NRE and in I2 internals nothing will work until it is called.
			LocalizationManager.UpdateSources();
		}
	}

	public static int GetCurrentLanguageIndex() {
		return GetMainLanguageSource().GetLanguageIndex(CurrentLanguage, false, false);
	}

	public static TermData RenameOrAddEntry(string keyOld, string keyNew) {
		TermData entryOld = string.IsNullOrWhiteSpace(keyOld) ? null : LocalizationManager.GetTermData(keyOld);
		if( entryOld != null ) {
			entryOld.Rename(keyNew);
		} else {
			TermData entryNew = GetLanguageSource(keyNew).AddTerm(keyNew, eTermType.Text, false);
			entryOld = entryNew;
		}
		return entryOld;
	}
	
	public static bool ShouldShowGeneratedText()
	{
		return GeneratedTextDisplay != GeneratedTextDisplayType.Hide;
	}

	public static string ProcessGeneratedText(string generatedText) {
		// this method is obviously not 100% robust, and will not handle 'generatedText' with tags in it that might break the rich text formatting once wrapped with new markings
		// if anyone is hitting this with that problem, then up level them to use the language source concept here rather than this linear string format
		if (GeneratedTextDisplay == GeneratedTextDisplayType.Wrap)
		{
			if (!generatedText.IsNullOrEmpty())
			{
				generatedText = $"{UnnamedTextVariableTermData.TERM_INITIALIZER}{generatedText}{UnnamedTextVariableTermData.TERM_FINISHER}";
			}
		}
		else if (GeneratedTextDisplay == GeneratedTextDisplayType.Hide)
		{
			generatedText = string.Empty;
		}
		return generatedText;
	}

	/// <summary>
	/// Maps raw translation text to the bolded, nobr-wrapped form, keyed by the text before any
	/// replacement so repeated per-frame calls return the cached result.
	/// </summary>
	public static void ApplyTranslationReplacements(ref string translation)
	{
		if (_translationReplacementCache.TryGetValue(translation, out string value))
		{
			translation = value;
			return;
		}

		var translationOld = translation;
		translation = ReplacePlainBrackets(translation);
		translation = ReplaceKeyMappings(translation);
		
		// Nobr is skipped when the current language says so, so the bold wrap is only <b>.
		var replaceWithBold = ShouldInsertNobreaks() ? "<nobr><b>$&</b></nobr>" : "<b>$&</b>";
		
		// handle negative numbers with prefix (no search strings in bold)
		translation = _regexNegativeNumber.Replace(translation, "<nobr>$&</nobr>");
		
		// handle numbers before or preceding a position string (may be search string)
		translation = _regexNumberThenKeyword.Replace(translation, replaceWithBold);
		// Number-then-keyword runs first, so "2 {[Status0.Bones]}" is bolded as one span before
		// the keyword-then-number pass sees it.
		translation = _regexKeywordThenNumber.Replace(translation, replaceWithBold);
		
		if (ShouldInsertNobreaks())
		{
			// handle position tags and keywords - for Intelligence and Resilience
			translation = _regexKeywordThenPowerSearch.Replace(translation, "<nobr>$&</nobr>");
			translation = _regexPowerThenKeywordSearch.Replace(translation, "<nobr>$&</nobr>");
		}

		// wrap search strings in parameter tags in bold 
		MatchCollection powerTagMatches = Regex.Matches(translation, _regexPower);
		// Each power tag match is replaced by plain string Replace, so every copy of an identical
		// tag in the text is bolded at once.
		for (int i = 0; i < powerTagMatches.Count; i++) {
			if (powerTagMatches[i].Captures.Count > 0) {
				var powerTag = powerTagMatches[i].Captures[0].Value;
				// exclude 'unboxedcardname'
				if (Regex.IsMatch(powerTag, _regexUnBoxedCardName)) {
					var powerTagBold = _regexUnboxedCardNameSearch.Replace(powerTag, "<b>$&</b>");
					translation = translation.Replace(powerTag, powerTagBold);
				} else {
					var powerTagBold = _regexPowerSearch.Replace(powerTag, "<b>$&</b>");
					translation = translation.Replace(powerTag, powerTagBold);
				}
			}
		}
		
		// Cache this last translation to per-frame calls looking for the same translation over and over.  
		// This also gives deterministic behaviour in the case of string parameters with no numbers, such as "Too Weak".  The first time you expose a card with
		// this mechanic it might change depending on your current input size.  This allows that to be fixed up after not seeing the card anymore.	
		if (_translationReplacementCache.Count >= TranslationReplacementCacheSize)
		{
			_translationReplacementCache.Clear();
		}
		// Add, not indexer: the earlier TryGetValue miss guarantees the key is absent.
		_translationReplacementCache.Add(translationOld, translation);
	}

	// Plain square brackets are the syntax used by InkLocalizationHelper.  If a square bracket sequence isn't in
	// curly braces, we assume it's of this syntax and convert it to I2Localization syntax to normalize results.
	// I.e. all published text with square brackets should show up with curly braces, in game.
	public static string ReplacePlainBrackets(string translation)
	{
		return _regexPlainBrackets.Replace(translation, "{$&}");
	}

	public static string ReplaceKeyMappings(string translation)
	{
		return _regexKeyMapping.Replace(translation, match =>
		{
			// With no input manager or no key bound to the control, the token is replaced by an
			// empty string.
			if (InputManager.Inst == null) return string.Empty;
			var names = InputManager.Inst.GetUserKeyMappingHelper().GetKeysMappedToControl(match.Groups[1].Value);
			if (names.Count == 0) return string.Empty;
			return string.Format("TextFormat_KeyMapping".Localize(), names[0].GetDisplayName());
		});
	}

	// When inserting bold keywords that begin with numbers, the replaced value is wrapped with <nobr> to prevent
	// word breaks.  However, the same is not so important for chinese characters.  This function can be checked
	// to skip wrapping bold keywords in <nobr> tags.
	public static bool ShouldInsertNobreaks()
	{
		LanguageSourceData source = GetMainLanguageSource();
		// An unknown current language logs an error and falls back to no nobr wrapping.
		int langIndex = source.GetLanguageIndex(LocalizationManager.CurrentLanguage);
		if (langIndex < 0 || langIndex >= source.mLanguages.Count) {
			Log.Error(LogGroups.Localization, "ShouldInsertNobreaks: Current language ["+LocalizationManager.CurrentLanguage+"] not found");
			return false;
		}
		
		return source.mLanguages[langIndex].ShouldInsertNobreaks();
	}
	
	/// <summary>
	/// CheckLocalizationKeys.cs checks against this
	/// </summary>
	public static bool TryGetLanguageDependentLineBreakForCardTextSections(out string lineBreak)
	{
		lineBreak = string.Empty;
		var langIndex = GetMainLanguageSource().GetLanguageIndex(LocalizationManager.CurrentLanguage);
		// Casts the source index straight to LanguageTypes, so this only holds while the source's
		// language order matches the enum order.
		var langType = (LanguageTypes)langIndex;
		// Chinese, Chinese_Traditional, Korean and Japanese get no extra break; every other
		// language, including an unmatched index, gets the half-size double break.
		if (langType == LanguageTypes.Chinese ||             // simply Chinese characters distinct characters without whitespace - no breaks wanted
		    (langType >= LanguageTypes.Chinese_Traditional && // fit many characters in a line - <br><br> would jump almost 2 lines
		     langType <= LanguageTypes.Japanese))
		{
			lineBreak = string.Empty;
			return true;
		}
		lineBreak = HalfLineBreak;
		return true;
	}

	public static string GetLanguageNameKey(string languageCode)
	{
		return LanguageNameKeyPrefix + languageCode;
	}

	public static string FormatNumber(this int number)
	{
		// "n0" groups thousands with no decimals, e.g. 12345 shows as "12,345" in English.
		return number.ToString("n0", CurrentCulture);
	}

	public static string FormatNumber(float number)
	{
		// Up to two decimals with trailing zeros dropped: 1234.5 gives "1,234.5", 3 gives "3".
		return number.ToString("#,0.##", CurrentCulture);
	}

	public static string FormatNumberWithFunction(float number, ScoreModifierData.Function function)
	{
		var numberWithPossibleSuffix = default(string);
		// AddPercent scales a fraction to percent, e.g. 0.25 becomes "25" inside the localized
		// percent format.
		if (function == ScoreModifierData.Function.AddPercent)
		{
			numberWithPossibleSuffix = string.Format(
				"PercentFormat".Localize(), 
				FormatNumber(number * 100f));
		}
		else
		{
			numberWithPossibleSuffix = FormatNumber(number);
		}

		if (function == ScoreModifierData.Function.Multiply)
		{
			return string.Format("TextFormat_Multiply".Localize(), numberWithPossibleSuffix);
		}

		// Non-negative values get the localized add format; negative ones keep their own minus
		// sign.
		return number >= 0 ? 
			string.Format("TextFormat_Add".Localize(), numberWithPossibleSuffix) : 
			numberWithPossibleSuffix;
	}

	public static string LocalizeWithNumber(string formatKey, int number)
	{
		return string.Format(formatKey.Localize(), FormatNumber(number));
	}

	public static string LocalizeWithNumberPlural(this string formatKey, int number)
	{
		// The displayed text is the culture-formatted number, while the raw int drives plural
		// selection.
		return formatKey.Localize(new LocalizedInteger(FormatNumber(number), number));
	}

	public static string FormatTimeSpan(TimeSpan timespan, bool includeSeconds = false)
	{
		// TotalHours is truncated, so 26h 5m shows 26 hours rather than rolling into days.
		var hours = (int)timespan.TotalHours;
		if (hours > 0)
		{
			if (includeSeconds)
			{
				return string.Format("TextFormat_TimeSpan_HoursMinutesSeconds".Localize(), hours,
					timespan.Minutes, timespan.Seconds);
			}

			return string.Format("TextFormat_TimeSpan_HoursMinutes".Localize(), hours, 
				timespan.Minutes);
		}

		if (includeSeconds)
		{
			return string.Format("TextFormat_TimeSpan_MinutesSeconds".Localize(), timespan.Minutes, 
				timespan.Seconds);
		}

		return string.Format("TextFormat_TimeSpan_Minutes".Localize(), timespan.Minutes);
	}

	public static string FormatWithCommas(params string[] textElems)
	{
		return FormatWithCommasInternal(textElems, false);
	}

	public static string FormatWithCommasAnd(params string[] textElems)
	{
		return FormatWithCommasInternal(textElems, true);
	}

	public static string FormatListWithCommas(List<string> textElems, bool useAnd=false) {
		return FormatWithCommasInternal(textElems.ToArray(), useAnd);
	}

	private static string FormatWithCommasInternal(string[] textElems, bool useAnd)
	{
		// Zero elements give an empty string and one element is returned as is, so no format key
		// is looked up for those.
		if (textElems.Length == 0)
		{
			return string.Empty;
		}

		if (textElems.Length == 1)
		{
			return textElems[0];
		}

		var keyPrefix = useAnd ? "TextFormat_CommasAnd_" : "TextFormat_Commas_";

		// "Commas_N" has N arguments in format string.  We want format with all arguments but last separated by commas, which affects number of commas
		// and thus if we don't go through the Localize method we might end up trying to split with a parameter with an argument index of N+1
		// which would otherwise give us the literal string of "{N}" on screen.  So we go through the Localize dance here and not in the calling function.
		var argCount = textElems.Length - 1;
		var formatString = (keyPrefix + argCount).Localize();
		return string.Format(formatString, textElems);
	}

	public static string FormatListWithDivider(List<string> textElems, string dividerKey)
	{
		return string.Join(dividerKey.Localize(), textElems);
	}

	// START Ink Localization Support

	public static void InitInkHelper()
	{
		if (_inkHelper == null)
		{
			_inkHelper = new InkLocalizationHelper();
			_inkHelper.Init();
		}
	}

	public static bool IsInkLocalizationTurnedOn() {
		return _inkHelper != null && _inkHelper.IsLocTurnedOn();
	}

	public static string GetInkKey(string englishText)
	{
		return _inkHelper?.GetInkKey(englishText) ?? InkNullKey;
	}

	public static bool ShouldLocalizeInkText(string englishInkText)
	{
		return !string.IsNullOrWhiteSpace(englishInkText) && ! englishInkText.StartsWith("ErrorMsg", true, null);
	}

	public static bool IsInkKeyFormat(string key) {
		if (string.IsNullOrWhiteSpace(key))
		{
			return false;
		}
		return key.StartsWith(InkKeyPrefix);
	}

	public static string CreateInkKey()
	{
		LanguageSourceData sourceData = GetInkLanguageSource();
		// Searching starts past the term count and climbs until free, giving four-digit keys like
		// "InkLoc-0005" and never the reserved null key.
		var index = sourceData.mTerms.Count + 1;
		while (true)
		{
			var term = InkKeyPrefix + index.ToString("D4");
			if (term != InkNullKey && ! sourceData.ContainsTerm(term)) {
				return term;
			}
			index += 1;
		}
	}

	public static List<string> GetPossiblePluralParams(string translation)
	{
		// Only the main, non-plural text is scanned for parameters.
		translation = new TextPlurals(translation).GetMainText(); // Use non-plural text
		MatchCollection matches = _regexPossiblePluralParam.Matches(translation);
		List<string> result = new List<string>(4);
		foreach (Match match in matches) {
			result.Add(match.Groups[1].Value);
		}
		return result;
	}
	
	// Annoyingly Zero doesn't exist.  plurals.xml declares: "An implicit rule: If quantity is 0 and the Quantity.zero form was not declared, then Quantity.one is used."
	public static List<ePluralType> GetPluralsUsedByAnyLanguage() {
		List<ePluralType> plurals = new List<ePluralType>(_pluralExportOrder.Length);
		foreach (ePluralType checkPlural in _pluralExportOrder) {
			foreach (string langCode in GetMainLanguageSource().GetLanguagesCode(true,true)) {
				// Plural is always included; other forms are added once if any language uses them,
				// in export order.
				if (checkPlural == ePluralType.Plural || GoogleLanguages.LanguageHasPluralType(langCode, checkPlural.ToString())) {
					plurals.Add(checkPlural);
					break;
				}
			}
		}
		return plurals;
	}

	// Returns a list of specific plurals that are used by each language
	public static List<List<ePluralType>> GetPluralsUsedByLanguages() {
		// https://developer.android.com/guide/topics/resources/string-resource#plurals-elements
		// https://unicode-org.github.io/cldr/ldml/tr35-numbers.html#Language_Plural_Rules
		List<string> languages = GetMainLanguageSource().GetLanguagesCode(true, true);
		List<List<ePluralType>> pluralsOfEachLanguage = new List<List<ePluralType>>(languages.Count);
		foreach (var lang in languages) {
			pluralsOfEachLanguage.Add(new List<ePluralType>(_pluralExportOrder.Length));
		}
		foreach (ePluralType checkPlural in _pluralExportOrder) {
			for (var langIndex = 0; langIndex < languages.Count; langIndex++) {
				string lang = languages[langIndex];
				if (checkPlural == ePluralType.Plural || GoogleLanguages.LanguageHasPluralType(lang, checkPlural.ToString())) {
					pluralsOfEachLanguage[langIndex].Add(checkPlural);
				}
			}
		}
		return pluralsOfEachLanguage;
	}
	
	// END Ink Localization Support
	public static DateTime GetDateTimeFromCultureCalendar(DateTime sourceDateTime)
	{
		// Uses the system culture, not the game language's culture.
		Calendar calendar = CultureInfo.CurrentCulture.Calendar;
		// The calendar fields are read back through the same calendar, so a non-Gregorian year or
		// month maps to the same date.
		return calendar.ToDateTime(
			calendar.GetYear(sourceDateTime),
			calendar.GetMonth(sourceDateTime),
			calendar.GetDayOfMonth(sourceDateTime),
			calendar.GetHour(sourceDateTime),
			calendar.GetMinute(sourceDateTime),
			calendar.GetSecond(sourceDateTime),
			0);
	}
	
	public static DateTime GetUtcFromCultureCalendar()
	{
		Calendar calendar = CultureInfo.CurrentCulture.Calendar;
		try
		{
			DateTime utcNow = DateTime.UtcNow;
			// Milliseconds are set to zero, so the result lags the real UTC time by under a
			// second.
			return calendar.ToDateTime(
				calendar.GetYear(utcNow),
				calendar.GetMonth(utcNow),
				calendar.GetDayOfMonth(utcNow),
				calendar.GetHour(utcNow),
				calendar.GetMinute(utcNow),
				calendar.GetSecond(utcNow),
				0); // note failing to include the millisecond portion of the utc date/time can lead to failures elsewhere when using this result
		}
		catch (Exception ex)
		{
			// I don't know that this exception ever happens with the Hijra coming up as the default calendar, but it doesn't seem to hurt to do clever fallback
			Log.Warning(LogGroups.Localization, $"Build: {AppManager.BuildNumber}, unable to parse the UTC date using the {calendar} calendar: {ex}");
			// If the calendar conversion throws, plain UTC now is returned.
			return DateTime.UtcNow;
		}
	}

	/// <summary>
	/// Indexed by language source index; swaps Spanish and Chinese so Spanish is listed before
	/// Chinese.
	/// </summary>
	private static int[] languageDisplayOrder = new int[] {
				0,  // English
				1,  // French
				2,  // German
				3,  // Russian
				4,  // Portuguese
				6,  // Spanish
				5,  // Chinese
				7,  // Chinese_Traditional
				8,  // Korean
				9,  // Japanese
			};
			
	public static int GetDisplayOrder(this string languageCode) {
		int languageIndex = GetMainLanguageSource().GetLanguageIndexFromCode(languageCode);
		// Unknown or missing codes get 99 and sort after all listed languages.
		if (!languageDisplayOrder.HasIndex(languageIndex)) {
			return 99;
		}
		return languageDisplayOrder[languageIndex];
	}
}

public readonly struct TextInLanguage
{
	public readonly string text;
	public readonly string language;
	public readonly string languageCode;

	public TextInLanguage(string text, string language, string languageCode)
	{
		this.text = text;
		this.language = language;
		this.languageCode = languageCode;
	}

	public TextInLanguage(LanguageManager.LanguageName languageName) 
		: this(languageName.languageNameKey, languageName.language, languageName.languageCode) {}

	public TextInLanguage(string text)
	{
		this.text = text;
		this.language = string.Empty;
		this.languageCode = string.Empty;
	}
}

public static class LocalizationUtilEditorProxy {

	/// <summary>
	/// Always returns null here, so proxy calls log an error and take the fallback path.
	/// </summary>
	private static MethodInfo GetMethodInfo(string methodName) {
		Log.Error(LogGroups.Tools, "LocalizationUtilEditorProxy: called from a non-Editor build ("+methodName+")");
		return null;
	}

	public static bool HasReplacementStringChangedForExport(string textOld, string textNew)
	{
		MethodInfo methodInfo = GetMethodInfo("HasReplacementStringChangedForExport");
		if (methodInfo == null)
		{
			// With no method found the text is reported as unchanged.
			return false;
		}

		return (bool) methodInfo.Invoke(null, new object[] { textOld, textNew });
	}
}
