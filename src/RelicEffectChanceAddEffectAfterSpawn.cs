/*
 * After a unit spawns, applies a list of card effects to it with a percent chance.
 * TestCharacterTriggerEffect filters on the AfterSpawnEnchant trigger, destroyed state, team,
 * subtype, the untouchable status, excluded subtypes and an optional once-per-room limit. It then
 * rolls the chance and asks the combat manager whether the effects can apply.
 * ApplyCharacterTriggerEffect marks the room, applies the effects, notifies from the completion
 * callback and removes dead characters. The per-room flags stay set across turns and are cleared
 * only at end of combat.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectChanceAddEffectAfterSpawn : RelicEffectBase, ICharacterActionRelicEffect, IStatusEffectRelicEffect, ITurnPhaseEndOfCombatRelicEffect
{
	private int _percentChance;
	private Team.Type _targetTeam = Team.Type.None;
	private SubtypeData _characterSubtype = SubtypeData.None;
	/// <summary>
	/// Any subtype listed here blocks the effect, even when the unit matches _characterSubtype.
	/// </summary>
	private SubtypeData[] _excludeCharacterSubtypes = Array.Empty<SubtypeData>();
    /// <summary>
    /// One flag per room index from 0 to 3; indexes outside that range are never recorded and never
    /// count as triggered.
    /// </summary>
    private bool[] _triggeredInRoom = new bool[4];
    private RoomRestriction _restriction = RoomRestriction.None;
    private List<CardEffectState> _effects = new List<CardEffectState>();

	public override bool CanShowNotifications => false;
    /// <summary>
    /// Only a 100 percent chance needs no roll, so only then is the effect allowed in preview mode.
    /// </summary>
    public override bool CanApplyInPreviewMode => _percentChance == 100;

    public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Percent Chance"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Room Restriction", "Special case handling for triggering by room per turn", typeof(RoomRestriction)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Character Subtype"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Exclude Character Subtypes"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects)] = new PropDescription("Card Effects")
		};
	}
	
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		
		_percentChance = relicEffectData.GetParamInt();
		_targetTeam = relicEffectData.GetParamSourceTeam();
		_characterSubtype = relicEffectData.GetParamCharacterSubtype();
        _excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
        // Read from the ParamInt2 slot and cast; any value other than OncePerRoom falls to the
        // default case and acts like None.
        _restriction = (RoomRestriction)relicEffectData.GetParamInt2();

        // Each effect data is wrapped in its own CardEffectState once here, and these states are
        // reused for every test and apply.
        foreach (CardEffectData cardEffectData in relicEffectData.GetParamCardEffectData())
        {
            var cardEffectState = new CardEffectState();
            cardEffectState.Setup(cardEffectData);
            _effects.Add(cardEffectState);
        }
    }

	public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if(relicEffectParams.trigger != CharacterTriggerData.Trigger.AfterSpawnEnchant)
		{
			return false;
		}

		CharacterState characterState = relicEffectParams.characterState;
        if(characterState.IsDestroyed)
        {
            return false;
        }

        if (characterState.GetTeamType() != _targetTeam)
        {
            return false;
        }
        
        if(!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, _characterSubtype))
        {
            return false;
        }

        // A unit with the "untouchable" status never receives these effects.
        if(characterState.HasStatusEffect("untouchable"))
        {
            return false;
        }

        foreach(var excludeSubtype in _excludeCharacterSubtypes)
        {
            if (characterState.GetHasSubtype(excludeSubtype))
            {
                return false;
            }
        }

        // The room index comes from the owner of the unit's spawn point and is -1 if any link is
        // missing; -1 never counts as triggered, so the once-per-room limit does not hold back
        // units without a room.
        int roomIndex = GameObjectUtil.OrNull(characterState.GetSpawnPoint(false)?.GetRoomOwner())?.GetRoomIndex() ?? -1;

        switch (_restriction)
        {
            case RoomRestriction.OncePerRoom:
                if (HasTriggeredInRoom(roomIndex))
                {
                    return false;
                }
                break;

            case RoomRestriction.None:
            default:
                break;
        }

        // Placed after room restrictions to avoid triggering the RNG unless necessary
        bool percentCheck = _percentChance == 100 || RandomManager.Range(0, 100, RngId.Battle) < _percentChance;
        if (!percentCheck)
        {
            return false;
        }

        // The final check runs the effects in test mode against the spawned unit; its result is
        // the answer.
        var effectTestResult = coreGameManagers.GetCombatManager().TestEffects(_effects, roomIndex, null, characterState, null, null, null, out _, false, null);
        return effectTestResult;
	}
	
	public System.Collections.IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CharacterState characterState = relicEffectParams.characterState;
		CombatManager combatManager = coreGameManagers.GetCombatManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        // Worked out the same way as in the test, so the same room flag gets marked.
        int roomIndex = GameObjectUtil.OrNull(characterState.GetSpawnPoint(false)?.GetRoomOwner())?.GetRoomIndex() ?? -1;

        switch (_restriction)
        {
            case RoomRestriction.OncePerRoom:
                // The room is marked here, not in the test, so a test that passes without a
                // following apply does not use up the room.
                TriggerInRoom(roomIndex);
                break;

            case RoomRestriction.None:
            default:
                break;
        }

		yield return combatManager.ApplyEffects(_effects, roomIndex, null, false,
			_srcRelicState, characterState, null, true, null, null,
			delegate(CharacterState c, List<CharacterState> d)
			{
				// The trigger notification is sent from the completion callback of ApplyEffects.
				return OnEffectsApplied(relicManager, characterState);
			});
		
		// Runs after all effects, removing any characters left dead.
		yield return combatManager.RemoveDeadCharacters();
	}
	
	private System.Collections.IEnumerator OnEffectsApplied(RelicManager relicManager, CharacterState characterState)
	{
		NotifyRelicTriggered(relicManager, characterState);
		
		yield break;
	}

	/// <summary>
	/// Gathers the status effect stacks of all configured effects into one array, in effect order.
	/// </summary>
	public StatusEffectStackData[] GetStatusEffects()
	{
		List<StatusEffectStackData> statusEffects = new List<StatusEffectStackData>();
		foreach(var effect in _effects)
		{
			foreach(StatusEffectStackData data in effect.GetParamStatusEffectStackData())
			{
				statusEffects.Add(data);
			}
		}
		return statusEffects.ToArray();
	}

    public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always accepted, so the room flags are reset at the end of every combat.
        return true;
    }

    public System.Collections.IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        ClearRoomTriggers();

        yield break;
    }

    private void ClearRoomTriggers()
    {
        Array.Clear(_triggeredInRoom, 0, _triggeredInRoom.Length);
    }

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

    public enum RoomRestriction
    {
        None,
        OncePerRoom
    }
}
