/*
 * Grants gold when a card is purged outside combat, optionally only for one card type. The
 * in-combat purge hook does nothing. The out-of-combat hook checks the filter, adds adjusted gold
 * and sets outRelicTriggered on the params to report that the relic fired.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddGoldOnPurge : RelicEffectBase, IOnPurgeRelicEffect, IRelicEffect
{
	private int numGold;

	/// <summary>
	/// CardType.Invalid means no filter, so every purged card pays out.
	/// </summary>
	private CardType filterCardType;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Gold Amount")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
				new PropDescription("Purged Card Type Filter")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		numGold = relicEffectData.GetParamInt();
		filterCardType = relicEffectData.GetParamCardType();
	}

	/// <summary>
	/// Purges during combat never pay out or mark the relic as triggered.
	/// </summary>
	public IEnumerator OnCardPurgedInCombat(CardPurgedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public IEnumerator OnCardPurgedNotInCombat(CardPurgedRelicEffectParams relicEffectParams, RelicManager relicManager)
	{
		if (filterCardType == CardType.Invalid || relicEffectParams.purgedCardState.GetCardType() == filterCardType)
		{
			SaveManager saveManager = relicEffectParams.saveManager;
			int adjustedGoldAmount = saveManager.GetAdjustedGoldAmount(numGold);
			saveManager.AdjustGold(adjustedGoldAmount);
			// Set only when gold was granted; a filtered-out card leaves the flag untouched.
			relicEffectParams.outRelicTriggered = true;
		}
		yield break;
	}
}
