/*
 * Before each player turn's draw, gives every magic-power-scaling card in the deck a temporary
 * upgrade. Its attack damage and extra heal equal additionalDamagePerGold times the number of
 * whole goldDamageDivisor steps in the current gold. The dictionary records which cards were
 * handled before, so the upgrade already on a card is found by its data id and overwritten instead
 * of a second one being built. Each update then refreshes the card's texts and its view in hand,
 * and the effect may also run in preview mode.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectModifyMagicPowerPerGold : RelicEffectBase,
	ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
{
	private const string UpgradeDataId = "ModifyMagicPowerPerGold";
	
	private int additionalDamagePerGold;
	private int goldDamageDivisor;
	
	// track cards we have modified
	private Dictionary<CardState, CardUpgradeState> modifiedCardMagicPower = new Dictionary<CardState, CardUpgradeState>(20);
	
	public override bool CanApplyInPreviewMode
	{
		get { return true; }
	}
	
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Additional Dmg per Gold Divisor", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription(name: "Gold Divisor", description: "");
		return toReturn;
	}
	
	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		additionalDamagePerGold = relicEffectData.GetParamInt();
		// Clamping stops the integer division below from dividing by zero when the divisor is set
		// to 0 or below.
		goldDamageDivisor = Mathf.Max(relicEffectData.GetParamInt2(), 1); // the minimum divisor is 1
	}
	
	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}
	
	public System.Collections.IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		foreach (CardState cardState in coreGameManagers.GetSaveManager().GetDeckState())
		{
			if (!cardState.CanScaleWithMagicPower())
			{
				continue;
			}
			// make powerModifier stackable and update
			ApplyPowerModifierToCardState(cardState, coreGameManagers);
		}
		
		yield break;
	}
	
	private void ApplyPowerModifierToCardState(CardState cardState, ICoreGameManagers coreGameManagers)
	{
		// update the magic power
		int currentGold = coreGameManagers.GetSaveManager().GetGold();
		// Integer division floors the step count: with 25 gold, divisor 10 and 2 per step,
		// powerModifier is 2 * 2 = 4.
		int powerModifier = additionalDamagePerGold * (currentGold / goldDamageDivisor);
		
		// apply card state modification
		CardUpgradeState modifiedUpgradeState = null; 
		// The dictionary only shows the card was handled before; the upgrade is looked up again
		// among the temporary modifiers, and a fresh one is built if it is gone.
		if (modifiedCardMagicPower.TryGetValue(cardState, out CardUpgradeState existingUpgradeState))
		{
			foreach (CardUpgradeState cardUpgradeState in cardState.GetTemporaryCardStateModifiers().GetCardUpgrades())
			{
				// signal that card state has already been modified by this relic and can be updated
				if (cardUpgradeState.GetCardUpgradeDataId() == UpgradeDataId)
				{
					modifiedUpgradeState = cardUpgradeState;
					break;
				}
			}
		}

		if (modifiedUpgradeState == null)
		{
			modifiedUpgradeState = new CardUpgradeState();
			modifiedUpgradeState.Setup();
			// Unique with a fixed id so the lookup above can find it on later turns.
			modifiedUpgradeState.SetIsUnique(true);
			modifiedUpgradeState.SetCardUpgradeDataId(UpgradeDataId);
		}
		// The amount is assigned rather than added, so each turn it reflects the gold held at that
		// moment.
		modifiedUpgradeState.SetAttackDamage(powerModifier);
		modifiedUpgradeState.SetAdditionalHeal(powerModifier);
		cardState.GetTemporaryCardStateModifiers().AddUpgrade(modifiedUpgradeState);
		
		modifiedCardMagicPower[cardState] = modifiedUpgradeState;
		
		cardState.UpdateDamageText();
		cardState.UpdateCardBodyText();
		// With a null card manager only the card state and its texts are updated.
		coreGameManagers.GetCardManager()?.RefreshCardInHand(cardState, cleanupTweens: true);
	}
}
