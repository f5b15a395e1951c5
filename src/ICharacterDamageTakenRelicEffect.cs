/// <summary>
/// Adjusts damage that characters take, before and after their status effects have.
/// </summary>
public interface ICharacterDamageTakenRelicEffect : IRelicEffect
{
    void ApplyDamageAdjustmentBeforeStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams);
    void ApplyDamageAdjustmentAfterStatusEffects(StatusEffectState.InputTriggerParams inputTriggerParams, StatusEffectState.OutputTriggerParams outputTriggerParams);
}
