/*
 * At end of turn, damages or heals every character in the given room that passes the filters. A
 * character passes if it is not the pyre heart and not untouchable. Unless the team param is None,
 * its team must also be included in that param. PopulateTargetsList rebuilds the shared allTargets
 * list; the test step uses it to report whether anything qualifies. The apply step rebuilds the
 * list again before walking it, so the targets reflect the room as it is at apply time. The int
 * param is the amount in both modes, and the bool param chooses between heal and damage.
 */
using System.Collections.Generic;
using System.Collections;

public sealed class RelicEffectDamageOrHealUnitsEndOfTurn : RelicEffectBase, ITurnPhaseEndOfTurnRelicEffect, IRelicEffect
{
    /// <summary>
    /// Reused across calls; each rebuild clears it first.
    /// </summary>
    private List<CharacterState> allTargets = new List<CharacterState>();
    private Team.Type teamTarget;
    private int healthDelta;
    private bool isHeal;

    public override bool CanApplyInPreviewMode => true;
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Source Team (NONE for ALL)") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("HP Delta") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Is Heal?") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx), new PropDescription("Applied VFX") },
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        this.teamTarget = relicEffectData.GetParamSourceTeam();
        this.healthDelta = relicEffectData.GetParamInt();
        this.isHeal = relicEffectData.GetParamBool();
    }

    private void PopulateTargetsList(RoomState roomState)
    {
        allTargets.Clear();

        // A null room leaves the list empty, so the test returns false. Both teams are gathered
        // here, and the team filter is applied below.
        roomState?.AddCharactersToList(allTargets, Team.Type.Heroes | Team.Type.Monsters, false, true);

        // Walks backwards so that RemoveAt never shifts entries that have not been visited yet.
        for (int i = allTargets.Count - 1; i >= 0; i--)
        {
            bool shouldRemove = false;

            shouldRemove |= allTargets[i].IsPyreHeart();
            shouldRemove |= allTargets[i].HasStatusEffect("untouchable");

            if (teamTarget != Team.Type.None)
            {
                // A param of Heroes keeps only heroes, while Heroes | Monsters keeps both.
                shouldRemove |= teamTarget.HasFlag(allTargets[i].GetTeamType()) == false;
            }

            if (shouldRemove)
            {
                allTargets.RemoveAt(i);
            }
        }
    }

    #region TestActivatedInTurnState
    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        PopulateTargetsList(relicEffectParams.roomState);

        return allTargets.Count > 0;
    }
    #endregion

    #region ApplyEffect
    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        PopulateTargetsList(relicEffectParams.roomState);

        foreach (CharacterState target in allTargets)
        {
            // Only destroyed characters are skipped here; the other filters were already applied
            // during the rebuild.
            if (target.IsDestroyed)
            {
                continue;
            }

            NotifyRelicTriggered(relicEffectParams.relicManager, target);

            // Each target's room is selected in the UI before its heal or hit, so targets are
            // shown one at a time.
            yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(target.GetCurrentRoomIndex());

            if (this.isHeal)
            {
                yield return target.ApplyHeal(this.healthDelta, true, null, this._srcRelicState, false, null);
            }
            else// Damage
            {
                yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(this.healthDelta, target, new CombatManager.ApplyDamageToTargetParameters
                {
                    relicState = this._srcRelicState,
                    appliedVfx = _srcRelicEffectData.GetAppliedVfx()
                });
            }
        }
    }
    #endregion
}
