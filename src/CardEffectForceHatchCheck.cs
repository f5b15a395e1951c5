/*
 * Queues the OnHatched trigger on the card's self target when that character is alive and has no
 * hatch stacks.
 */
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectForceHatchCheck : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The test and the apply step check the same three conditions.
		return cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.IsAlive && cardEffectParams.selfTarget.GetStatusEffectStacks("hatch") <= 0;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// The conditions are checked again when applying, so a target that has died or gained
		// hatch stacks since the test is skipped.
		if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.IsAlive && cardEffectParams.selfTarget.GetStatusEffectStacks("hatch") <= 0)
		{
			cardEffectParams.selfTarget.GetCombatManager().QueueTrigger(cardEffectParams.selfTarget, CharacterTriggerData.Trigger.OnHatched, null, true, true, null, 1, null);
		}
		yield break;
	}
}
