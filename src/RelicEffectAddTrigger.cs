/*
 * Adds the configured character triggers to each character that enters play, provided it passes a
 * character filter or a team check and then a subtype check. The same trigger list is exposed
 * through the ITriggerRelicEffect methods: the first trigger's type, whether its tooltip is
 * hidden, and one tooltip entry per trigger. Initialize must run before any of these, because it
 * replaces every setting from the effect data. A non-empty character filter takes the place of the
 * team check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class RelicEffectAddTrigger : RelicEffectBase, ITriggerRelicEffect
{        
    /// <summary>
    /// May be null; each method that reads it checks for that first.
    /// </summary>
    private List<CharacterTriggerData> triggerDataList;
    private Team.Type sourceTeam;
    private SubtypeData characterSubtype = SubtypeData.None;
    /// <summary>
    /// Passed to AddTrigger as isNoCountModifiersAllowed for every trigger added.
    /// </summary>
    private bool noCountModifiersAllowed = false;
    /// <summary>
    /// When non-empty, only characters listed here qualify and the team setting is ignored.
    /// </summary>
    private List<CharacterData> characterFilter = new List<CharacterData>();
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {            
        var paramList = new PropDescriptions();
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Source Team");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Triggers)] = new PropDescription("Triggers");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("No Count Modifiers Allowed", "Added trigger ignores effects from artifacts that amplify trigger counts");
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacters)] = new PropDescription("Character Filter");
        
        return paramList;
    }
    
    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        triggerDataList = relicEffectData.GetTriggers();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        characterSubtype = relicEffectData.GetParamCharacterSubtype();
        noCountModifiersAllowed = relicEffectData.GetParamBool();
        characterFilter = relicEffectData.GetParamCharacters();
    }

    public bool CharacterIsValid(CharacterData characterData, Team.Type characterTeam)
    {
        // A non-empty filter admits only a matching ID; null filter entries are skipped, and a
        // null characterData fails.
        if (characterFilter.Count > 0)
        {
            if (characterData != null)
            {
                foreach (CharacterData character in characterFilter)
                {
                    if (character == null) continue;
                    if (character.GetID() == characterData.GetID())
                    {
                        return true;
                    }
                }    
            }
            return false;
        }
        // HasFlag needs every bit of characterTeam to be set in sourceTeam; with sourceTeam
        // Heroes|Monsters, a Heroes character passes.
        return sourceTeam.HasFlag(characterTeam);
    }
    
    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (!CharacterIsValid(character.GetSourceCharacterData(), character.GetTeamType()))
        {
            yield break;
        }
        
        // The subtype check is left to the character's manager; triggers are then added in list
        // order.
        if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype)
            && triggerDataList != null)
        {
            foreach (var triggerData in triggerDataList)
            {
                character.AddTrigger(triggerData, isNoCountModifiersAllowed: noCountModifiersAllowed);
            }
        }
    }

    public CharacterTriggerData.Trigger GetTrigger()
    {
        if (triggerDataList == null)
            return CharacterTriggerData.Trigger.OnDeath;
        
        // Falls back to OnDeath when the list has no usable first entry.
        return triggerDataList.GetValueOrDefault(0)?.GetTrigger() ?? CharacterTriggerData.Trigger.OnDeath;
    }

    public List<CharacterTriggerData> GetTriggerData()
    {
        return triggerDataList;
    }

    public bool HideTriggerTooltip()
    {
        // Only the first trigger's flag is consulted; an absent or empty list also counts as
        // hidden.
        return triggerDataList == null || triggerDataList.Count == 0 || triggerDataList[0].GetHideVisualAndIgnoreSilence();
    }

    public override bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager setStatusEffectManager, SaveManager saveManager)
    {
        if (triggerDataList != null)
        {
            // Each trigger's tooltip is built with its position in the list, counting from 0.
            int index = 0;
            foreach (var triggerData in triggerDataList)
            {
                TooltipGenerator.GetCharacterTriggerTooltip(setStatusEffectManager, triggerData, index, "reliceffectaddtrigger", content);
                index++;
            }
        }

        // Returns true even when there are no triggers to describe.
        return true;
    }
}
