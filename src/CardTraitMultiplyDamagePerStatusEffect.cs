/*
 * Scales outgoing damage when the target carries any of the configured status effects. It sums the
 * target's stacks across those effects. If the sum is positive, the damage is multiplied by the
 * float parameter and rounded down. When the boolean is set, it is then multiplied again by the
 * summed stack count.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class CardTraitMultiplyDamagePerStatusEffect : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamStatusEffects), new("Status Effects") },
			{
				CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamFloat),
				new PropDescription("Damage Multiplier")
			},
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new("Also Multiply by Stack Count?") },
		};
		return editorInspectorDescriptions;
	}

	public override int OnApplyingDamage(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
	{
		StatusEffectStackData[] paramStatusEffects = GetParamStatusEffects();
		int damage = damageParams.damage;
		float paramFloat = GetParamFloat();
		bool paramBool = GetParamBool();
		CharacterState targetCharacter = damageParams.targetCharacter;
		CardState damageSourceCard = damageParams.damageSourceCard;
		// An empty list only logs a warning. The loop then finds no stacks and the damage passes
		// through unchanged.
		if (paramStatusEffects.Length == 0)
		{
			Log.Warning(LogGroups.Gameplay, "CardTraitMultiplyDamageStatusEffectState does not have any status effects for card -" + GetCard().GetTitle());
		}
		// Without a source card or target, the damage is returned as given.
		if (damageSourceCard != null && targetCharacter != null)
		{
			int num = 0;
			StatusEffectStackData[] array = paramStatusEffects;
			for (int i = 0; i < array.Length; i++)
			{
				StatusEffectStackData statusEffectStackData = array[i];
				int statusEffectStacks = targetCharacter.GetStatusEffectStacks(statusEffectStackData.statusId);
				if (statusEffectStacks > 0)
				{
					num += statusEffectStacks;
				}
			}
			if (num > 0)
			{
				// The float multiplier applies once, however many effects match. For example, 10
				// damage with a multiplier of 1.5 gives 15, and with the boolean set and 3 total
				// stacks it gives 45.
				damage = Mathf.FloorToInt(damage * paramFloat);
				if (paramBool)
				{
					damage *= num;
				}
			}
		}
		return damage;
	}

	public override bool HasMultiWordDesc()
	{
		return true;
	}
}
