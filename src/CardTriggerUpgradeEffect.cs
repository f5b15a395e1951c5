using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

/// <summary>
/// UpgradeEffect, which
/// 
/// -- Applies the upgrade set in the trigger params to this card and to the characters it spawned
/// 
/// </summary>
public sealed class CardTriggerUpgradeEffect : ICardTriggerEffect
{
    /// <summary>
    /// Returns false when there is no played card or the trigger has no upgrade data, and callers
    /// then do nothing.
    /// </summary>
    private bool TestEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, out CardState cardState, out CardUpgradeState cardUpgradeState)
    {
        cardState = triggerParams.playedCard;
        CardUpgradeData cardUpgradeData = triggerEffectState.GetParamUpgrade();

        cardUpgradeState = null;
        if (cardUpgradeData != null)
        {
            // create the upgrade state
            cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(cardUpgradeData, false, false);
        }

        return cardState != null && cardState != CardState.None && cardUpgradeData != null && cardUpgradeState != null;
    }

    /// <summary>
    /// The upgrade becomes permanent on the card through the save manager before any spawned
    /// character is buffed.
    /// </summary>
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        // only spawn the upgrade on non preview because SetupPreview will spawn them again if on preview
        if (!TestEffect(triggerEffectState, triggerParams, out CardState cardState, out CardUpgradeState cardUpgradeState))
        {
            yield break;
        }
        
        cardState.ApplyPermanentUpgrade(cardUpgradeState, coreGameManagers.GetSaveManager());
        
        yield return BuffCharacter(cardUpgradeState, triggerParams, coreGameManagers);
    }

    /// <summary>
    /// For card previews so we don't need to wait for Thaw
    /// </summary>
    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        // Preview buffs only the spawned characters and never changes the card, so nothing is
        // saved.
        if (!TestEffect(triggerEffectState, triggerParams, out CardState cardState, out CardUpgradeState cardUpgradeState))
        {
            yield break;
        }
        
        yield return BuffCharacter(cardUpgradeState, triggerParams, coreGameManagers);
    }

    /// <summary>
    /// Every character this card spawned is upgraded, even one that could not be selected
    /// otherwise; each upgrade is yielded in turn.
    /// </summary>
    private IEnumerator BuffCharacter(CardUpgradeState cardUpgradeState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        using (GenericPools.GetList(out List<CharacterState> characters))
        {
            // apply to all characters spawned by this card overriding other things like not selectable can still be upgraded
            coreGameManagers.GetMonsterManager().AddCharactersSpawnedByCardToList(characters, triggerParams.playedCard);
            foreach (CharacterState characterState in characters)
            {
                // An empty upgrade id is passed.
                yield return characterState.ApplyCardUpgrade(cardUpgradeState, false, upgradeId: "");
            }
        }
    }
}
