using LansaLix;

/// <summary>
/// Blocks both attacking or healing and trigger firing while the character has at least one of
/// them.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectDazedState : StatusEffectState
{
	public const string StatusId = "dazed";

	/// <summary>
	/// Reports a trigger only when there was something to block, so an already inert character is
	/// not reported as dazed.
	/// </summary>
	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		// if this damned thang can attack or heal or fire triggers right now
		if (inputTriggerParams.canAttackOrHeal || inputTriggerParams.canFireTriggers)
		{
			// then no.
			outputTriggerParams.canAttackOrHeal = false;
			outputTriggerParams.canFireTriggers = false;
			return true;
		}
        
		return false;
	}
}
