/*
 * Raises by ParamInt the int value of each effect on the played card whose effect type matches the
 * trigger's buff effect type; preview mode changes nothing.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class CardTriggerBuffEffect : ICardTriggerEffect 
{
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        CardState card = triggerParams.playedCard;
        int paramInt = triggerEffectState.GetParamInt();
        System.Type BuffEffectTypeData = triggerEffectState.GetBuffEffectType();
        
        foreach (CardEffectState cardEffectState in card.GetEffectStates())
        {
            // Compares exact runtime types, so subclasses of the buff effect type are not buffed.
            if (cardEffectState.GetCardEffect().GetType() == BuffEffectTypeData)
            {
                cardEffectState.IncrementIntOrIntRange(paramInt);
            }
        }
        
        yield break;
    }
    
    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

}
