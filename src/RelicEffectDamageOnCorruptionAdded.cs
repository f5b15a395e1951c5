/*
 * When corruption is added, damages characters chosen by the configured team and target mode in
 * the room the params name. There is no test step. ApplyCorruptionAddedEffect collects its own
 * targets on each call, then for each one notifies the relic manager, selects that target's room
 * and applies the configured damage with this relic's VFX.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectDamageOnCorruptionAdded : RelicEffectBase, ICorruptionRelicEffect
{
    int damageAmount;
    Team.Type targetTeam;
    TargetMode targetMode;
    /// <summary>
    /// Reused across calls and cleared at the start of every apply.
    /// </summary>
    List<CharacterState> targets = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Damage Amount");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode)] = new PropDescription("Target Mode");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        damageAmount = relicEffectData.GetParamInt();
        // A None team means both Heroes and Monsters are targeted.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None ? relicEffectData.GetParamSourceTeam() : (Team.Type.Heroes | Team.Type.Monsters);
        targetMode = relicEffectData.GetTargetMode();
    }

    public override bool CanApplyInPreviewMode => true;

    public IEnumerator ApplyCorruptionAddedEffect(CorruptionRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        targets.Clear();

        // No isTesting value is set here, so that field keeps its default.
        TargetHelper.CollectTargetsData targetData = new TargetHelper.CollectTargetsData
        {
            targetMode = targetMode,
            targetModeHealthFilter = CardEffectData.HealthFilter.Both,
            targetTeamType = targetTeam,
            roomIndex = relicEffectParams.roomIndex,
            inCombat = false
        };
        TargetHelper.CollectTargets(targetData, coreGameManagers, ref targets);

        // Iterates the field itself, so it must not be refilled while these yields run.
        foreach (CharacterState target in targets)
        {
            NotifyRelicTriggered(relicEffectParams.relicManager, target);

            // Selects each target's room before the damage to that target is applied.
            yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(target.GetCurrentRoomIndex());

            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                relicState = _srcRelicState,
                appliedVfx = _srcRelicEffectData.GetAppliedVfx()
            });
        }
    }
}
