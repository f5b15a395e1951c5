/// <summary>
/// What card text reads from a trait, whether it is data (CardTraitData) or a live state
/// (CardTraitState).
/// </summary>
public interface ICardTraitDataOrState
{
    string GetTraitStateName();
    int GetParamInt();
    StatusEffectStackData[] GetParamStatusEffects();
    int GetModifiedStatusEffectStacks(StatusEffectStackData statusEffectStackData);
    StatusEffectStackData[] GetParamStatusEffectStackDataModified(RelicManager relicManager, CharacterState onCharacter, CardState cardContext, bool includeAdders = true, bool applyDuality = false);
}
