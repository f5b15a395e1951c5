/// <summary>
/// Relic effect shaping status effect stacks: hooks apply a multiplier or an adder when an effect
/// is added and react when one is removed, while getters return stacks from the multiplier, stacks
/// to add now, and stacks to add deferred for a stack on a character.
/// </summary>
public interface IOnStatusEffectAddedRelicEffect : IRelicEffect
{
	void OnStatusEffectAddedApplyMultiplier(OnStatusEffectAddedRelicEffectParams relicEffectParams);

	void OnStatusEffectAddedApplyAdder(OnStatusEffectAddedRelicEffectParams relicEffectParams);

	void OnStatusEffectRemoved(OnStatusEffectAddedRelicEffectParams relicEffectParams);

	int GetModifiedStatusEffectStacksFromMultiplier(StatusEffectStackData statusEffectStackData, CharacterState onCharacter);

	int GetStatusEffectStacksToAdd(StatusEffectStackData statusEffectStackData, CharacterState onCharacter);

	int GetStatusEffectStacksToAddDeferred(StatusEffectStackData statusEffectStackData, CharacterState onCharacter);
}
