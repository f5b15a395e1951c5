/*
 * Defines the maniac status, whose trigger test passes unconditionally and which opts out of
 * removal during the relentless phase.
 */
using LansaLix;

[SearchWindowPath("Core")]
public sealed class StatusEffectManiacState : StatusEffectState
{
	public const string StatusId = "maniac";

	public override bool PreventRemovalDuringRelentlessPhase => true;

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}
}
