/*
 * Damages characters on the opposite team when a character of the configured source team fires the
 * configured trigger. TestCharacterTriggerEffect applies the trigger and team match, the required
 * status effects, the PostAscension rule and the subtype check. It then collects targets in the
 * character's room into the shared _targets list and passes only if that list is non-empty.
 * ApplyCharacterTriggerEffect copies that list and damages each entry in turn, so the test must
 * run just before the apply for the targets to be current. GetStatusEffects and GetTrigger expose
 * the configured values through the implemented interfaces.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectDamageEnemyOnFriendlyTrigger : RelicEffectBase, ICharacterActionRelicEffect, ITriggerRelicEffect, IStatusEffectRelicEffect
{
    CharacterTriggerData.Trigger trigger;
    Team.Type sourceTeam;
    int damageAmount;
    /// <summary>
    /// Starts as an empty array, so the status check passes when nothing is configured.
    /// </summary>
    StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();
    TargetMode targetMode;
    /// <summary>
    /// Stays None until Initialize reads the configured subtype.
    /// </summary>
    SubtypeData subtypeData = SubtypeData.None;

    public override bool CanApplyInPreviewMode => true;
    public override bool CanShowNotifications => false;

    /// <summary>
    /// Filled by the test method and read by the apply coroutine. It is reused between calls, so
    /// each test clears it first.
    /// </summary>
    List<CharacterState> _targets = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger)] = new PropDescription("Trigger");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Damage Amount");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Character Subtype");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode)] = new PropDescription("Target Mode");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX");
        return propDescriptions;
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState character = relicEffectParams.characterState;
        if (relicEffectParams.trigger == trigger && character.GetTeamType() == sourceTeam)
        {
            // Every listed status must be on the triggering character, and a single missing one
            // fails the test.
            foreach (StatusEffectStackData statusEffect in statusEffects)
            {
                if (!character.HasStatusEffect(statusEffect.statusId))
                {
                    return false;
                }
            }
            // On PostAscension, a living character passes only when paramInt is 1. A dead character
            // skips this check.
            if (trigger == CharacterTriggerData.Trigger.PostAscension && character.IsAlive && relicEffectParams.paramInt != 1)
            {
                return false;
            }
            if (!character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, subtypeData))
            {
                return false;
            }

            // Uses the room that owns the character's spawn point. If any link in that chain is
            // null, it falls back to the room manager's selected room.
            int roomIndex = character.GetSpawnPoint(true)?.GetRoomOwner().OrNull()?.GetRoomIndex() ?? coreGameManagers.GetRoomManager().GetSelectedRoom();

            // RandomInRoom only raises an assertion here, and target collection below still runs
            // with that mode.
            if (targetMode == TargetMode.RandomInRoom)
            {
                Log.Assert(false, LogGroups.Gameplay, "RelicEffectDamageEnemyOnFriendlyTrigger currently doesn't support targetMode that uses randomness");
            }
            

            // Collects characters of the team opposite the source team, with the Both health
            // filter and in testing mode.
            TargetHelper.CollectTargetsData targetData = new TargetHelper.CollectTargetsData
            {
                targetMode = targetMode,
                targetModeHealthFilter = CardEffectData.HealthFilter.Both,
                targetTeamType = Team.GetOppositeTeam(sourceTeam),
                roomIndex = roomIndex,
                inCombat = false,
                isTesting = true
            };

            _targets.Clear();
            TargetHelper.CollectTargets(targetData, coreGameManagers, ref _targets);

            return _targets.Count > 0;
        }
        return false;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Iterates a copy, because a new test call during the yields below would clear and refill
        // _targets.
        var targets = new List<CharacterState>(_targets);

        foreach (CharacterState target in targets)
        {
            NotifyRelicTriggered(relicEffectParams.relicManager, target);

            // The damage is passed as configured, without Mathf.Abs.
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                relicState = _srcRelicState,
                appliedVfx = _srcRelicEffectData.GetAppliedVfx()
            });
        }
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        trigger = relicEffectData.GetParamTrigger();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        damageAmount = relicEffectData.GetParamInt();
        statusEffects = relicEffectData.GetParamStatusEffects();
        subtypeData = relicEffectData.GetParamCharacterSubtype();
        targetMode = relicEffectData.GetTargetMode();
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        return statusEffects;
    }

    public CharacterTriggerData.Trigger GetTrigger()
    {
        return trigger;
    }

    public bool HideTriggerTooltip()
    {
        return false;
    }
}
