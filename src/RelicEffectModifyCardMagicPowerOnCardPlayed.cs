/*
 * Buffs the heal and damage of spell cards whenever a played card carries every configured trait.
 * TestEffectOnCardPlayed checks the played card's traits, then fills the shared spellCards list
 * with every spell the card manager reports. ApplyEffectOnCardPlayed walks that same list, so it
 * relies on the test having run first for the same play. Initialize must run before either, since
 * it loads the modifier and the trait names.
 */
using System.Collections.Generic;
using System.Collections;

public class RelicEffectModifyCardMagicPowerOnCardPlayed : RelicEffectBase, ICardPlayedRelicEffect
{
	int		powerModifier;

	List<string>		requiredTraits = new List<string>();

	/// <summary>
	/// Scratch buffer shared between the test and the apply step; it is cleared and refilled on
	/// each test.
	/// </summary>
	List<CardState>		spellCards = new List<CardState> (20);

	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
			
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] = new PropDescription ("Power Modifier", "");
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.Traits)] = new PropDescription ("Required Traits", "A card with this trait will get more power when it's played.");

		return propDescriptions;
	}
	
	public override string GetActivatedDescription()
	{
		return string.Format (base.GetActivatedDescription(), powerModifier);
	}
	
	public override void Initialize (RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize (relicState, relicData, relicEffectData);

		powerModifier = relicEffectData.GetParamInt ();

		if (powerModifier == 0)
			LansaLix.Logging.Log.Warning (LansaLix.Logging.LogGroups.Gameplay, "Power modifier must be non-zero for "+nameof(RelicEffectModifyCardMagicPowerOnCardPlayed)+" on relic '"+relicData.name+"'");

		// Cleared first so that calling Initialize again does not pile up duplicate trait names.
		requiredTraits.Clear ();
		foreach (CardTraitData trait in relicEffectData.GetTraits())
		{
			requiredTraits.Add (trait.GetTraitStateName ());
		}
	}

	public bool TestEffectOnCardPlayed (CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// A card passes only if it has every required trait. An empty trait list lets every played
		// card through to the spell check.
		foreach (string requiredTrait in requiredTraits)
		{
			bool passedCheck = false;
			List<CardTraitData> cardTraits = relicEffectParams.cardState.GetTraits();
			for (int j = 0; j < cardTraits.Count; j++)
			{
				CardTraitData cardTrait = cardTraits[j];
				if (requiredTrait == cardTrait.GetTraitStateName())
				{
					passedCheck = true;
					break;
				}
			}

			if (!passedCheck)
				return false;
		}

		// Check if we have cards that will be affected
		spellCards.Clear();
		coreGameManagers.GetCardManager().GetAllCards(spellCards);
		// Keeps only spell cards, so the test fails when no spell exists anywhere the card manager
		// looks.
		spellCards.RemoveAll (delegate(CardState card) {
			return card.GetCardType() != CardType.Spell;
		});

		return spellCards.Count > 0;
	}

	public IEnumerator ApplyEffectOnCardPlayed (CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Before relic FX
		this.NotifyRoomRelicTriggered(coreGameManagers);

		foreach (CardState card in spellCards)
		{
			// Spells that cannot scale with magic power stay in the list but are skipped here.
			if (card.CanScaleWithMagicPower ())
			{
				// For example, a modifier of 2 on a card whose trait multiplier is 3 adds 6 to
				// both heal and damage.
				int powerMod = powerModifier * card.GetMagicPowerMultiplierFromTraits();
				CardStateModifiers temporaryModifiers = card.GetTemporaryCardStateModifiers ();
				temporaryModifiers.IncrementAdditionalHeal (powerMod);
				temporaryModifiers.IncrementAdditionalDamage (powerMod);
				card.UpdateDamageText();
				card.UpdateCardBodyText();
				coreGameManagers.GetCardManager().RefreshCardInHand (card, false);
			}
		}
		yield break;
	}
}
