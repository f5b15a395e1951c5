/// <summary>
/// Room modifier for damage: magic power damage, and attack damage by type and attacker, with a
/// flag for stat requests.
/// </summary>
public interface IRoomStateDamageModifier : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers);

	int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attacker, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers);
}
