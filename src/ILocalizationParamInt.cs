/// <summary>
/// Localization context that also exposes one int parameter through GetParamInt.
/// </summary>
public interface ILocalizationParamInt : ILocalizationParameterContext
{
	int GetParamInt();
}
