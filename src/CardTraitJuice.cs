/*
 * Multiplies the status effect stacks the card applies: by two here, and by three or four in
 * subclasses that override StackMultiplier. It adds extra stacks when an effect is applied, scales
 * the stack counts of upgrades this card applies to others, and picks card text by the multiplier.
 */
using UnityEngine;

public class CardTraitJuice : CardTraitState
{
	public virtual int StackMultiplier => 2;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override int OnStatusEffectApplied(CharacterState affectedCharacter, CardState thisCard, ICoreGameManagers coreGameManagers, string statusId, int sourceStacks = 0)
	{
		int num = Mathf.Max(sourceStacks, 0);
		// Only the extra stacks are returned, so 5 source stacks with a multiplier of 3 yield 10
		// more. Negative sources count as 0.
		return num * (StackMultiplier - 1);
	}

	public override int GetModifiedStatusEffectStacks(StatusEffectStackData statusEffectStackData)
	{
		// A count of 4 with a multiplier of 2 becomes 8. A negative product is raised to 0.
		return Mathf.Max(statusEffectStackData.count * StackMultiplier, 0);
	}

	public override bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
	{
		// Only upgrades coming from this card are scaled, and their counts are overwritten in
		// place. The method returns true in every case.
		if (upgradingCardSource != null && upgradingCardSource == GetCard())
		{
			var statusEffectUpgrades = cardUpgradeState.GetStatusEffectUpgrades();
			foreach (StatusEffectStackData statusEffectStackData in statusEffectUpgrades)
			{
				statusEffectStackData.count = GetModifiedStatusEffectStacks(statusEffectStackData);
			}
		}
		return true;
	}

	public override string GetCardText()
	{
		if (StackMultiplier == 4)
		{
			return LocalizeTraitKey("CardTraitJuice4_CardText");
		}
		if (StackMultiplier == 3)
		{
			return LocalizeTraitKey("CardTraitJuice3_CardText");
		}
		return LocalizeTraitKey("CardTraitJuice_CardText");
	}
}
