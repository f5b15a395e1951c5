using System.Collections.Generic;
using LansaLix.Logging;

/// <summary>
/// Provides the ability to fill in translation parameters from lists of integers based on the
/// index. Parameters are passed with codeint0, codeint1, codeint2, etc.
///
/// These parameters are used differently by translators to translate arbitrary integers into
/// strings.  And the pluralizations use I2localization parameters which are handled at a lower level.
/// </summary>
public class LocalizedIntegers : ILocalizationParameterContext {
	
	private List<int> _values;

	public LocalizedIntegers(params int[] values) {
		_values = new List<int>(values);
	}

	public LocalizedIntegers(IReadOnlyCollection<int> values) {
		_values = new List<int>(values);
	}

	public TranslationToken ParseLocalizationParameter(string param) {
		const string PrefixCodeint = "codeint";
		// Lowercased so "CodeInt2" and "codeint2" both match.
		param = param.ToLowerInvariant();
		if (!param.StartsWith(PrefixCodeint)) { return null; }

		// The suffix after "codeint" is the list index, e.g. "codeint2" reads the third value.
		if (!int.TryParse(param.Substring(PrefixCodeint.Length), out var index)) {
			Log.Error(LogGroups.Localization, "LocalizedIntegers.GetLocalizationParameterValue: Failed to parse ["+param+"] number");
			return null;
		}
		
		return new TranslationTokenIntegers(index);
	}

	public string GetLocalizationParameterValue(TranslationToken token) {
		var amount = GetLocalizationParameterPluralAmount(token);
		if (amount == null) { return null; }
		
		// Values are printed as plain integers with no culture grouping, unlike FormatNumber.
		return $"{amount.Value}";
	}
	
	public int? GetLocalizationParameterPluralAmount(TranslationToken token) {
		if (token.type != TranslationToken.Type.Integers) { return null; }

		var index = ((TranslationTokenIntegers)token).index;
		// An index outside the list logs an error and yields null for both text and plural amount.
		if (index < 0 || index >= _values.Count) {
			Log.Error(LogGroups.Localization, $"LocalizedIntegers.GetLocalizationParameterValue: Parsesd index [{index}] is out of range [{_values.Count}]");
			return null;
		}

		return _values[index];
	}
}
