using System.Collections;

/// <summary>
/// DrawAdditionalNextTurn, which
/// 
/// -- Draw 1 more card next turn
/// --- or ---
/// -- Draw 3 more cards next turn
/// </summary>
public sealed class CardTriggerEffectDrawAdditionalNextTurn : ICardTriggerEffect
{
    /// <summary>
    /// The param is added to the next turn's draw count, so 1 gives one more card and 3 gives three
    /// more.
    /// </summary>
    public IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        int amount = triggerEffectState.GetParamInt();
        // Both null arguments are passed as they stand.
        coreGameManagers.GetCardManager().AdjustDrawCountModifier(amount, null, null);
        yield break;
    }

    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
