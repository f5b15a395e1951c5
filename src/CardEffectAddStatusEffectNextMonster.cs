/*
 * Instead of adding a status to targets now, hands the chosen status stack to the monster manager
 * as a spawning status effect. The stack comes from the inherited GetStatusEffectStack, so the
 * random pick and stack multipliers still apply. The editor shows only the status list and the
 * stack multiplier fields. It is turned off both after the boss dies and in preview mode.
 */
using System.Collections;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectNextMonster : CardEffectAddStatusEffect
{
	public override bool CanPlayAfterBossDead => false;
	public override bool CanApplyInPreviewMode => false;
	// ..................................................................................................................

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions propDescriptions = new PropDescriptions()
		{
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effect To Add", "If more than one provided, chooses one at random"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseStatusEffectStackMultiplier)] = new PropDescription("Use Status Effect Stack Multiplier", "Multiply the number of stacks added by the number of this type of status effect the target already has.")
		};

		return propDescriptions;
	}
	// ..................................................................................................................
	
	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		var statusEffectStack = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers);
		if(statusEffectStack == null)
		{
			yield break;
		}
		// The count passed alongside the stack is the already-scaled one.
		coreGameManagers.GetMonsterManager().AddSpawningStatusEffect(statusEffectStack, statusEffectStack.count);

		yield break;
	}
	// ..................................................................................................................
}
