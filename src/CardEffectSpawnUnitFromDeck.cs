/*
 * Spawns a unit drawn at random from the player's own unit cards: any non-champion spawner card in
 * hand, in the draw pile, or in the discard pile (outside standby) whose character matches the
 * target subtype. TestEffect builds the candidate list in toProcessCards and checks room capacity.
 * ApplyEffect then shuffles that list and spawns its first card, so TestEffect must run first and
 * leave at least one candidate. After the spawn, every other unit in the room gets a
 * CardMonsterPlayed trigger, and the card is discarded as played and made drawable again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Units")]
public sealed class CardEffectSpawnUnitFromDeck : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override bool CanApplyInPreviewMode
    {
        get { return false; }
    }

    /// <summary>
    /// A None requirement matches every card, even one with no spawn character; otherwise one of
    /// the spawned character's subtypes must equal the required subtype.
    /// </summary>
    public static bool CardSpawnsSubtype(CardState card, SubtypeData required)
    {
        if (required.IsNone)
        {
            return true;
        }
        CharacterData spawnCharacterData = card.GetSpawnCharacterData();
        if (spawnCharacterData == null)
        {
            return false;
        }
        foreach (SubtypeData subtypeData in spawnCharacterData.GetSubtypes())
        {
            if (subtypeData == required)
            {
                return true;
            }
        }
        return false;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        // Cleared first so candidates from an earlier test do not carry over into this one.
        this.toProcessCards.Clear();
        SubtypeData targetCharacterSubtype = cardEffectState.GetTargetCharacterSubtype();
        foreach (CardState cardState in cardManager.GetHand(false))
        {
            if (cardState.IsSpawnerCard() && !cardState.IsChampionCard() && CardEffectSpawnUnitFromDeck.CardSpawnsSubtype(cardState, targetCharacterSubtype))
            {
                this.toProcessCards.Add(cardState);
            }
        }
        foreach (CardState cardState in cardManager.GetDrawPile(false))
        {
            if (cardState.IsSpawnerCard() && !cardState.IsChampionCard() && CardEffectSpawnUnitFromDeck.CardSpawnsSubtype(cardState, targetCharacterSubtype))
            {
                this.toProcessCards.Add(cardState);
            }
        }
        foreach (CardState cardState in cardManager.GetDiscardPile(false))
        {
            // Discarded cards sitting in the standby pile are not offered as candidates.
            if (cardState.IsSpawnerCard() && !cardState.IsChampionCard() && !cardManager.IsCardInStandByPile(cardState) && CardEffectSpawnUnitFromDeck.CardSpawnsSubtype(cardState, targetCharacterSubtype))
            {
                this.toProcessCards.Add(cardState);
            }
        }
        if (this.toProcessCards.Count <= 0)
        {
            Log.Info(LogGroups.Gameplay, "Could not find a unit card to spawn for CardEffectSpawnUnitFromDeck", LogOptions.None);
            return false;
        }
        CardState playedCard = cardEffectParams.playedCard;
        int size = (playedCard == null) ? ((object)cardEffectState.GetParamCharacterData() == null ? 1 : cardEffectState.GetParamCharacterData().GetSize()) : playedCard.GetSize(false);
        // The capacity check uses the played card's size, or the parameter character's size, or 1,
        // not the size of the unit that will be picked.
        return coreGameManagers.GetMonsterManager().GetCanSpawnMonster(cardEffectParams.selectedRoom, cardEffectParams.dropLocation, size, false, false);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CharacterState characterState = null;
        CardManager cardManager = coreGameManagers.GetCardManager();
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (selectedRoom == null)
        {
            Log.Warning(LogGroups.Gameplay, "Could not find a room to use for spawning unit in CardEffectSpawnUnitFromDeck", LogOptions.None);
            yield break;
        }
        // Shuffling with the card-draw RNG stream and taking the first card makes the pick random
        // across all candidates.
        this.toProcessCards.Shuffle(RngId.CardDraw);
        CardState spawnedUnitCard = this.toProcessCards[0];
        // The callback captures the spawned unit; if it stays null the spawn failed and the effect
        // stops, leaving the card where it was.
        yield return coreGameManagers.GetMonsterManager().CreateMonsterState(spawnedUnitCard.GetSpawnCharacterData(), spawnedUnitCard, selectedRoom.GetRoomIndex(), delegate(CharacterState spawnedCharacter)
        {
            characterState = spawnedCharacter;
        }, SpawnMode.FrontSlot, null, null, false, null, null, null, false, null, true, cardEffectParams.playedCard);
        if (characterState == null)
        {
            yield break;
        }
        using (LansaLix.GenericPools.GetList(out List<CharacterState> list))
        {
            RoomState currentRoom = characterState.GetCurrentRoom(false);
            if (currentRoom != null)
            {
                // Includes both teams, and the new unit is skipped below, so only the units
                // already in the room react to the monster being played.
                currentRoom.AddCharactersToList(list, Team.Type.Heroes | Team.Type.Monsters, false, true);
                foreach (CharacterState unitInRoom in list)
                {
                    if (unitInRoom != characterState)
                    {
                        coreGameManagers.GetCombatManager().QueueTrigger(unitInRoom, CharacterTriggerData.Trigger.CardMonsterPlayed, null, true, true, null, 1, null);
                    }
                }
            }
            // Discarded as a played card linked to the summoned unit, and then flagged drawable
            // again.
            yield return cardManager.DiscardCard(new CardManager.DiscardCardParams
            {
                discardCard = spawnedUnitCard,
                wasPlayed = true,
                characterSummoned = characterState
            }, false);
            cardManager.SetCardIsDrawable(spawnedUnitCard, true);
        }
        yield break;
    }

    private List<CardState> toProcessCards = new List<CardState>();
}
