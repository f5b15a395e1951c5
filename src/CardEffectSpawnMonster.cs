/*
 * Places monster units into the monster spawn points of the selected room. A unit goes at the slot
 * the player dropped the card on, at the front slot, or at the slot of a monster-team self target
 * that holds a spawn point. TestEffect checks whether the spawn can happen. ApplyEffect is a
 * coroutine that shifts existing units, spawns each unit through the monster manager, applies an
 * optional upgrade, moves equipment from the self target and then re-centers the room. The first
 * unit created by the latest run is kept in a weak reference that GetSpawnedMonster reads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Units")]
public sealed class CardEffectSpawnMonster : CardEffectBase, ICardEffectMonsterSpawner
{
    /// <summary>
    /// Set only when the first unit of an ApplyEffect run is created. It is not cleared at the
    /// start of a run, so a run that spawns nothing leaves the previous value in place.
    /// </summary>
    private WeakRef<CharacterState> spawnedMonster;

    /// <summary>
    /// Editor labels for the shared parameter fields: ParamInt is the spawn count per character
    /// data, and ParamBool turns off the use of the played card's state.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterData)] = new PropDescription(name: "Monster To Spawn"),
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamAdditionalCharacterData)] = new PropDescription(name: "Additional Monster To Spawn"),
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterDataPool)] = new PropDescription(name: "Monster To Spawn Pool"),
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription(name: "Num Additional Monsters To Spawn"),
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription(name: "Don't Copy Upgrades From Played Card", description: "In some cases, we don't want to copy upgrades from the played card (sometimes the unit that is creating this unit)."),
        [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription(name: "Card Upgrade")
    };

    /// <summary>
    /// Always true here; TestEffect does the real room and slot checks.
    /// </summary>
    public bool CanSpawnMonster(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    /// <summary>
    /// Returns null until a unit has been recorded; after that, whatever the weak reference yields.
    /// </summary>
    public CharacterState GetSpawnedMonster()
    {
        if (spawnedMonster != null)
        {
            return spawnedMonster.Ref;
        }

        return null;
    }

    /// <summary>
    /// A fixed count of 1 that does not depend on the effect state.
    /// </summary>
    public int GetCardRallyTriggerCount(CardEffectState cardEffectState)
    {
        return 1;
    }
    /// <summary>
    /// True only when the self target exists, its team flags include Monsters, the selected room
    /// resolves, and the self target reports a spawn point; the out value is that point, or null
    /// otherwise.
    /// </summary>
    private bool IsEffectFromMonsterDeath(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, out SpawnPoint spawnPoint)
    {
        spawnPoint = null;
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.GetTeamType().HasFlag(Team.Type.Monsters) && selectedRoom != null)
        {
            spawnPoint = cardEffectParams.selfTarget.GetSpawnPoint(true);
        }
        return spawnPoint != null;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // When the spawn comes from a monster on its own slot, the size check is skipped and only
        // the room's enabled and summon-blocked state matter.
        if(this.IsEffectFromMonsterDeath(cardEffectParams, coreGameManagers, out SpawnPoint _))
        {
          RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
          return selectedRoom == null || (selectedRoom.IsRoomEnabled() && !selectedRoom.IsRoomSummonBlocked(coreGameManagers.GetRelicManager()));
        }
        CardState parentCardState = cardEffectParams.playedCard;
        // The size is taken from the played card, then from the character data, and is 1 when
        // neither exists.
        int unitsToSpawn = parentCardState != null ? parentCardState.GetSize() : cardEffectState.GetParamCharacterData()?.GetSize() ?? 1;
        return coreGameManagers.GetMonsterManager().GetCanSpawnMonster(cardEffectParams.selectedRoom, cardEffectParams.dropLocation, unitsToSpawn, false, false);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();
        AllGameData allGameData = coreGameManagers.GetAllGameData();
        // A drop location means the player picked a slot. Otherwise the front slot is used. A death
        // spawn always switches to the selected slot below.
        SpawnMode spawnMode = cardEffectParams.dropLocation != null ? SpawnMode.SelectedSlot : SpawnMode.FrontSlot;

        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(roomManager);
        // With no resolvable room the coroutine ends before any slot changes and spawnedMonster
        // keeps its old value.
        if (selectedRoom == null)
        {
            yield break;
        }

        CardState parentCardState = cardEffectState.GetParentCardState();

        // For a monster card, the card spawn animation delay from balance data runs before any
        // slot is touched.
        if (parentCardState != null && parentCardState.GetCardType() == CardType.Monster)
        {
            float cardSpawnAnimationDelay = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().cardSpawnAnimationDelay;
            yield return CoreUtil.WaitForSecondsOrBreak(cardSpawnAnimationDelay);
        }

        int startingIndex = 0;
        // In FrontSlot mode the index stays 0 and only counts iterations.
        if (spawnMode == SpawnMode.SelectedSlot && cardEffectParams.dropLocation != null)
        {
            startingIndex = cardEffectParams.dropLocation.GetIndexInRoom();
        }

        bool isDead = false;

        int numSlotsToShift = 0;
        // The pooled list is returned when the using block ends, so the equipment must be moved
        // inside it.
        using (LansaLix.GenericPools.GetList(out List<CardState> equipmentToMove))
        {
            bool moveEquipment = false;
            if (this.IsEffectFromMonsterDeath(cardEffectParams, coreGameManagers, out SpawnPoint spawnPoint))
            {
                isDead = true;
                // Spawning starts from the self target's own slot.
                startingIndex = spawnPoint.GetIndexInRoom();

                int numSpawnPointsPerFloor = saveManager.GetNumSpawnPointsPerFloor(Team.Type.Monsters);
                // Records the units in the slots ahead of the starting slot before the shift, so
                // that counting the survivors afterwards gives the first slot behind them.
                using (LansaLix.GenericPools.GetList(out List<CharacterState> existingMonsters))
                {
                    // Cache existing monsters
                    for (int i = 0; i < startingIndex; ++i)
                    {
                        CharacterState existingMonster = selectedRoom.GetMonsterPoint(i).GetCharacterState();
                        if (existingMonster != null)
                        {
                            existingMonsters.Add(existingMonster);
                        }
                    }

                    // The returned count of shifted slots decides whether the room is re-centered
                    // before spawning.
                    numSlotsToShift = selectedRoom.ShiftSpawnPoints(Team.Type.Monsters, startingIndex);

                    // Get new starting index since there may be multiple monsters that are dead from the shift process
                    int newIndex = 0;
                    // Only the recorded units that are still present are counted, so units lost in
                    // the shift do not push the index. Example: starting slot 3 with units
                    // recorded in slots 0 and 2, both still present, gives newIndex 2.
                    for (int i = 0; i < numSpawnPointsPerFloor; ++i)
                    {
                        CharacterState existingMonster = selectedRoom.GetMonsterPoint(i).GetCharacterState();
                        if (existingMonster != null && existingMonsters.Contains(existingMonster))
                        {
                            ++newIndex;
                        }
                    }
                    // Keeps the index on the floor; with 4 slots per floor the largest value is 3.
                    startingIndex = Mathf.Clamp(newIndex, 0, numSpawnPointsPerFloor - 1);

                    spawnMode = SpawnMode.SelectedSlot;

                    CharacterState characterState = spawnPoint.GetCharacterState();
                    // A self target with 0 HP or less records its last spawn point and leaves it,
                    // which frees the slot. A self target with more HP stays.
                    if (characterState != null && characterState.GetHP() <= 0)
                    {
                        characterState.SetLastKnownSpawnPoint();
                        characterState.RemoveFromSpawnPoint();
                    }

                    // Cache the equipment we need to move
                    if (cardEffectParams.selfTarget != null)
                    {
                        // Equipment is gathered from the self target here, but it is only moved
                        // when moveEquipment is set inside the loop.
                        equipmentToMove.AddRange(cardEffectParams.selfTarget.GetEquipment());
                    }
                }
            }
            else if (cardEffectState.GetParentCardState() == null)
            {
                // Some things are spawned from alteruda, which don't use a parent card
                isDead = true;
            }

            // Re-centers the room before spawning only outside preview and only when slots were
            // shifted.
            if (!saveManager.PreviewMode && numSlotsToShift > 0)
            {
                yield return roomManager.GetRoomUI().CenterCharacters(selectedRoom, spawnPoint != null, false, true);
            }

            CharacterData characterData = cardEffectState.GetParamCharacterData();
            CharacterData additionalCharacterData = cardEffectState.GetParamAdditionalCharacterData();
            List<CharacterData> characterDataToSpawnPool = cardEffectState.GetParamCharacterDataPool();
            bool isAdditionalUnitDefined = additionalCharacterData != null;
            bool doesCharacterDataToSpawnPoolExist = characterDataToSpawnPool?.Count > 0;

            // A ParamInt below 1 counts as 1 before relics adjust it, and the additional count
            // uses the same ParamInt. Example: ParamInt 0 with no relic change and an additional
            // unit defined gives 1 + 1 = 2. If the room has 1 free point, totalSpawns is 1 and
            // only the primary unit spawns.
            int startingNumUnitsToSpawn = relicManager.GetUnitSpawnCountModifiedByRelics(characterData, Mathf.Max(cardEffectState.GetParamInt(), 1), Team.Type.Monsters);
            int additionalNumUnitsToSpawn = additionalCharacterData == null ? 0 : relicManager.GetUnitSpawnCountModifiedByRelics(additionalCharacterData, Mathf.Max(cardEffectState.GetParamInt(), 1), Team.Type.Monsters);
            int maxAllowedUnitSpawns = selectedRoom.GetRemainingSpawnPointCount(Team.Type.Monsters);
            int totalSpawns = Mathf.Min(startingNumUnitsToSpawn + additionalNumUnitsToSpawn, maxAllowedUnitSpawns);

            // Track if we've already spawned our "additional" monster(s), so we know when to start spawning our "default" monster(s)
            int normalMonstersSpawned = 0;
            // The floor size also bounds the loop, so a late starting slot yields fewer spawns
            // than totalSpawns.
            for (int i = startingIndex; i < startingIndex + totalSpawns && i < saveManager.GetNumSpawnPointsPerFloor(Team.Type.Monsters); ++i)
            {
                CharacterState newMonster = null;
                SpawnPoint monsterPoint = null;
                if (spawnMode == SpawnMode.SelectedSlot)
                {
                    monsterPoint = selectedRoom.GetMonsterPoint(i);
                    // A missing point skips this iteration without counting a spawn, and the index
                    // still advances past it.
                    if (monsterPoint == null)
                    {
                        continue;
                    }
                }

                bool dontCopyUpgradesFromCard = cardEffectState.GetParamBool();
                // The first spawn of an ordinary play uses the played card itself. Each later
                // spawn, and every spawn at a self target's slot, gets its own copy.
                CardState cardStateToUse = dontCopyUpgradesFromCard ? null : cardEffectParams.playedCard;
                if (cardStateToUse != null)
                {
                    if (normalMonstersSpawned > 0 || spawnPoint != null)
                    {
                        cardStateToUse = CardManager.CopyCardState(cardStateToUse, saveManager, allGameData, cardStatistics);
                    }

                    if (spawnPoint != null)
                    {
                        // Equipment moves only when a played card is in use and the spawn came
                        // from a self target's slot.
                        moveEquipment = true;
                    }
                }

                // Check if characterDataToSpawnPool exists. If so, randomly select chracterData from the pool
                CharacterData characterDataToSpawn = !doesCharacterDataToSpawnPoolExist ? characterData : characterDataToSpawnPool.RandomElement(RngId.Battle);

                // If additional monster(s) defined, only spawn the additional monsters
                if (isAdditionalUnitDefined && normalMonstersSpawned >= startingNumUnitsToSpawn)
                {
                    characterDataToSpawn = additionalCharacterData;
                }

                // If an existing card based on desired character data does not exist in our all game data offer, create a new one.
                if (cardStateToUse == null && characterDataToSpawn != null)
                {
                    // Takes the first spawner card whose spawn character ID matches and sets up a
                    // fresh card state for it. If none matches, the unit is created without a
                    // card.
                    foreach (CardData cardData in allGameData.GetAllCardData())
                    {
                        CharacterData cardDataSpawnCharacterData = cardData.GetSpawnCharacterData();
                        if (cardData != null && cardData.IsSpawnerCard() && cardData.GetSpawnCharacterData() != null && cardDataSpawnCharacterData != null && cardDataSpawnCharacterData.GetID() == characterDataToSpawn.GetID())
                        {
                            cardStateToUse = new();
                            cardStateToUse.Setup(cardData, saveManager, true, false);
                            break;
                        }
                    }
                }

                // When this is false, only the very first spawn of a living card play would use the
                // card's own spawn presentation; CreateMonsterState takes no such option, so it is unused.
                bool spawnVisuals = isDead || normalMonstersSpawned > 0 || cardStateToUse == null;
                // The callback is the only way to get the unit; newMonster stays null if none is
                // created, and then the upgrade, equipment and counting steps below are skipped.
                yield return monsterManager.CreateMonsterState(characterDataToSpawn, cardStateToUse, cardEffectParams.selectedRoom, (CharacterState a) => newMonster = a, spawnMode, monsterPoint, null, false,
                    originalCharacterData: null, startingStatusEffects: null, startingStatusEffectParams: null, afterCharacterSetup: null, expectToFindSpawnPoint: true, fromPlayedCard: cardEffectParams.playedCard);

                CardUpgradeData cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
                // The upgrade goes to the unit. Outside preview it is also added to the card's
                // temporary modifiers and the card text is refreshed, so the card matches the
                // unit.
                if (newMonster != null && cardUpgradeData != null)
                {
                    CardUpgradeState cardUpgradeState = new CardUpgradeState();
                    cardUpgradeState.Setup(cardUpgradeData, false, cardEffectParams.isFromHiddenTrigger);
                    yield return newMonster.ApplyCardUpgrade(cardUpgradeState, false, "", true, false, null, null, null, false);

                    if (cardStateToUse != null && !saveManager.PreviewMode)
                    {
                        cardStateToUse.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
                        cardStateToUse.UpdateCardBodyText();
                    }
                }

                // After spawning our new monster, move all the equipment from the existing monster to the new monster
                if (moveEquipment && newMonster != null)
                {
                    foreach (CardState equipmentToAdd in equipmentToMove)
                    {
                        CardState equipment = equipmentToAdd;
                        // When the combat manager reports a duplicate, that copy is attached
                        // instead of the original card.
                        if (coreGameManagers.GetCombatManager().DuplicateEquipmentCardIfNecessary(equipmentToAdd, out CardState duplicatedEquipment))
                        {
                            equipment = duplicatedEquipment;
                        }

                        yield return newMonster.AddEquipment(equipment, coreGameManagers, false);

                        if (!saveManager.PreviewMode)
                        {
                            // Outside preview, the equipment is placed in the standby pile, or its
                            // existing standby condition is replaced, with a condition tied to the
                            // new unit.
                            RemoveFromStandByCondition removeCondition = new RemoveFromStandByCondition(() => cardManager.CheckEquipmentRemoveFromStandByCondition(newMonster, equipment), null);
                            if (!cardManager.IsCardInStandByPile(equipment))
                            {
                                cardManager.MoveToStandByPile(equipment, false, false, removeCondition, null, HandUI.DiscardEffect.None, false);
                            }
                            else
                            {
                                cardManager.ChangeStandbyCondition(equipment, removeCondition);
                            }
                        }
                    }
                }

                if (newMonster != null)
                {
                    // Only the first unit created in this run is recorded.
                    if (normalMonstersSpawned == 0)
                    {
                        spawnedMonster = newMonster;
                    }

                    ++normalMonstersSpawned;
                }
            }

            if (!saveManager.PreviewMode)
            {
                // Re-center the new monster(s) and any monster pushed away from their position
                yield return roomManager.GetRoomUI().CenterCharacters(selectedRoom, spawnPoint != null, false, true);
            }
            else
            {
                // This allows us to preserve the spawn point "order" in the preview for spawns that occurred with a dead monster on the spawn point
                selectedRoom.ShiftSpawnPoints(Team.Type.Monsters, -1);
            }

            // Runs in both preview and normal mode once all spawns and slot changes are done.
            yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
        }
    }

    /// <summary>
    /// Builds the text from the primary character data only, using the parent card and the relic
    /// manager; the additional unit and the pool are ignored, and the result is empty when no
    /// character data is set.
    /// </summary>
    public override string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null)
    {
        CharacterData paramCharacterData = cardEffectState.GetParamCharacterData();
        if (paramCharacterData != null)
        {
            paramCharacterData.GetCharacterCardText(out var cardTextReplacementsFormattedString, cardEffectState.GetParentCardState(), relicManager, cardEffectState.SaveManager);
            return cardTextReplacementsFormattedString;
        }

        return string.Empty;
    }
}
