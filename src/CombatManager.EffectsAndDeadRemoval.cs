/*
 * Runs card effect lists, preview plays, status clearing, the TFB boss death sequence and
 * dead-character removal as coroutines that yield nested enumerators. ApplyEffects runs pre-play
 * trait and player hooks, then fires each effect in order. All steps of one call share a single
 * CardEffectParams and one ApplyEffectsSharedState, which lets a step record a summoned character,
 * cancel the remaining effects or enable post-effects. ApplyPreviewEffects chains effects, the
 * trigger queue, relic effects and exhaust triggers, and ends with RemoveDeadCharacters on the
 * preview characters. RemoveDeadCharacters flags every dead character before removing any, then
 * drains the trigger queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    /// <summary>
    /// Pre-play trait and player hooks run only when fromPlayedCard is true and a card is given. A
    /// selectedRoom of -1 is replaced by the room manager's selected room. onEffectsFired runs only
    /// if willFirePostEffects is true at the end; it starts as alwaysFirePostEffects and the effect
    /// steps can change it.
    /// </summary>
    public IEnumerator ApplyEffects(List<CardEffectState> effects, CardState playedCard, int selectedRoom, SpawnPoint dropLocation, bool fromPlayedCard, CharacterState selfTarget, CharacterState triggeredCharacter, CharacterState dyingCharacter, bool ignoreDeadInTargeting, RelicState sourceRelic, int fireCount, CardTriggerType triggerType, bool fromTrigger, CharacterTriggerState sourceCharacterTriggerState, CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, bool isFromHiddenTrigger, bool disableLastSpawnedCharacterTargeting, CharacterState overrideLastSpawnedCharacter, CharacterState overrideTargetCharacter, bool alwaysFirePostEffects, ApplyPreEffectsAction onPreEffectsFired, ApplyPreEffectsVfxAction onPreEffectsFiredVfx, ApplyEffectsAction onEffectsFired)
    {
        // One shared state per call, handed to every step, so a summon or a cancel in one effect
        // is seen by the later ones.
        ApplyEffectsSharedState sharedState = new ApplyEffectsSharedState();
        if (fromPlayedCard && playedCard != null)
        {
            // Trait hooks use the activating character's current room when there is one.
            // selectedRoom can still be -1 here, because the fallback only happens further down.
            int roomIndex = (characterThatActivatedAbility != null) ? characterThatActivatedAbility.GetCurrentRoomIndex() : selectedRoom;
            foreach (CardTraitState traitState in playedCard.GetTraitStates())
            {
                // First pass runs every trait except CardTraitCorruptRestricted.
                if (!(traitState is CardTraitCorruptRestricted))
                {
                    yield return traitState.OnPreCardPlayed(playedCard, roomIndex, allGameManagers.GetCoreManagers());
                }
            }
            // Second pass runs only the CorruptRestricted traits, so they always fire after all
            // other traits.
            foreach (CardTraitState traitState in playedCard.GetTraitStates())
            {
                if (traitState is CardTraitCorruptRestricted)
                {
                    yield return traitState.OnPreCardPlayed(playedCard, roomIndex, allGameManagers.GetCoreManagers());
                }
            }
            yield return playerManager.OnCardPlayedPreEffectsFired(playedCard, selectedRoom, dropLocation, fromPlayedCard, allGameManagers.GetCoreManagers());
        }
        if (onPreEffectsFired != null)
        {
            yield return onPreEffectsFired();
        }
        // Resolves the -1 sentinel before the room lookup and before filling the params.
        selectedRoom = (selectedRoom != -1) ? selectedRoom : roomManager.GetSelectedRoom();
        RoomState roomToUse = roomManager.GetRoom(selectedRoom);
        // The snapshot is taken whenever a card exists, even for triggered effects. The room
        // modifiers below apply only to real plays.
        playedCard?.CacheRoomStateCharactersAtTimeOfCardPlay(roomToUse);
        if (fromPlayedCard && playedCard != null && roomToUse != null)
        {
            roomToUse.UpdateCardManagerRoomStateModifiers(playedCard, allGameManagers.GetCoreManagers(), IRoomStateCardManagerModifier.CardAction.PrePlayed, selectedRoom, dropLocation);
        }
        // A single params object is reused for all effects, so fields that are not reset, such as
        // targets, carry over from one step to the next.
        CardEffectParams cardEffectParams = new CardEffectParams();
        cardEffectParams.playedCard = playedCard;
        cardEffectParams.selfTarget = selfTarget;
        cardEffectParams.cardTriggeredCharacter = triggeredCharacter;
        cardEffectParams.dyingCharacter = dyingCharacter;
        cardEffectParams.selectedRoom = selectedRoom;
        cardEffectParams.dropLocation = dropLocation;
        cardEffectParams.ignoreDeadInTargeting = ignoreDeadInTargeting;
        cardEffectParams.sourceRelic = sourceRelic;
        cardEffectParams.fireCount = fireCount;
        cardEffectParams.triggerType = triggerType;
        cardEffectParams.fromTrigger = fromTrigger;
        cardEffectParams.sourceCharacterTriggerState = sourceCharacterTriggerState;
        cardEffectParams.characterThatActivatedAbility = characterThatActivatedAbility;
        cardEffectParams.roomThatActivatedAbility = roomThatActivatedAbility;
        cardEffectParams.isFromHiddenTrigger = isFromHiddenTrigger;
        cardEffectParams.disableLastSpawnedCharacterTargeting = disableLastSpawnedCharacterTargeting;
        cardEffectParams.overrideLastSpawnedCharacter = overrideLastSpawnedCharacter;
        sharedState.willFirePostEffects = alwaysFirePostEffects;
        sharedState.characterSummoned = null;
        sharedState.shouldCancelProcessingEffects = false;
        using (GenericPools.GetList<CharacterState>(out var previousTargets, cardEffectParams.targets))
        {
            // Holds the distinct targets of all steps in first-seen order and is passed to
            // onEffectsFired.
            List<CharacterState> allTargets = new List<CharacterState>();
            for (int i = 0; i < effects.Count; i++)
            {
                ApplyEffectsStepState stepState = new ApplyEffectsStepState();
                stepState.sharedState = sharedState;
                // Restored on every step so that a room change written into the params by an
                // earlier effect does not leak into the next one.
                cardEffectParams.selectedRoom = selectedRoom;
                // With three effects, only index 2 gets true. If a step cancels earlier, no step
                // ever sees true.
                cardEffectParams.finalEffectInSequence = i == effects.Count - 1;
                cardEffectParams.appliedVfxId = vfxManager.GetNextUniqueId();
                stepState.effectState = effects[i];
                // Once an earlier step has summoned a character, a replay-trigger effect uses that
                // character as its self target.
                if (stepState.sharedState.characterSummoned != null && stepState.effectState.GetCardEffect() is CardEffectReplayTrigger)
                {
                    cardEffectParams.selfTarget = stepState.sharedState.characterSummoned;
                }
                cardEffectParams.overrideTargetCharacter = overrideTargetCharacter;
                yield return FireCardEffectInternal(stepState.effectState, cardEffectParams, onPreEffectsFiredVfx, stepState.AddTargetToCompleteList, stepState.OnCannotFireDueToStrategizedState);
                // An effect that found no targets inherits the previous step's targets. For
                // example, if step 1 hit A and B and step 2 hit nothing, step 2's targets become A
                // and B, and step 3 inherits those too.
                if (cardEffectParams.targets.Count == 0)
                {
                    cardEffectParams.targets.AddRange(previousTargets);
                }
                previousTargets.Clear();
                previousTargets.AddRange(cardEffectParams.targets);
                foreach (CharacterState target in cardEffectParams.targets)
                {
                    if (!allTargets.Contains(target))
                    {
                        allTargets.Add(target);
                    }
                }
                // The cancel is checked after this step's targets are merged, so the cancelling
                // step's targets still reach onEffectsFired.
                if (stepState.sharedState.shouldCancelProcessingEffects)
                {
                    break;
                }
            }
            previousTargets.Clear();
            if (sharedState.willFirePostEffects && onEffectsFired != null)
            {
                yield return onEffectsFired(sharedState.characterSummoned, allTargets);
            }
            // Runs even when processing was cancelled or post-effects were skipped.
            cardManager.OnCardEffectsWereApplied();
        }
    }

    private IEnumerator ApplyPreviewEffects(EffectQueueData queueData, CardState card, RoomState room, bool allowEffects)
    {
        using (GenericPools.GetList<CharacterState>(out var dropTargets))
        {
            // The character on the drop point is captured before any effect runs and is later
            // passed to the card-played relic effects.
            if (queueData.dropLocation != null && queueData.dropLocation.GetCharacterState() != null)
            {
                dropTargets.Add(queueData.dropLocation.GetCharacterState());
            }
            relicManager.PreApplyCardPlayedRelicEffects(card, room.GetRoomIndex(), queueData.dropLocation, true);
            // Without effects, the preview stops after the relic pre-apply and the card manager's
            // pre-played preview hook.
            if (!allowEffects)
            {
                yield return cardManager.OnPreviewPreCardPlayed(card, room.GetRoomIndex(), room, queueData.dropLocation, true);
                yield break;
            }
            // The full preview order is effects, queued triggers, card-played relics, the exhaust
            // trigger, dead removal limited to toPreviewCharacters, and finally clearing the
            // damaged-by-last-action flags.
            yield return ApplyEffects(queueData);
            yield return RunTriggerQueue();
            yield return relicManager.ApplyCardPlayedRelicEffects(card, room.GetRoomIndex(), queueData.dropLocation, dropTargets, true);
            // An exhaust trigger fires for either a permanent or a temporary exhaust trait.
            if (card.HasTrait(typeof(CardTraitExhaustState)) || card.HasTemporaryTrait(typeof(CardTraitExhaustState)))
            {
                yield return ApplyCharacterEffectsForRoom(CharacterTriggerData.Trigger.CardExhausted, room.GetRoomIndex(), true, 1, null);
            }
            yield return RemoveDeadCharacters(toPreviewCharacters, false, false);
            ClearCharacterWasDamagedByLastAction();
        }
    }

    /// <summary>
    /// Runs three separate passes over the same snapshot of both teams in the room: pre-clear for
    /// everyone, then clear, then post-clear. Each hook therefore sees every character in the same
    /// phase. Triggers queued by any pass run once at the end.
    /// </summary>
    private IEnumerator ClearStatusEffects(RoomState room, bool runningAfterPostCombat)
    {
        using (GenericPools.GetList<CharacterState>(out var characters))
        {
            room.AddCharactersToList(characters, Team.Type.Heroes | Team.Type.Monsters, false, true);
            foreach (CharacterState character in characters)
            {
                if (character != null)
                {
                    yield return character.PreClearStatusEffects(runningAfterPostCombat, allGameManagers.GetCoreManagers());
                }
            }
            foreach (CharacterState character in characters)
            {
                yield return character.ClearStatusEffects(runningAfterPostCombat);
            }
            foreach (CharacterState character in characters)
            {
                if (character != null)
                {
                    yield return character.PostClearStatusEffects(runningAfterPostCombat, allGameManagers.GetCoreManagers());
                }
            }
            yield return RunTriggerQueue();
        }
    }

    /// <summary>
    /// Gathers the TFB bosses and every character in all rooms. It then hides their UI details and
    /// chatter and marks every room destroyed. After the balance-data pause, it fades the bottom
    /// screen and plays each boss's death animation.
    /// </summary>
    private IEnumerator PlayTfbBossDeathSequence(CharacterState dyingCharacter)
    {
        using (GenericPools.GetList<CharacterState>(out var bosses))
        {
            GetAllTFBBosses(bosses, heroManager);
            using (GenericPools.GetList<CharacterState>(out var roomCharacters))
            {
                for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms(); roomIndex++)
                {
                    RoomState roomState = roomManager.GetRoom(roomIndex);
                    if (roomState != null)
                    {
                        roomState.AddCharactersToList(roomCharacters, Team.Type.Heroes | Team.Type.Monsters, true, true);
                    }
                }
                // The dying character's details are hidden separately, since it may not be in any
                // room list.
                dyingCharacter.GetCharacterUI()?.FullyDisableDetails();
                foreach (CharacterState character in roomCharacters)
                {
                    chatter?.ClearCharacterChatter(character);
                    character.ChatterClearedSignal?.Dispatch(true);
                    character.GetCharacterUI()?.FullyDisableDetails();
                }
                for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms(); roomIndex++)
                {
                    roomUI.SetRoomIsDestroyed(true, roomManager.GetRoom(roomIndex));
                    roomUI.ForceHideUnitLimitTextElement();
                }
                // The pause length comes from the animation timing balance data, and the wait can
                // end early by break.
                yield return CoreUtil.WaitForSecondsOrBreak(GetBalanceData().GetAnimationTimingData().postTfbDeathAnimationPause);
                if (screenManager.GetScreen(ScreenName.Game) is GameScreen gameScreen)
                {
                    gameScreen.FadeOutBottomScreenFader();
                }
                foreach (CharacterState boss in bosses)
                {
                    if (boss != null)
                    {
                        boss.PlayDeathAnimation(false);
                    }
                }
            }
        }
    }

    /// <summary>
    /// With overrideList, only dead entries of that list are considered; otherwise all dead heroes
    /// and monsters are. doNotFullyRemove and ignoreTriggers are passed to each character manager's
    /// RemoveCharacter.
    /// </summary>
    public IEnumerator RemoveDeadCharacters(List<CharacterState> overrideList = null, bool ignoreTriggers = false, bool doNotFullyRemove = false)
    {
        using (GenericPools.GetList<CharacterState>(out var characterStatesToRemove))
        {
            if (overrideList != null)
            {
                foreach (CharacterState item in overrideList)
                {
                    // A character qualifies at HP 0 or below and only if it is not already being
                    // removed, so nested calls do not remove it twice.
                    if (item.GetHP() <= 0 && !item.IsBeingRemoved())
                    {
                        characterStatesToRemove.Add(item);
                    }
                }
            }
            else
            {
                CopyDeadCharactersToListForRemoval(heroManager, ref characterStatesToRemove);
                CopyDeadCharactersToListForRemoval(monsterManager, ref characterStatesToRemove);
            }
            if (characterStatesToRemove.Count > 0)
            {
                // Everyone is flagged before the first removal yields, so triggers or nested calls
                // that run during a removal skip the whole batch.
                foreach (CharacterState characterState in characterStatesToRemove)
                {
                    characterState.SetIsBeingRemoved(true);
                }
                for (int i = 0; i < characterStatesToRemove.Count; i++)
                {
                    CharacterState characterState = characterStatesToRemove[i];
                    Log.Info(LogGroups.Gameplay, $"Removing dead character {characterState}");
                    characterRemovedSignal?.Dispatch(characterState);
                    // The fourth flag is true only for the final character, e.g. index 2 of three.
                    yield return characterState.GetCharacterManager().RemoveCharacter(characterState, true, true, i == characterStatesToRemove.Count - 1, ignoreTriggers, doNotFullyRemove, false);
                }
                // Unit order is updated once per batch, after all removals.
                yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
            }
            // Queued triggers, including those raised by the deaths, run here. Otherwise a
            // BreakZeroFrame is yielded.
            if (TriggerQueue.Count > 0)
            {
                yield return RunTriggerQueue();
            }
            else
            {
                yield return new BreakZeroFrame();
            }
        }
    }
}
