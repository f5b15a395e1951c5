/// <summary>
/// Localization context: parse a parameter string into a token, then get its text or nullable
/// plural amount.
/// </summary>
public interface ILocalizationParameterContext
{
	TranslationToken ParseLocalizationParameter(string param);

	string GetLocalizationParameterValue(TranslationToken token);

	int? GetLocalizationParameterPluralAmount(TranslationToken token);
}
