/*
 * Adds status effects to a set of characters when a moon-phase trigger fires and the current moon
 * phase matches a configured bitmask. Initialize copies the team, target mode, required subtype,
 * status list, camera flag and phase mask from the relic data. ApplyEffectMoonPhase checks the
 * phase, gathers targets through TargetHelper into a reused list, and walks them one by one. Each
 * target gets every configured status. Unless camera animation is turned off, the walk also
 * selects each target's room, notifies the relic and waits after each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddStatusEffectOnMoonPhase : RelicEffectBase, IMoonPhaseRelicEffect, IStatusEffectRelicEffect
{
    /// <summary>
    /// Every entry is added to each target with its own count; none is picked at random.
    /// </summary>
    private StatusEffectStackData[] statusEffects = Array.Empty<StatusEffectStackData>();
    private SubtypeData characterSubtype = SubtypeData.None;
    private Team.Type targetTeam;
    private TargetMode targetMode;
    private bool doNotAnimateCamera = false;
    /// <summary>
    /// Reused between triggers, so it is cleared before each collection.
    /// </summary>
    private List<CharacterState> targets = new List<CharacterState>();
    private int moonPhaseMask;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNames.ParamSourceTeam.GetFieldName()] = new PropDescription("Target Team");
        propDescriptions[RelicEffectFieldNames.ParamTargetMode.GetFieldName()] = new PropDescription("Target Mode");
        propDescriptions[RelicEffectFieldNames.ParamStatusEffects.GetFieldName()] = new PropDescription("Status Effects");
        propDescriptions[RelicEffectFieldNames.ParamCharacterSubtype.GetFieldName()] = new PropDescription("Required Subtype");
        propDescriptions[RelicEffectFieldNames.ParamBool.GetFieldName()] = new PropDescription("Do Not Animate?");
        propDescriptions[RelicEffectFieldNames.ParamInt2.GetFieldName()] = new PropDescription("Active Moon Phases", "Phases when status effect is applied", typeof(PlayerManager.MoonPhase));

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        // An unset team falls back to the combined Heroes and Monsters flags, so the relic then
        // targets both sides.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None
            ? relicEffectData.GetParamSourceTeam()
            : Team.Type.Heroes | Team.Type.Monsters;
        targetMode = relicEffectData.GetTargetMode();
        statusEffects = relicEffectData.GetParamStatusEffects();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        doNotAnimateCamera = relicEffectData.GetParamBool();
        moonPhaseMask = relicEffectData.GetParamInt2();
    }

    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Always passes; the moon-phase check happens inside ApplyEffectMoonPhase instead.
        return true;
    }

    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Ends without doing anything when the current phase is not in the mask.
        if (!coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(moonPhaseMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
            yield break;

        RoomManager roomManager = coreGameManagers.GetRoomManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        targets.Clear();
        TargetHelper.CollectTargetsData collectData = new TargetHelper.CollectTargetsData()
        {
            targetTeamType = targetTeam,
            targetMode = targetMode,
            targetSubtype = characterSubtype,
            targetModeHealthFilter = CardEffectData.HealthFilter.Both,
        };

        TargetHelper.CollectTargets(collectData, coreGameManagers, ref targets);

        foreach (var character in targets)
        {
            // Pyre heart targets are skipped even when the collection returns them.
            if (character.IsPyreHeart())
                continue;

            // With doNotAnimateCamera set, the room selection, the relic notification and the
            // post-fire wait are all skipped, so statuses land on every target without pauses.
            if (!doNotAnimateCamera)
            {
                int roomIndex = character.GetCurrentRoomIndex();
                yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex, false);
            }

            foreach (StatusEffectStackData statusEffect in statusEffects)
            {
                character.AddStatusEffect(statusEffect.statusId, statusEffect.count);
            }

            if (!doNotAnimateCamera)
            {
                NotifyRelicTriggered(relicManager, character);
                // The wait runs once per target, so the total delay grows with the number of
                // targets.
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire);
            }
        }
    }

    public StatusEffectStackData[] GetStatusEffects()
    {
        return statusEffects;
    }
}
