/// <summary>
/// Applies modifiedCost to cards that heal, found by three checks in order and returning at the
/// first match. The first check looks for an effect state whose effect is CardEffectHeal or derived
/// from it, or a CardEffectAddStatusEffect state granting "regen". The second looks for a card
/// trigger with an effect named exactly CardEffectHeal. The third applies to cards that spawn a
/// character and are not purified: it looks for an OnSpawn trigger whose CardEffectAddStatusEffect
/// effect grants "regen". The trigger checks compare names, so subclasses match only in the first
/// check. Other cards get 0, and the played-cost change is always 0.
/// </summary>
public class RoomStateHealCostModifier : RoomStateCostModifierBase
{
    public override int GetModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        foreach (CardEffectState cardEffectState in cardState.GetEffectStates())
        {
            if (typeof(CardEffectHeal).IsAssignableFrom(cardEffectState.GetCardEffect().GetType()))
            {
                return modifiedCost;
            }

            if (typeof(CardEffectAddStatusEffect).IsAssignableFrom(cardEffectState.GetCardEffect().GetType()))
            {
                foreach (StatusEffectStackData statusEffectData in cardEffectState.GetParamStatusEffectStackData())
                {
                    if (statusEffectData.statusId == "regen")
                    {
                        return modifiedCost;
                    }
                }
            }
        }

        foreach (CardTriggerEffectData cardTrigger in cardState.GetCardTriggers())
        {
            foreach (CardEffectData cardEffectData in cardTrigger.GetCardEffects())
            {
                if (cardEffectData.GetEffectStateName() == nameof(CardEffectHeal))
                {
                    return modifiedCost;
                }
            }
        }

        CharacterData spawnCharacterData = cardState.GetSpawnCharacterData();

        if (spawnCharacterData != null && !cardState.IsPurified)
        {
            foreach (CharacterTriggerData trigger in spawnCharacterData.GetTriggers())
            {
                if (trigger.GetTrigger() == CharacterTriggerData.Trigger.OnSpawn)
                {
                    foreach (CardEffectData cardEffectData in trigger.GetEffects())
                    {
                        if (cardEffectData.GetEffectStateName() == nameof(CardEffectAddStatusEffect))
                        {
                            foreach (StatusEffectStackData statusEffectData in cardEffectData.GetParamStatusEffects())
                            {
                                if (statusEffectData.statusId == "regen")
                                {
                                    return modifiedCost;
                                }
                            }
                        }
                    }
                }
            }
        }

        return 0;
    }

    public override int GetModifiedCardPlayedCost(CardState cardState, CardStatistics cardStatistics)
    {
        return 0;
    }
}
