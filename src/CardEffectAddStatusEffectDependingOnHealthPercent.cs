/*
 * Replaces the inherited ApplyEffect with a two-way pick by health ratio: the first status at or
 * above the ratio, the second when HP is at or below the threshold. Exactly two configured
 * statuses are required; otherwise nothing happens. TestEffect still comes from
 * CardEffectAddStatusEffect, so its target rules and random pick still gate the effect.
 */
using System.Collections;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectDependingOnHealthPercent : CardEffectAddStatusEffect
{
	// ..................................................................................................................

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions()
		{
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects","Must specify two. The first is applied when health is above the threshold. The second is applied at or below the threshold"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Reamining Health Percent For Swap", "The remaining health percent that will transition to using the second status effect"),
        };
	}
	// ..................................................................................................................

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		var statusEffectStackData = cardEffectState.GetSourceCardEffectData()?.GetParamStatusEffects();
		
		if (statusEffectStackData == null || statusEffectStackData.Length != 2)
		{
			yield break;
		}

		// ParamInt is a whole percent, so 40 becomes 0.4.
		float thresholdRemaining = cardEffectState.GetParamInt() / 100f;

		foreach (CharacterState target in cardEffectParams.targets)
		{
			float hp = target.GetHP();
			// Max HP is floored at 1, so a zero max HP still gives a finite ratio.
			float maxHp = System.Math.Max(target.GetMaxHP(), 1); //avoid divide by zero
			// With a threshold of 40, a target at 30 of 100 HP has ratio 0.3 and gets index 1; at
			// 50 HP it gets index 0.
			int index = hp/maxHp <= thresholdRemaining ? 1 : 0;
			var statusEffectStack = statusEffectStackData[index];
			// The configured count is added as is; the chance, multipliers and params object of
			// the base ApplyEffect are not used here.
			target.AddStatusEffect(statusEffectStack.statusId, statusEffectStack.count, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
		}

		yield break;
	}
	// ..................................................................................................................
}
