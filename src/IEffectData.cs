/// <summary>
/// Effect data giving its class or state name, int range use, status effects and upgrade.
/// </summary>
public interface IEffectData
{
	string GetEffectClassOrStateName();

	bool GetUseIntRange();

	StatusEffectStackData[] GetParamStatusEffects();

	CardUpgradeData GetParamCardUpgradeData();
}
