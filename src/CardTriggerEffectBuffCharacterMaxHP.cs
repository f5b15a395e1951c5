using System.Collections;
using System.Collections.Generic;
using LansaLix;

/// <summary>
/// BuffCharacterMaxHP, which
///
/// -- Increases the Max HP of every character spawned by this card
/// </summary>
public sealed class CardTriggerEffectBuffCharacterMaxHP : ICardTriggerEffect
{
    /// <summary>
    /// Buffs characters already on the board that this card spawned, then raises the card's own HP
    /// modifier so characters it spawns later get the bonus too.
    /// </summary>
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        int extraMaxHP = triggerEffectState.GetParamInt();
        using (GenericPools.GetList(out List<CharacterState> characters))
        {
            // buff all characters spawned by this card
            coreGameManagers.GetMonsterManager().AddCharactersSpawnedByCardToList(characters, triggerParams.playedCard);
            // Each buff is yielded in turn, so the buffs play one after another rather than all at
            // once.
            foreach (CharacterState characterState in characters)
            {
                yield return characterState.BuffMaxHP(
                    extraMaxHP,
                    true
                );
            }
        }
        
        // change amount the card will add upon thaw
        triggerParams.playedCard.GetCardStateModifiers().IncrementAdditionalHP(extraMaxHP);
    }

    /// <summary>
    /// Preview does nothing here: the buff only applies when the trigger really fires.
    /// </summary>
    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
