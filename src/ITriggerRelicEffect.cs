/// <summary>
/// Exposes a relic effect's character trigger and whether its trigger tooltip is hidden.
/// </summary>
public interface ITriggerRelicEffect
{
    CharacterTriggerData.Trigger GetTrigger();

    bool HideTriggerTooltip();
}
