/*
 * Adds a status effect to an eligible monster already in the selected room or, when none
 * qualifies, spawns the configured character at the room's first monster point with that status.
 * GetStatusEffectTargets settles which path applies, and CanSpawnMonster, TestEffect and
 * ApplyEffect all reach the same answer through it. IsEffectFromMonsterDeath lets a spawn go ahead
 * in a full room when the effect fires from an unrevivable monster dying in that room; that
 * monster is pulled off its spawn point to make space. Setup must run before any target check,
 * because without the cached effect data no targets are found and the spawn path is assumed.
 * Whichever character receives the status is stored in spawnedMonster for GetSpawnedMonster.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Units")]
public sealed class CardEffectSpawnMonsterOrAddStatusEffect : CardEffectBase, ICardEffectMonsterSpawner, ICardEffectKeywordParamIntFormatTooltip
{
    /// <summary>
    /// Nothing in this class reassigns it after initialization, so a failed effect always reports
    /// the room-full error.
    /// </summary>
    private CommonSelectionBehavior.SelectionError selectionError = CommonSelectionBehavior.SelectionError.RoomFull;

    public override CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
    {
        get { return this.selectionError; }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Status Effect To Add", "If more than one provided, chooses one at random", null, false)
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCharacterData),
                new PropDescription("Character To Spawn", "If no valid targets for the Status Effect are present, this character will be spawned instead (with the Status Effect)", null, false)
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.DisallowStatusEffectStackModifiers),
                new PropDescription("Disallow Status Effect Stack Modifiers", "Ignore bonus stack count effects from Traits and Relics", null, false)
            }
        };
    }

    /// <summary>
    /// Cached by Setup; GetStatusEffectTargets reads the target subtype filter from it and finds no
    /// targets while it is null.
    /// </summary>
    private CardEffectData effectData;

    public override void Setup(CardEffectState cardEffectState)
    {
        this.effectData = cardEffectState.GetSourceCardEffectData();
    }

    /// <summary>
    /// Stays null until ApplyEffect first gives the status to a character, whether that character
    /// already existed or was just spawned.
    /// </summary>
    private WeakRef<CharacterState> spawnedMonster;

    /// <summary>
    /// True exactly when no existing monster can take the status, meaning ApplyEffect would spawn;
    /// room capacity is not checked here.
    /// </summary>
    public bool CanSpawnMonster(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        using (LansaLix.GenericPools.GetList(out List<CharacterState> list))
        {
            return !this.GetStatusEffectTargets(cardEffectParams, coreGameManagers, ref list);
        }
    }

    public CharacterState GetSpawnedMonster()
    {
        if (this.spawnedMonster == null)
        {
            return null;
        }
        return this.spawnedMonster.Ref;
    }

    /// <summary>
    /// Uses the count of the first listed status, so statuses of {A x3, B x5} give 3; an empty or
    /// missing list gives 1.
    /// </summary>
    public int GetCardRallyTriggerCount(CardEffectState cardEffectState)
    {
        StatusEffectStackData[] paramStatusEffects = cardEffectState.GetSourceCardEffectData().GetParamStatusEffects();
        if (paramStatusEffects == null || paramStatusEffects.Length == 0)
        {
            return 1;
        }
        return paramStatusEffects[0].count;
    }

    /// <summary>
    /// Succeeds when an existing target can take the status; otherwise needs a free spawn slot, or
    /// a dying monster in this room whose place can be taken.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (selectedRoom == null || selectedRoom.GetIsPyreRoom())
        {
            return false;
        }
        using (LansaLix.GenericPools.GetList(out List<CharacterState> list))
        {
            if (this.GetStatusEffectTargets(cardEffectParams, coreGameManagers, ref list))
            {
                return true;
            }
            SpawnPoint monsterPoint = selectedRoom.GetMonsterPoint(0);
            CardState playedCard = cardEffectParams.playedCard;
            // Size comes from the played card; without one it comes from the parameter character,
            // and with neither it falls back to 1.
            int size = (playedCard == null) ? ((object)cardEffectState.GetParamCharacterData() == null ? 1 : cardEffectState.GetParamCharacterData().GetSize()) : playedCard.GetSize(false);
            // Checked against monster point 0, the same slot ApplyEffect spawns into.
            bool flag = coreGameManagers.GetMonsterManager().GetCanSpawnMonster(selectedRoom.GetRoomIndex(), monsterPoint, size, true, false);
            if (!flag)
            {
                CharacterState characterState;
                flag = this.IsEffectFromMonsterDeath(cardEffectParams, coreGameManagers, out characterState);
            }
            return flag;
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        // Also covers spawning into an existing monster: a disabled or summon-blocked room ends
        // the effect on either path.
        if (!(selectedRoom != null && selectedRoom.IsRoomEnabled() && !selectedRoom.IsRoomSummonBlocked(relicManager)))
        {
            yield break;
        }
        // A null result means there is no status to give, so neither adding nor spawning happens.
        StatusEffectStackData statusStack = CardEffectAddStatusEffect.GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers, false);
        if (statusStack == null)
        {
            yield break;
        }
        int stackCount = statusStack.count;
        bool allowStackModifiers = !cardEffectState.GetDisallowStatusEffectStackModifiers();
        CharacterData paramCharacterData = cardEffectState.GetParamCharacterData();
        // Relic spawn bonuses scale the stacks rather than the number of units: a status of 3
        // stacks with relics turning 1 spawn into 2 gives 6 stacks, on either path.
        int unitSpawnCountModifiedByRelics = relicManager.GetUnitSpawnCountModifiedByRelics(paramCharacterData, 1, Team.Type.Monsters);
        if (unitSpawnCountModifiedByRelics > 1)
        {
            stackCount *= unitSpawnCountModifiedByRelics;
        }
        CharacterState spawnedCharacter = null;
        using (LansaLix.GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams))
        {
            // Passed as the spawn callback, so a newly created monster gets the same status and
            // stack count and is recorded as the spawned monster.
            Action<CharacterState> action = delegate(CharacterState character)
            {
                this.spawnedMonster = character;
                character.AddStatusEffect(statusStack.statusId, stackCount, addStatusEffectParams, null, allowStackModifiers, false, true, false, false);
            };
            // Filled before either path uses it. CreateMonsterState is awaited inside this using
            // block, so the pooled params that the callback captures are still held while the
            // spawn runs.
            addStatusEffectParams.ApplyEffectParams<CardEffectSpawnMonsterOrAddStatusEffect>(cardEffectState, cardEffectParams);
            using (LansaLix.GenericPools.GetList(out List<CharacterState> list))
            {
                if (this.GetStatusEffectTargets(cardEffectParams, coreGameManagers, ref list))
                {
                    // Only the first surviving candidate gets the status; the filtering loop
                    // removes entries from the back, which keeps the room's list order.
                    spawnedCharacter = list[0];
                    spawnedCharacter.AddStatusEffect(statusStack.statusId, stackCount, addStatusEffectParams, null, allowStackModifiers, false, true, false, false);
                    this.spawnedMonster = spawnedCharacter;
                    // Room spawn modifiers run for the existing unit with the false flag and then
                    // the true flag, as if it had spawned; yield break then skips the spawn path.
                    yield return monsterManager.TriggerTrainRoomAttachmentRoomStateSpawnModifiers(spawnedCharacter, false);
                    yield return monsterManager.TriggerTrainRoomAttachmentRoomStateSpawnModifiers(spawnedCharacter, true);
                    yield break;
                }
            }
            // Same size and slot rules as TestEffect, so the preview check and the real spawn
            // agree.
            SpawnPoint monsterPoint = selectedRoom.GetMonsterPoint(0);
            CardState playedCard = cardEffectParams.playedCard;
            int size;
            if (playedCard == null)
            {
                CharacterData characterData = cardEffectState.GetParamCharacterData();
                size = ((characterData != null) ? characterData.GetSize() : 1);
            }
            else
            {
                size = playedCard.GetSize(false);
            }
            if (!coreGameManagers.GetMonsterManager().GetCanSpawnMonster(selectedRoom.GetRoomIndex(), monsterPoint, size, true, false))
            {
                CharacterState characterState;
                // A full room without a qualifying dying monster ends the effect silently;
                // TestEffect would normally have rejected this case.
                if (!this.IsEffectFromMonsterDeath(cardEffectParams, coreGameManagers, out characterState))
                {
                    yield break;
                }
                // Records the dying monster's spawn point before removing it from that point,
                // which frees the slot for the new monster.
                characterState.SetLastKnownSpawnPoint();
                characterState.RemoveFromSpawnPoint();
            }
            // Spawns into the selected slot at monster point 0, with the callback applying the
            // status.
            yield return monsterManager.CreateMonsterState(paramCharacterData, null, selectedRoom.GetRoomIndex(), null, SpawnMode.SelectedSlot, monsterPoint, null, false, null, null, null, true, action, true, cardEffectParams.playedCard);
            // Waits for the combat spawn pause and then lets the room re-evaluate unit order,
            // because the new unit may have shifted positions.
            yield return CoreUtil.WaitForSecondsOrBreak(combatManager.ActiveTiming.CharacterSpawnPause, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectSpawnMonsterOrAddStatusEffect.cs", 184);
            yield return coreGameManagers.GetRoomManager().HandleRoomUnitOrderPossiblyChanged();
        }
        yield break;
    }

    /// <summary>
    /// Lists every configured status id, not only the one ApplyEffect ends up choosing.
    /// </summary>
    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        foreach (StatusEffectStackData statusEffectStackData in cardEffectState.GetSourceCardEffectData().GetParamStatusEffects())
        {
            outStatusIdList.Add(statusEffectStackData.statusId);
        }
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState)
    {
        return "CardEffectSpawnMonsterOrAddStatusEffect";
    }

    /// <summary>
    /// Fills targets with the monsters that can take the status and returns whether any remain; the
    /// list is expected to start empty.
    /// </summary>
    private bool GetStatusEffectTargets(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ref List<CharacterState> targets)
    {
        if (this.effectData == null)
        {
            return false;
        }
        SubtypeData targetCharacterSubtype = this.effectData.GetTargetCharacterSubtype();
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        // Pyre rooms, disabled rooms and summon-blocked rooms never give targets.
        if (selectedRoom == null || !selectedRoom.IsRoomEnabled() || selectedRoom.GetIsPyreRoom() || selectedRoom.IsRoomSummonBlocked(coreGameManagers.GetRelicManager()))
        {
            return false;
        }
        selectedRoom.AddCharactersToList(targets, Team.Type.Monsters, true, true);
        // Iterates backward so that RemoveAt does not shift entries that are still unvisited.
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            CharacterState characterState = targets[i];
            // Unrevivable dead units, bosses and the pyre heart are never eligible.
            if (characterState.IsDeadAndUnrevivable || characterState.IsAnyBoss() || characterState.IsPyreHeart())
            {
                targets.RemoveAt(i);
            }
            else if (targetCharacterSubtype != null && !targetCharacterSubtype.IsNone && !characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, targetCharacterSubtype))
            {
                targets.RemoveAt(i);
            }
        }
        return targets.Count > 0;
    }

    /// <summary>
    /// True only when the effect's dying character is a non-boss, non-pyre-heart monster that is
    /// unrevivably dead and stands in the selected room; on true, that character is returned
    /// through dyingCharacter.
    /// </summary>
    private bool IsEffectFromMonsterDeath(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, out CharacterState dyingCharacter)
    {
        dyingCharacter = null;
        RoomState selectedRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        if (selectedRoom == null)
        {
            return false;
        }
        CharacterState characterState = cardEffectParams.dyingCharacter;
        if (characterState == null || characterState.IsAnyBoss() || characterState.IsPyreHeart())
        {
            return false;
        }
        if (!characterState.IsDeadAndUnrevivable)
        {
            return false;
        }
        if (!characterState.GetTeamType().HasFlag(Team.Type.Monsters) || characterState.GetCurrentRoomIndex() != selectedRoom.GetRoomIndex())
        {
            return false;
        }
        dyingCharacter = characterState;
        return true;
    }
}
