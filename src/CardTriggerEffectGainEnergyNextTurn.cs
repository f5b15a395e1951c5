/*
 * Trigger effect that passes its integer parameter to the combat manager as an energy change for
 * next turn; preview mode does nothing.
 */
using System.Collections;

public sealed class CardTriggerEffectGainEnergyNextTurn : ICardTriggerEffect
{
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        // The value is not checked, so zero or negative parameters are passed through as they are.
        coreGameManagers.GetCombatManager().ModifyEnergyForNextTurn(triggerEffectState.GetParamInt());
        yield break;
    }

    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
