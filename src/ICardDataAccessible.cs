using System.Collections.Generic;

/// <summary>
/// What card filters read from a card, whether it is data (CardData) or a live state
/// (CardState).
/// </summary>
public interface ICardDataAccessible
{
    string GetID();

    CardType GetCardType();

    CollectableRarity GetRarity();

    CardTargetMode GetCardTargetMode();

    string GetLinkedClassID();

    int GetCostWithoutTraits(bool ignoreTempUpgrade = false);

    int GetSize(bool ignoreTempUpgrade = false);

    bool IsSpawnerCard();

    bool IsConsumeRemainingEnergyCostType();

    CharacterData GetSpawnCharacterData();

    List<CardEffectData> GetEffects();

    List<CardTraitData> GetTraits();

    List<CardTriggerEffectData> GetCardTriggers();

    bool TryGetStatusEffects(List<StatusEffectStackData> result);
}
