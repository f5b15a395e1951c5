/*
 * Heals damaged living characters when the current moon phase matches a configured set of phases,
 * and it can also run in preview mode. Initialize reads the team, target mode, subtype, heal
 * amount and phase mask from the effect data. TestEffectMoonPhase always returns true, so the
 * phase check happens inside ApplyEffectMoonPhase. That method collects targets into a reused list
 * and yields one heal per target, with this relic as the source.
 */
using System.Collections;
using System.Collections.Generic;
using I2.Loc;

public sealed class RelicEffectHealOnMoonPhase : RelicEffectBase, IMoonPhaseRelicEffect, IRelicEffect
{
    private SubtypeData characterSubtype = SubtypeData.None;

    private Team.Type targetTeam;

    private TargetMode targetMode;

    private int healthAmount;

    private int moonPhaseMask;

    /// <summary>
    /// Reused on every application; ApplyEffectMoonPhase clears it before refilling, so targets
    /// never carry over between moon phases.
    /// </summary>
    private List<CharacterState> targets = new List<CharacterState>();

    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode)] = new PropDescription("Target Mode"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Health Amount"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Active Moon Phases", "Phases when healing is applied", typeof(PlayerManager.MoonPhase))
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // A source team of None means both sides: Heroes and Monsters are OR-ed together so either
        // team can be targeted.
        targetTeam = ((relicEffectData.GetParamSourceTeam() == Team.Type.None) ? (Team.Type.Heroes | Team.Type.Monsters) : relicEffectData.GetParamSourceTeam());
        targetMode = relicEffectData.GetTargetMode();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        healthAmount = relicEffectData.GetParamInt();
        // Read as a bitmask, matching the inspector entry that is typed by
        // PlayerManager.MoonPhase.
        moonPhaseMask = relicEffectData.GetParamInt2();
    }

    public bool TestEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectMoonPhase(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The phase gate lives here rather than in the test, so a non-matching phase simply yields
        // nothing.
        if (coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(moonPhaseMask, PlayerManager.MoonPhaseModifierMode.Ignore, -1, coreGameManagers))
        {
            targets.Clear();
            // Only damaged characters are kept, and the pyre and dead characters are skipped, so a
            // full-health unit is never healed for zero.
            TargetHelper.CollectTargetsData data = new TargetHelper.CollectTargetsData
            {
                targetTeamType = targetTeam,
                targetMode = targetMode,
                targetSubtype = characterSubtype,
                targetModeHealthFilter = CardEffectData.HealthFilter.Damaged,
                ignorePyre = true,
                ignoreDead = true
            };
            TargetHelper.CollectTargets(data, coreGameManagers, ref targets);
            foreach (CharacterState target in targets)
            {
                // triggerOnHeal is passed as true, so heal-triggered effects fire for each target
                // in turn; each heal is yielded before the next one starts.
                yield return target.ApplyHeal(healthAmount, triggerOnHeal: true, null, _srcRelicState);
            }
        }
    }
}
