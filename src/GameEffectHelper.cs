/*
 * Tests and applies card effects and computes numbers that shape them. TestEffect collects targets
 * into the shared params, asks the effect whether it can play, narrows that by preview, boss and
 * hand-size flags, then puts the caller's target lists back. ApplyEffect is a coroutine: for
 * Pyre-targeting effects it focuses the Pyre's room, applies the effect once per application
 * count, and then returns focus to the selected room. GetParamStatusEffectStackDataModified runs
 * stack counts through card traits, duality doubling and relics, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public static class GameEffectHelper
{
    /// <summary>
    /// Reusable buffers, preallocated to ten, that hold the caller's targets during a TestEffect
    /// call; each call overwrites them.
    /// </summary>
    private static List<CharacterState> originalTargetsList = new List<CharacterState>(10);
    private static List<CardState> originalTargetCardsList = new List<CardState>(10);

    public static bool TestEffect(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool previewMode = false)
    {
        originalTargetsList.Clear();
        originalTargetsList.AddRange(cardEffectParams.targets);
        // Cleared so CollectTargets fills the lists from empty; the saved lists are put back
        // before returning, so the caller sees its targets unchanged.
        cardEffectParams.targets.Clear();
        originalTargetCardsList.Clear();
        originalTargetCardsList.AddRange(cardEffectParams.targetCards);
        cardEffectParams.targetCards.Clear();
        TargetHelper.CollectTargets(effectState, cardEffectParams, coreGameManagers, true);
        // The override check is skipped when the card is dropped on a room or the effect reuses
        // the last targeted characters.
        if (!TargetHelper.IsCardDropTargetRoom(cardEffectParams.playedCard) && effectState.GetTargetMode() != TargetMode.LastTargetedCharacters)
        {
            TargetHelper.CheckTargetsOverride(effectState, cardEffectParams.targets, cardEffectParams.dropLocation, effectState.GetTargetCharacterSubtype());
        }
        bool canPlay = effectState.GetCardEffect().TestEffect(effectState, cardEffectParams, coreGameManagers);
        // Each later flag can only turn canPlay false, never true.
        if (previewMode)
        {
            canPlay &= effectState.GetCardEffect().CanApplyInPreviewMode;
        }
        if (coreGameManagers.GetCombatManager().AllScenarioBossesDead)
        {
            canPlay &= effectState.GetCardEffect().CanPlayAfterBossDead;
        }
        // GetBelowHandSize returning false means the hand is full.
        if (!coreGameManagers.GetCardManager().GetBelowHandSize())
        {
            canPlay &= effectState.GetCardEffect().CanPlayWhenHandFull;
        }
        cardEffectParams.targets.Clear();
        cardEffectParams.targets.AddRange(originalTargetsList);
        cardEffectParams.targetCards.Clear();
        cardEffectParams.targetCards.AddRange(originalTargetCardsList);
        return canPlay;
    }

    public static IEnumerator ApplyEffect(CardEffectState effectState, CardEffectParams cardEffectParams, CombatManager.ApplyPreEffectsVfxAction onPreEffectsFiredVfx, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        var roomManager = coreGameManagers.GetRoomManager();
        TargetHelper.CollectTargets(effectState, cardEffectParams, coreGameManagers, saveManager.PreviewMode);
        if (!TargetHelper.IsCardDropTargetRoom(cardEffectParams.playedCard) && effectState.GetTargetMode() != TargetMode.LastTargetedCharacters)
        {
            TargetHelper.CheckTargetsOverride(effectState, cardEffectParams.targets, cardEffectParams.dropLocation, effectState.GetTargetCharacterSubtype());
        }
        var activeTiming = saveManager.GetActiveTiming();
        // Moves the room view to the Pyre's room and waits before applying, unless the effect
        // suppresses focus or found no target.
        if (effectState.GetTargetMode() == TargetMode.Pyre && !effectState.GetShouldSuppressPyreRoomFocus() && cardEffectParams.targets.Count > 0)
        {
            RoomState currentRoom = cardEffectParams.targets[0].GetCurrentRoom();
            if (currentRoom != null)
            {
                yield return roomManager.GetRoomUI().SetSelectedRoom(currentRoom.GetRoomIndex());
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().CharacterTriggerPostFire);
            }
        }
        int triggerCount = effectState.GetCardEffect().GetEffectApplicationCount(effectState, cardEffectParams, coreGameManagers, sysManagers);
        for (int i = 0; i < triggerCount; i++)
        {
            // From the second application on, front-in-room damage collects its targets again,
            // since the front character can change after a hit.
            if (i > 0 && effectState.GetTargetMode() == TargetMode.FrontInRoom && effectState.GetCardEffect() is CardEffectDamage)
            {
                cardEffectParams.targets.Clear();
                TargetHelper.CollectTargets(effectState, cardEffectParams, coreGameManagers, saveManager.PreviewMode);
            }
            // Each application waits for the timing delay, fires the pre-effects VFX callback,
            // waits for the head start and then runs the effect; a count of 3 does this three
            // times.
            yield return CoreUtil.WaitForSecondsOrBreak(effectState.GetTimingDelay(saveManager.GetActiveGameSpeed()));
            onPreEffectsFiredVfx?.Invoke(effectState, cardEffectParams);
            yield return CoreUtil.WaitForSecondsOrBreak(effectState.GetCardPlayedFXHeadStart());
            yield return effectState.GetCardEffect().ApplyEffect(effectState, cardEffectParams, coreGameManagers, sysManagers);
        }
        // Focus is returned only when the selected room differs from the one recorded in
        // cardEffectParams.
        bool eventCheckNeeded = effectState.GetTargetMode() == TargetMode.Pyre && roomManager.GetSelectedRoom() != cardEffectParams.selectedRoom && !effectState.GetShouldSuppressPyreRoomFocus();
        if (eventCheckNeeded)
        {
            // A later Pyre effect on the same card keeps the focus, so the view does not move back
            // and forth between effects.
            eventCheckNeeded = !CardHasSubsequentEffectThatTargetsPyre(effectState, cardEffectParams);
        }
        if (eventCheckNeeded)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().CharacterTriggerPostFire);
            yield return roomManager.GetRoomUI().SetSelectedRoom(cardEffectParams.selectedRoom);
            yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().CharacterTriggerPostFire);
        }
    }

    /// <summary>
    /// Returns true only for a Pyre-targeting effect that comes after this one in the played card's
    /// effects; false when there is no played card or this effect is not found.
    /// </summary>
    private static bool CardHasSubsequentEffectThatTargetsPyre(CardEffectState cardEffectState, CardEffectParams cardEffectParams)
    {
        if (cardEffectParams.playedCard != null)
        {
            var foundCardEffect = false;
            foreach (var effect in cardEffectParams.playedCard.GetEffectStates())
            {
                if (effect == cardEffectState)
                {
                    foundCardEffect = true;
                    continue;
                }
                if (foundCardEffect)
                {
                    if (effect.GetTargetMode() == TargetMode.Pyre)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Runs each trigger state in list order, using the preview variant when previewMode is set.
    /// </summary>
    public static IEnumerator ApplyCardTriggerEffects(CardTriggerEffectState triggerEffectState, CardTriggerEventParams triggerParams, BalanceData.TimingData activeTiming, bool previewMode, ICoreGameManagers coreGameManagers)
    {
        List<CardTriggerState> triggerEffectParams = triggerEffectState.GetTriggerEffectParams();
        foreach (CardTriggerState item in triggerEffectParams)
        {
            ICardTriggerEffect cardTriggerEffect = item.GetCardTriggerEffect();
            if (!previewMode)
            {
                yield return cardTriggerEffect.ApplyTriggerEffect(item, triggerParams, coreGameManagers);
            }
            else
            {
                yield return cardTriggerEffect.ApplyTriggerEffectPreviewMode(item, triggerParams, coreGameManagers);
            }
        }
    }

    /// <summary>
    /// Defaults to 1; the first CardTraitScalingAddEffectApplications trait on the parent card sets
    /// the count, and a missing state or missing statistics keeps 1.
    /// </summary>
    public static int GetDamageEffectApplicationCount(CardEffectState cardEffectState, ICoreGameManagers coreGameManagers)
    {
        var count = 1;
        CardState cardState = cardEffectState?.GetParentCardState();
        if (cardState != null)
        {
            CardStatistics cardStatistics = coreGameManagers?.GetCardStatistics();
            if (cardStatistics != null)
            {
                foreach (CardTraitState trait in cardState.GetTraitStates())
                {
                    if (trait is CardTraitScalingAddEffectApplications traitWithCount)
                    {
                        count = traitWithCount.GetApplyCount(cardStatistics);
                        break;
                    }
                }
            }
        }
        return count;
    }

    public static StatusEffectStackData[] GetParamStatusEffectStackDataModified(
        StatusEffectStackData[] paramStatusEffects, 
        CharacterState onCharacter, 
        CardState cardContext, 
        RelicManager relicManager, 
        bool includeAdders = true, 
        bool applyDuality = false)
    {
        // Empty input returns the shared empty array instead of allocating.
        if (paramStatusEffects.Length == 0)
        {
            return Array.Empty<StatusEffectStackData>();
        }
        StatusEffectStackData[] modifiedStatusEffects = new StatusEffectStackData[paramStatusEffects.Length];
        for (int j = 0; j < paramStatusEffects.Length; j++)
        {
            // The steps below change the Copy() results, not the entries of paramStatusEffects.
            modifiedStatusEffects[j] = paramStatusEffects[j].Copy();
        }
        if (cardContext != null)
        {
            // Each trait reads the count left by the previous one, so trait order affects the
            // result.
            foreach (var trait in cardContext.GetTraitStates())
            {
                foreach (var effect in modifiedStatusEffects)
                {
                    effect.count = trait.GetModifiedStatusEffectStacks(effect);
                }
            }
        }
        if (applyDuality)
        {
            StatusEffectManager statusEffectManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetStatusEffectManager();
            StatusEffectStackData[] statusEffects = modifiedStatusEffects;
            foreach (StatusEffectStackData statusEffectStackData in statusEffects)
            {
                if (StatusEffectDualityState.IsStatusEffectedByDuality(statusEffectStackData.statusId, statusEffectManager))
                {
                    // E.g. 3 stacks become 6 before relics see them.
                    statusEffectStackData.count *= 2;
                }
            }
        }
        if (relicManager != null)
        {
            StatusEffectStackData[] statusEffects = modifiedStatusEffects;
            foreach (StatusEffectStackData statusEffectStackData in statusEffects)
            {
                // Relics act last, on counts already changed by traits and duality; a null
                // relicManager skips this step.
                statusEffectStackData.count = relicManager.GetStatusEffectStacksModifiedByRelics(statusEffectStackData, onCharacter, null, includeAdders, false);
            }
        }
        return modifiedStatusEffects;
    }
}
