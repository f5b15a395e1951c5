/// <summary>
/// A status whose trigger test always passes and which cannot be removed during the relentless
/// phase.
/// </summary>
[SearchWindowPath(nameof(StatusEffectCategories.Core))]
public sealed class StatusEffectCooldownState : StatusEffectState {
	public const string StatusId = "cooldown";

	public override bool PreventRemovalDuringRelentlessPhase => true;

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers) => true;
}
