/*
 * Upgrades random cards when the relic is acquired. It passes the count, card type and upgrade
 * cached by Initialize to the save manager's random-card upgrade, which draws from the Battle RNG
 * stream.
 */
using System;

public sealed class RelicEffectRandomUpgrade : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Num Cards", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
				new PropDescription("Card Type", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade", "")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this._cardCount = relicEffectData.GetParamInt();
		this._cardType = relicEffectData.GetParamCardType();
		this._upgradeData = relicEffectData.GetParamCardUpgradeData();
	}

	public void OnRelicAcquired(RelicEffectParams relicEffectParams)
	{
		// Without a save manager in the params, no card is upgraded.
		if (relicEffectParams.saveManager != null)
		{
			relicEffectParams.saveManager.AddUpgradeToRandomCards(this._cardCount, this._upgradeData, this._cardType, RngId.Battle);
		}
	}

	/// <summary>
	/// Removing the relic leaves the earlier upgrades in place.
	/// </summary>
	public void OnRelicRemoved(RelicEffectParams relicEffectParams)
	{
	}

	private int _cardCount;

	private CardType _cardType;

	private CardUpgradeData _upgradeData;
}
