/// <summary>
/// While dormant, a character cannot fire triggers unless it also has spark; this reports triggered
/// only when it actually blocked them.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectDormantState : StatusEffectState
{
	public const string StatusId = "dormant";

	public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		if (inputTriggerParams.canFireTriggers && !inputTriggerParams.associatedCharacter.HasStatusEffect("spark"))
		{
			outputTriggerParams.canFireTriggers = false;
			return true;
		}
		return false;
	}
}
