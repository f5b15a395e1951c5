/*
 * Adds the configured triggers to each character that enters play whose team equals the configured
 * source team, unless the character has any excluded subtype. The additions are bracketed by
 * pre-fire and post-fire timing waits from TimingYieldIfNonCovenant. Initialize must run first to
 * fill the triggers, team, exclusions and count-modifier setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddTriggerOnEnemySpawn : RelicEffectBase
{
    private List<CharacterTriggerData> triggers;
    private Team.Type sourceTeam;
    private bool noCountModifiersAllowed = false;
    /// <summary>
    /// Starts empty, so the exclusion loop runs zero times until Initialize replaces the array.
    /// </summary>
    private SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        var paramList = new PropDescriptions();
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Triggers)] = new PropDescription("Triggers");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("No Count Modifiers Allowed", "Added trigger ignores effects from artifacts that amplify trigger counts");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Exclude Character Subtypes");

        return paramList;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        triggers = relicEffectData.GetTriggers();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
        noCountModifiersAllowed = relicEffectData.GetParamBool();
    }
    
    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        // Exact equality rather than HasFlag: a combined setting such as Heroes|Monsters matches
        // only a character whose team value is that same combination.
        if (character.GetTeamType() == sourceTeam)
        {
            foreach (var subtype in excludeCharacterSubtypes)
            {
                if (character.GetHasSubtype(subtype))
                {
                    // Leaving here skips both timing waits as well as the triggers.
                    yield break;    
                }
            }
            
            SaveManager saveManager = coreGameManagers.GetSaveManager();
            // The pre-fire wait runs before any trigger is added, and the post-fire wait after all
            // of them.
            yield return TimingYieldIfNonCovenant(TimingContext.PreFire, saveManager);

            if (triggers != null)
            {
                foreach (var triggerData in triggers)
                {
                    // Every trigger is added with the same fixed extra arguments and the
                    // configured count-modifier setting.
                    character.AddTrigger(triggerData, "", true, false, 0, isNoCountModifiersAllowed: noCountModifiersAllowed);
                }
            }
            
            yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
        }
    }
}
