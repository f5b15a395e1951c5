using LansaLix.Logging;

/// <summary>
/// Provides the ability to parse and retrieve a single localized integer using a parameter like {codeint0}.
/// This also allows us to alter plural logic, since we prefer to have plural behaviour be different from the
/// actual number itself.  I.e. the plural number for 0 should behave more like 1 than 0.
/// </summary>
public class LocalizedInteger : ILocalizationParameterContext {
	
	private string _valueString;
	/// <summary>
	/// Plural amount is kept separate from the shown text so the plural form can follow a different
	/// number than the one displayed.
	/// </summary>
	private int _valuePlural;

	public LocalizedInteger(string valueString, int valuePlural) {
		_valueString = valueString;
		_valuePlural = valuePlural;
	}

	public LocalizedInteger(int value) : this(value.ToString(), value) { }
	public LocalizedInteger(int valueString, int valuePlural) : this(valueString.ToString(), valuePlural) { }

	public TranslationToken ParseLocalizationParameter(string param) {
		if (!DoesParamMatch(param)) { return null; }
		return new TranslationToken(TranslationToken.Type.Integer);
	}

	public string GetLocalizationParameterValue(TranslationToken token) {
		if (token.type != TranslationToken.Type.Integer) { return null; }
		return _valueString;
	}
	
	public int? GetLocalizationParameterPluralAmount(TranslationToken token) {
		if (token.type != TranslationToken.Type.Integer) { return null; }
		return _valuePlural;
	}

	private bool DoesParamMatch(string param) {
		// Only the single parameter codeint0 is matched, ignoring case.
		return "codeint0".Equals(param, System.StringComparison.InvariantCultureIgnoreCase);
	}
}
