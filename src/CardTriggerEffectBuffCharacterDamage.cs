/*
 * Raises the attack damage of every character spawned by the played card by the trigger's
 * ParamInt. The real trigger buffs the characters with a notification, adds the same amount to the
 * card's own damage modifiers, and refreshes its damage text. Preview mode only buffs the
 * characters, with no notification and no change to the card.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class CardTriggerEffectBuffCharacterDamage : ICardTriggerEffect
{
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        int additionalAmount = triggerEffectState.GetParamInt();
        BuffCharacter(additionalAmount, triggerEffectState, triggerParams, showNotification: true, coreGameManagers);

        // buff the attached card too so that the number update
        triggerParams.playedCard.GetCardStateModifiers().IncrementAdditionalDamage(additionalAmount);
        triggerParams.playedCard.UpdateDamageText();
        
        yield break;
    }

    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        BuffCharacter(triggerEffectState.GetParamInt(), triggerEffectState, triggerParams, showNotification: false, coreGameManagers);
        yield break;
    }

    private void BuffCharacter(int additionalAmount, CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, bool showNotification, ICoreGameManagers coreGameManagers)
    {
        // The pooled list is returned to the pool when the using block ends, so it must not be
        // kept beyond it.
        using (GenericPools.GetList(out List<CharacterState> charactersToBuff))
        {
            // Fills the list with the characters the monster manager links to the played card; if
            // there are none, nothing is buffed.
            coreGameManagers.GetMonsterManager().AddCharactersSpawnedByCardToList(charactersToBuff, triggerParams.playedCard);

            foreach (CharacterState characterState in charactersToBuff)
            {
                characterState.BuffDamage(additionalAmount);

                if (showNotification)
                {
                    // The notification shows the localized attack upgrade message with the amount
                    // added.
                    characterState.ShowNotification(LocalizationUtil.LocalizeWithNumber("CardUpgrade_AttackDamage", additionalAmount));
                }
            }
        }
    }
}
