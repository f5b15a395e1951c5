/// <summary>
/// Works as a countdown. TestTrigger always returns false, so only removing the last stack has an
/// effect, and OnHatched is queued rather than run, so it fires when the combat manager processes
/// its queue.
/// </summary>
[SearchWindowPath("Clan")]
public sealed class StatusEffectHatchState : StatusEffectState
{
	public const string StatusId = "hatch";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		return false;
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
	{
		// Once the last stack is removed, OnHatched is queued to fire.
		if (character.GetStatusEffectStacks("hatch") <= 0)
		{
			character.GetCombatManager().QueueTrigger(character, CharacterTriggerData.Trigger.OnHatched, null, canFireTriggers: true);
		}
	}
}
