/*
 * Draws a configured number of extra cards each time the relic is told a card was drawn.
 * ApplyEffectOnCardDrawn checks no conditions. It reports the trigger, then asks the card manager
 * to draw, and always returns true, so even a count of 0 still reports a trigger.
 */
using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// class RelicEffect_CardDrawOnCardDraw
///////////////////////////////////////////////////////////////////////////////
// RelicEffect object that draws a certain number of cards every time a card is
// drawn.
///////////////////////////////////////////////////////////////////////////////
public sealed class RelicEffectCardDrawOnCardDraw : RelicEffectBase, ICardDrawnRelicEffect
{
	//////////////////////////////////////////
	// private member variables
	//////////////////////////////////////////
	private int _numberCardsToDraw;

	//////////////////////////////////////////
	public override PropDescriptions CreateEditorInspectorDescriptions
	(
	)
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards To Draw", "", null, false)
		};
	}

	//////////////////////////////////////////
	public override void Initialize
	(
		RelicState relicState,
		RelicData	  relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		// Read once in Initialize and passed unchanged to DrawCards on every trigger.
		_numberCardsToDraw	 = relicEffectData.GetParamInt();
	}

	//////////////////////////////////////////
	//////////////////////////////////////////
	public bool ApplyEffectOnCardDrawn
	(
		CardDrawnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		// The trigger is reported before drawing, so it comes before anything the new draws cause.
		NotifyRelicTriggered(relicEffectParams.relicManager);

		coreGameManagers.GetCardManager().DrawCards
			(_numberCardsToDraw);

		return true;
	}
}
