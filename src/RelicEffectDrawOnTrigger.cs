/*
 * Relic effect that draws a configured number of cards when a character trigger fires on a
 * matching character. Initialize copies the effect data into fields. TestCharacterTriggerEffect
 * uses those fields to decide whether a given trigger qualifies, and ApplyCharacterTriggerEffect
 * then performs the draw and the notification. Initialize must therefore run before either of the
 * other two is called.
 */
using System.Collections;
using System.Collections.Generic;

using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectDrawOnTrigger))]
public sealed class RelicEffectDrawOnTrigger : RelicEffectBase, ICharacterActionRelicEffect
{
    int numCards;
    /// <summary>
    /// Status effect ids that the character must all carry. Initialize clears this list before
    /// refilling it, so a second Initialize does not keep ids from the first.
    /// </summary>
    List<string> statusEffects = new List<string>();
    CharacterTriggerData.Trigger trigger;
    Team.Type sourceTeam;
    /// <summary>
    /// When true, the trigger is announced as a room-level notification instead of one tied to the
    /// triggering character.
    /// </summary>
    bool hideCharacterFromNotification;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Num Cards")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTrigger), new PropDescription("Trigger")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Source Team")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects), new PropDescription("Status Effects")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Hide Character Notification")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);

        numCards = relicEffectData.GetParamInt();
        trigger = relicEffectData.GetParamTrigger();
        sourceTeam = relicEffectData.GetParamSourceTeam();
        statusEffects.Clear();
        foreach (StatusEffectStackData statusEffectStackData in relicEffectData.GetParamStatusEffects())
        {
            statusEffects.Add(statusEffectStackData.statusId);
        }
        hideCharacterFromNotification = relicEffectData.GetParamBool();
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A sourceTeam of None accepts characters from any team; otherwise the character's team
        // must equal it exactly.
        if (relicEffectParams.trigger == trigger && (sourceTeam == Team.Type.None || relicEffectParams.characterState.GetTeamType() == sourceTeam))
        {
            // Every listed status must be present on the character; an empty list passes this
            // check.
            foreach (string statusEffect in statusEffects)
            {
                if (!relicEffectParams.characterState.HasStatusEffect(statusEffect))
                {
                    return false;
                }
            }
            // On an OnDeath trigger, the character must no longer be alive for the effect to apply.
            if (trigger == CharacterTriggerData.Trigger.OnDeath && relicEffectParams.characterState.IsAlive)
            {
                return false;
            }
            return true;
        }
        return false;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The draw count comes straight from the integer parameter read in Initialize, and the
        // DrawCards call is not yielded on.
        coreGameManagers.GetCardManager().DrawCards(numCards, null, CardType.Invalid, -1);
        if (hideCharacterFromNotification)
        {
            NotifyRoomRelicTriggered(coreGameManagers);
        }
        else
        {
            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), relicEffectParams.characterState);
        }
        yield break;
    }
}
