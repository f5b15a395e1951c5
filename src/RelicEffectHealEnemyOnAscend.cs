/*
 * Heals a character after it ascends, unless it has one of the excluded subtypes. The test accepts
 * only the PostAscension trigger on a character that is not destroyed. The apply step checks the
 * exclusions, then notifies and heals by the configured amount, with this relic's state as the
 * source. Notifications are turned off through CanShowNotifications.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class RelicEffectHealEnemyOnAscend : RelicEffectBase, ICharacterActionRelicEffect
{
    /// <summary>
    /// Starts as an empty array so the exclusion loop can run before Initialize; Initialize
    /// replaces it with the data's array.
    /// </summary>
    private SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();
    [SerializeField] private int healAmount;

    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions() => new()
    {
        { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Heal Amount") },
        { RelicEffectFieldNames.ParamExcludeCharacterSubtypes.GetFieldName(), new PropDescription("Exclude Character Subtypes")}
    };

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        this.healAmount = relicEffectData.GetParamInt();
        this.excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
    }
    
    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return relicEffectParams.trigger == CharacterTriggerData.Trigger.PostAscension && !relicEffectParams.characterState.IsDestroyed;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A single matching subtype ends the coroutine before both the notification and the heal.
        foreach( var excludeCharacterSubtype in excludeCharacterSubtypes)
        {
            if(relicEffectParams.characterState.GetHasSubtype(excludeCharacterSubtype))
            {
                yield break;
            }
        }
        NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
        // The heal is yielded, so the coroutine finishes only after it completes.
        yield return relicEffectParams.characterState.ApplyHeal(healAmount, true, null,
            this._srcRelicState);
    }
}
