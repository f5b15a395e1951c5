/*
 * Turns healing on the source team into damage on the opposing team. When a source-team character
 * with a spawn point is healed, the front character of the opposite team in the same room takes
 * the heal amount times a configured multiplier. The test method fills _targets and the apply
 * coroutine copies and damages them, so the two must run as a pair.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectDamageEnemyOnHeal : RelicEffectBase, ICharacterActionRelicEffect
{
    Team.Type _sourceTeam;
    int _healToDamageMultiplier;
    /// <summary>
    /// Shared between the test and apply calls, and cleared at the start of each test.
    /// </summary>
    List<CharacterState> _targets = new List<CharacterState>();

    public override bool CanApplyInPreviewMode => true;

    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Heal To Damage Multiplier");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        _sourceTeam = relicEffectData.GetParamSourceTeam();
        _healToDamageMultiplier = relicEffectData.GetParamInt();
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams.trigger != CharacterTriggerData.Trigger.OnHeal || relicEffectParams.characterState.GetTeamType() != _sourceTeam)
        {
            return false;
        }

        // A healed character without a spawn point fails here, before its room is looked up.
        if(relicEffectParams.characterState.GetSpawnPoint() == null)
        {
            return false;
        }

        int roomIndex = relicEffectParams.characterState.GetCurrentRoom().GetRoomIndex();

        // Dead characters are ignored, and only the front of the room on the opposite team is
        // collected.
        TargetHelper.CollectTargetsData targetData = new TargetHelper.CollectTargetsData
        {
            targetMode = TargetMode.FrontInRoom,
            targetModeHealthFilter = CardEffectData.HealthFilter.Both,
            targetTeamType = Team.GetOppositeTeam(_sourceTeam),
            roomIndex = roomIndex,
            inCombat = false,
            ignoreDead = true,
            isTesting = true
        };

        _targets.Clear();
        TargetHelper.CollectTargets(targetData, coreGameManagers, ref _targets);

        return _targets.Count > 0;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Iterates a copy so that a later test call during the yields cannot change the list
        // mid-loop.
        var targets = new List<CharacterState>(_targets);

        foreach (CharacterState target in targets)
        {
            NotifyRelicTriggered(relicEffectParams.relicManager, target);

            // paramInt is passed to CalculateDamage as the heal amount.
            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(CalculateDamage(relicEffectParams.paramInt), target, new CombatManager.ApplyDamageToTargetParameters
            {
                relicState = _srcRelicState,
                appliedVfx = _srcRelicEffectData.GetAppliedVfx()
            });
        }
    }

    private int CalculateDamage(int healAmount)
    {
        // Example: a heal of 4 with a multiplier of 2 deals 8, and a multiplier of 0 deals 0.
        return healAmount * _healToDamageMultiplier;
    }
}
