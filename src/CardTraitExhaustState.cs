/*
 * Exhausts a played card once its play count in this scenario reaches a threshold of one plus a
 * relic modifier. The card goes to a stand-by pile instead of a fixed pile. A callback decides the
 * final pile: the discard pile if the card can still be drawn, otherwise the exhausted pile. An
 * exhausted flag stays set until the trait state is reset. A look-ahead query reports whether the
 * next play will exhaust the card.
 */
using System.Collections;

public sealed class CardTraitExhaustState : CardTraitState
{
	/// <summary>
	/// This is remembered so the stand-by callback can check, when it runs, whether this card can
	/// still be drawn.
	/// </summary>
	private CardState exhaustedCard;

	/// <summary>
	/// The delegate is created once and handed to the card manager each time the card exhausts.
	/// </summary>
	private RemoveFromStandByCondition condition;

	private bool isExhausted;

	public CardTraitExhaustState()
	{
		condition = new RemoveFromStandByCondition(StandByCondition);
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	private CardPile StandByCondition()
	{
		if (exhaustedCard != null && exhaustedCard.CanBeDrawn())
		{
			return CardPile.DiscardPile;
		}
		return CardPile.ExhaustedPile;
	}

	public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
	{
		if (discardCardParams.wasPlayed)
		{
			CardManager cardManager = coreGameManagers.GetCardManager();
			CombatManager combatManager = coreGameManagers.GetCombatManager();
			RelicManager relicManager = coreGameManagers.GetRelicManager();
			if (GetShouldExhaust(discardCardParams.discardCard, relicManager))
			{
				// The flag and card are recorded before the move, so the callback sees the current
				// card.
				isExhausted = true;
				exhaustedCard = discardCardParams.discardCard;
				cardManager.MoveToStandByPile(discardCardParams.discardCard, discardCardParams.wasPlayed, wasExhausted: true, condition, discardCardParams);
				yield return combatManager.TryExhaustIntroFtue();
			}
		}
	}

	public override void OnTraitStateReset()
	{
		isExhausted = false;
	}

	public bool IsExhausted()
	{
		return isExhausted;
	}

	public bool WillExhaustOnNextPlay(CardState cardState, RelicManager relicManager)
	{
		return GetShouldExhaust(cardState, relicManager, lookAheadToNextPlay: true);
	}

	private bool GetShouldExhaust(CardState cardState, RelicManager relicManager, bool lookAheadToNextPlay = false)
	{
		// With a relic modifier of 2 the threshold is 3, so the card exhausts once its play count
		// reaches 3. The look-ahead adds one, so at a count of 2 WillExhaustOnNextPlay already
		// returns true.
		int exhaustThreshold = 1 + relicManager.GetPlayCountForExhaustModifier();
		int playCount = cardState.GetCurrentScenarioPlayCount();
		if (lookAheadToNextPlay)
		{
			playCount++;
		}
		if (playCount >= exhaustThreshold)
		{
			return true;
		}
		return false;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitExhaustState_CardText");
	}
}
