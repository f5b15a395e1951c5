/*
 * Deals a fixed amount of damage to a character right after it descends, provided it has not been
 * destroyed. The test method filters on the PostDescension trigger. The apply coroutine notifies
 * the relic manager on that character and routes the damage through the combat manager, tagged
 * with this relic's state and configured VFX.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectDamageEnemyOnDescend : RelicEffectBase, ICharacterActionRelicEffect
{
    int _damageAmount;

    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Damage Amount");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _damageAmount = relicEffectData.GetParamInt();
    }

    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // A destroyed character fails this test, so the apply step never runs for it.
        return (relicEffectParams.trigger == CharacterTriggerData.Trigger.PostDescension && !relicEffectParams.characterState.IsDestroyed);
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(relicEffectParams.relicManager, relicEffectParams.characterState);
        // Mathf.Abs keeps the amount non-negative, so a configured -5 still deals 5 damage.
        yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(Mathf.Abs(_damageAmount), relicEffectParams.characterState, new CombatManager.ApplyDamageToTargetParameters
        {
            relicState = _srcRelicState,
            appliedVfx = _srcRelicEffectData.GetAppliedVfx()
        });
    }
}
