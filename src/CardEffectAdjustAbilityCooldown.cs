using System;
using System.Collections.Generic;

[SearchWindowPath("Unit Abilities")]
public sealed class CardEffectAdjustAbilityCooldown : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() 
		{
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Cooldown Amount", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Is Amount Absolute", "If true, sets the cooldown to the amount.  If false, adds the amount to the current cooldown value.") }
		};
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		// Walks targets from the end so the loop stays valid if the target list shrinks.
		for (int id = cardEffectParams.targets.Count - 1; id >= 0; id--)
		{
			CharacterState currentTarget = cardEffectParams.targets[id];

			int currentValue = currentTarget.GetUnitAbilityCooldown();
			int amount = cardEffectState.GetParamInt();
			bool isAbsolute = cardEffectState.GetParamBool();
			if (!isAbsolute)
			{
				//If we're not absolute, skip affecting anything with no cooldown and no amount to adjust it by
				if (currentValue <= 0 && amount <= 0)
				{
					continue;
				}
			}

			// For example, cooldown 2 with amount -3 gives -1, and the stack clamp below treats
			// that as 0.
			int newValue = isAbsolute ? amount : currentValue + amount;

			currentTarget.SetUnitAbilityCooldown(newValue);

			//The 'cooldown' status effect is used to show a countdown in the UI, but we aren't actually using a status effect.  
			//Sometimes we will get a negative value here that will break if we try to remove more stacks than exist, so just clamp at zero.
			int currentCooldownStatusEffectStacks = currentTarget.GetStatusEffectStacks("cooldown");
			// Only removes stacks so the displayed countdown matches. It never adds them. With 3
			// stacks and a new value of 1, 2 stacks are removed.
			if (currentCooldownStatusEffectStacks > newValue)
			{
				currentTarget.RemoveStatusEffect("cooldown", currentCooldownStatusEffectStacks - Math.Max(0, newValue));
			}
		}
		yield break;
	}
}
