/*
 * At the start of a battle, picks a random unit-spawning card from the draw pile, summons its
 * character into a configured room and then discards the card as played. TestEffectStartOfBattle
 * checks the room index and fills the shared fields, and ApplyEffectStartOfBattle reads them, so
 * the test must run before the apply on the same instance. The chosen card is flagged not drawable
 * while the summon runs, and the flag is restored whether the summon fails or succeeds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// Relic giving class that spawns a random unit from the player's deck and puts it in a specified room.
/// </summary>
public sealed class RelicEffectSpawnUnitFromDeck : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName( RelicEffectFieldNames.ParamInt ), new PropDescription( "Room Index", "" ) }
        };
    }
    
    public bool TestEffectStartOfBattle( RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        // The room index is read on every test rather than in Initialize; valid values run from 0
        // to one less than the room count, e.g. with 3 rooms only 0, 1 and 2 pass.
        roomIndex = _srcRelicEffectData.GetParamInt();
        if (roomIndex < 0 || roomIndex >= coreGameManagers.GetRoomManager().GetNumRooms()) {
            Log.Error( LogGroups.Gameplay, "Invalid room index for spawning units - " + _srcRelicData.GetName());
            return false;
        }
        
        // The candidate list is kept between battles, so it is emptied before this pass collects
        // spawner cards from the current draw pile.
        toProcessCards.Clear();
        IReadOnlyList<CardState> currentDeckCards = coreGameManagers.GetCardManager().GetDrawPile( false );
        foreach ( CardState card in currentDeckCards ) {
            if (card.IsSpawnerCard()) {
                toProcessCards.Add(card);
            }
        }
        
        if (toProcessCards.Count <= 0) {
            Log.Info( LogGroups.Gameplay, "Could not find a unit card to spawn for blessing - " + _srcRelicData.GetName() );
            return false;
        }
        
        return true;
    }
    public IEnumerator ApplyEffectStartOfBattle( RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers ) {
        CardManager cardManager = coreGameManagers.GetCardManager();
        // The room must be selected so that any resulting AOE/group targeting creates spell effect overlays etc correctly
        yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(roomIndex, false  );
        // Shuffling with the card-draw random stream and taking index 0 gives a random pick; the
        // list is not empty here, because the test returns false when it is.
        toProcessCards.Shuffle(RngId.CardDraw);
        CardState targetCard = toProcessCards[0];
        cardManager.SetCardIsDrawable(targetCard, false);
        CharacterState summonedUnit = null;
        yield return coreGameManagers.GetMonsterManager().CreateMonsterState(targetCard.GetSpawnCharacterData(), targetCard, roomIndex, (CharacterState spawnedCharacter) => {
            summonedUnit = spawnedCharacter;
        }, SpawnMode.FrontSlot);
        // If no character was created, the card is made drawable again and nothing is corrupted or
        // discarded.
        if (summonedUnit == null) {
            cardManager.SetCardIsDrawable(targetCard, true);
            yield break;
        }
        
        // Trait Corrupt special handling
        if (targetCard.HasTrait(typeof(CardTraitCorruptState))) {
            RoomState room = coreGameManagers.GetRoomManager().GetRoom(roomIndex);
            int increaseAmount = coreGameManagers.GetSaveManager().GetNumCorruptionAddedPerTraitCorrupt();
            int preCorrupt = room.GetCurrentCorruption();
            
            // Corruption rises by the per-trait amount, e.g. 2 current plus 3 added gives 5, which
            // is passed along with the room's maximum.
            int newCorruption = preCorrupt + increaseAmount;
            yield return room.AdjustCorruption( coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), newCorruption, room.GetMaxCorruption(), false );
        }
        
        //Do some minor UI notifications
        summonedUnit.ShowNotification(string.Empty, PopupNotificationUI.Source.General, _srcRelicState);
        
        //Discard the card
        yield return cardManager.DiscardCard(new CardManager.DiscardCardParams {
            discardCard = targetCard,
            wasPlayed = true,
            characterSummoned = summonedUnit,
        });
        cardManager.SetCardIsDrawable(targetCard, true);
    }
    
    private List<CardState> toProcessCards = new List<CardState>();
     
    private int roomIndex;
}
