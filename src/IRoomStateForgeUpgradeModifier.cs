/// <summary>
/// Room modifier giving forge upgrade data, flagged permanent or not.
/// </summary>
public interface IRoomStateForgeUpgradeModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	bool isPermanent { get; }

	CardUpgradeData GetUpgradeDataModification();
}
