/*
 * Applies a configured list of card effects to a character when it spawns, with a percent chance.
 * The spawned character must match the target team and subtype, must not be untouchable and must
 * carry none of the excluded subtypes. Initialize reads the parameters and builds the effect
 * states once. TestCharacterTriggerEffect runs the filters, the room restriction and the roll,
 * then asks the combat manager whether the effects can apply. ApplyCharacterTriggerEffect marks
 * the room, applies the effects, notifies through a completion callback and removes dead
 * characters. Per-room flags are shared across spawns and are cleared only when the end-of-combat
 * phase runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectChanceAddEffectOnSpawn : RelicEffectBase, ICharacterActionRelicEffect, IRelicEffect, IStatusEffectRelicEffect, ITurnPhaseEndOfCombatRelicEffect
{
    public enum RoomRestriction
    {
        None,
        OncePerRoom
    }

    public override bool CanShowNotifications => false;
    /// <summary>
    /// Preview is allowed only at exactly 100 percent, the one case where the test skips the random
    /// roll.
    /// </summary>
    public override bool CanApplyInPreviewMode => this._percentChance == 100;

    private int _percentChance;
    private Team.Type _targetTeam;
    private RelicEffectChanceAddEffectOnSpawn.RoomRestriction _restriction;
    private SubtypeData _characterSubtype = SubtypeData.None;
    private SubtypeData[] _excludeCharacterSubtypes = Array.Empty<SubtypeData>();

    /// <summary>
    /// One flag per room index 0 to 3. Indexes outside that range are ignored when marking and read
    /// as not triggered, so OncePerRoom never limits a spawn whose room index is -1.
    /// </summary>
    private bool[] _triggeredInRoom = new bool[4];
    private List<CardEffectState> _effects = new List<CardEffectState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Percent Chance", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2), new PropDescription("Room Restriction", "Special case handling for triggering by room per turn", typeof(RoomRestriction)) },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Target Team", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype), new PropDescription("Character Subtype", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes), new PropDescription("Exclude Character Subtypes", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects), new PropDescription("Card Effects", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        _percentChance = relicEffectData.GetParamInt();
        _targetTeam = relicEffectData.GetParamSourceTeam();
        _characterSubtype = relicEffectData.GetParamCharacterSubtype();
        _excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
        // Only OncePerRoom has a case in the switches below, so any other stored value behaves
        // like None.
        _restriction = (RoomRestriction)relicEffectData.GetParamInt2();

        // Effect states are built once here and reused on every trigger; Initialize adds to the
        // existing list without clearing it.
        foreach (CardEffectData cardEffectData in relicEffectData.GetParamCardEffectData())
        {
            CardEffectState state = new CardEffectState();
            state.Setup(cardEffectData, null, null);
            _effects.Add(state);
        }
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams.trigger != CharacterTriggerData.Trigger.OnSpawn)
        {
            return false;
        }

        CharacterState characterState = relicEffectParams.characterState;

        // The filters run from cheapest to most specific, and any failure returns false before the
        // roll, so no Battle RNG value is drawn for characters that fail them.
        if (characterState.IsDestroyed)
        {
            return false;
        }

        if (characterState.GetTeamType() != _targetTeam)
        {
            return false;
        }

        if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, _characterSubtype))
        {
            return false;
        }
        
        if (characterState.HasStatusEffect("untouchable"))
        {
            return false;
        }
        
        foreach (SubtypeData excludeCharacterSubtype in _excludeCharacterSubtypes)
        {
            if (characterState.GetHasSubtype(excludeCharacterSubtype))
            {
                return false;
            }
        }

        // Falls back to -1 when the character has no spawn point or the spawn point has no room
        // owner.
        int roomIndex = GameObjectUtil.OrNull(characterState.GetSpawnPoint()?.GetRoomOwner())?.GetRoomIndex() ?? -1;

        switch (_restriction)
        {
            case RoomRestriction.OncePerRoom:
            {
                if (HasTriggeredInRoom(roomIndex))
                {
                    return false;
                }

                break;
            }
        }

        // At 100 the roll is skipped and 0 < 100 passes. At 30, a roll of 29 passes and a roll of
        // 30 fails. Because of &&, the combat manager's TestEffects runs only after a passing
        // roll.
        return (_percentChance != 100 ? RandomManager.Range(0, 100, RngId.Battle) : 0) < _percentChance &&
               coreGameManagers.GetCombatManager().TestEffects(_effects, roomIndex, null, characterState, null, null, null, out _, false);
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        CharacterState characterState = relicEffectParams.characterState;
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        // Recomputed the same way as in the test, so the room that is marked matches the room that
        // was checked.
        int roomIndex = GameObjectUtil.OrNull(characterState.GetSpawnPoint()?.GetRoomOwner())?.GetRoomIndex() ?? -1;

        switch (_restriction)
        {
            case RoomRestriction.OncePerRoom:
            {
                // The room is marked here, not in the test, so a passing test that is never
                // followed by an apply does not use up the room.
                TriggerInRoom(roomIndex);
                break;
            }
        }

        // Notification is passed as the completion callback, so it is raised from inside
        // ApplyEffects rather than after this yield.
        yield return combatManager.ApplyEffects(_effects, roomIndex, null, false, _srcRelicState, characterState, null, 
            true, null, null, (_, __) => OnEffectsApplied(relicManager, characterState), false, null, null, 1, null, false);
        // Clears out any characters the applied effects have killed.
        yield return combatManager.RemoveDeadCharacters(null, false, false);
    }

    private IEnumerator OnEffectsApplied(RelicManager relicManager, CharacterState characterState)
    {
        this.NotifyRelicTriggered(relicManager, characterState);
        yield break;
    }

    /// <summary>
    /// Flattens the status effect stacks of every configured effect into one array, keeping effect
    /// order.
    /// </summary>
    public StatusEffectStackData[] GetStatusEffects()
    {
        List<StatusEffectStackData> statusEffectStackData = new List<StatusEffectStackData>();

        foreach (CardEffectState cardEffectState in _effects)
        {
            foreach (StatusEffectStackData data in cardEffectState.GetParamStatusEffectStackData())
            {
                statusEffectStackData.Add(data);
            }
        }

        return statusEffectStackData.ToArray();
    }
    
    /// <summary>
    /// Always true, so the room flags are reset at the end of every combat.
    /// </summary>
    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        ClearRoomTriggers();
        yield break;
    }

    private void ClearRoomTriggers()
    {
        Array.Clear(_triggeredInRoom, 0, _triggeredInRoom.Length);
    }
    
    /// <summary>
    /// Out-of-range indexes, including -1, are dropped silently.
    /// </summary>
    private void TriggerInRoom(int roomIndex)
    {
        if (roomIndex >= 0 && roomIndex < _triggeredInRoom.Length)
        {
            _triggeredInRoom[roomIndex] = true;
        }
    }

    private bool HasTriggeredInRoom(int roomIndex)
    {
        return roomIndex >= 0 && roomIndex < _triggeredInRoom.Length && _triggeredInRoom[roomIndex];
    }
}
