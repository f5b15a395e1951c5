/*
 * Gives each card that can scale with magic power extra heal and damage through its temporary
 * modifiers. The bonus is the number of cards of a configured type counted by the save manager,
 * times unitPerPower, times the card's trait multiplier. The card's text is then rebuilt, and it
 * is refreshed in hand when a card manager is supplied.
 */
using UnityEngine;

public sealed class RelicEffectModifyCardMagicalPowerScaling : RelicEffectBase, ICardModifierRelicEffect
{
	int						unitPerPower;
	CardType				cardType;

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] =
			new PropDescription ("Power Multiplier", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardType)] = 
			new PropDescription ("Card Type", "Multiplies power by the number of this type of card you have in your deck.");
			
		return propDescriptions;
	}
	
	public override void Initialize (RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, srcRelicData, relicEffectData);

		unitPerPower = relicEffectData.GetParamInt ();
		cardType = relicEffectData.GetParamCardType();
	}

	public bool ApplyCardStateModifiers (CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
	{
		// Only for spells
		if (!cardState.CanScaleWithMagicPower ())
			return false;
		CardStateModifiers temporaryModifiers = cardState.GetTemporaryCardStateModifiers ();
		// For example, 4 cards of the configured type, unitPerPower 2 and a trait multiplier of 1
		// add 8 heal here and 8 damage on the next line.
		temporaryModifiers.IncrementAdditionalHeal (GetPowerModifier(saveManager) * cardState.GetMagicPowerMultiplierFromTraits());
		temporaryModifiers.IncrementAdditionalDamage (GetPowerModifier(saveManager) * cardState.GetMagicPowerMultiplierFromTraits());
		cardState.UpdateDamageText();
		cardState.UpdateCardBodyText();

		// The card manager may be null, so the refresh is optional; the modifiers and text are
		// still updated.
		if (cardManager != null)
			cardManager.RefreshCardInHand (cardState, true);
		return true;
	}

	public bool GetTooltip (out string title, out string body)
	{
		title = "ModifyCard_MagicalPower_TooltipTitle".Localize();
		body = "ModifyCard_MagicalPower_TooltipBody".Localize();

		return true;
	}

	int GetPowerModifier (SaveManager saveManager) 
	{
		// Both factors are ints, so the product is already whole and flooring does not change it.
		return Mathf.FloorToInt(saveManager.GetCardCount(cardType) * unitPerPower);
	}
}
