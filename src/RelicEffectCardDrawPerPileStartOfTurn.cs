/*
 * At the start of the player's turn, after the draw, draws one extra card for each full threshold
 * of cards in a chosen pile. GetCardDrawCount does the arithmetic for both the test and the apply
 * step, so the count is worked out again at apply time instead of being carried over from the
 * test. The chosen pile is also described in an extra tooltip.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectCardDrawPerPileStartOfTurn : RelicEffectBase, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect
{
	/// <summary>
	/// Read from the ParamMinInt slot and cast to CardPile, so the integer in the data must be a
	/// CardPile value.
	/// </summary>
	private CardPile pileType = CardPile.DeckPile;
	/// <summary>
	/// Threshold read from ParamMaxInt; a value of zero or below turns the effect off.
	/// </summary>
	private int _statCountPerCardEffect = 0;
	
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile)),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt)] = new PropDescription("Pile Count Threshold", "Ex: 10 = draw extra card for every 10 in pile")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		pileType = (CardPile)relicEffectData.GetParamMinInt();
		_statCountPerCardEffect = relicEffectData.GetParamMaxInt();
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return GetCardDrawCount(coreGameManagers) > 0;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RelicManager relicManager = coreGameManagers.GetRelicManager();
        CardManager cardManager = coreGameManagers.GetCardManager();

        int extraDraw = GetCardDrawCount(coreGameManagers);

        // Checked again because the count is recomputed here; only a positive count draws and
        // notifies.
        if (extraDraw > 0)
        {
            cardManager.DrawCards(extraDraw);
            NotifyRelicTriggered(relicManager);
        }
        
        yield break;
    }
    
	public override bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager)
	{
		content.Add(new(CardPileHelper.GetLocalizedTooltipTitle(), CardPileHelper.GetLocalizedTooltipText(pileType)));
		return true;
	}
	
	private int GetCardDrawCount(ICoreGameManagers coreGameManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		int cardCount = CardPileHelper.GetVisibleCardCount(pileType, cardManager, saveManager);
        
		// Returns before the division, so a zero threshold never divides by zero.
		if(_statCountPerCardEffect <= 0)
		{
			return 0;
		}
		
		// Integer division rounds down: with a threshold of 10, a pile of 25 gives 2 draws and a
		// pile of 9 gives 0.
		return (cardCount / _statCountPerCardEffect);
	}
}
