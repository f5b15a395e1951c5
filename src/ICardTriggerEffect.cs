using System.Collections;

/// <summary>
/// An effect of a card trigger, made from its type name; previews run the preview form.
/// </summary>
public interface ICardTriggerEffect
{
    IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers);
}
