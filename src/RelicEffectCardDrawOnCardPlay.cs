/*
 * Draws a set number of cards whenever a played card passes up to three filters: card type,
 * required traits and character subtype. Initialize copies these settings from the relic effect
 * data. TestEffectOnCardPlayed decides whether the played card qualifies, checking type first,
 * then traits, then subtype through CardManager. ApplyEffectOnCardPlayed then reports the trigger
 * and draws.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectCardDrawOnCardPlay : RelicEffectBase, ICardPlayedRelicEffect
{
	private int numberCardsToDraw = 0;
	
	/// <summary>
	/// CardType.Invalid means any type: the type filter in TestEffectOnCardPlayed is skipped while
	/// this is still Invalid.
	/// </summary>
	private CardType cardType = CardType.Invalid;
	private SubtypeData subtypeData = SubtypeData.None;
	/// <summary>
	/// Holds trait state names, not trait data, so the test can compare strings against the played
	/// card's traits; an empty list means no trait requirement.
	/// </summary>
	private List<string> requiredTraits = new List<string>();

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		var propDescriptions = new PropDescriptions();
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards To Draw");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Character Subtype", "If card played spawns a unit, the unit must be of this subtype.");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type", "If a type is specified, card played must be of this type.");
		propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Optional Traits", "If a trait is specified, card played must have that trait.");
		return propDescriptions;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		numberCardsToDraw = relicEffectData.GetParamInt();
		subtypeData = relicEffectData.GetParamCharacterSubtype();
		cardType = relicEffectData.GetParamCardType();

		// Cleared first so that calling Initialize again does not add traits on top of those from
		// an earlier setup.
		requiredTraits.Clear();
		foreach(CardTraitData cardTraitData in relicEffectData.GetTraits())
		{
			requiredTraits.Add(cardTraitData.GetTraitStateName());
		}
	}

	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if(cardType != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardType )
		{
			return false;
		}

        // Every listed trait must be on the card, not just one of them: with required traits A and
        // B, a card with only A fails when B is checked.
        foreach (var requiredTrait in requiredTraits)
        {
			bool hasTrait = false;
            foreach (var trait in relicEffectParams.cardState.GetTraits())
            {
                if (requiredTrait == trait.GetTraitStateName())
                {
					hasTrait = true;
					break;
                }
            }
			if (!hasTrait)
			{
				return false;
			}
        }

		// The subtype check is the last filter, so its result becomes the final answer once type
		// and traits have passed.
		return CardManager.DoesCardStatePassSubtypeCheck(relicEffectParams.cardState, subtypeData, relicEffectParams.relicManager);
	}

	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		NotifyRoomRelicTriggered(coreGameManagers);
		
		coreGameManagers.GetCardManager().DrawCards(numberCardsToDraw, null);
		
		yield break;
	}

}
