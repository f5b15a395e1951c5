/*
 * Ends a character once its ephemeral stacks reach zero. With undying it is revived instead and
 * gets one ephemeral stack back, so the cycle can repeat. Otherwise it is marked to burn out, its
 * OnBurnout triggers run, and then it is sacrificed.
 */
using System.Collections;

[SearchWindowPath("Clan")]
public sealed class StatusEffectEphemeralState : StatusEffectState
{
	public const string StatusId = "ephemeral";

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
	{
		CharacterState character = inputTriggerParams.associatedCharacter;
		if (character.GetStatusEffectStacks("ephemeral") <= 0)
		{
			if (character.HasStatusEffect("undying"))
			{
				yield return character.ReviveFromUndyingStatus();
				character.AddStatusEffect("ephemeral", 1);
			}
			else
			{
				character.SetWillBurnout();
				// Burnout triggers fire before the sacrifice.
				yield return coreGameManagers.GetCombatManager().QueueAndRunTrigger(character, CharacterTriggerData.Trigger.OnBurnout, null, canFireTriggers: true);
				yield return character.Sacrifice(null);
			}
		}
	}

}
