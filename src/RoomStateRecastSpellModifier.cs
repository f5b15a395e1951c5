/*
 * Replays a spell a second time in the room it was cast in, before combat there. The spell must be
 * played during a monster turn phase, outside preview, and must not be an ability or carry the
 * infusion trait. PreCardPlayed records the room's corruption. CardPlayed then stores the card,
 * the room, the drop slot and a copy of the card. PreCombat restores that corruption, animates the
 * copy and plays it through RecastSpell, which also fires the copy's draw and discard hooks. It
 * then puts the corruption back and clears the stored cast, though in preview mode that final
 * restore and clear are skipped.
 */
#define LANSALIX_LOGGING_ENABLED

using System.Collections;
using Febucci.UI;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public class RoomStateRecastSpellModifier : RoomStateModifierBase, IRoomStateCardManagerModifier,
    IRoomStatePreCombatModifier
{
    /// <summary>
    /// The card that was played; a later play of the same card is rejected by IsValidRecastTarget.
    /// </summary>
    private CardState cardStateSpellCast;
    private CardState cardStateSpellCastCopy;
    private SpawnPoint dropLocationSpellCast;

    /// <summary>
    /// -1 means no corruption was captured; the PreCombat restore steps then do nothing unless
    /// corruption is negative.
    /// </summary>
    private int roomCorruptionOnOriginalSpellCast = -1;
    private int roomIndexSpellCast;
    /// <summary>
    /// Played cost of the original, read when the copy is made and written back onto the copy
    /// before it is replayed.
    /// </summary>
    private int playedCostSpellCast;

    /// <summary>
    /// Draw, discard and update notifications are ignored; only the two play hooks capture a spell.
    /// </summary>
    public void CardDrawn(CardState cardState, ICoreGameManagers coreGameManagers)
    {
    }

    public void CardDiscarded(CardState cardState, ICoreGameManagers coreGameManagers)
    {
    }

    public void CardUpdated(CardState cardState, ICoreGameManagers coreGameManagers)
    {
    }

    public void PreCardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation,
        ICoreGameManagers coreGameManagers)
    {
        // Runs before CardPlayed, so the corruption is read before the original play can change
        // it.
        if (!IsValidRecastTarget(cardState, coreGameManagers))
        {
            return;
        }
        var room = coreGameManagers.GetRoomManager().GetRoom(roomIndex);
        if (room != null)
        {
            roomCorruptionOnOriginalSpellCast = room.GetCurrentCorruption();
        }
    }

    public void CardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation,
        ICoreGameManagers coreGameManagers)
    {
        if (!IsValidRecastTarget(cardState, coreGameManagers))
        {
            return;
        }

        cardStateSpellCast = cardState;
        roomIndexSpellCast = roomIndex;
        dropLocationSpellCast = dropLocation;
        // A later qualifying play overwrites all of these, so only the most recent spell is
        // replayed.
        cardStateSpellCastCopy = GenerateCardStateCopy(cardState, coreGameManagers);
    }

    public IEnumerator PreCombat(RoomState room, ICoreGameManagers coreGameManagers)
    {
        // Nothing was captured this turn, or the last run cleared it.
        if (cardStateSpellCastCopy == null)
        {
            yield break;
        }

        var roomManager = coreGameManagers.GetRoomManager();
        if (!roomManager.IsValidRoomIndex(roomIndexSpellCast))
        {
            yield break;
        }

        var roomStateSpellCast = roomManager.GetRoom(roomIndexSpellCast);
        if (roomStateSpellCast == null)
        {
            yield break;
        }

        var saveManager = coreGameManagers.GetSaveManager();
        var combatManager = coreGameManagers.GetCombatManager();

        // Puts the original's played cost back on the copy, so cost-based effects see what the
        // player paid.
        coreGameManagers.GetCardStatistics().UpdateCardPlayedCost(cardStateSpellCastCopy, playedCostSpellCast);
        cardStateSpellCastCopy.UpdateCardBodyText(null);

        var dropLocationRecast = ValidateDropLocation(dropLocationSpellCast, roomManager);

        // The copy is only replayed if its effects would change the game state, tested against the
        // chosen drop slot.
        var willChangeGameState = combatManager.TestEffects(cardStateSpellCastCopy.GetEffectStates(),
            roomIndexSpellCast,
            cardStateSpellCastCopy, null, dropLocationRecast, null, null, out _, false);

        // Note that "corruption" and "instability" are interchangeable terms
        // Restore room corruption for the room the spell will be played in, in case the setup
        // of the initial card play affected the room's corruption. This needs to happen before
        // we run the preview for card recast, since that will do another CheckTrainStability,
        // and we need it to check with the original room corruption.
        var currentRoomCorruption = roomStateSpellCast.GetCurrentCorruption();
        // Example: corruption was 3 at the original cast and is 1 now, so it is raised back to 3
        // before the replay.
        if (currentRoomCorruption < roomCorruptionOnOriginalSpellCast)
        {
            yield return roomStateSpellCast.AdjustCorruption(combatManager, coreGameManagers.GetRelicManager(),
                roomCorruptionOnOriginalSpellCast, roomStateSpellCast.GetMaxCorruption(), true);
        }

        // Preview replays without animation and keeps the stored cast, so the real pass can still
        // use it.
        if (saveManager.PreviewMode)
        {
            if (willChangeGameState)
            {
                yield return RecastSpell(roomStateSpellCast, dropLocationRecast, null, coreGameManagers);
            }
        }
        else
        {
            if (willChangeGameState)
            {
                // Scrolling stays off until the replay finishes, with the view locked on the cast
                // room.
                var roomUI = roomManager.GetRoomUI();
                roomUI.DisableScrolling();

                yield return roomUI.SetSelectedRoom(roomIndexSpellCast, false);

                // Falls back to the world origin when the manager instance or game screen is
                // missing.
                var discardPileLocation =
                    GameObjectUtil.OrNull(GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetGameScreen())
                        ?.GetDiscardPileLocation() ?? Vector3.zero;

                var handUI = coreGameManagers.GetHandUI();
                var cardAnimationParams = CardAnimator.CardAnimationParameters.FromCardState(cardStateSpellCastCopy,
                    handUI, discardPileLocation, Vector3.zero);
                // The copy is animated as if it came from the discard pile toward the drop slot.
                cardAnimationParams.sourcePile = CardPile.DiscardPile;
                cardAnimationParams.dropLocation = dropLocationRecast;
                CardAnimator.DoCardMovementAnimation.Dispatch(cardAnimationParams);

                yield return ShowTriggeredVFX(roomStateSpellCast, coreGameManagers);


                var animationTimingData = saveManager.GetBalanceData().GetAnimationTimingData();
                // Example: a 0.3 s draw plus a 0.4 s discard gives a 0.7 s wait, longer if the
                // card has a mix effect.
                var duration = animationTimingData.cardDrawAnimationDuration +
                               animationTimingData.cardDiscardAnimationDuration;

                var timing = saveManager.GetActiveTiming();
                if (cardStateSpellCastCopy.HasCardEffect<CardEffectMix>())
                {
                    duration += timing.cardShowDelayAfterUpgrade;
                }

                yield return CoreUtil.WaitForSecondsOrBreak(duration);

                GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetReplayManager()
                    .RecordEntry(new ReplayEntryRecastPlayCard());

                yield return RecastSpell(roomStateSpellCast, dropLocationRecast, null, coreGameManagers);

                // If the spell opened a visible hand selection, input is allowed outside the
                // player action phase until the player closes or hides it, then locked again.
                if (handUI.IsHandSelectionActive() && !handUI.IsHandSelectionHidden())
                {
                    combatManager.SetAllowHandUiInputOutsidePlayerActionPhase(true);
                    yield return CoreUtil.WaitUntilOrBreak(() =>
                        !handUI.IsHandSelectionActive() || handUI.IsHandSelectionHidden());
                    combatManager.SetAllowHandUiInputOutsidePlayerActionPhase(false);
                }
                else
                {
                    yield return CoreUtil.WaitForSecondsOrBreak(timing.HitReactTime);
                }

                roomUI.EnableScrolling();
            }

            // The card recast may have caused the current corruption to have increased, so restore it once more at the end.
            // This still needs to happen even if nothing changed about the board state, because the preview handles things
            // slightly differently.
            if (currentRoomCorruption < roomCorruptionOnOriginalSpellCast)
            {
                // Sets corruption back to the value read before the first restore, for example
                // from 3 back to 1.
                yield return roomStateSpellCast.AdjustCorruption(combatManager, coreGameManagers.GetRelicManager(),
                    currentRoomCorruption, roomStateSpellCast.GetMaxCorruption(), true);
            }

            // Runs even when nothing was replayed, so a captured spell is never replayed in a
            // later PreCombat.
            ClearSpellCastParams(coreGameManagers);
        }
    }

    private bool IsValidRecastTarget(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        var combatPhase = coreGameManagers.GetCombatManager().GetCombatPhase();
        // Only spells played during the monster turn, or while its queue is clearing, are
        // captured.
        if (combatPhase != CombatManager.Phase.MonsterTurn && combatPhase != CombatManager.Phase.MonsterTurnQueueClear)
        {
            return false;
        }

        if (coreGameManagers.GetSaveManager().PreviewMode)
        {
            return false;
        }

        if (cardState == null || cardState == cardStateSpellCast) // don't look for self-recast
        {
            return false;
        }

        if (cardState.GetCardType() != CardType.Spell)
        {
            return false;
        }

        if (cardState.IsAnyAbility())
        {
            return false;
        }

        if (cardState.HasTrait<CardTraitInfusion>())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The original's played cost is saved here and applied to the copy in PreCombat. Sacrifice
    /// effects with no target subtype take their parameter subtype as the target.
    /// </summary>
    private CardState GenerateCardStateCopy(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        var allGameData = coreGameManagers.GetAllGameData();
        var cardStatistics = coreGameManagers.GetCardStatistics();

        var cardStateCopy = CardManager.CopyCardState(cardState, saveManager, allGameData, cardStatistics);
        playedCostSpellCast = cardStatistics.GetCardPlayedCost(cardState);
        cardStateCopy.SetLastPlayedCost(cardState.GetLastPlayedCost());

        foreach (var effectState in cardStateCopy.GetEffectStates())
        {
            if (effectState.GetCardEffect() is not CardEffectSacrifice)
            {
                continue;
            }

            if (effectState.GetTargetCharacterSubtype().IsNone && !effectState.GetParamSubtype().IsNone)
            {
                effectState.SetTargetCharacterSubtype(effectState.GetParamSubtype());
            }
        }

        return cardStateCopy;
    }

    private void ClearSpellCastParams(ICoreGameManagers coreGameManagers)
    {
        if (cardStateSpellCastCopy != null)
        {
            // Drops the played-cost entry that PreCombat set for the copy.
            coreGameManagers.GetCardStatistics().ClearCardPlayedCost(cardStateSpellCastCopy);
        }

        cardStateSpellCastCopy = null;
        cardStateSpellCast = null;
        roomIndexSpellCast = -1;
        dropLocationSpellCast = null;
        playedCostSpellCast = 0;
        roomCorruptionOnOriginalSpellCast = -1;
    }


    /// <summary>
    /// An empty in-room slot at an index above 0 is swapped for the room's hero or monster point
    /// at index 0, because the original target slot may no longer be a sensible place to drop the
    /// copy.
    /// </summary>
    private SpawnPoint ValidateDropLocation(SpawnPoint dropLocation, RoomManager roomManager)
    {
        if (dropLocation == null)
        {
            return dropLocation;
        }
        // Slots outside the train, occupied slots, and slots at index 0 or below are kept as they
        // are.
        if (dropLocation.IsOutsideTrain || dropLocation.GetCharacterState() != null ||
            dropLocation.GetIndexInRoom() <= 0) return dropLocation;
        var room = roomManager.GetRoom(roomIndexSpellCast);
        if (room == null)
        {
            return dropLocation;
        }
        // Example: an empty monster slot at index 2 becomes the room's monster point 0; any
        // non-monster slot becomes hero point 0.
        return dropLocation.GetTeam() != Team.Type.Monsters ? room.GetHeroPoint(0) : room.GetMonsterPoint(0);
    }

    private IEnumerator RecastSpell(RoomState roomStateSpellCast, SpawnPoint dropLocationRecast,
        CharacterState selfTargetRecast,
        ICoreGameManagers coreGameManagers)
    {
        if (cardStateSpellCastCopy == null)
        {
            yield break;
        }

        var combatManager = coreGameManagers.GetCombatManager();
        var cardManager = coreGameManagers.GetCardManager();
        var saveManager = coreGameManagers.GetSaveManager();

        // Let initial card drawing trigger (Blaze Spell Mod)
        roomStateSpellCast.UpdateCardManagerRoomStateModifiers(cardStateSpellCastCopy, coreGameManagers,
            IRoomStateCardManagerModifier.CardAction.Drawn, 0);

        // The copy's traits get the same draw hook a drawn card would.
        foreach (var traitState in cardStateSpellCastCopy.GetTraitStates())
        {
            traitState.OnCardDrawn(cardStateSpellCastCopy, coreGameManagers);
        }

        if (saveManager.PreviewMode)
        {
            yield return combatManager.PreviewCardRecast(cardStateSpellCastCopy, roomStateSpellCast, dropLocationRecast,
                selfTargetRecast);
        }
        else
        {
            // Plays the copy straight into the stored room, then drains the effects queue before
            // discard hooks run.
            cardManager.PlayAnyCard(cardStateSpellCastCopy, out _, selfTargetRecast, dropLocationRecast, true, false,
                true, null, null, roomStateSpellCast.GetRoomIndex());
            yield return combatManager.ManuallyProcessEffectsQueue();
        }

        // Only the card is set here; the traits receive the other parameters at their defaults.
        var discardCardParams = new CardManager.DiscardCardParams
        {
            discardCard = cardStateSpellCastCopy
        };
        foreach (var traitState in cardStateSpellCastCopy.GetTraitStates())
        {
            traitState.OnCardDiscarded(discardCardParams, coreGameManagers);
        }

        // Closes the simulated draw, play and discard cycle for the room's card modifiers.
        roomStateSpellCast.UpdateCardManagerRoomStateModifiers(cardStateSpellCastCopy, coreGameManagers,
            IRoomStateCardManagerModifier.CardAction.Discarded);
    }
}
