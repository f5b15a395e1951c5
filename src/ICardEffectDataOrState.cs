/// <summary>
/// What card text and tooltips read from an effect, whether it is data (CardEffectData,
/// RelicEffectData) or a live state (CardEffectState).
/// </summary>
public interface ICardEffectDataOrState
{
    StatusEffectStackData[] GetParamStatusEffectStackDataModified(RelicManager relicManager, CharacterState onCharacter, CardState cardContext, bool includeAdders = true, bool applyDuality = false);
    CardData GetParamCardData();
    CardUpgradeData GetParamCardUpgradeData();
}
