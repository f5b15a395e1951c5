/*
 * Shows, during an active battle, how many card targets a card's effects will pick. GetNumTargets
 * sums GetNumCardTargets over the card's own effects that implement ICardTargetingCardEffect. For
 * a spawner card that is not purified, it also adds the targeting effects in the summoned
 * character's triggers. Those trigger effects have no existing state, so a throwaway effect object
 * is created from each effect's type and a fresh CardEffectState is set up to query it.
 */
using System;
using System.Collections.Generic;
using LansaLix.Logging;

public sealed class CardTraitShowCardTargets : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    private int GetNumTargets(CardState cardState, CardStatistics cardStatistics)
    {
        int count = 0;

        foreach (CardEffectState cardEffectState in cardState.GetEffectStates())
        {
            if (cardEffectState.GetCardEffect() is ICardTargetingCardEffect cardTargetingCardEffect)
            {
                count += cardTargetingCardEffect.GetNumCardTargets(cardState, cardEffectState, cardStatistics);
            }
        }

        if (cardState.IsSpawnerCard())
        {
            CharacterData summonedCharacterData = cardState.GetSpawnCharacterData();
        
            if (summonedCharacterData != null && !cardState.IsPurified)
            {
                IReadOnlyList<CharacterTriggerData> triggers = summonedCharacterData.GetTriggers();
                if (triggers != null)
                {
                    foreach (CharacterTriggerData trigger in triggers)
                    {
                        foreach (CardEffectData cardEffect in trigger.GetEffects())
                        {
                            // A null type means the named effect class could not be resolved; the
                            // error is logged and that effect is skipped so counting continues
                            // with the rest.
                            System.Type cardEffectStateType = cardEffect.GetEffectStateType();
                            if (cardEffectStateType == null)
                            {
                                Log.Error(LogGroups.Engine, "Cannot get CardEffectState with name: '" + cardEffect.GetEffectStateName() + "', for CardState: '" + (cardState?.GetDebugName() ?? "(null)") + "' - the CardEffectState class may have been deleted or renamed");
                                continue;
                            }

                            // Activator.CreateInstance needs a public parameterless constructor on
                            // the effect type; effects that do not implement the targeting
                            // interface add nothing.
                            if (Activator.CreateInstance(cardEffectStateType) is ICardTargetingCardEffect cardTargetingCardEffect)
                            {
                                CardEffectState cardEffectState = new CardEffectState();
                                // Set up from the trigger's effect data alone, with the other two
                                // arguments left null.
                                cardEffectState.Setup(cardEffect, null, null);
                                count += cardTargetingCardEffect.GetNumCardTargets(cardState, cardEffectState, cardStatistics);
                            }
                        }
                    }
                }
            }
        }

        return count;
    }

    public override string GetCurrentEffectText(CardStatistics cardStatistics, SaveManager saveManager, RelicManager relicManager)
    {
        // Outside an active battle, or with no statistics, an empty string is returned.
        if (cardStatistics != null && cardStatistics.GetIsInActiveBattle())
        {
            return string.Format("CardTraitShowCardTargets_CardText".Localize(), GetNumTargets(GetCard(), cardStatistics));
        }

        return string.Empty;
    }
}
