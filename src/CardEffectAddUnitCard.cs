/*
 * Adds copies of the card that spawned the effect's own unit to a chosen pile. Setup copies the
 * pile, copy count and two flags from the effect state into fields, so it has to run before
 * ApplyEffect or the defaults (no pile, one copy) apply. ApplyEffect resolves the spawner card's
 * data and caps the count by free hand space. It then builds one upgrade-info object that all
 * copies share and asks the card manager for each copy.
 */
using LansaLix;
using System.Collections.Generic;

[SearchWindowPath("Cards")]
public sealed class CardEffectAddUnitCard : CardEffectBase, ICardEffectAddsCards
{
	/// <summary>
	/// Playing after the boss is dead is allowed only when the add animation is skipped, which
	/// depends on Setup having filled the flag.
	/// </summary>
	public override bool CanPlayAfterBossDead => paramSkipAddAnimation;
	public override bool CanApplyInPreviewMode { get { return false; } }

	private CardPile paramTargetPile = CardPile.None;
	private int paramDesiredNumCopies = 0;
	private bool paramIsPermanent = false;
	private bool paramSkipAddAnimation = false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Target Card Pile", "", typeof(CardPile)) },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Num Cards", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Permanent", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2), new PropDescription("Skip Card Add Animation", "In some situations, playing the card added visuals should not happen") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Optional Temp Upgrade", "") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.CopyModifiersFromSource), new PropDescription("Copy Modifiers From Source", "") },
		};
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		// The field mapping matches the inspector labels: ParamInt is the pile, AdditionalParamInt
		// the count, ParamBool permanence, and ParamBool2 skipping the animation.
		paramTargetPile = (CardPile)cardEffectState.GetParamInt();
		paramDesiredNumCopies = cardEffectState.GetAdditionalParamInt();
		paramIsPermanent = cardEffectState.GetParamBool();
		paramSkipAddAnimation = cardEffectState.GetParamBool2();
	}

	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CardManager cardManager = coreGameManagers.GetCardManager();
		CharacterState spawningUnit = cardEffectParams.selfTarget;
		// Only a unit that came from a card can add copies; any other self target adds nothing.
		if (spawningUnit == null || spawningUnit.GetSpawnerCard() == null)
		{
			yield break;
		}

		CardState spawnerCard = spawningUnit.GetSpawnerCard();
		// This is read once so that every copy made below can be flagged as a duplicate of an
		// event-cached card.
		bool isEventCachedCard = spawnerCard.IsEventCachedCard;
		CardData cardData = coreGameManagers.GetAllGameData().FindCardData(spawnerCard.GetCardDataID());
		if (cardData == null)
		{
			yield break;
		}

		// A zero or negative count still yields one copy, so 0 becomes 1 and 3 stays 3.
		int numCopiesClamped = UnityEngine.Mathf.Max(1, paramDesiredNumCopies);
		if (paramTargetPile == CardPile.HandPile)
		{
			int availableHandSpace = cardManager.GetMaxHandSize() - cardManager.GetNumCardsInHand();
			// Only the hand is capped. With a max hand of 10 and 9 cards in hand, a request for 3
			// becomes 1. With no free space the cap is skipped and the requested count goes on to
			// AddNewCardCopy unchanged.
			if (availableHandSpace > 0)
			{
				numCopiesClamped = UnityEngine.Mathf.Min(numCopiesClamped, availableHandSpace);
			}
		}

		var upgradingInfo = new CardManager.AddCardUpgradingInfo();
		upgradingInfo.upgradingCardSource = spawnerCard;
		if (cardEffectState.GetCopyModifiersFromSource())
		{
			upgradingInfo.copyModifiersFromCard = spawnerCard;
			upgradingInfo.ignoreTempUpgrades = cardEffectState.GetIgnoreTempModifiersFromSource();
		}
		// The optional upgrade is always marked temporary here; the Permanent flag reaches
		// AddNewCardCopy separately and applies to the copy itself.
		var cardUpgradeData = cardEffectState.GetParamCardUpgradeData();
		if (cardUpgradeData != null)
		{
			upgradingInfo.tempCardUpgrade = true;
			upgradingInfo.upgradeDatas.Add(cardUpgradeData);
		}

		for (int i = 0; i < numCopiesClamped; ++i)
		{
			// The last argument plays the add animation unless it is skipped. The returned card is
			// null-checked before it is flagged.
			CardState newCard = cardManager.AddNewCardCopy(cardData, spawnerCard, paramTargetPile, paramIsPermanent, upgradingInfo, !paramSkipAddAnimation);
			if (isEventCachedCard && newCard != null)
			{
				newCard.SetIsEventCachedCardDuplicate(true);
			}
		}
	}
}
