/*
 * Relic effect that grants energy when a configured character trigger fires on a character of a
 * given team and subtype. Initialize loads the trigger, team, amount and subtype. The test checks
 * these against the trigger parameters, and the apply step adds the energy and announces the
 * relic.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectEmberOnUnitTrigger))]
public sealed class RelicEffectEmberOnUnitTrigger : RelicEffectBase, ICharacterActionRelicEffect
{
    /// <summary>
    /// Holds SubtypeData.None until Initialize replaces it with the configured subtype.
    /// </summary>
    SubtypeData subtypeData = SubtypeData.None;
    CharacterTriggerData.Trigger trigger;
    Team.Type sourceTeam;
    int emberAmount;
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Ember Amount")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger), new PropDescription("Trigger")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Source Team")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype), new PropDescription("Subtype")}
        };
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState characterState = relicEffectParams.characterState;
        // The team must equal sourceTeam exactly; Team.Type.None is not treated as a wildcard
        // here.
        if (relicEffectParams.trigger == trigger &&
            characterState.GetTeamType() == sourceTeam)
        {
            // Subtype matching is delegated to the character's manager. A failure is logged with
            // the localized subtype name before the test rejects the trigger.
            if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, subtypeData))
            {
                Debug.Log($"{characterState} is not {subtypeData.LocalizedName}");
                return false;
            }
            // An OnDeath trigger only counts once the character is no longer alive.
            if (trigger == CharacterTriggerData.Trigger.OnDeath && characterState.IsAlive)
            {
                return false;
            }
            return true;
        }
        return false;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The configured amount goes straight to AddEnergy, and the relic is then announced with
        // the triggering character.
        coreGameManagers.GetPlayerManager().AddEnergy(emberAmount);
        NotifyRelicTriggered(coreGameManagers.GetRelicManager(), relicEffectParams.characterState);
        yield break;
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        // Only these four parameters are read, after the base class has been initialized.
        trigger = relicEffectData.GetParamTrigger();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        emberAmount = relicEffectData.GetParamInt();
        subtypeData = relicEffectData.GetParamCharacterSubtype();

    }
}
