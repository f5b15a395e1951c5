/*
 * Grants gold when a played card is about to exhaust. TestEffectOnCardPlayed scans the card's
 * trait states for an exhaust trait that reports it will exhaust on this play.
 * ApplyEffectOnCardPlayed then adds the configured gold, adjusted by the save manager.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectAddGoldOnExhaust : RelicEffectBase, ICardPlayedRelicEffect, IRelicEffect
{
	private int goldAmount;

	/// <summary>
	/// Relic notifications are turned off for this effect.
	/// </summary>
	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Gold Amount")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		goldAmount = relicEffectData.GetParamInt();
	}

	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// A missing params object or card never triggers.
		if (relicEffectParams == null || relicEffectParams.cardState == null)
		{
			return false;
		}
		// Any single exhaust trait that reports it will exhaust is enough; the other traits are
		// not checked.
		foreach (CardTraitState item in relicEffectParams.cardState.GetTraitStates())
		{
			CardTraitExhaustState cardTraitExhaustState = item as CardTraitExhaustState;
			if (cardTraitExhaustState != null && cardTraitExhaustState.WillExhaustOnNextPlay(relicEffectParams.cardState, relicEffectParams.relicManager))
			{
				return true;
			}
		}
		return false;
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		SaveManager saveManager = relicEffectParams.saveManager;
		// The raw amount passes through GetAdjustedGoldAmount first, so the gold added can differ
		// from the configured value.
		int adjustedGoldAmount = saveManager.GetAdjustedGoldAmount(goldAmount);
		saveManager.AdjustGold(adjustedGoldAmount);
		yield break;
	}
}
