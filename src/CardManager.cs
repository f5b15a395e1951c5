/*
 * Tracks every card in a combat across the draw, hand, discard, discard-buffer, standby,
 * exhausted, eaten and purged piles, and moves cards between them while keeping the hand UI, card
 * traits, relic effects, statistics and save data in step. A combat starts with SetupCards, which
 * loads and shuffles the saved deck; draws go through DrawHand and DrawCards into
 * DrawSpecificCard. A hand play goes PlayCard → PlayAnyCard, which pays the cost and passes
 * OnCardPlayed as a callback to OnCardPlayedCallback subscribers. DiscardCard parks played units
 * and equipment in the standby dictionary until CheckStandByConditions returns them. Pile counts
 * reach listeners through cardPilesChangedSignal.
 */
using System;
using LansaLix;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = System.Diagnostics.Debug;
using DG.Tweening;
using LansaLix.Audio;
using UnityEngine.UI;
using LansaLix.Logging;

/// <summary>
/// Registers itself as a dependency provider in Start and receives the other managers through
/// NewProviderAvailable; the serialized references below are set on the component instead and are
/// not touched by the provider callbacks.
/// </summary>
public sealed class CardManager : MonoBehaviour, ICharacterNotifications, IRoomSelectionNotifications, IProvider, IClient
{
	/// <summary>
	/// Scene-assigned references; ProviderRemoved leaves them alone, so they stay set for the
	/// component's life unless the referenced objects are destroyed.
	/// </summary>
	[SerializeField] private AllGameData allGameData;
	[SerializeField] private HandUI handUI;
	[SerializeField] private MonsterManager monsterManager;
	[SerializeField] private HeroManager heroManager;
	[SerializeField] private RoomManager roomManager;
	[SerializeField] private CombatManager combatManager;

	/// <summary>
	/// Injected references, filled by NewProviderAvailable and cleared by ProviderRemoved; most
	/// methods use them without null checks, so they must be injected before combat methods run.
	/// </summary>
	private SaveManager saveManager;
	private SoundManager soundManager;
	private RelicManager relicManager;
	private GameVFXManager vfxManager;
	private ScreenManager screenManager;
	private GameScreen gameScreen;
	private CardStatistics cardStatistics;
	private PlayerManager playerManager;
	private AssetLoadingManager assetLoadingManager;
	private AllGameManagers allGameManagers;

	/// <summary>
	/// Dispatched near the end of OnCardPlayed with the card that was played, after its discard has
	/// finished.
	/// </summary>
	public Signal<CardState> cardPlayedSignal = new Signal<CardState>();
	/// <summary>
	/// Carries the counts built by DispatchCardPilesChangedSignal, in which deck and discard counts
	/// leave out cards that are still animating.
	/// </summary>
	public Signal<CardPileInformation> cardPilesChangedSignal = new Signal<CardPileInformation>();
	/// <summary>
	/// The payload is true only for the first shuffle made by SetupCards; later shuffles pass
	/// false.
	/// </summary>
	public Signal<bool> deckShuffledSignal = new Signal<bool>();
	public Signal<bool> handSelectionUIActive = new Signal<bool>();
	/// <summary>
	/// Listeners added by AdjustDrawCountModifier receive each bonus-drawn card and then a null
	/// that marks the end; DrawCards removes all listeners right after sending that null.
	/// </summary>
	public Signal<CardState> bonusDrawCountCardSignal = new Signal<CardState>();
	// Keeps track of all cards that have been added and are waiting for permission to be shown before becoming interactable.
	private Dictionary<CardState, CardUI> pendingAddedHandCards = new Dictionary<CardState, CardUI>();
	/// <summary>
	/// Draw pile: the end of the list is the top, since draws scan from the last index, DeckPileTop
	/// appends, and MoveCardToBottomOfDeck inserts at index 0.
	/// </summary>
	private List<CardState> pileDeck = new List<CardState>();
	/// <summary>
	/// Draws, returns and additions all insert new hand cards at index 0, and indices here are the
	/// ones used to look up CardUIs in handUI.
	/// </summary>
	private List<CardState> pileHand = new List<CardState>(); // The last card in this list is the top card.
	/// <summary>
	/// When the draw pile runs out, GetNextCardFromDeckToDraw swaps this list object with pileDeck,
	/// so a reference obtained earlier from GetDiscardPile or GetDrawPile can end up pointing at
	/// the other pile.
	/// </summary>
	private List<CardState> pileDiscard = new List<CardState>();
	/// <summary>
	/// Holds a card that has left the hand by a play or other non-end-of-turn removal until
	/// DiscardCard moves it into pileDiscard; PurgeCard also clears entries here.
	/// </summary>
	private List<CardState> pileDiscardBuffer = new List<CardState>();
	/// <summary>
	/// Filled by AddCardImpl and AddNonPermanentCardToDeck and emptied by ClearCards.
	/// </summary>
	private List<CardState> nonPermanentPile = new List<CardState>(); // For cards that no longer exist after combat
	/// <summary>
	/// PlayCard adds to the this-turn list only during MonsterTurn, and OnCombatPhaseChange moves
	/// that list into the last-turn list when MonsterTurn begins.
	/// </summary>
	private List<CardState> cardsPlayedLastTurn = new List<CardState>();
	private List<CardState> cardsPlayedThisTurn = new List<CardState>();
	/// <summary>
	/// Cards out of play, such as played units, equipment attached to a target and consumed cards,
	/// each mapped to the condition that decides where it returns; a null condition is allowed and
	/// CheckStandByConditions never returns such a card.
	/// </summary>
	private Dictionary<CardState, RemoveFromStandByCondition> pileStandBy = new Dictionary<CardState, RemoveFromStandByCondition>();
	// Keeps cards from being "returned" more than once.
	private List<CardState> standbyCardsBeingProcessed = new List<CardState>();
	/// <summary>
	/// Cards that GetNextCardFromDeckToDraw skips; SetCardIsDrawable toggles membership and keeps
	/// the list free of duplicates.
	/// </summary>
	private List<CardState> nonDrawableCards = new List<CardState>();
	// A card that belongs to the deck/discard pile, but still animating to that pile.
	private List<CardState> cardsBeingAdded = new List<CardState>();
	/// <summary>
	/// Exhausted, eaten and purged piles; purged cards are also removed from the saved deck by
	/// PurgeCard.
	/// </summary>
	private List<CardState> exhaustedCards = new List<CardState>();
	private List<CardState> eatenCards = new List<CardState>();
    private List<CardState> purgedCards = new List<CardState>();
	// Keeping a field for this list because it is frequently used and recreating it each time would create garbage.
	private List<CardState> toProcessCards = new List<CardState>();
	// Cards that will have the next temporary upgrade applied when drawn
	private List<CardUpgradeState> nextDrawnTempCardUpgrades = new List<CardUpgradeState>();
	// Cards that will have the next temporary upgrade applied when added
	private List<CardUpgradeState> nextAddedTempCardUpgrades = new List<CardUpgradeState>();
	/// <summary>
	/// Set at the end of every successful DrawSpecificCard call, whatever the draw source.
	/// </summary>
	private CardState lastDrawnCard;
	/// <summary>
	/// Extra cards for the next DrawHand; AdjustDrawCountModifier adds to it, and DrawHand,
	/// DrawDeploymentPhaseHand and OnScenarioCompleteReset set it back to 0.
	/// </summary>
	private int drawCountModifier;
	/// <summary>
	/// True while DrawCards or DrawDeploymentPhaseHand runs a batch, which makes DrawSpecificCard
	/// stagger each card's animation delay.
	/// </summary>
	private bool drawingMultipleCards;
	/// <summary>
	/// Slot of the next card in the current batch; each staggered draw takes the current value and
	/// increments it, and DrawCards decrements it again for a card that ignores the draw count.
	/// </summary>
	private int cardDrawIndexWhenDrawingMultipleCards = 0;
	/// <summary>
	/// While set, DrawSpecificCard refuses any draw whose source is the deck;
	/// OnScenarioCompleteReset clears it.
	/// </summary>
	private bool drawingDeckCardsDisabledThisTurn;

	/// <summary>
	/// Dispatched by AdjustDrawCountModifier after a non-zero change; the direct resets of
	/// drawCountModifier elsewhere do not dispatch it.
	/// </summary>
	public Signal DrawCountModifierChangedSignal { get; } = new Signal();

	/// <summary>
	/// Holds the running FTUE warning coroutine so PlayCard can stop the previous one before
	/// starting another.
	/// </summary>
	private CoroutineController showFtueCoroutine;

	/// <summary>
	/// Raised with true when PlayAnyCard accepts a play and with false after the discard step of
	/// OnCardPlayed.
	/// </summary>
	public event OnCardEffectResolvingEvent OnCardEffectResolving;
	public event OnCardPlayingEvent OnCardPlaying;
	/// <summary>
	/// Subscribers receive the callbacks that fire the before-played unit triggers and
	/// OnCardPlayed; PlayAnyCard pays the cost either way, but OnCardPlayed is reached only through
	/// this event.
	/// </summary>
	public event OnCardPlayedEvent OnCardPlayedCallback;

	/// <summary>
	/// True while any card added to the hand is still waiting for its movement animation to finish
	/// and reveal it.
	/// </summary>
	public bool isAddingCardsToHand => pendingAddedHandCards.Count != 0;

	/// <summary>
	/// Registers as a provider, then subscribes to hand discard animations, card movement animation
	/// starts and combat phase changes; OnDestroy removes each of these subscriptions.
	/// </summary>
	private void Start()
	{
		DepInjector.AddProvider(this);

		handUI.discardAnimationSignal.AddListener(DispatchCardPilesChangedSignal);
		CardAnimator.CardMovementAnimationStarted.AddListener(OnCardAddedAnimationFinished);
		combatManager.combatPhaseSignal.AddListener(OnCombatPhaseChange);
	}

	/// <summary>
	/// The null checks cover references that are unset or already destroyed at teardown; the energy
	/// listener was attached in NewProviderAvailable.
	/// </summary>
	private void OnDestroy()
	{
		DepInjector.Remove(this);

		if (playerManager != null)
		{
			playerManager.energyChangedSignal.RemoveListener(HandleEnergyChanged);
		}

		if (handUI != null)
		{
			handUI.discardAnimationSignal.RemoveListener(DispatchCardPilesChangedSignal);
		}

		CardAnimator.CardMovementAnimationStarted.RemoveListener(OnCardAddedAnimationFinished);

		if (combatManager != null)
		{
			combatManager.combatPhaseSignal.RemoveListener(OnCombatPhaseChange);
		}
	}

	/// <summary>
	/// Called once for each provider that becomes available; only the playerManager mapping uses
	/// MapProvider's result, so the energy listener is attached exactly when that manager is
	/// mapped.
	/// </summary>
	public void NewProviderAvailable(IProvider provider)
	{
		DepInjector.MapProvider(provider, ref saveManager);
		DepInjector.MapProvider(provider, ref soundManager);
		DepInjector.MapProvider(provider, ref relicManager);
		DepInjector.MapProvider(provider, ref vfxManager);
		DepInjector.MapProvider(provider, ref screenManager);
		DepInjector.MapProvider(provider, ref gameScreen);
		DepInjector.MapProvider(provider, ref cardStatistics);
		DepInjector.MapProvider(provider, ref assetLoadingManager);
		DepInjector.MapProvider(provider, ref allGameManagers);

		if (DepInjector.MapProvider(provider, ref playerManager))
		{
			playerManager.energyChangedSignal.AddListener(HandleEnergyChanged);
		}
	}

	public void NewProviderFullyInstalled(IProvider provider)
	{

	}

	/// <summary>
	/// Clears whichever injected fields the removed provider had supplied.
	/// </summary>
	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref saveManager);
		DepInjector.UnmapProvider(removeProvider, ref soundManager);
		DepInjector.UnmapProvider(removeProvider, ref relicManager);
		DepInjector.UnmapProvider(removeProvider, ref vfxManager);
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref gameScreen);
		DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
		DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
		DepInjector.UnmapProvider(removeProvider, ref playerManager);
		DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
	}

	/// <summary>
	/// Adds the saved deck's CardState objects (the same instances, not copies) to the draw pile,
	/// shuffles, puts the scripted FTUE cards on top when needed, and finally applies relic card
	/// modifiers to the saved deck. Needs saveManager and relicManager injected.
	/// </summary>
	public void SetupCards()
	{
		// Clears animation tracking left over from an earlier combat, since
		// DispatchCardPilesChangedSignal subtracts these entries from the deck count.
		cardsBeingAdded.Clear();
		saveManager.DeterminismLogSetupCards();
		List<CardState> deck = saveManager.GetDeckState();
		Log.Assert(deck != null, LogGroups.Gameplay, "Failure to setup cards.");
		for (int i = 0; i < deck.Count; ++i)
		{
			pileDeck.Add(deck[i]);
			// Dispatched once per card, so listeners see the deck count grow one card at a time.
			DispatchCardPilesChangedSignal();
		}

		// Passing true marks this as the initial shuffle for deckShuffledSignal listeners.
		ShuffleDeck(true);

		// The scripted draw order applies only until the FTUE scenario has been seen, and only
		// when the current scenario supplies a non-empty list.
		if (!saveManager.GetHasSeenFtueScenario())
		{
		if (saveManager.HasCurrentScenario())
		{
			List<CardData> ftueCardDrawData = saveManager.GetCurrentScenarioData().GetFtueCardDrawData();
			if (ftueCardDrawData?.Count > 0)
			{
				FtueSortDeck(ftueCardDrawData);
			}
		}
		}

		relicManager.ApplyCardStateModifiers(deck);
	}

	/// <summary>
	/// Coroutine that yields each trait's OnTraitAddedToDeck for every saved deck card in deck
	/// order; the caller must run it to completion for every trait to be notified.
	/// </summary>
	public IEnumerator ApplyInitialDeckTraits()
	{
		List<CardState> deck = saveManager.GetDeckState();
		for (int i = 0; i < deck.Count; i++)
		{
			CardState cardState = deck[i];
			foreach (CardTraitState trait in cardState.GetTraitStates())
			{
				yield return trait.OnTraitAddedToDeck(allGameManagers.GetCoreManagers());
			}
		}
	}

	/// <summary>
	/// Draws the first draw-pile card, counting from the bottom (index 0), whose spawned character
	/// has the banner subtype, then lowers the draw modifier by one so the next DrawHand draws one
	/// card fewer. It returns straight after the draw, so the loop never continues over the changed
	/// pile.
	/// </summary>
	private void DrawChosenUnitCardInHand()
	{
		for (int i = 0; i < pileDeck.Count; ++i)
		{
			CardState cardState = pileDeck[i];
			CharacterData characterData = cardState.GetSpawnCharacterData();
			if (characterData != null)
			{
				foreach (SubtypeData subtype in characterData.GetSubtypes())
				{
					if (subtype.Key == "SubtypesData_BannerUnit")
					{
						DrawSpecificCard(cardState);
						AdjustDrawCountModifier(-1);
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Draws every champion, banner and deployment-flagged card from the draw pile, ordered
	/// champions first (0), then banners (1), then deployables (2). Example: draw pile [deployable
	/// A, champion C, banner B] gives priorities 2, 0, 1 and draws C, B, A. List.Sort is unstable,
	/// so cards with the same priority may draw in any order.
	/// </summary>
	public void DrawDeploymentPhaseHand()
	{
		List<(int, CardState)> cardsToDraw;
		using UsingGenericPoolObject<List<(int, CardState)>> _ = GenericPools.GetList(out cardsToDraw);

		// Candidates are collected into the pooled list first because DrawSpecificCard removes
		// cards from pileDeck, which would break a foreach over it.
		foreach (CardState cardState in pileDeck)
		{
			if (cardState.IsChampionCard())
			{
				cardsToDraw.Add((0, cardState));
			}
			else if (IsBannerCard(cardState))
			{
				cardsToDraw.Add((1, cardState));
			}
			else if (IsDeployableCard(cardState))
			{
				cardsToDraw.Add((2, cardState));
			}
		}

		cardsToDraw.Sort((first, second) => first.Item1.CompareTo(second.Item1));

		// Marks a batch so DrawSpecificCard staggers each card's animation delay; the batch index
		// is not reset here, so it carries on from its previous value.
		drawingMultipleCards = true;
		foreach ((int _, CardState cardState) in cardsToDraw)
		{
			DrawSpecificCard(cardState, true);
		}
		drawingMultipleCards = false;

		// Should always be 0
		drawCountModifier = 0;
	}

	/// <summary>
	/// True when the card spawns a character that has a subtype keyed "SubtypesData_BannerUnit";
	/// cards that spawn nothing return false.
	/// </summary>
	public bool IsBannerCard(CardState card)
	{
		CharacterData characterData = card.GetSpawnCharacterData();
		if (characterData != null)
		{
			foreach (SubtypeData subtype in characterData.GetSubtypes())
			{
				if (subtype.Key == "SubtypesData_BannerUnit")
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Checks the trait data on the card's upgrades first and then its live trait states; either
	/// source flagging a deployment-phase draw is enough.
	/// </summary>
	public bool IsDeployableCard(CardState card)
	{
		foreach (CardUpgradeState cardUpgrade in card.GetCardStateModifiers().GetCardUpgrades())
		{
			foreach (CardTraitData cardTraitData in cardUpgrade.GetTraitDataUpgrades())
			{
				if (cardTraitData.GetDrawInDeploymentPhase())
				{
					return true;
				}
			}
		}

		foreach (CardTraitState cardTraitState in card.GetTraitStates())
		{
			if (cardTraitState.DrawOnDeploymentPhase)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Checks a card's spawned character as a monster, so the relic that gives monsters every
	/// subtype can apply.
	/// </summary>
	public static bool DoesCardStatePassSubtypeCheck(CardState cardState, SubtypeData subtype, RelicManager relicManager)
    {
		return DoesCharacterPassSubtypeCheck(cardState.GetSpawnCharacterData(), subtype, Team.Type.Monsters, relicManager);
	}

	public static bool DoesCardEffectPassSubtypeCheck(CardEffectState cardEffectState, SubtypeData subtype, RelicManager relicManager)
	{
		return DoesCharacterPassSubtypeCheck(cardEffectState.GetParamCharacterData(), subtype, Team.Type.Monsters, relicManager);
	}

	/// <summary>
	/// A null or none subtype matches anything, even a null character; otherwise a missing
	/// character fails. For monsters, a relic that makes monsters count as all subtypes passes any
	/// subtype it accepts before the character's own subtype list is checked.
	/// </summary>
	public static bool DoesCharacterPassSubtypeCheck(CharacterData characterData, SubtypeData subtype, Team.Type team, RelicManager relicManager)
	{
		if (subtype == null || subtype.IsNone)
		{
			return true;
		}

		if (characterData == null)
		{
			return false;
		}

		if (team == Team.Type.Monsters && relicManager.TryGetRelicEffect(out RelicEffectMonstersAreAllSubtypes monstersAllSubtypesEffect))
		{
			if (monstersAllSubtypesEffect.IsValidSubtype(subtype))
			{
				return true;
			}
		}

		return characterData.GetSubtypes().Contains(subtype);
	}

	/// <summary>
	/// Iterates from the last index down, so a card that its own trait removes from this pile does
	/// not shift the cards still to be visited.
	/// </summary>
	private void ApplyOnPreDrawTraits(List<CardState> cardPile)
	{
		for (int i = cardPile.Count - 1; i >= 0; i--)
		{
			CardState cardState = cardPile[i];
			foreach (CardTraitState cardTraitState in cardState.GetTraitStates())
			{
				cardTraitState.OnPreDrawingHand(cardState, allGameManagers.GetCoreManagers());
			}
		}
	}

	/// <summary>
	/// For the hand only, the count returned by OnDrawingHand is added to i before the loop's
	/// decrement. Example: at i = 3 a return of 1 makes i 4, the decrement brings it back to 3, and
	/// whatever card now sits at index 3 is visited. Other piles ignore the return value.
	/// </summary>
	private void ApplyOnDrawTraits(List<CardState> cardPile, bool isHandPile)
	{
		for (int i = cardPile.Count - 1; i >= 0; i--)
		{
			CardState cardState = cardPile[i];
			foreach (CardTraitState cardTraitState in cardState.GetTraitStates())
			{
				int moveCardTowardHandCount = cardTraitState.OnDrawingHand(cardState, allGameManagers.GetCoreManagers());
				if (isHandPile)
				{
					i += moveCardTowardHandCount;
				}
			}
		}
	}

	/// <summary>
	/// Chooses the next card to draw without removing it. An empty draw pile is first refilled by
	/// swapping in the discard pile and shuffling. From the top it then looks for a drawable
	/// magnetic card of the requested type, then, with a type, the topmost drawable card of that
	/// type, or, without one, the topmost drawable card other than ignoreCard. Returns null when
	/// nothing qualifies.
	/// </summary>
	private CardState GetNextCardFromDeckToDraw(CardType cardType = CardType.Invalid, CardState ignoreCard = null)
	{
		// Check if we have to shuffle the discard pile
		if (pileDeck.Count <= 0)
		{
			// If so, swap the draw pile and the discard pile because they contain the same data structure
			List<CardState> deck = pileDeck;
			// The swap exchanges list objects, so pileDiscard becomes the old, empty draw list
			// rather than a cleared copy.
			pileDeck = pileDiscard;
			pileDiscard = deck;

			// Do a shuffle of the deck (which now contains what was in the discard pile)
			ShuffleDeck();
			soundManager.PlaySfx("UI_PlayCardShuffle");
		}

		// Check for and collect any magnetic cards
		if (pileDeck.Count > 0)
		{
			for (int i = pileDeck.Count - 1; i >= 0; i--)
			{
				CardState card = pileDeck[i];
				if (!nonDrawableCards.Contains(card) && card != ignoreCard)
				{
					foreach (CardTraitState trait in card.GetTraitStates())
					{
						// With cardType Invalid, any magnetic card qualifies whatever its type.
						if (trait is CardTraitMagneticState && (cardType == CardType.Invalid || card.GetCardType() == cardType))
						{
							return card;
						}
					}
				}
			}

			// As a last attempt, look for a card of the type we want and return that
			if (cardType != CardType.Invalid)
			{
				for (int i = pileDeck.Count - 1; i >= 0; i--)
				{
					if (pileDeck[i].GetCardType() == cardType && !nonDrawableCards.Contains(pileDeck[i]))
					{
						return pileDeck[i];
					}
				}
			}
			// If not, just return the first possible card
			else
			{
				for (int i = pileDeck.Count - 1; i >= 0; i--)
				{
					CardState card = pileDeck[i];
					if (!nonDrawableCards.Contains(card) && card != ignoreCard)
					{
						return card;
					}
				}
			}
		}

		Log.Debug(LogGroups.Gameplay, "Tried to draw a card from the deck pile but the deck pile had 0 cards!");
		return null;
	}

	/// <summary>
	/// Unlike the swap in GetNextCardFromDeckToDraw, this appends the discards to whatever is still
	/// in the draw pile and then shuffles the combined pile.
	/// </summary>
	public void ShuffleDiscardIntoDrawPile()
	{
		// Transfer all the cards from the discard pile to the draw pile, then clear out the discard pile
		pileDeck.AddRange(pileDiscard);
		pileDiscard.Clear();

		// Do the actual shuffling
		ShuffleDeck();
	}

	/// <summary>
	/// Dispatches deckShuffledSignal before shuffling, then calls each card's OnDeckShuffled. The
	/// trait callbacks are skipped while allGameManagers is not yet injected.
	/// </summary>
	public void ShuffleDeck(bool initialShuffle = false)
	{
		deckShuffledSignal.Dispatch(initialShuffle);
		// Uses the CardDraw random stream; cards added at a random deck position use the Battle
		// stream instead.
		pileDeck.Shuffle(RngId.CardDraw);

		if (allGameManagers != null)
		{
			ICoreGameManagers coreGameManagers = allGameManagers.GetCoreManagers();
			// Iterating a pooled copy of the pile means any changes traits make to pileDeck do not
			// disturb the loop.
			using var _ = GenericPools.GetList(out List<CardState> cards, pileDeck);

			// Invoke DeckShuffleWithStatusTrigger after the deck has been shuffled
			foreach (CardState card in cards)
			{
				foreach (CardTraitState trait in card.GetTraitStates())
				{
					trait.OnDeckShuffled(card, coreGameManagers);
				}
			}
		}
	}

	/// <summary>
	/// Moves the listed cards to the top of the draw pile so ftueCards[0] is drawn first. Pass i
	/// searches only below Count - i, skipping cards already placed, and inserts the match at Count
	/// - i, just under them. Example: [A,B,C,D] with list [B,A]: B gives [A,C,D,B]; A is found in
	/// [A,C,D] and inserted at index 2 of [C,D,B], giving [C,D,A,B]. Cards that are not found are
	/// skipped.
	/// </summary>
	public void FtueSortDeck(List<CardData> ftueCards)
	{
		for (int i = 0; i < ftueCards.Count; i++)
		{
			string cardDataId = ftueCards[i].GetID();
			for (int j = 0; j < pileDeck.Count - i; j++)
			{
				CardState cardState = pileDeck[j];
				if (cardState.GetCardDataID() == cardDataId)
				{
					pileDeck.RemoveAt(j);
					pileDeck.Insert(pileDeck.Count - i, cardState);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Collects champions into the shared toProcessCards buffer before drawing, because
	/// DrawSpecificCard removes from pileDeck. The result tells whether any champion was found,
	/// even if a full hand made DrawSpecificCard refuse it.
	/// </summary>
	public bool DrawChampions()
	{
		toProcessCards.Clear();
		foreach (var card in pileDeck)
		{
			if (card.IsChampionCard())
			{
				toProcessCards.Add(card);
			}
		}

		foreach (CardState cardState in toProcessCards)
		{
			DrawSpecificCard(cardState);
		}

		int count = toProcessCards.Count;
		toProcessCards.Clear();

		return count > 0;
	}

	/// <summary>
	/// With a played card, the amount grows by the per-pile draw traits and by each
	/// ICardTraitCardDrawCountModifier trait's extra cards. Example: an amount of 1 from a card
	/// whose trait adds 2 raises the modifier by 3 and returns 3. A net zero returns 0 without
	/// attaching the callback or dispatching.
	/// </summary>
	public int AdjustDrawCountModifier(int amount, CardState fromPlayedCard = null, Action<CardState> onBonusCardDrawn = null)
	{
		if (fromPlayedCard != null)
		{
			amount += CardPileHelper.GetCardTraitModifierPerPileFromCardState<ICardTraitCardDrawCountPerPile>(fromPlayedCard, this, saveManager);

			foreach (CardTraitState traitState in fromPlayedCard.GetTraitStates())
			{
				if (traitState is ICardTraitCardDrawCountModifier trait)
				{
					amount += trait.GetAdditionalCards(cardStatistics);
				}
			}
		}

		if (amount == 0)
		{
			return 0;
		}

		// The callback stays attached to bonusDrawCountCardSignal until the next DrawCards
		// finishes and removes all listeners.
		if (onBonusCardDrawn != null)
		{
			bonusDrawCountCardSignal.AddListener(onBonusCardDrawn);
		}

		drawCountModifier += amount;
		DrawCountModifierChangedSignal.Dispatch();
		return amount;
	}

	public int GetDrawCountModifier()
	{
		return drawCountModifier;
	}

	public bool GetDrawingDeckCardsDisabledThisTurn()
	{
		return drawingDeckCardsDisabledThisTurn;
	}

	public void SetDrawingDeckCardsDisabledThisTurn(bool disabled)
	{
		drawingDeckCardsDisabledThisTurn = disabled;
	}

	/// <summary>
	/// Adding an already non-drawable card or removing a drawable one has no effect.
	/// </summary>
	public void SetCardIsDrawable(CardState cardState, bool drawable)
	{
		if (drawable)
		{
			nonDrawableCards.Remove(cardState);
		}
		else
		{
			if (!nonDrawableCards.Contains(cardState))
			{
				nonDrawableCards.Add(cardState);
			}
		}
	}

	public void ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError selectionError)
	{
		handUI.ShowCardsDrawnErrorMessage(selectionError);
	}

	/// <summary>
	/// Coroutine for a turn's draw: first returns standby cards whose conditions are met, then
	/// reports an empty deck or full hand, warns when too few cards remain, runs pre-draw traits,
	/// draws handSize plus the modifier, resets the modifier and runs on-draw traits on the hand,
	/// draw and discard piles.
	/// </summary>
	public IEnumerator DrawHand(int handSize, bool applyPreDrawTraits = true)
	{
		yield return CheckStandByConditions();

		// Discards count as remaining because a draw from an empty deck refills it from the
		// discard pile.
		int remainingDeckCards = pileDeck.Count + pileDiscard.Count;
		if (remainingDeckCards + pileHand.Count == 0)
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.NoCardsDrawn);
		}
		else if (pileHand.Count == GetMaxHandSize())
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
		}
		else
		{
			// Example: max hand 10, hand 3, handSize 5, modifier 1: the draw wants min(7, 6) = 6
			// cards, so with only 4 remaining the low-cards warning shows, but the draw still goes
			// ahead.
			if (remainingDeckCards < Mathf.Min(GetMaxHandSize() - pileHand.Count, handSize + drawCountModifier))
			{
				ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.LowCardsDrawn);
			}

			if (applyPreDrawTraits)
			{
				ApplyOnPreDrawTraits(pileHand);
				ApplyOnPreDrawTraits(pileDeck);
				ApplyOnPreDrawTraits(pileDiscard);
			}

			// Do it twice, once for the base, and once for the modifier drawn over it.
			DrawCards(Mathf.Max(0, handSize + drawCountModifier), null, CardType.Invalid, handSize);

			// Reset right after the draw so the modifier applies to one hand only, however many
			// cards DrawCards actually drew.
			drawCountModifier = 0;
			soundManager.PlaySfx("UI_PlayCardDeal");

			// Hand traits run first and are the only ones whose return value moves the loop index.
			ApplyOnDrawTraits(pileHand, true);
			ApplyOnDrawTraits(pileDeck, false);
			ApplyOnDrawTraits(pileDiscard, false);
		}
	}

	/// <summary>
	/// Draws up to cardCount cards one at a time, capped by free hand space. Cards that ignore the
	/// draw count do not use up one of the cardCount draws. When bonusDrawStartIndex is given, each
	/// draw that leaves the hand larger than that index is sent on bonusDrawCountCardSignal, and
	/// listeners then get a closing null and are removed.
	/// </summary>
	public void DrawCards(int cardCount, CardState playedCard = null, CardType cardType = CardType.Invalid, int bonusDrawStartIndex = -1)
	{
		int remainingDeckCards = pileDeck.Count + pileDiscard.Count;
		int remainingHandSpace = allGameData.GetBalanceData().GetMaxHandSize() - GetNumCardsInHand();
		if (playedCard != null && pileHand.Contains(playedCard))
		{
			// A played card still sitting in the hand is about to leave it, so its slot counts as
			// free. Example: max 10 with 10 cards including the played card gives 1 free slot.
			remainingHandSpace++;
		}

		// The hand-full message shows when more cards are available than there is space, yet the
		// loop below still draws up to the space.
		if (Mathf.Min(cardCount, remainingDeckCards) > remainingHandSpace)
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
		}

		// Example: asking for 4 with 2 free slots draws only 2.
		cardCount = Mathf.Min(cardCount, remainingHandSpace);

		int cardDrawIndex = 0;
		drawingMultipleCards = true;
		// Restarts the stagger so the first card of this batch animates with no delay.
		cardDrawIndexWhenDrawingMultipleCards = 0;
		for (int i = 0; i < cardCount; i++)
		{
			if (cardDrawIndex > cardCount)
			{
				bonusDrawCountCardSignal.Dispatch(null);
				bonusDrawCountCardSignal.RemoveAllListeners();
				drawingMultipleCards = false;
				return;
			}

			// Passing the played card as ignoreCard keeps it from being chosen, even though it may
			// still be in a pile the draw looks at.
			CardState nextCard = GetNextCardFromDeckToDraw(cardType, playedCard);
			if (nextCard != null)
			{
				// A refused draw (hand full or deck draws blocked) still uses up this iteration.
				bool originalHandHasSpace = DrawSpecificCard(nextCard, true, HandUI.DrawSource.Deck, playedCard, 1, cardCount);

				// Undoing i grants an extra iteration, so the card is drawn for free; undoing the
				// stagger index makes the next card animate in the same slot.
				if (originalHandHasSpace && nextCard.IgnoreDrawCount())
				{
					i--;
					cardDrawIndexWhenDrawingMultipleCards--;
				}

				// Compares the whole hand size, including cards held before the draw. Example:
				// bonus start 5 with 2 cards already held: the draws that bring the hand to 6, 7
				// and 8 are each reported.
				if (originalHandHasSpace && bonusDrawStartIndex > -1 && GetNumCardsInHand() > bonusDrawStartIndex)
				{
					bonusDrawCountCardSignal.Dispatch(nextCard);
				}
			}
		}

		bonusDrawCountCardSignal.Dispatch(null);
		bonusDrawCountCardSignal.RemoveAllListeners();
		drawingMultipleCards = false;
	}

	/// <summary>
	/// Runs pre-draw traits on every pile, then OnPreOpeningHand for each draw-pile card, then
	/// relic pre-opening effects, then DrawHand with its own pre-draw pass turned off so pre-draw
	/// traits fire only once.
	/// </summary>
	public IEnumerator DrawOpeningHand(int openingHandSize)
	{
		ApplyOnPreDrawTraits(pileHand);
		ApplyOnPreDrawTraits(pileDeck);
		ApplyOnPreDrawTraits(pileDiscard);

		toProcessCards.Clear();
		// Iterates a snapshot so cards that their own traits move out of pileDeck do not disturb
		// the loop; the shared buffer is emptied again after the draw.
		toProcessCards.AddRange(pileDeck);
		for (int i = 0; i < toProcessCards.Count; i++)
		{
			CardState cardState = toProcessCards[i];
			foreach (CardTraitState cardTraitState in cardState.GetTraitStates())
			{
				cardTraitState.OnPreOpeningHand(cardState, allGameManagers.GetCoreManagers());
			}
		}

		// Relic effects run after the traits and before any card is drawn, so anything they change
		// in the piles affects the opening hand.
		yield return relicManager.ApplyPreOpeningDrawRelicEffects();

		yield return DrawHand(openingHandSize, false);

		toProcessCards.Clear();
	}

	/// <summary>
	/// Index 0 is the bottom because draws take from the end; cards not in the draw pile are
	/// ignored.
	/// </summary>
	public void MoveCardToBottomOfDeck(CardState cardState)
	{
		if (cardState != null && pileDeck.Contains(cardState))
		{
			pileDeck.Remove(cardState);
			pileDeck.Insert(0, cardState);
		}
	}

	public int GetNumCardsInDeck()
	{
		return pileDeck.Count;
	}

	/// <summary>
	/// DeckPile and DeckPileTop both count every card in any pile through GetAllCards, with
	/// duplicates removed; hand, discard and exhausted count their own lists, and any other pile
	/// gives 0.
	/// </summary>
	public int GetCardCount(CardPile type)
	{
		using var _ = GenericPools.GetList(out List<CardState> cards);
		switch (type)
		{
			case CardPile.DeckPile:
				return GetAllCards(cards).Count;
			case CardPile.DeckPileTop:
				return GetAllCards(cards).Count;
			case CardPile.HandPile:
				return GetHand().Count;
			case CardPile.DiscardPile:
				return GetDiscardPile().Count;
			case CardPile.ExhaustedPile:
				return GetExhaustedPile().Count;
			default:
				return 0;
		}
	}

	/// <summary>
	/// Moves one card from the draw or discard pile to the front of the hand and builds its CardUI.
	/// Returns false without moving anything when the hand is full or a deck draw is blocked.
	/// Pending next-drawn temporary upgrades are checked against blocking traits and filters; if
	/// they all pass, the card is drawn at once with upgraded text, hidden, and revealed by the
	/// upgrade animation.
	/// </summary>
	public bool DrawSpecificCard(CardState drawCard, bool useEffectDelay = false, HandUI.DrawSource drawSource = HandUI.DrawSource.Deck, CardState playedSourceCard = null, int cardDrawIndex = 1, int totalCardsDrawn = 1)
	{
		if (!GetBelowHandSize())
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
			return false;
		}

		if (GetDrawingDeckCardsDisabledThisTurn() && drawSource == HandUI.DrawSource.Deck)
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.CardDrawBlocked);
			return false;
		}

		float effectDelay = 0.0f;
		if (drawingMultipleCards && useEffectDelay)
		{
			// In a batch, each staggered card waits slot × cardDrawAnimationDelay. Example: a
			// delay of 0.1 s at slot 3 waits 0.3 s. The batch slot also replaces the cardDrawIndex
			// argument.
			float delaySeconds = allGameData.GetBalanceData().GetAnimationTimingData().cardDrawAnimationDelay;
			effectDelay = cardDrawIndexWhenDrawingMultipleCards * delaySeconds;
			cardDrawIndex = cardDrawIndexWhenDrawingMultipleCards;
			cardDrawIndexWhenDrawingMultipleCards += 1;
		}

		// A card not in the draw pile is taken from discard; removing a card that is not there is
		// a no-op, so a card from anywhere else is simply inserted into the hand.
		if (pileDeck.Contains(drawCard))
		{
			pileDeck.Remove(drawCard);
		}
		else
		{
			pileDiscard.Remove(drawCard);
		}

		pileHand.Insert(0, drawCard);
		cardStatistics.IncrementStat(drawCard, CardStatistics.TrackedValueType.TimesDrawn);
		saveManager.IncrementRunStat(RunStat.StatType.CardsDrawn);

		CardAnimator.DoClearRecentCardUpgrades.Dispatch();

		// One flag covers every pending upgrade: once one is blocked or filtered out, none of the
		// later ones is applied and the card takes the normal draw path.
		bool hasUpdatedCardState = true;
		foreach (CardUpgradeState cardUpgradeState in nextDrawnTempCardUpgrades)
		{
			if (playedSourceCard != null)
			{
				foreach (CardTraitState traitState in playedSourceCard.GetTraitStates())
				{
					// Check if any traits on the played card are blocking this upgrade, like a Curse card trait.
					hasUpdatedCardState = hasUpdatedCardState && traitState.OnCardBeingUpgraded(drawCard, playedSourceCard, cardUpgradeState, allGameManagers.GetCoreManagers());
				}
			}

			// Check if any traits on the card being upgraded are blocking this upgrade, like a Curse card trait.
			if (drawCard.HasTrait<IScaleAppliedUpgradesCardTrait>())
			{
				foreach (CardTraitState traitState in drawCard.GetTraitStates())
				{
					hasUpdatedCardState = hasUpdatedCardState && traitState.OnCardBeingUpgraded(drawCard, playedSourceCard, cardUpgradeState, allGameManagers.GetCoreManagers());
				}
			}

			// Apply the upgrade to the card if it passes the filter checks.
			List<CardUpgradeMaskData> filters = cardUpgradeState.GetFilters();
			// With a null filter list the upgrade is applied without filtering; otherwise every
			// filter must accept the card.
			if (hasUpdatedCardState && filters != null)
			{
				foreach (CardUpgradeMaskData filter in filters)
				{
					if (!filter.FilterCard(drawCard, relicManager))
					{
						hasUpdatedCardState = false;
						break;
					}
				}
			}

			if (hasUpdatedCardState)
			{
				drawCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
			}
		}

		CardUI drawnCardUI = null;
		// The instant path draws with no delay as card 1 of 1, hides the card and repositions the
		// hand so the upgrade animation can show it; the normal path uses the batch delay and
		// index.
		if (hasUpdatedCardState && nextDrawnTempCardUpgrades.Count > 0)
		{
			// hack to clear card text because the CardUI doesn't update the text of the card until after the animation is complete.
			// Removing this line results in a glitch where the card first shows its original text, animates, then "snaps"/updates to
			// the new card text due to the upgrade
			drawCard.UpdateCardBodyText();
			drawnCardUI = handUI.DrawCard(drawCard, 0, true, true, drawSource, playedSourceCard, 1, 1);
			drawnCardUI.SetCardVisibleAndInteractable(false);
			handUI.RepositionCards();
		}
		else
		{
			drawnCardUI = handUI.DrawCard(drawCard, effectDelay, false, false, drawSource, playedSourceCard, cardDrawIndex, totalCardsDrawn);
		}


        // OnCardDrawn runs after the CardUI exists and while any applied pending upgrades are
        // still on the card as temporary modifiers.
        foreach (CardTraitState cardTraitState in drawCard.GetTraitStates())
        {
            cardTraitState.OnCardDrawn(drawCard, allGameManagers.GetCoreManagers());
        }

		if (hasUpdatedCardState)
		{
			// Each pending upgrade is removed, queued as an upgrade animation, then re-added as a
			// copy whose damage and heal are multiplied by the card's magic-power multiplier.
			// Example: 5 damage with a multiplier of 2 is re-added as 10.
			foreach (CardUpgradeState cardUpgradeState in nextDrawnTempCardUpgrades)
			{
				drawCard.GetTemporaryCardStateModifiers().RemoveUpgrade(cardUpgradeState);

				var info = new CardAnimator.CardUpgradeAnimationInfo(drawCard, cardUpgradeState, CardPile.DeckPile, CardPile.HandPile, 1, 1)
				{
					cardUpgradedIndex = cardDrawIndex,
					totalCardsUpgraded = totalCardsDrawn,
					transformRetrieval = () =>
					{
						// Evaluated when the animation runs, so it reports the card's hand
						// position at that moment and an empty transform if the hand or CardUI is
						// gone.
						CardAnimator.CardTransformData transformData = new CardAnimator.CardTransformData();
						if (handUI != null && drawnCardUI != null)
						{
							transformData.position = handUI.GetTransformedCardPosition(drawnCardUI);
							transformData.rotation = drawnCardUI.transform.localEulerAngles;
							transformData.scale = handUI.CardUIScale;
						}
						return transformData;
					}
				};

				// add recent card upgrade animations so that card is visible and immediately animates instead
				// of appearing on hand's right edge
				CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);

				CardUpgradeState upgradeState = new CardUpgradeState();
				upgradeState.Setup(cardUpgradeState);
				upgradeState.SetAttackDamage(upgradeState.GetAttackDamage() * drawCard.GetMagicPowerMultiplierFromTraits());
				upgradeState.SetAdditionalHeal(upgradeState.GetAdditionalHeal() * drawCard.GetMagicPowerMultiplierFromTraits());

				drawCard.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
			}
		}

		lastDrawnCard = drawCard;
		// Handle card being drawn into a hand with different room state modifiers
		RoomState room = roomManager.GetRoom(roomManager.GetSelectedRoom());
		// The selected room's card-manager modifiers react to the drawn card.
		room.UpdateCardManagerRoomStateModifiers(drawCard, allGameManagers.GetCoreManagers(),
			IRoomStateCardManagerModifier.CardAction.Drawn);

		// actually resets the card to animate upgrade and restore its visibility
		bool doCallback = hasUpdatedCardState && nextDrawnTempCardUpgrades.Count > 0;
		// Dispatched on every draw; the callback reveals and focuses the card only when this draw
		// took the instant-upgrade path.
		CardAnimator.DoRecentCardUpgradeAnimations.Dispatch(() =>
		{
			if (doCallback)
			{
				drawnCardUI.SetCardVisibleAndInteractable(true, handUI);
				handUI.FocusCardFromHand(drawnCardUI.GetCardState());
			}
		}, handUI);
		// Relic draw effects and the pile-count update come last, after the card is fully placed
		// in the hand.
		relicManager.ApplyCardDrawnRelicEffects(drawCard);
		DispatchCardPilesChangedSignal();
		return true;
	}

	public int GetNumCardsInHand()
	{
		return pileHand.Count;
	}

	public int GetNumCardsInExhaustPile()
	{
		return exhaustedCards.Count;
	}

	public int GetNumCardsInEatenPile()
	{
		return eatenCards.Count;
	}

	/// <summary>
	/// Fills the caller's list with every card in every pile, including standby and the discard
	/// buffer, then removes duplicates so a card listed in two piles counts once. The list is
	/// cleared first, so pass a scratch list.
	/// </summary>
	public List<CardState> GetAllCards(List<CardState> allCards)
	{
		allCards.Clear();
		allCards.AddRange(GetHand(false));
		allCards.AddRange(GetDiscardPile(false));
		allCards.AddRange(GetDrawPile(false));
		allCards.AddRange(GetExhaustedPile(false));
		allCards.AddRange(GetEatenPile(false));
		allCards.AddRange(GetPurgedPile(false));
		GetStandbyPile(allCards, false);
		allCards.AddRange(GetDiscardBufferPile(false));

		// A card can be in two lists at once, for example exhausted and on standby after
		// MoveToStandByPile with wasExhausted.
		allCards.RemoveDuplicates();

		return allCards;
	}

	/// <summary>
	/// Without shouldCopy the live list is returned, so changes a caller makes edit the pile
	/// itself; pass true to get a snapshot that can be kept across pile changes.
	/// </summary>
	public List<CardState> GetHand(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(pileHand);
		}
		else
		{
			return pileHand;
		}
	}

	/// <summary>
	/// The end of this list is the top of the draw pile.
	/// </summary>
	public List<CardState> GetDrawPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(pileDeck);
		}
		else
		{
			return pileDeck;
		}
	}

	public List<CardState> GetDiscardPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(pileDiscard);
		}
		else
		{
			return pileDiscard;
		}
	}

	/// <summary>
	/// Cards here have left the hand but are not yet in the discard pile.
	/// </summary>
	public List<CardState> GetDiscardBufferPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(pileDiscardBuffer);
		}

		return pileDiscardBuffer;
	}

	public List<CardState> GetExhaustedPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(exhaustedCards);
		}
		else
		{
			return exhaustedCards;
		}
	}

	public List<CardState> GetEatenPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(eatenCards);
		}
		else
		{
			return eatenCards;
		}
	}

	public List<CardState> GetPurgedPile(bool shouldCopy = false)
	{
		if (shouldCopy)
		{
			return new List<CardState>(purgedCards);
		}
		else
		{
			return purgedCards;
		}
	}

	/// <summary>
	/// Appends the standby keys to the list; doClear false lets GetAllCards add them after the
	/// other piles.
	/// </summary>
	public void GetStandbyPile(List<CardState> standbyCards, bool doClear)
	{
		if (doClear)
		{
			standbyCards.Clear();
		}

		foreach (KeyValuePair<CardState, RemoveFromStandByCondition> pair in pileStandBy)
		{
			standbyCards.Add(pair.Key);
		}
	}

	/// <summary>
	/// Cards not on standby are ignored; the new condition is read the next time
	/// CheckStandByConditions runs.
	/// </summary>
	public void ChangeStandbyCondition(CardState cardState, RemoveFromStandByCondition condition)
	{
		if (pileStandBy.ContainsKey(cardState))
		{
			pileStandBy[cardState] = condition;
		}
	}

	public CardState GetLastDrawnCard()
	{
		return lastDrawnCard;
	}

	/// <summary>
	/// No bounds check; callers use CanSelectCard first.
	/// </summary>
	public CardState GetHandCard(int index)
	{
		return pileHand[index];
	}

	public bool HasCardTraitThatMatchesMoonPhase(PlayerManager.MoonPhase moonPhase)
	{
		List<CardState> hand = GetHand();
		foreach (CardState cardState in hand)
		{
			foreach (CardTraitState traitState in cardState.GetTraitStates())
			{
				// Moon-phase traits store their phase in the int parameter, which is compared with
				// the enum's integer value.
				if (traitState is IMoonPhaseCardTrait && traitState.GetParamInt() == (int)moonPhase)
				{
					return true;
				}
			}
		}

		return false;
	}

	public bool HasCardEffectOnMoonPhase()
	{
		List<CardState> hand = GetHand();
		foreach (CardState cardState in hand)
		{
			foreach (CardEffectState cardEffectState in cardState.GetEffectStates())
			{
				if (cardEffectState.GetCardEffect() is IMoonPhaseCardEffect moonPhaseCardEffect &&
					moonPhaseCardEffect.GetIsAffectedByMoonPhase(cardEffectState))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// At the start of MonsterTurn the cards recorded this turn become last turn's list and the
	/// current list is emptied; other phases change nothing.
	/// </summary>
	private void OnCombatPhaseChange(CombatManager.Phase phase)
	{
		if (phase == CombatManager.Phase.MonsterTurn)
		{
			cardsPlayedLastTurn.Clear();
			foreach (CardState card in cardsPlayedThisTurn)
			{
				cardsPlayedLastTurn.Add(card);
			}
			cardsPlayedThisTurn.Clear();
		}
	}

	/// <summary>
	/// Compares references and returns -1 for null or absent cards; the index matches handUI's card
	/// list.
	/// </summary>
	public int GetCardIndexInHand(CardState cardState)
	{
		if (cardState != null)
		{
			for (int i = 0; i < pileHand.Count; i++)
			{
				if (cardState == pileHand[i])
				{
					return i;
				}
			}
		}

		return -1;
	}

	public int GetChampionIndexInHand()
	{
		for (int i = 0; i < pileHand.Count; i++)
		{
			if (pileHand[i].IsChampionCard())
			{
				return i;
			}
		}

		return -1;
	}

	public bool HasChampionInHand()
	{
		return GetChampionIndexInHand() > -1;
	}

	public int GetFirstCardOfTypeInHand(CardType cardTypeToFind)
	{
		for (int i = 0; i < pileHand.Count; ++i)
		{
			if (pileHand[i].GetCardType() == cardTypeToFind)
			{
				return i;
			}
		}

		return -1;
	}

	/// <summary>
	/// Relies on pileHand and handUI's card list sharing indices; an index beyond the UI list
	/// returns null instead of throwing.
	/// </summary>
	public CardUI GetCardInHand(CardState cardState)
	{
		var cardIndex = GetCardIndexInHand(cardState);
		if (cardIndex < 0 || (cardIndex >= handUI.GetCardUIList().Count))
		{
			return null;
		}

		return handUI.GetCardUIList()[cardIndex];
	}

	/// <summary>
	/// Does nothing for cards without a hand UI.
	/// </summary>
	public void RefreshCardInHand(CardState cardState, bool cleanupTweens = true, bool resetHandState = false, bool resetJuice = false)
	{
		var cardUI = GetCardInHand(cardState);
		if (cardUI != null)
		{
			// Mastery falls back to None when saveManager has not been injected.
			var cardMastery = saveManager?.GetMastery(cardState) ?? CardUI.MasteryType.None;
			if (resetHandState)
			{
				cardUI.SetUIState(CardUI.CardUIState.Hand);
			}

			cardUI.ApplyStateToUI(cardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, cardMastery, cleanupTweens, resetJuice);
			handUI.UpdateCardUI(cardUI, cardState);
		}
	}

	public void RefreshHandCards(bool resetHandState = false, bool resetJuice = false)
	{
		GetHand().ForEach(card => RefreshCardInHand(card, resetHandState: resetHandState, resetJuice: resetJuice));
	}

	public bool CanSelectCard(int index)
	{
		return index >= 0 && index < pileHand.Count;
	}

	/// <summary>
	/// Index-based check for a hand card: an out-of-range index reports Invalid; otherwise the card
	/// is checked with no spawn point, teleporting character or activating room.
	/// </summary>
	public bool CanPlayHandCard(int cardIndex, int roomIndex, out CommonSelectionBehavior.SelectionError selectionError)
	{
		if (!CanSelectCard(cardIndex))
		{
			selectionError = CommonSelectionBehavior.SelectionError.Invalid;
			return false;
		}

		CardState card = GetHandCard(cardIndex);
		return CanPlayHandCard(card, roomIndex, null, null, null, out selectionError);
	}

	/// <summary>
	/// Checks in order: card and room exist, cost or relic override, room attachments outside the
	/// pyre room, space for spawn, teleport and ally-spawn cards, effects allowed in the pyre room,
	/// then each trait. The first failure sets selectionError and returns false.
	/// </summary>
	public bool CanPlayHandCard(CardState playCard, int roomIndex, SpawnPoint spawnPoint, CharacterState teleportingCharacter, RoomState roomThatActivatedAbility, out CommonSelectionBehavior.SelectionError selectionError)
	{
		if (playCard == null)
		{
			selectionError = CommonSelectionBehavior.SelectionError.Invalid;
			return false;
		}

		RoomState room = roomManager.GetRoom(roomIndex);
		if (room == null)
		{
			selectionError = CommonSelectionBehavior.SelectionError.Invalid;
			return false;
		}

		bool isAffordable = playCard.IsAffordable(playerManager.GetEnergy(), cardStatistics, monsterManager, relicManager, room);
		bool hasRelicEffectOverride = relicManager.HasPayCardCostWithoutEmberRelicEffect(playCard, room, isAffordable, allGameManagers.GetCoreManagers());
		if (!isAffordable && !hasRelicEffectOverride)
		{
			selectionError = CommonSelectionBehavior.SelectionError.InsufficientEnergy;
			return false;
		}

		if (playCard.IsTrainRoomAttachmentCard() && room.GetIsPyreRoom())
		{
			selectionError = CommonSelectionBehavior.SelectionError.TrainRoomRoomFurnace;
			return false;
		}

		bool isAllyPlayable = playCard != null && playCard.IsSpawnerSpellEffectForRoom(room, allGameManagers.GetCoreManagers());
		if ((playCard.IsSpawnerCard() || playCard.IsTeleportCard() || isAllyPlayable))
		{
			// Spawn cards cannot be played in the fire room, because they do not have a Unit Position Selection target
			if (room.GetIsPyreRoom())
			{
				selectionError = CommonSelectionBehavior.SelectionError.RoomFurnace;
				return false;
			}

			int cardSize = playCard.GetSize();

			// Teleports with a character and ally spawns skip the capacity check; a spawn-type
			// card still fails when every monster spawn point is in use, unless the teleporting
			// character is already in this room. Example: teleporting a unit within its own full
			// room passes.
			bool requireSpace = (teleportingCharacter != null && playCard.IsTeleportCard()) || isAllyPlayable;
			bool isSameRoom = teleportingCharacter != null && teleportingCharacter.GetCurrentRoomIndex() == room.GetRoomIndex();
			if ((!requireSpace && room.WillBeAtCapacity(Team.Type.Monsters, cardSize)) || (!isSameRoom && room.IsAtMaxSpawnPointsInUse(Team.Type.Monsters)))
			{
				selectionError = CommonSelectionBehavior.SelectionError.RoomFull;
				return false;
			}
		}

		foreach (CardEffectState effect in playCard.GetEffectStates())
		{
			if (!effect.GetCardEffect().CanPlayInEngineRoom && room.GetIsPyreRoom())
			{
				selectionError = CommonSelectionBehavior.SelectionError.Unplayable;
				return false;
			}
		}

		// Traits are checked against the teleporting character's current room when there is one,
		// otherwise against the target room.
		int roomIdx = teleportingCharacter != null ? teleportingCharacter.GetCurrentRoomIndex() : room.GetRoomIndex();

		foreach (CardTraitState trait in playCard.GetTraitStates())
		{
			if (!trait.GetIsPlayableFromHand(this, this.roomManager, roomIdx, out selectionError))
			{
				return false;
			}
		}

		selectionError = CommonSelectionBehavior.SelectionError.None;
		return true;
	}

	/// <summary>
	/// With one card in hand and automatic selection on, waits the instant-apply delay and passes
	/// that card straight to the callback; otherwise opens the hand selection UI and finishes.
	/// </summary>
	public IEnumerator SelectCardFromHand(HandSelectionUI.Params parameters, bool automaticallySelectLastCard = true)
	{
		if (automaticallySelectLastCard && pileHand.Count == 1)
		{
			yield return CoreUtil.WaitForSecondsOrBreak(parameters.instantApplyDelay);
			yield return parameters.cardChosenCallback(pileHand[0], this);
			handUI.RepositionCards();
		}
		else
		{
			handUI.ShowHandSelection(parameters);
		}
	}

	public void AddSelectCardFromHandOnCompletedCallback(Action callback)
	{
		handUI.AddHandSelectionOnCompletedCallback(callback);
	}

	/// <summary>
	/// Compares against the balance data's maximum, the same limit GetMaxHandSize reports.
	/// </summary>
	public bool GetBelowHandSize()
	{
		return GetNumCardsInHand() < allGameData.GetBalanceData().GetMaxHandSize();
	}

	public int GetMaxHandSize()
	{
		return allGameData.GetBalanceData().GetMaxHandSize();
	}

	public int GetStartingHandSize()
	{
		return saveManager.GetStartOfTurnCards();
	}

	/// <summary>
	/// Notifies traits of the cards in the hand, draw and discard piles only; null entries are
	/// skipped.
	/// </summary>
	public void OnCharacterKilled(CharacterState killedUnit, SpawnPoint spawnPoint, ICoreGameManagers coreGameManagers)
	{
		void TriggerTraitsForOnCharacterKilled(IReadOnlyList<CardState> cards)
		{
			for (int i = 0; i < cards.Count; i++)
			{
				CardState card = cards[i];
				if (card == null) continue;

				List<CardTraitState> cardTraits = card.GetTraitStates();
				for (int traitIdx = 0; traitIdx < cardTraits.Count; traitIdx++)
				{
					cardTraits[traitIdx].OnCharacterKilled(killedUnit, spawnPoint, coreGameManagers);
				}
			}
		}

		TriggerTraitsForOnCharacterKilled(pileHand);
		TriggerTraitsForOnCharacterKilled(pileDeck);
		TriggerTraitsForOnCharacterKilled(pileDiscard);
	}

	/// <summary>
	/// Plays the hand card at cardIndex. A souls-duplication FTUE warning can cancel the play. On
	/// success the card is recorded for the turn, instant relic discard effects run, the card
	/// leaves the hand and its UI into the discard buffer, and the play is recorded for replay. On
	/// failure lastSelectionError gets the failed effect's error, or Unplayable when there was
	/// none.
	/// </summary>
	public bool PlayCard(int cardIndex, SpawnPoint dropLocation, ref CommonSelectionBehavior.SelectionError lastSelectionError)
	{
		CardState card = pileHand[cardIndex];

		// If playing a souls card that will trigger a dupe, stop play and notify
		if (ShouldShowFtueSoulsDuplicationWarning(card))
		{
			// Stops any earlier warning before starting a new one, so only one dialog coroutine
			// runs at a time.
			showFtueCoroutine?.Stop();
			showFtueCoroutine = this.StartCoroutineController(ShowSoulCardDuplicationWarningCoroutine());
			return false;
		}

		CommonSelectionBehavior.SelectionError lastFailedEffectError;
		bool hasPlayed = PlayAnyCard(card, out lastFailedEffectError, null, dropLocation);
		if (hasPlayed)
		{
			if (combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn)
			{
				cardsPlayedThisTurn.Add(card);
			}

			DiscardCardParams discardCardParams = new DiscardCardParams
			{
				discardCard = card,
				wasPlayed = true,
				dropLocation = dropLocation
			};

			relicManager.InstantApplyOnDiscardRandomRelicEffects(discardCardParams);

			// Only the hand entry and UI are removed here; the card moves from the buffer into the
			// discard pile when DiscardCard runs.
			RemoveCardFromHandUI(discardCardParams);

			playerManager.ReplayRecordForgeOnPlayCard(discardCardParams.discardCard, allGameManagers.GetCoreManagers());

			// Records the hand index the card had before it was removed.
			ReplayRecordPlayCard(cardIndex, card, dropLocation);
			return hasPlayed;
		}

		// None from the effects test means nothing more specific failed, so the cost or another
		// general reason is reported as Unplayable.
		lastSelectionError = lastFailedEffectError == CommonSelectionBehavior.SelectionError.None ? CommonSelectionBehavior.SelectionError.Unplayable : lastFailedEffectError;

		if (lastSelectionError == CommonSelectionBehavior.SelectionError.InvalidTarget)
		{
			Log.Info(LogGroups.Engine, $"CardManager.PlayCard: Triggered SelectionError.InvalidTarget");
		}

		return hasPlayed;
	}

	/// <summary>
	/// Applies only in region runs until the one-time message has been seen. A card with a
	/// region-run upgrade warns if a relic copies cards of its type under current conditions, an
	/// upgrade adds an upgraded copy, or it has the copy-on-play trait, except with one specific
	/// upgrade parameter. A card without such an upgrade warns only when another hand card has one
	/// and this card duplicates a hand card.
	/// </summary>
	private bool ShouldShowFtueSoulsDuplicationWarning(CardState card)
	{
		// Dupe for regions only
		if (saveManager.GetRunType() != RunType.RegionRun || saveManager.HasSeenOneTimeMessage(OneTimeMessage.SoulCardDuplicationWarningBattle))
		{
			return false;
		}

		if (HasSoulUpgradeOnCard(card))
		{
			// Check for Equipment
			IReadOnlyList<RelicState> relics = saveManager.GetCollectedRelics();
			foreach (RelicState relic in relics)
			{
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					if (effect is RelicEffectCopyCardOnCardPlay copyCardOnCardEffect)
					{
						if (copyCardOnCardEffect.CardType == card.GetCardType() && copyCardOnCardEffect.AreConditionsTrue(cardStatistics))
						{
							return true;
						}
					}
				}
			}

			// Check for card upgrades
			foreach (CardUpgradeState cardUpgrade in card.GetCardStateModifiers().GetCardUpgrades())
			{
				foreach (CardTriggerEffectData triggerEffectData in cardUpgrade.GetCardTriggerUpgrades())
				{
					foreach (CardEffectData cardEffectData in triggerEffectData.GetCardEffects())
					{
						if (cardEffectData.GetEffectStateType() == typeof(CardEffectAddUpgradedCopy))
						{
							return true;
						}
					}
				}
			}

			// Check for card traits
			foreach (CardTraitData cardTrait in card.GetTraits())
			{
				// Replicate
				if (cardTrait.GetTraitStateName() == "CardTraitCopyOnPlay")
				{
					// A copy-on-play trait whose upgrade parameter has this exact ID is exempt; a
					// null parameter is not.
					if (cardTrait.GetCardUpgradeDataParam() == null || cardTrait.GetCardUpgradeDataParam().GetID() != "513224dd-223f-48ed-bf0a-afd486aef98b")
					{
						return true;
					}
				}
			}
		}
		else if (HasSoulUpgradeOnCardInHand())
		{
			foreach (CardEffectState cardEffect in card.GetEffectStates())
			{
				// Doppelganger
				if (cardEffect.GetCardEffect() is CardEffectDuplicateCardInHand)
				{
					return true;
				}
			}
		}

		return false;
	}

	private bool HasSoulUpgradeOnCard(CardState card)
	{
		foreach (CardUpgradeState cardUpgrade in card.GetCardStateModifiers().GetCardUpgrades())
		{
			if (cardUpgrade.GetIsRegionRunUpgrade())
			{
				return true;
			}
		}

		return false;
	}

	private bool HasSoulUpgradeOnCardInHand()
	{
		foreach (CardState card in pileHand)
		{
			if (HasSoulUpgradeOnCard(card))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Waits until no screen that delays FTUE is open, shows the dialog inside an FTUE sequence,
	/// and marks the message seen, so ShouldShowFtueSoulsDuplicationWarning returns false
	/// afterwards.
	/// </summary>
	private IEnumerator ShowSoulCardDuplicationWarningCoroutine()
	{
		yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());

		using (new GameStateManager.FtueSequenceActive().SetActive())
		{
			yield return screenManager.WaitForDialog(new Dialog.Data
			{
				content = "FTUE_SoulCardDuplicationWarning".Localize(),
				anchor = Dialog.Anchor.Center,
				sfxCueToPlayOnOpen = "FTUE_DialogOpen",
			});
			saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SoulCardDuplicationWarningBattle);
		}
	}

	/// <summary>
	/// Shared play path for hand cards, abilities and indirect plays. The play goes ahead when the
	/// effects test passes and the card is affordable, its cost is ignored, or a relic covers it.
	/// The cost is then paid, the events are raised, and OnCardPlayed is handed to
	/// OnCardPlayedCallback subscribers; replay records and the unlock check follow.
	/// </summary>
	public bool PlayAnyCard(CardState cardState, out CommonSelectionBehavior.SelectionError lastFailedEffectError, CharacterState selfTarget = null, SpawnPoint dropLocation = null, bool ignoreCost = false, bool discardCard = true, bool fromDirectPlay = true, CharacterState characterThatActivatedAbility = null, RoomState roomThatActivatedAbility = null, int roomIndexOverride = -1)
	{
		int selectedRoom = -1;
		RoomState roomState = null;

		// The room comes from a valid roomIndexOverride, else the selected room for targetless or
		// room-targeting cards; otherwise selectedRoom stays -1 and roomState stays null.
		if (roomManager.IsValidRoomIndex(roomIndexOverride))
		{
			selectedRoom = roomIndexOverride;
			roomState = roomManager.GetRoom(selectedRoom);
		}
		else if (cardState.GetTargetless() || cardState.GetTargetsRoom())
		{
			selectedRoom = roomManager.GetSelectedRoom();
			roomState = roomManager.GetRoom(selectedRoom);
		}

		bool isCardAffordable = cardState.IsAffordable(playerManager.GetEnergy(), cardStatistics, monsterManager, relicManager, roomState);
		bool hasRelicEffectOverride = relicManager.HasPayCardCostWithoutEmberRelicEffect(cardState, roomState, isCardAffordable, allGameManagers.GetCoreManagers());
		// The effects test runs regardless of affordability and fills lastFailedEffectError for
		// the caller.
		bool isEffectsTestSuccessful = combatManager.TestEffects(cardState.GetEffectStates(), selectedRoom, cardState, selfTarget, dropLocation, characterThatActivatedAbility, roomThatActivatedAbility, out lastFailedEffectError);
		if ((isCardAffordable || ignoreCost || hasRelicEffectOverride) && isEffectsTestSuccessful)
		{
			if (!ignoreCost)
			{
				// A relic override takes precedence over energy even when the card is affordable.
				if (hasRelicEffectOverride)
				{
					relicManager.ApplyPayCardCostWithoutEmberRelicEffect(cardState, roomState, isCardAffordable, allGameManagers.GetCoreManagers());
					Log.Info(LogGroups.Gameplay, $"Played card {cardState.GetAssetName()} in room {selectedRoom} paid via RelicEffect");
				}
				else
				{
					// X-cost cards spend all current energy. Example: with 4 energy the card costs
					// 4, which is stored as its last played cost and in the ember run stat.
					int energyCost = cardState.IsConsumeRemainingEnergyCostType() ? playerManager.GetEnergy() : cardState.GetCost(cardStatistics, monsterManager, relicManager, roomState);
					cardState.SetLastPlayedCost(energyCost);

					playerManager.RemoveEnergy(energyCost);
					cardStatistics.UpdateCardPlayedCost(cardState, energyCost);

					if(cardState.IsConsumeRemainingEnergyCostType())
					{
						saveManager.SetRunStat(RunStat.StatType.EmberSpentOnXCard, energyCost);
					}

					Log.Info(LogGroups.Gameplay, $"Played card {cardState.GetAssetName()} in room {selectedRoom} at a cost of {energyCost}");
				}
			}
			else
			{
				Log.Info(LogGroups.Gameplay, $"Played card {cardState.GetAssetName()} in room {selectedRoom} at no cost");
			}
			combatManager.SetLastAbilityActivatorCharacter(characterThatActivatedAbility);

			OnCardEffectResolving?.Invoke(true, cardState);
			OnCardPlaying?.Invoke(true, cardState);

			characterThatActivatedAbility.OrNull()?.SetUnitAbilityResolving(true);

			relicManager.PreApplyCardPlayedRelicEffects(cardState, selectedRoom, dropLocation, fromDirectPlay);
			// The before-played delegate passes selectedRoom, because roomState can be null when
			// it runs.
			OnCardPlayedCallback?.Invoke(cardState, selectedRoom, selfTarget, dropLocation, true, characterThatActivatedAbility, roomThatActivatedAbility, (CardEffectState effectState, CardEffectParams cardEffectParams) => OnCardPlayedVfx(cardState, roomState, effectState, cardEffectParams), () => FireUnitTriggersBeforeCardPlayed(cardState, selectedRoom, null, characterThatActivatedAbility), (characterSummoned, targets) => OnCardPlayed(cardState, selectedRoom, roomState, dropLocation, characterSummoned, targets, discardCard, fromDirectPlay, characterThatActivatedAbility, (CardEffectState effectState, CardEffectParams cardEffectParams) => OnCardPlayedVfx(cardState, roomState, effectState, cardEffectParams)));
			// Each recorder checks its own condition: a character activator, a room activator, or
			// an indirect play with neither.
			ReplayRecordPlayAbility(characterThatActivatedAbility, cardState, dropLocation);
			ReplayRecordPlayRoomAbility(roomThatActivatedAbility, cardState, dropLocation);
			ReplayRecordIndirectPlayCard(characterThatActivatedAbility, roomThatActivatedAbility, fromDirectPlay);

			// Unlock checks run whether or not the play went ahead.
			saveManager.CheckForNewUnlocks();

			return true;
		}

		saveManager.CheckForNewUnlocks();

		return false;
	}

	/// <summary>
	/// Plays an effect's VFX unless the effect plays it itself, then the card's Cast cue when its
	/// sound data has one, else the generic play sound.
	/// </summary>
	private void OnCardPlayedVfx(CardState playCard, RoomState roomState, CardEffectState effectState, CardEffectParams cardEffectParams)
	{
		// Don't play the effect vfx here if the effect requests doing that manually
		if (!effectState.GetCardEffect().DoesPlayVfxManually)
		{
			effectState.PlayEffectVfx(cardEffectParams, allGameManagers.GetCoreManagers(), roomState, vfxManager,
				saveManager.PreviewMode);
		}

		CoreSoundEffectData coreSoundEffectData = playCard.GetCoreSoundEffectData();
		if (coreSoundEffectData && coreSoundEffectData.HasCue("Cast"))
		{
			soundManager.PlaySfx("Cast", coreSoundEffectData);
		}
		else
		{
			soundManager.PlaySfx("UI_PlayCard");
		}
	}

	/// <summary>
	/// Runs OnPreCardPlayed for every trait except corrupt-restricted ones, then for the
	/// corrupt-restricted ones, so those come last.
	/// </summary>
	public IEnumerator OnPreviewPreCardPlayed(CardState playCard, int selectedRoom, RoomState roomState,
		SpawnPoint dropLocation, bool discardCard)
	{
		foreach (CardTraitState trait in playCard.GetTraitStates())
		{
			if (trait is CardTraitCorruptRestricted) continue;

			yield return trait.OnPreCardPlayed(playCard, selectedRoom, allGameManagers.GetCoreManagers());
		}

		foreach (CardTraitState trait in playCard.GetTraitStates())
		{
			if (trait is not CardTraitCorruptRestricted) continue;

			yield return trait.OnPreCardPlayed(playCard, selectedRoom, allGameManagers.GetCoreManagers());
		}
	}

	/// <summary>
	/// Resolves a play after its effects: sound, stats, OnCast triggers, unit triggers for monsters
	/// then heroes, trait OnCardPlayed, relic effects, room modifiers for direct plays, and status
	/// removals, then the discard, signals, enchantments and the trigger queue.
	/// </summary>
	private IEnumerator OnCardPlayed(CardState playCard, int selectedRoom, RoomState roomState, SpawnPoint dropLocation, CharacterState characterSummoned, List<CharacterState> targets, bool discardCard, bool fromDirectPlay, CharacterState characterThatActivatedAbility, CombatManager.ApplyPreEffectsVfxAction onPreEffectsFiredVfx)
	{
		CoreSoundEffectData coreSoundEffectData = playCard.GetCoreSoundEffectData();
		if (coreSoundEffectData && coreSoundEffectData.HasCue("Play"))
		{
			soundManager.PlaySfx("Play", coreSoundEffectData);
		}
		else if (coreSoundEffectData && playCard.IsUnitAbility() && coreSoundEffectData.HasCue("UnitAbility"))
		{
			soundManager.PlaySfx("UnitAbility", coreSoundEffectData);
		}

		cardStatistics.IncrementStat(playCard, CardStatistics.TrackedValueType.TimesPlayed);

		// While the pending next-drawn upgrades are parked, any draw caused by the triggers below
		// sees an empty list; they are put back before the discard.
		List<CardUpgradeState> nextDrawnTempCardUpgradesCopy = null;
		if (nextDrawnTempCardUpgrades.Count > 0)
		{
			nextDrawnTempCardUpgradesCopy = new List<CardUpgradeState>(nextDrawnTempCardUpgrades);
			nextDrawnTempCardUpgrades.Clear();
		}

		yield return combatManager.ApplyCardTriggers(CardTriggerType.OnCast, playCard, false, -1, true, null, null, null, dropLocation, onPreEffectsFiredVfx);

		yield return FireUnitTriggersForCardPlayed(monsterManager, playCard, selectedRoom, null, characterThatActivatedAbility);
		yield return FireUnitTriggersForCardPlayed(heroManager, playCard, selectedRoom, null, characterThatActivatedAbility);

		DiscardCardParams discardCardParams = new DiscardCardParams
		{
			discardCard = playCard,
			wasPlayed = true,
			handDiscarded = false,
			effectDelay = 0,
			characterSummoned = characterSummoned,
			firstTarget = targets.Count > 0 ? targets[0] : null
		};

		foreach (CardTraitState traitState in discardCardParams.discardCard.GetTraitStates())
		{
			yield return traitState.OnCardPlayed(discardCardParams.discardCard, allGameManagers.GetCoreManagers());
		}

		yield return relicManager.ApplyCardPlayedRelicEffects(playCard, selectedRoom, dropLocation, targets, fromDirectPlay);

		// Only direct plays update the room's card-manager modifiers.
		if (fromDirectPlay)
		{
			roomState.UpdateCardManagerRoomStateModifiers(playCard, allGameManagers.GetCoreManagers(),
				IRoomStateCardManagerModifier.CardAction.Played, selectedRoom, dropLocation);
		}
		ProcessStatusEffectRemovalsAfterCardPlayed(monsterManager);
		ProcessStatusEffectRemovalsAfterCardPlayed(heroManager);

		// Restores the parked list object, replacing anything added to the field during the
		// triggers.
		if (nextDrawnTempCardUpgradesCopy != null)
		{
			nextDrawnTempCardUpgrades = nextDrawnTempCardUpgradesCopy;
		}

		if (discardCard)
		{
			yield return DiscardCard(discardCardParams, true);
		}
		// Pending next-drawn upgrades are cleared whether or not the card was discarded.
		nextDrawnTempCardUpgrades.Clear();

		cardPlayedSignal.Dispatch(playCard);

		OnCardEffectResolving?.Invoke(false, playCard);
		characterThatActivatedAbility.OrNull()?.SetUnitAbilityResolving(false);


		cardStatistics.ClearCardPlayedCost(playCard);

		roomManager.UpdateEnchantments();

		yield return combatManager.RunTriggerQueue();

		OnCardPlaying?.Invoke(false, playCard);

		combatManager.ClearCharacterWasDamagedByLastAction();

		// Give the player time to verify what they did if the monsters didn't do anything.
		if (!combatManager.GetIsRunningCombat())
		{
			yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().NoAttackPause);
		}
	}

	public void OnCardEffectsWereApplied()
	{
		// Clear the pending TempCardUpgrades of the cards are resolved
		nextDrawnTempCardUpgrades.Clear();
		nextAddedTempCardUpgrades.Clear();
	}

	/// <summary>
	/// Removes every status flagged for removal after a card play from each live character of the
	/// manager, then clears the flag; destroyed characters are skipped. The statuses are read into
	/// a pooled list before any removal.
	/// </summary>
	private void ProcessStatusEffectRemovalsAfterCardPlayed(ICharacterManager charManager)
	{
		for (int index = 0; index < charManager.GetNumCharacters(); ++index)
		{
			CharacterState charState = charManager.GetCharacter(index);
			if (charState.IsDestroyed)
				continue;
			CharacterState.RemoveStatusEffectParams statusParams = new CharacterState.RemoveStatusEffectParams();
			statusParams.showNotification = true;
			using var _ = GenericPools.GetList(out List<CharacterState.StatusEffectStack> stackStatuses);
			charState.GetStatusEffects(ref stackStatuses);
			foreach (CharacterState.StatusEffectStack stack in stackStatuses)
			{
				if (stack.State.GetMarkForRemovalAfterCardPlayed())
				{
					charState.RemoveStatusEffect(stack.State.GetStatusId());
					stack.State.SetMarkForRemovalAfterCardPlayed(false);
				}
			}
		}
	}

	/// <summary>
	/// Only for unit-ability spells: queues OnPreOwnAbilityActivated on the living monster that
	/// activated the card, which must also be in overrideCharacterList when one is given, then runs
	/// the queue. Heroes are not checked here.
	/// </summary>
	public IEnumerator FireUnitTriggersBeforeCardPlayed(CardState playedCard, int playedRoomIndex, List<CharacterState> overrideCharacterList = null, CharacterState characterThatActivatedAbility = null)
	{
		if (playedCard == null)
		{
			yield break;
		}

		for (int i = 0; i < monsterManager.GetNumCharacters(); ++i)
		{
			CharacterState charState = monsterManager.GetCharacter(i);

			bool isPlayedCardAbility = playedCard.GetCardType() == CardType.Spell && playedCard.IsUnitAbility();
			if (isPlayedCardAbility && charState != null && !charState.IsDestroyed && charState.IsAlive)
			{
				if (overrideCharacterList != null)
				{
					if (overrideCharacterList.Contains(charState) && charState == characterThatActivatedAbility)
					{
						combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnPreOwnAbilityActivated);
					}
				}
				else if (charState == characterThatActivatedAbility)
				{
					combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnPreOwnAbilityActivated);
				}
			}
		}

		yield return combatManager.RunTriggerQueue();
	}

	/// <summary>
	/// Queues reaction triggers on every character of one manager, then runs the queue once.
	/// Ability spells give the activator OnOwnAbilityActivated, queue spell-played triggers only
	/// with the incant relic, and apply relic self-damage to the activator; other spells queue
	/// CardSpellPlayed; monster cards queue CardMonsterPlayed; corrupt cards add CardCorruptPlayed.
	/// </summary>
	public IEnumerator FireUnitTriggersForCardPlayed(ICharacterManager characterManager, CardState playedCard, int playedRoomIndex, List<CharacterState> overrideCharacterList = null, CharacterState characterThatActivatedAbility = null)
	{
		// With an override list only living listed characters that were in the room at play time
		// qualify; without one only the room check applies.
		void QueueCardSpellPlayedTriggers(CardState card, CharacterState character, int triggerCount = 1)
		{
			if (character == null)
			{
				return;
			}

			if (overrideCharacterList != null)
			{
				if (!character.IsDestroyed && character.IsAlive && overrideCharacterList.Contains(character) && card.CharacterInRoomAtTimeOfCardPlay(character))
				{
					combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.CardSpellPlayed, null, true, true, null, triggerCount);
				}
			}
			else if (card.CharacterInRoomAtTimeOfCardPlay(character))
			{
				combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.CardSpellPlayed, null, true, true, null, triggerCount);
			}
		}

		// Unlike the spell version, the override path here does not check whether the character
		// was in the room at play time.
		void QueueCardMonsterPlayedTriggers(CardState card, CharacterState character, int triggerCount = 1)
		{
			if (character == null)
			{
				return;
			}

			if (overrideCharacterList != null)
			{
				if (!character.IsDestroyed && character.IsAlive && overrideCharacterList.Contains(character))
				{
					combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.CardMonsterPlayed, null, true, true, null, triggerCount);
				}
			}
			else if (card.CharacterInRoomAtTimeOfCardPlay(character))
			{
				combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.CardMonsterPlayed, null, true, true, null, triggerCount);
			}
		}

		if (playedCard == null)
		{
			yield break;
		}

		for (int i = 0, n = characterManager.GetNumCharacters(); i < n; ++i)
		{
			CharacterState charState = characterManager.GetCharacter(i);

			CardType cardType = playedCard.GetCardType();
			CharacterState.ApplyDamageParams damageParams;

			switch (cardType)
			{

			case CardType.Spell:
				if (playedCard.IsAnyAbility())
				{
					// The if/else below is the body of this brace-less if, so both branches run
					// only for a living, non-destroyed character.
					if (charState != null && !charState.IsDestroyed && charState.IsAlive)
						if (overrideCharacterList != null)
						{
							if (overrideCharacterList.Contains(charState) && charState == characterThatActivatedAbility)
							{
								combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnOwnAbilityActivated);
							}
						}
						else if (charState == characterThatActivatedAbility)
						{
							combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnOwnAbilityActivated);
						}

                    if (relicManager.GetRelicEffect<RelicEffectIncantTriggeredByUnitAbilities>() != null)
					{
						QueueCardSpellPlayedTriggers(playedCard, charState);
                    }

                    // The self-damage is the relic's fixed amount and is applied at once, before
                    // the queued triggers run.
                    if (charState == characterThatActivatedAbility)
					{
						var relicDamageOnUnitAbilityEffect = relicManager.GetRelicEffect<RelicEffectDamageOnUnitAbility>();
						if (relicDamageOnUnitAbilityEffect != null)
						{
							damageParams = new CharacterState.ApplyDamageParams { attacker = charState, damageType = Damage.Type.DirectAttack };
							yield return charState.ApplyDamage(relicDamageOnUnitAbilityEffect.DamageAmount, damageParams, playerManager, cardStatistics);
						}
					}
				}
				else
				{
					QueueCardSpellPlayedTriggers(playedCard, charState);
				}

				break;
			case CardType.Monster:
				if (CanCardTriggerRally(playedCard))
				{
					QueueCardMonsterPlayedTriggers(playedCard, charState);
				}

				break;
			}

			// Checked for every card type, after the type-specific triggers.
			if (playedCard.HasTrait(typeof(CardTraitCorruptState)) && playedCard.CharacterInRoomAtTimeOfCardPlay(charState))
			{
				combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.CardCorruptPlayed, null, true, true);
			}
		}

		yield return combatManager.RunTriggerQueue();
	}

	/// <summary>
	/// Returns false only for cards that spawn no character; both remaining paths return true.
	/// </summary>
	private bool CanCardTriggerRally(CardState cardState)
	{
		CharacterData characterData = cardState.GetSpawnCharacterData();
		if (characterData == null)
		{
			return false;
		}

		if (relicManager.GetRelicEffect<RelicEffectMonstersAreAllSubtypes>() != null)
		{
			return true;
		}

		return true;
	}

	private int GetCardRallyTriggerCount(CardState cardState)
	{
		if (cardState.TryGetCardEffectState(out ICardEffectMonsterSpawner monsterSpawner, out CardEffectState cardEffectState))
		{
			return monsterSpawner.GetCardRallyTriggerCount(cardEffectState);
		}

		return 0;
	}

	/// <summary>
	/// Returns standby cards whose condition now names a pile other than KeepInStandBy. With a
	/// character only its spawner card is checked, and nothing happens if it has none; with
	/// onlyCardToCheck only that card is. Candidates are gathered first because returning a card
	/// removes it from pileStandBy, which would break a foreach over the dictionary.
	/// </summary>
	private IEnumerator CheckStandByConditions(CharacterState character = null, CardState onlyCardToCheck = null)
	{
		using var _ = GenericPools.GetList(out List<CardState> tempStandByCards);

		if (character != null && onlyCardToCheck == null)
		{
			onlyCardToCheck = character.GetSpawnerCard();
			if (onlyCardToCheck == null)
			{
				yield break;
			}
		}

		foreach (KeyValuePair<CardState, RemoveFromStandByCondition> standByEntry in pileStandBy)
		{
			if (onlyCardToCheck == null || onlyCardToCheck == standByEntry.Key)
			{
				if (standByEntry.Value != null && standByEntry.Value.GetReturnLocation() != CardPile.KeepInStandBy)
				{
					tempStandByCards.Add(standByEntry.Key);
				}
			}
		}

		foreach (CardState cardState in tempStandByCards)
		{
			// Nested calls made during an earlier yield may already have returned this card;
			// standbyCardsBeingProcessed keeps the same card from being handled twice at once.
			if (!pileStandBy.ContainsKey(cardState) || standbyCardsBeingProcessed.Contains(cardState))
			{
				continue;
			}
			standbyCardsBeingProcessed.Add(cardState);

			HandUI.DrawSource drawSource = HandUI.DrawSource.Deck;

			// The destination is read once here; condition functions decide it at this moment.
			CardPile returnLocation = pileStandBy[cardState].GetReturnLocation();

			// Severed grafted equipment and return-to-hand equipment are shown as consumed cards
			// when they come back to the hand.
			if (cardState.TryGetTraitState(out CardTraitGraftedEquipment traitGraftedEquipment))
			{
				traitGraftedEquipment.Severed = true;
				drawSource = HandUI.DrawSource.Consume;
			}
			if (cardState.HasTrait<CardTraitReturnToHandEquipment>())
			{
				drawSource = HandUI.DrawSource.Consume;
			}

			cardState.ClearRemoveFromStandByPileOverride();

			// Removed from exhausted first so a card returning to the exhausted pile is not listed
			// twice.
			exhaustedCards.Remove(cardState);

			if (returnLocation == CardPile.DeckPile)
			{
				pileDeck.Add(cardState);
			}
			else if (returnLocation == CardPile.DiscardPile)
			{
				pileDiscard.Add(cardState);
			}
			else if (returnLocation == CardPile.ExhaustedPile)
			{
				exhaustedCards.Add(cardState);

				cardStatistics.IncrementStat(cardState, CardStatistics.TrackedValueType.TimesExhausted);

				// Equipment checked on its own, or a monster card checked through its character,
				// finishes here without OnExhausted card triggers or CardExhausted character
				// triggers.
				if ((cardState.GetCardType() == CardType.Equipment && onlyCardToCheck != null) ||
					(cardState.GetCardType() == CardType.Monster && character != null))
				{
					RemoveFromStandByCondition condition = pileStandBy[cardState];
					yield return condition.OnReturned(cardState, returnLocation, character);
					pileStandBy.Remove(cardState);
					relicManager.ApplyOnPostDiscardRelicEffects(cardState);
					standbyCardsBeingProcessed.Remove(cardState);
					continue;
				}

				yield return combatManager.ApplyCardTriggers(CardTriggerType.OnExhausted, cardState);
				yield return RunCardExhaustedCharacterTriggers();
			}
			else if (returnLocation == CardPile.EatenPile)
			{
				eatenCards.Add(cardState);
			}
			else if (returnLocation == CardPile.HandPile)
			{
				// No hand-size check is made here; the condition that chose HandPile is
				// responsible for it.
				pileHand.Insert(0, cardState);
				handUI.DrawCard(cardState, 0, false, false, drawSource);
			}
			else
			{
				// The card is still removed from standby below, so it ends up in no pile.
				Log.Error(LogGroups.Gameplay, $"Trying to return {cardState} to pile {returnLocation}, which is invalid. Card will be lost.");
			}

            RemoveFromStandByCondition removeFromStandByCondition = pileStandBy[cardState];
			yield return removeFromStandByCondition.OnReturned(cardState, returnLocation, character);
			pileStandBy.Remove(cardState);

			relicManager.ApplyOnPostDiscardRelicEffects(cardState);
			standbyCardsBeingProcessed.Remove(cardState);
		}

		if (tempStandByCards.Count > 0)
		{
			DispatchCardPilesChangedSignal();
		}
	}

	/// <summary>
	/// Collects heroes and then monsters in the selected room into a new list, then queues and runs
	/// CardExhausted for each, one at a time.
	/// </summary>
	public IEnumerator RunCardExhaustedCharacterTriggers()
	{
		List<CharacterState> aliveCharacters = new List<CharacterState>();
		heroManager.AddCharactersInRoomToList(aliveCharacters, roomManager.GetSelectedRoom());
		monsterManager.AddCharactersInRoomToList(aliveCharacters, roomManager.GetSelectedRoom());

		foreach (CharacterState aliveCharacter in aliveCharacters)
		{
			yield return combatManager.QueueAndRunTrigger(aliveCharacter, CharacterTriggerData.Trigger.CardExhausted);
		}
	}

	/// <summary>
	/// Discards from the last hand index down, so each removal leaves the indices still to visit
	/// unchanged. A single params object is reused, so any flag a discard sets on it carries over
	/// to later cards.
	/// </summary>
	public IEnumerator DiscardHand()
	{
		List<CardState> cardsInHand = GetHand();
		DiscardCardParams discardCardParams = new DiscardCardParams
		{
			handDiscarded = true
		};

		int selectedRoom = roomManager.GetSelectedRoom();

		for (int i = cardsInHand.Count - 1; i >= 0; --i)
		{
			discardCardParams.discardCard = cardsInHand[i];
			yield return DiscardCard(discardCardParams);

			// Each later card waits longer. Example: a delay of 0.05 s gives 0, 0.05 and 0.1 s for
			// three cards.
			discardCardParams.effectDelay += allGameData.GetBalanceData().GetAnimationTimingData().handDiscardAnimationDelay;
		}

		// Reset the selected room because the end of turn cards discarded will move the room index while being discarded.
		yield return roomManager.GetRoomUI().SetSelectedRoom(selectedRoom, false);
	}

	/// <summary>
	/// Sends an end-of-turn discard straight to the discard pile, with post-discard relic effects,
	/// and any other card to the discard buffer, then removes it from pileHand and the hand UI at
	/// the same index. The played discard effect is used only when the card was played or forced,
	/// and a non-Default override wins.
	/// </summary>
	private void RemoveCardFromHandUI(DiscardCardParams discardCardParams, bool forceDiscardEffect = false)
	{
		// Read before any list changes; a card not in the hand gives -1, and then only the pile
		// step above happens.
		int cardIndex = pileHand.IndexOf(discardCardParams.discardCard);
		if (discardCardParams.handDiscarded)
		{
			pileDiscard.Add(discardCardParams.discardCard);

			relicManager.ApplyOnPostDiscardRelicEffects(discardCardParams.discardCard);
		}
		else
		{
			if (!pileDiscardBuffer.Contains(discardCardParams.discardCard))
			{
				pileDiscardBuffer.Add(discardCardParams.discardCard);
			}
		}

		if (pileHand.Contains(discardCardParams.discardCard))
		{
			pileHand.RemoveAt(cardIndex);
			HandUI.DiscardEffect discardEffect = (discardCardParams.wasPlayed || forceDiscardEffect) ?
				discardCardParams.discardCard.GetDiscardEffectWhenPlayed(relicManager, discardCardParams.outSuppressTraitOnDiscard) : HandUI.DiscardEffect.Default;
			if (discardCardParams.overrideDiscardEffect != HandUI.DiscardEffect.Default)
			{
				discardEffect = discardCardParams.overrideDiscardEffect;
			}
			handUI.RemoveCard(cardIndex, discardCardParams.wasPlayed, discardCardParams.handDiscarded, discardEffect, discardCardParams.effectDelay,
				cardDiscarded: discardCardParams.discardCard, triggeredByCard: discardCardParams.triggeredByCard, dropLocation: discardCardParams.dropLocation);
		}
	}

	// Discards a card from the player's Hand.
	public IEnumerator DiscardCard(DiscardCardParams discardCardParams, bool fromNaturalPlay = false)
	{
		// Infusion and persistent cards stop here with no pile change, statistics or triggers.
		bool hasEphemeralTrait = discardCardParams.discardCard.HasTrait(typeof(CardTraitEphemeral));
		bool hasInfusionTrait = discardCardParams.discardCard.HasTrait(typeof(CardTraitInfusion));
		bool hasPersistentTrait = discardCardParams.discardCard.HasTrait(typeof(CardTraitPersistent));

		// We don't actually discard the card, so we'll pretend we did
		if (hasInfusionTrait)
		{
			yield break;
		}

		// Handle persistence
		if (hasPersistentTrait)
		{
			yield break;
		}

		// An end-of-turn discard stops early on a card with a non-discardable trait unless it is
		// ephemeral, counting freeze traits toward the frozen-cards unlock; other discards move
		// the card from the buffer into the discard pile.
		if (discardCardParams.handDiscarded)
		{
			if (!hasEphemeralTrait)
			{
				foreach (CardTraitState traitState in discardCardParams.discardCard.GetTraitStates())
				{
					if (!traitState.GetIsDiscardable())
					{
						if(traitState.GetType() == typeof(CardTraitFreeze))
						{
							saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.CardsFrozen);
						}

						yield break;
					}
				}
			}
		}
		else
		{
			pileDiscardBuffer.Remove(discardCardParams.discardCard);
			pileDiscard.Add(discardCardParams.discardCard);
		}

		cardStatistics.IncrementStat(discardCardParams.discardCard, CardStatistics.TrackedValueType.TimesDiscarded);

		if (!discardCardParams.wasPlayed)
		{
			saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.CardsDiscarded);
		}

		yield return combatManager.ApplyCardTriggers(CardTriggerType.OnDiscard, discardCardParams.discardCard, false, roomManager.GetSelectedRoom());

		// Treasure triggers fire only for discards that are neither plays nor end-of-turn
		// discards.
		if (!discardCardParams.wasPlayed && !discardCardParams.handDiscarded)
		{
			yield return combatManager.ApplyCardTriggers(CardTriggerType.OnTreasure, discardCardParams.discardCard, false, roomManager.GetSelectedRoom());
		}

		yield return relicManager.ApplyOnDiscardRelicEffects(discardCardParams);
		relicManager.HandleDiscardModifierRelicEffects(discardCardParams.discardCard, discardCardParams);

		// Played monster cards go to standby until their summoned unit dies; played equipment does
		// so while its first target lives, unless that target was spawned in preview mode.
		if (discardCardParams.discardCard.IsMonsterCard() && discardCardParams.wasPlayed)
		{
			RemoveFromStandByCondition condition = new RemoveFromStandByCondition(
				() => CheckMonsterRemoveFromStandByCondition(discardCardParams.characterSummoned),
				OnMonsterCardReturned
			);

			MoveToStandByPile(discardCardParams.discardCard, discardCardParams.wasPlayed, false, condition, discardCardParams);
		}

		if (discardCardParams.discardCard.GetCardType() == CardType.Equipment && discardCardParams.wasPlayed && discardCardParams.firstTarget != null && !discardCardParams.firstTarget.SpawnedInPreviewMode)
		{
			RemoveFromStandByCondition condition = new RemoveFromStandByCondition(
				() => CheckEquipmentRemoveFromStandByCondition(discardCardParams.firstTarget, discardCardParams.discardCard),
				null
			);

			MoveToStandByPile(discardCardParams.discardCard, discardCardParams.wasPlayed, false, condition, discardCardParams);
		}

		// Train room attachments go to standby with no condition, so CheckStandByConditions never
		// returns them.
		if (discardCardParams.discardCard.GetCardType() == CardType.TrainRoomAttachment && discardCardParams.wasPlayed)
		{
			MoveToStandByPile(discardCardParams.discardCard, discardCardParams.wasPlayed);
		}
		else
		{
			// A card not on standby leaves the hand UI here unless this discard comes from a
			// natural play, where the hand removal is handled elsewhere (PlayCard does it for hand
			// plays).
			if (!pileStandBy.ContainsKey(discardCardParams.discardCard))
			{
				if (!fromNaturalPlay)
				{
					// A treasure card discarded by another card is treated as played, so
					// RemoveCardFromHandUI uses its played discard effect and wasPlayed stays true
					// for the rest of this discard.
					bool treasureTriggeredByCard = discardCardParams.triggeredByCard && discardCardParams.discardCard.HasTrait(typeof(CardTraitTreasure));
					if (treasureTriggeredByCard)
					{
						discardCardParams.wasPlayed = true;
					}
					// Ephemeral cards force the played discard effect.
					RemoveCardFromHandUI(discardCardParams, hasEphemeralTrait);

					if (discardCardParams.triggeredByCard)
					{
						if (treasureTriggeredByCard)
						{
							yield return new WaitForSeconds(allGameData.GetBalanceData().GetAnimationTimingData().cardTreasureDiscardDelayDuration);
						}
						else
						{
							yield return new WaitForSeconds(allGameData.GetBalanceData().GetAnimationTimingData().cardTriggerDiscardDelayDuration);
						}
					}
				}
			}
		}

		// The play count is raised here, so a played card that left through one of the early
		// returns above is not counted.
		if (discardCardParams.wasPlayed)
		{
			discardCardParams.discardCard.IncrementPlayCount();
		}

		foreach (CardTraitState traitState in discardCardParams.discardCard.GetTraitStates())
		{
            // A trait whose type matches outSuppressTraitOnDiscard does not get OnCardDiscarded.
            if (discardCardParams.outSuppressTraitOnDiscard == null || discardCardParams.outSuppressTraitOnDiscard != traitState.GetType())
            {
                yield return traitState.OnCardDiscarded(discardCardParams, allGameManagers.GetCoreManagers());
            }
		}

		// Handle card being discarded from a hand with different room state modifiers
		RoomState room = roomManager.GetRoom(roomManager.GetSelectedRoom());
		room.UpdateCardManagerRoomStateModifiers(discardCardParams.discardCard, allGameManagers.GetCoreManagers(),
			IRoomStateCardManagerModifier.CardAction.Discarded);

		discardCardParams.discardCard.OnCardDiscarded();
		// Standby conditions are checked again after every discard.
		yield return CheckStandByConditions();

		DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// Exhausts a card by way of standby: a condition that returns ExhaustedPile is registered, and
	/// CheckStandByConditions then moves the card into the exhausted pile at once, running
	/// OnExhausted triggers. Combat preview updates are suppressed meanwhile, and Salvage cards get
	/// their own callback first.
	/// </summary>
	public IEnumerator ConsumeCardWithoutPlaying(DiscardCardParams discardCardParams)
	{
		if (discardCardParams.discardCard == null)
		{
			yield break;
		}

		combatManager.SuppressCombatPreviewUpdates = true;

		// special case for Salvage
		if (discardCardParams.discardCard.TryGetTraitState(out CardTraitSalvage traitSalvage))
		{
			yield return traitSalvage.OnCardConsumedWithoutPlaying(discardCardParams, allGameManagers.GetCoreManagers());
		}

		RemoveFromStandByCondition condition = new RemoveFromStandByCondition(
			() => CardPile.ExhaustedPile,
			null
		);

		MoveToStandByPile(discardCardParams.discardCard, false, true, condition, discardCardParams, HandUI.DiscardEffect.Exhausted);

		yield return CheckStandByConditions();

		yield return combatManager.RunTriggerQueue();

		combatManager.SuppressCombatPreviewUpdates = false;

		DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// Moves ephemeral cards from the hand into the discard buffer without any of DiscardCard's
	/// triggers; walking backward keeps the remaining indices valid.
	/// </summary>
	public void RemoveEphemeralCardsFromHand()
	{
		List<CardState> cardsInHand = GetHand();

		for (int i = cardsInHand.Count - 1; i >= 0; --i)
		{
			CardState cardState = cardsInHand[i];
			if (cardState.HasTrait(typeof(CardTraitEphemeral)))
			{
				DiscardCardParams discardCardParams = new DiscardCardParams { discardCard = cardState, handDiscarded = false, wasPlayed = false };
				RemoveCardFromHandUI(discardCardParams, true);
			}
		}
	}

	/// <summary>
	/// Fires unplayed-card triggers for the hand in three passes: card IDs listed in balance data
	/// resolve together by ID, then cards sharing each listed upgrade resolve together (skipping
	/// cards already covered by ID), then each remaining card resolves alone. Within a group
	/// negative triggers run before positive ones. In preview the triggers still run, but
	/// animation, sound and repositioning are skipped.
	/// </summary>
	public IEnumerator TriggerOnUnplayedCardsInHand(bool preview = false)
	{
		BalanceData data = allGameData.GetBalanceData();

		WaitForSeconds reserveDelay = new WaitForSeconds(data.GetAnimationTimingData().preDiscardReservePause);
		WaitForSeconds postDiscardReservePause = new WaitForSeconds(data.GetAnimationTimingData().postDiscardReservePause);

		using var uidsPoolObj = GenericPools.GetList(out var uids, data.GetCardsThatResolveSimultaneouslyOnUnplayed().Where(c => c != null).Select(c => c.GetID()));
		using var uidsSetPoolObj = GenericPools.GetHashSet(out var uidsSet, uids);
		// A snapshot of the hand, so triggers that add or remove cards do not disturb the passes.
		using var cardsPoolObj = GenericPools.GetList(out var cards, GetHand());

		foreach (string cardId in uids)
		{
			var somethingTriggered = false;
			var anythingNegative = false;
			var anythingPositive = false;

			// Only decides whether the ID is present and which trigger kinds exist; the kinds are
			// read from the first matching card only.
			foreach (var card in cards)
			{
				if (card.TriggersOnUnplayed() && card.GetCardDataID() == cardId)
				{
					somethingTriggered = true;

					if (card.HasTriggerType(CardTriggerType.OnUnplayedNegative))
					{
						anythingNegative = true;
					}

					if (card.HasTriggerType(CardTriggerType.OnUnplayedPositive))
					{
						anythingPositive = true;
					}
					break;
				}
			}

			// Neither a negative or positive was found, move on to the next card id
			if (!somethingTriggered)
			{
				continue;
			}

			// First play all negative first
			if (anythingNegative)
			{
				yield return reserveDelay;

				foreach (CardState card in cards)
				{
					if (card.TriggersOnUnplayed() && card.GetCardDataID() == cardId)
					{
						yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedNegative, card, false, roomManager.GetSelectedRoom());
					}
				}
			}

			// Then play all the positive
			if (anythingPositive)
			{
				yield return reserveDelay;

				foreach (CardState card in cards)
				{
					if (card.TriggersOnUnplayed() && card.GetCardDataID() == cardId)
					{
						yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedPositive, card, false, roomManager.GetSelectedRoom());
					}
				}
			}

			if (preview)
			{
				continue;
			}

			// All matching cards animate together in one DOTween sequence, and the sound uses the
			// cue of the last matching card.
			Sequence sequences = DOTween.Sequence();
			CoreSoundEffectData coreSoundEffectData = null;
			foreach (CardState card in cards)
			{
				if (card.TriggersOnUnplayed() && card.GetCardDataID() == cardId && GetCardInHand(card) != null)
				{
					Tween cardTween = GetCardInHand(card).AnimatePlay(false);
					sequences.Join(cardTween);
					coreSoundEffectData = card.GetCoreSoundEffectData();
				}
			}
			if (coreSoundEffectData && coreSoundEffectData.HasCue("Reserve"))
			{
				soundManager.PlaySfx("Reserve", coreSoundEffectData);
			}

			yield return sequences.WaitForCompletion();
			yield return postDiscardReservePause;

			// After each set of triggers has played, reorder the cards in the hand
			handUI.RepositionCards();
		}

		using var cardUpgradesPoolObj = GenericPools.GetList(out List<CardUpgradeData> cardUpgrades, data.GetCardUpgradesThatResolveSimultaneouslyOnUnplayed().Where(u => u != null));
		using var cardsTriggeredPoolObj = GenericPools.GetList(out List<CardState> cardsTriggered);

		foreach (CardUpgradeData upgradeData in cardUpgrades)
		{
			var somethingTriggered = false;
			var negativeCardsTriggered = false;
			var positiveCardsTriggered = false;
			foreach (var card in cards)
			{
				if (card.TriggersOnUnplayed() && card.HasUpgrade(upgradeData))
				{
					somethingTriggered = true;

					if (card.HasTriggerType(CardTriggerType.OnUnplayedNegative))
					{
						negativeCardsTriggered = true;
					}
					if (card.HasTriggerType(CardTriggerType.OnUnplayedPositive))
					{
						positiveCardsTriggered = true;
					}
					break;
				}
			}

			// Neither a negative or positive was found, move on to the next upgrade
			if (!somethingTriggered)
			{
				continue;
			}

			// First play all negative first
			if (negativeCardsTriggered)
			{
				yield return reserveDelay;

				foreach (CardState card in cards)
				{
					// Only play triggers for cards that haven't already been considered for simultaneous resolution
					if (!uidsSet.Contains(card.GetCardDataID()) && card.TriggersOnUnplayed() && card.HasUpgrade(upgradeData))
					{
						yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedNegative, card, false, roomManager.GetSelectedRoom());
						if (!cardsTriggered.Contains(card))
						{
							cardsTriggered.Add(card);
						}
					}
				}
			}

			// Then play all the positive
			if (positiveCardsTriggered)
			{
				yield return reserveDelay;

				foreach (CardState card in cards)
				{
					// Only play triggers for cards that haven't already been considered for simultaneous resolution
					if (!uidsSet.Contains(card.GetCardDataID()) && card.TriggersOnUnplayed() && card.HasUpgrade(upgradeData))
					{
						yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedPositive, card, false, roomManager.GetSelectedRoom());
						if (!cardsTriggered.Contains(card))
						{
							cardsTriggered.Add(card);
						}
					}
				}
			}

			if (preview)
			{
				continue;
			}

			Sequence sequences = DOTween.Sequence();
			CoreSoundEffectData coreSoundEffectData = null;
			foreach (CardState card in cards)
			{
				// Only animate cards that haven't already been considered for simultaneous resolution
				if (!uidsSet.Contains(card.GetCardDataID()) && card.TriggersOnUnplayed() && card.HasUpgrade(upgradeData) && GetCardInHand(card) != null)
				{
					Tween cardTween = GetCardInHand(card).AnimatePlay(false);
					sequences.Join(cardTween);
					coreSoundEffectData = card.GetCoreSoundEffectData();
				}
			}
			if (coreSoundEffectData && coreSoundEffectData.HasCue("Reserve"))
			{
				soundManager.PlaySfx("Reserve", coreSoundEffectData);
			}

			yield return sequences.WaitForCompletion();
			yield return postDiscardReservePause;

			// After each set of triggers has played, reorder the cards in the hand
			handUI.RepositionCards();
		}

		// Cards already handled by an ID or upgrade group are skipped; each remaining card waits,
		// triggers and animates on its own.
		foreach (CardState card in cards)
		{
			// Only play triggers for cards that haven't already been considered for simultaneous resolution
			if (!card.TriggersOnUnplayed() || uidsSet.Contains(card.GetCardDataID()) || cardsTriggered.Contains(card))
			{
				continue;
			}

			if (card.HasTriggerType(CardTriggerType.OnUnplayedNegative))
			{
				yield return reserveDelay;
				yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedNegative, card, false, roomManager.GetSelectedRoom());
			}

			if (card.HasTriggerType(CardTriggerType.OnUnplayedPositive))
			{
				yield return reserveDelay;
				yield return combatManager.ApplyCardTriggers(CardTriggerType.OnUnplayedPositive, card, false, roomManager.GetSelectedRoom());
			}

			if (preview)
			{
				continue;
			}

			if (GetCardInHand(card) == null)
			{
				continue;
			}

			Tween cardTween = GetCardInHand(card).AnimatePlay(false);
			CoreSoundEffectData coreSoundEffectData = card.GetCoreSoundEffectData();
			if (coreSoundEffectData && coreSoundEffectData.HasCue("Reserve"))
			{
				soundManager.PlaySfx("Reserve", coreSoundEffectData);
			}

			yield return cardTween.WaitForCompletion();
			yield return postDiscardReservePause;

			// After each card has played, reorder the cards in the hand
			handUI.RepositionCards();
		}
	}

	public IEnumerator OnMonsterCardReturned(CardState cardState, CardPile cardPile, CharacterState characterState)
	{
		yield return relicManager.ApplyOnMonsterCardReturnedRelicEffects(cardState, cardPile, characterState);
	}

	/// <summary>
	/// Keeps equipment on standby until its wearer is destroyed, or dead or at 0 HP with no undying
	/// stacks and dying finished. Then a pile override wins; unsevered grafted and return-to-hand
	/// equipment go to the hand, or the draw pile when the hand is full, and stay while the wearer
	/// will spawn child units; everything else is exhausted.
	/// </summary>
	public CardPile CheckEquipmentRemoveFromStandByCondition(CharacterState character, CardState equipmentCard)
	{
		if (character.IsDestroyed ||
					(character.IsDead || character.GetHP() <= 0) &&
					(character.GetStatusEffectStacks("undying") <= 0 && character.HasFinishedDying))
		{
			if (equipmentCard.GetRemoveFromStandByPileOverride(out CardPile pileOverride))
			{
				if (pileOverride == CardPile.None)
				{
					Log.Error(LogGroups.Gameplay, $"Card for {character} is trying to be returned to the {CardPile.None} pile! Coroutine stack:\n[{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
				}
				return pileOverride;
			}
			else if (equipmentCard.TryGetTraitState(out CardTraitGraftedEquipment traitGraftedEquipment) && !traitGraftedEquipment.Severed)
			{
				if (character.WillSpawnChildUnitsOnDeath())
				{
					return CardPile.KeepInStandBy;
				}

				// Refreshes the wearer's spawner card text, since grafted equipment can change
				// what that card shows.
				character.GetSpawnerCard()?.UpdateCardBodyText();

				if (!GetBelowHandSize())
				{
					return CardPile.DeckPile;
				}
				else
				{
					return CardPile.HandPile;
				}
			}
			else if (equipmentCard.HasTrait<CardTraitReturnToHandEquipment>())
			{
				if (character.WillSpawnChildUnitsOnDeath())
				{
					return CardPile.KeepInStandBy;
				}

				if (!GetBelowHandSize())
				{
					return CardPile.DeckPile;
				}
				else
				{
					return CardPile.HandPile;
				}
			}
			else
			{
				return CardPile.ExhaustedPile;
			}
		}

		return CardPile.KeepInStandBy;
	}

	/// <summary>
	/// Waits until the unit is dead or at 0 HP and has either finished dying or been eaten; then an
	/// override on its spawner card wins, else eaten units go to the eaten pile and others to the
	/// exhausted pile.
	/// </summary>
	public CardPile CheckMonsterRemoveFromStandByCondition(CharacterState character)
	{
		if (character.IsDead || character.GetHP() <= 0)
		{
			if (character.HasFinishedDying || character.GetWasKilledFromEaten())
			{
				CardState card = character.GetSpawnerCard();
				if (card != null && card.GetRemoveFromStandByPileOverride(out CardPile pileOverride))
				{
					if (pileOverride == CardPile.None)
					{
						Log.Error(LogGroups.Gameplay, $"Card for {character} is trying to be returned to the {CardPile.None} pile! Coroutine stack:\n[{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
					}
					return pileOverride;
				}
				if (!character.GetWasKilledFromEaten())
				{
					return CardPile.ExhaustedPile;
				}
				else
				{
					return CardPile.EatenPile;
				}
			}
		}

		return CardPile.KeepInStandBy;
	}


	/// <summary>
	/// Takes a monster's spawner card off standby and puts it in the hand, or on top of the draw
	/// pile when the hand is full and overflow is allowed. The unit is despawned and removed first,
	/// after its equipment has been given return overrides; temporary upgrades are cleared unless
	/// kept.
	/// </summary>
	public IEnumerator ReturnUnitCardToHand(CharacterState character, bool keepTemporaryUpgrades, bool overflowToDrawPile, bool returnEquipmentToHand)
	{
		if (character == null)
		{
			yield break;
		}

		CardState spawnerCard = character.GetSpawnerCard();
		if (spawnerCard == null)
		{
			Log.Warning(LogGroups.Gameplay, $"Tried to return {character} to hand but it does not have a spawner card.");
			yield break;
		}

		if (!pileStandBy.TryGetValue(spawnerCard, out RemoveFromStandByCondition standByCondition))
		{
			Log.Warning(LogGroups.Gameplay, $"Tried to return {spawnerCard} to hand but it is not in the standby pile.");
			yield break;
		}

		bool handHasSpace = GetBelowHandSize();

		if (!handHasSpace && !overflowToDrawPile)
		{
			ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
			yield break;
		}

		if (returnEquipmentToHand)
		{
			int maxHandSize = GetMaxHandSize();
			// Counting starts one above the hand size for the unit card, and each item adds one
			// before the comparison. Example: max 10, hand 7: the first item reaches 9 and goes to
			// the hand, the second reaches 10 and goes to the draw pile. Grafted and
			// return-to-hand equipment keep their own trait-driven destinations.
			int numCardsInHand = GetNumCardsInHand() + 1; // Add one due to the monster card itself
			foreach (CardState card in character.GetEquipment())
			{
				numCardsInHand++;
				if (!card.HasTrait<CardTraitGraftedEquipment>() && !card.HasTrait<CardTraitReturnToHandEquipment>())
				{
					card.SetRemoveFromStandByPileOverride(numCardsInHand < maxHandSize ? CardPile.HandPile : CardPile.DeckPile);
				}
			}
		}

		character.SetDespawned();
		yield return character.GetCharacterManager().RemoveCharacter(character, false, true, true);

		if (!keepTemporaryUpgrades)
		{
			spawnerCard.GetTemporaryCardStateModifiers().ClearAllUpgrades();
			spawnerCard.UpdateCardBodyText();
		}

		spawnerCard.ClearRemoveFromStandByPileOverride();

		// Covers a spawner card that has already been put in the exhausted or eaten pile.
		exhaustedCards.Remove(spawnerCard);
		eatenCards.Remove(spawnerCard);

		CardPile returnLocation = CardPile.HandPile;

		if (handHasSpace)
		{
			pileHand.Insert(0, spawnerCard);
			handUI.DrawCard(spawnerCard, 0, false, false, HandUI.DrawSource.Consume);
		}
		else
		{
			returnLocation = CardPile.DeckPile;
			pileDeck.Add(spawnerCard);
		}

		// OnReturned is skipped for a null condition, but the card still leaves standby.
		if (standByCondition != null)
		{
			yield return standByCondition.OnReturned(spawnerCard, returnLocation, character);
		}

		pileStandBy.Remove(spawnerCard);

		relicManager.ApplyOnPostDiscardRelicEffects(spawnerCard);
		DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// Takes the card out of the deck, hand and discard piles, adds it to standby, removes it from
	/// the hand UI with its played discard effect or the override, and when exhausted also lists it
	/// in the exhausted pile and updates stats and unlock counters. A warning is logged when the
	/// card was in none of those piles, unless it is grafted or being restored.
	/// </summary>
	public void MoveToStandByPile(CardState cardState, bool wasPlayed = false, bool wasExhausted = false, RemoveFromStandByCondition condition = null, DiscardCardParams discardParams = null, HandUI.DiscardEffect overrideDiscardEffect = HandUI.DiscardEffect.None, bool wasRestoredExhaustedOrEaten = false)
	{
		bool removedFromDeck = pileDeck.Remove(cardState);
		// The index is taken before removal so the hand UI removes the matching slot.
		int handIndex = pileHand.IndexOf(cardState);
		bool removedFromHand = pileHand.Remove(cardState);
		bool removedFromDiscard = pileDiscard.Remove(cardState);
		bool isGraftedCard = saveManager.GetGraftedCardStates().Contains(cardState);

		// Don't do this check when we're restoring a card from exhaust/eaten to the draw pile.
		if (!removedFromDeck && !removedFromHand && !removedFromDiscard && !isGraftedCard && !wasRestoredExhaustedOrEaten)
		{
			Log.Warning(LogGroups.Gameplay, $"Attempted to move card to StandBy pile when the card does not exist in the player's deck! [DDI] card: {cardState.GetCardDataID()}");
		}

		// An existing entry keeps its old condition; ChangeStandbyCondition replaces one.
		if (!pileStandBy.ContainsKey(cardState))
		{
			pileStandBy.Add(cardState, condition);
		}

		if (removedFromHand)
		{
			HandUI.DiscardEffect discardEffect = cardState.GetDiscardEffectWhenPlayed(relicManager, null);
			// Here None means no override, whereas RemoveCardFromHandUI treats Default as no
			// override.
			if (overrideDiscardEffect != HandUI.DiscardEffect.None)
			{
				discardEffect = overrideDiscardEffect;
			}

			bool handDiscarded = discardParams == null ? false : discardParams.handDiscarded;
			bool triggeredByCard = discardParams == null ? false : discardParams.triggeredByCard;

			handUI.RemoveCard(handIndex, wasPlayed, handDiscarded, discardEffect, 0, cardState,
				triggeredByCard: triggeredByCard);
		}

		if (wasExhausted)
		{
			exhaustedCards.Add(cardState);

			cardStatistics.IncrementStat(cardState, CardStatistics.TrackedValueType.TimesExhausted);

			saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.CardsConsumed);
            if (cardState.GetCardType() == CardType.Spell && !cardState.IsAnyAbility())
            {
                saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulSpellsConsumed);
			}

			saveManager.CheckForNewUnlocks();
		}

		DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// Resets the card's traits, takes it out of the exhausted, eaten and standby piles, and
	/// optionally puts it on top of the draw pile; only cards that came from the exhausted pile
	/// count toward the resurrect and returned-spell unlock values. Cards in neither pile return
	/// false.
	/// </summary>
	public bool RestoreExhaustedOrEatenCard(CardState card, bool addToDeck = true)
	{
		if (!exhaustedCards.Contains(card) && !eatenCards.Contains(card))
		{
			return false;
		}

		bool wasExhausted = exhaustedCards.Contains(card);

		foreach (CardTraitState trait in card.GetTraitStates())
		{
			trait.OnTraitStateReset();
		}

		exhaustedCards.Remove(card);
		eatenCards.Remove(card);
		pileStandBy.Remove(card);

		if (addToDeck)
		{
			pileDeck.Add(card);
		}

		if(wasExhausted)
		{
			if(card.IsMonsterCard())
			{
				saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitsResurrectedAfterCrewUnlocked, 1, true);
            }
			else if(card.GetCardType() == CardType.Spell)
			{
				saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.ConsumeSpellsReturnedAfterCrewUnlocked, 1, true);
			}
		}

		DispatchCardPilesChangedSignal();
		return true;
	}

	/// <summary>
	/// Appending puts the card on top of the draw pile. The card must be in the hand: IndexOf gives
	/// -1 otherwise and RemoveAt throws.
	/// </summary>
	public bool MoveCardFromHandToTopOfDeck(CardState card)
	{
		int handIndex = pileHand.IndexOf(card);
		pileHand.RemoveAt(handIndex);
		handUI.MoveCardFromHandToDeck(handIndex);
		pileDeck.Add(card);

		DispatchCardPilesChangedSignal();

		return true;
	}

	public bool IsCardInExhaustPile(CardState card)
	{
		return exhaustedCards.Contains(card);
	}

	public bool IsCardInEatenPile(CardState card)
	{
		return eatenCards.Contains(card);
	}

	public bool IsCardInStandByPile(CardState cardState)
	{
		return pileStandBy.ContainsKey(cardState);
	}

	/// <summary>
	/// Restores the oldest exhausted entry (index 0) onto the top of the draw pile.
	/// </summary>
	public bool RestoreNextExhaustedCard()
	{
		if (exhaustedCards.Count <= 0)
		{
			return false;
		}

		CardState card = exhaustedCards[0];
		return RestoreExhaustedOrEatenCard(card);
	}

	/// <summary>
	/// Acts only on cards in the hand: removes them into the discard buffer, then purges, which
	/// also clears that buffer entry.
	/// </summary>
	public IEnumerator PurgeCardFromHand(DiscardCardParams discardCardParams, bool applyOnPurgeRelicEffects = true)
	{
		if (IsCardInHand(discardCardParams.discardCard))
		{
			RemoveCardFromHandUI(discardCardParams);
			yield return PurgeCard(discardCardParams.discardCard, applyOnPurgeRelicEffects);
		}
	}

	/// <summary>
	/// Removes the card from the saved deck and from the draw, buffer, discard, exhausted and
	/// standby piles, lists it as purged, optionally runs relic purge effects and updates unlock
	/// counters. Hand cards are removed from the hand through PurgeCardFromHand.
	/// </summary>
	public IEnumerator PurgeCard(CardState cardState, bool applyOnPurgeRelicEffects = true)
	{
		Log.Info(LogGroups.Gameplay, "Purging card " + cardState.GetAssetName());

		saveManager.RemoveCardFromDeck(cardState);

		pileDeck.Remove(cardState);
		pileDiscardBuffer.Remove(cardState);
		pileDiscard.Remove(cardState);
		exhaustedCards.Remove(cardState);
		purgedCards.Add(cardState);
		pileStandBy.Remove(cardState);

		if (applyOnPurgeRelicEffects)
		{
			yield return relicManager.ApplyOnPurgeRelicEffectsInCombat(cardState, allGameManagers.GetCoreManagers());
		}

		saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulCardsPurged);

        if (cardState.GetCardType() == CardType.Spell && !cardState.IsAnyAbility())
        {
            saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulSpellsPurged);
        }

        if (cardState.IsMonsterCard())
        {
            saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsPurged);
        }

        saveManager.CheckForNewUnlocks();

        DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// All add variants go through AddCardImpl and differ only in showcase slot, animation time
	/// scale, animation, and whether the new card copies the source's purified flag.
	/// </summary>
	public CardState AddNewCard(CardData cardData, CardPile targetPile, bool fromRelic = false, bool permanent = false, AddCardUpgradingInfo addCardUpgradingInfo = null, bool animate = true)
	{
		return AddCardImpl(cardData, targetPile, 1, 1, fromRelic, permanent, false, addCardUpgradingInfo, animate, 1);
	}

	public CardState AddNewCardWithSpecialPlacement(CardData cardData, CardPile targetPile, bool fromRelic, bool permanent, int currentCardIndex, int maxCardsToShowcase, AddCardUpgradingInfo addCardUpgradingInfo)
	{
		return AddCardImpl(cardData, targetPile, currentCardIndex, maxCardsToShowcase, fromRelic, permanent, false, addCardUpgradingInfo, true, 1);
	}

	public CardState AddNewCardWithSpecialTimescale(CardData cardData, CardPile targetPile, bool fromRelic, bool permanent, AddCardUpgradingInfo addCardUpgradingInfo, float animationTimeScale)
    {
		return AddCardImpl(cardData, targetPile, 1, 1, fromRelic, permanent, false, addCardUpgradingInfo, true, animationTimeScale);
	}

	public CardState AddNewCardCopy(CardData cardToCreateData, CardState sourceCardState, CardPile targetPile, bool permanent, AddCardUpgradingInfo addCardUpgradingInfo, bool animate = true)
	{
		return AddCardImpl(cardToCreateData, targetPile, 1, 1, false, permanent, sourceCardState.IsPurified, addCardUpgradingInfo, animate, 1);
	}

	/// <summary>
	/// Creates a CardState, in the saved deck when permanent or as a combat-only card in
	/// nonPermanentPile otherwise, runs player and relic hooks and the requested upgrades, marks it
	/// discovered and places it through TryAddCardStateImpl. Returns null for null data, a full
	/// hand for a non-permanent hand card, or a failed placement.
	/// </summary>
	private CardState AddCardImpl(CardData cardData, CardPile targetPile, int currentCardIndex, int maxCardsToShowcase, bool fromRelic, bool permanent, bool setPurified, AddCardUpgradingInfo addCardUpgradingInfo, bool animate, float animationTimeScale)
	{
		if (cardData != null)
		{
			// Permanent cards skip this check; TryAddCardStateImpl sends them to standby as
			// exhausted when the hand is full.
			if (targetPile == CardPile.HandPile && !GetBelowHandSize() && !permanent)
			{
				ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
				return null;
			}

			CardState cardState = null;

			if (permanent)
			{
				cardState = saveManager.AddCardToDeck(cardData, null, false, 0, false, false, true, setPurified, true);
			}
			else
			{
				cardState = new CardState(cardData, saveManager, cardStatistics != null, setPurified);
				nonPermanentPile.Add(cardState);
			}

			playerManager.OnCardAdded(cardState);
			relicManager.ApplyCardStateModifiers(cardState, true);

			ProcessAddCardUpgrades(addCardUpgradingInfo, cardState);

			saveManager.SetupRealCardForGraftIfNecessary(cardState);

			// These checks only log; the card is still added.
			if (pileDeck.Contains(cardState))
			{
				Log.Error(LogGroups.Gameplay, "CardState already exists in deck!");
			}

			if (pileHand.Contains(cardState))
			{
				Log.Error(LogGroups.Gameplay, "CardState already exists in hand!");
			}

			if (pileDiscard.Contains(cardState))
			{
				Log.Error(LogGroups.Gameplay, "CardState already exists in discard!");
			}

			// Record discovering the card in metagame save
			saveManager.GetMetagameSave().MarkCardDiscovered(cardData);

			if (!TryAddCardStateImpl(cardState, targetPile, currentCardIndex, maxCardsToShowcase, fromRelic, permanent, animate, animationTimeScale))
			{
				return null;
			}

			return cardState;
		}

		Log.Error(LogGroups.Gameplay, "CardManager tried to add a NULL single battle card!");
		return null;
	}

	/// <summary>
	/// Adds an existing CardState to the hand without creating it again or running the player,
	/// relic and upgrade hooks of AddCardImpl.
	/// </summary>
	public bool TryAddCachedTemporaryCardToHand(CardState cardState, int currentCardIndex, int maxCardsToShowcase)
	{
		return TryAddCardStateImpl(cardState, CardPile.HandPile, currentCardIndex, maxCardsToShowcase, false, false, true, 1);
	}


	/// <summary>
	/// Applies the pending next-added temporary upgrades, picks the target list and the animation
	/// start, inserts the card, and dispatches a movement animation whose completion reveals hand
	/// cards and ends deck tracking. Exhausted, standby, None and unknown targets log an error and
	/// return false.
	/// </summary>
	private bool TryAddCardStateImpl(CardState cardState, CardPile targetPile, int currentCardIndex, int maxCardsToShowcase, bool fromRelic, bool permanent, bool animate, float animationTimeScale)
	{
		// Add TempAppliedUpgrade cards
		foreach (CardUpgradeState cardUpgradeState in nextAddedTempCardUpgrades)
		{
			CardUpgradeHelper.TryApplyUpgradeToCard(cardState, null, cardUpgradeState, isTemporaryUpgrade: true, isFromHiddenTrigger: false, allGameManagers.GetCoreManagers());
		}

		// Cleared after one card, so pending added upgrades apply only to the next card added.
		nextAddedTempCardUpgrades.Clear();

		List<CardState> cardPile = null;

		Vector3 animationPosition = new Vector3();
		Vector3 animationRotation = Vector3.zero;
		HandUI.DiscardEffect startDiscardEffect = HandUI.DiscardEffect.Default;

		switch (targetPile)
		{
			case CardPile.DeckPile:
			case CardPile.DeckPileTop:
			case CardPile.DeckPileRandom:
				cardPile = pileDeck;
				animationPosition = gameScreen.GetDrawPileLocation();
				break;

			case CardPile.DiscardPile:
				cardPile = pileDiscard;
				animationPosition = gameScreen.GetDiscardPileLocation();
				break;

			case CardPile.HandPile:
				if (GetBelowHandSize())
				{
					cardPile = pileHand;
					animationPosition = handUI.GetIntendedNewCardPosition();
					startDiscardEffect = HandUI.DiscardEffect.None;
				}
				else if (permanent)
				{
					// A permanent card that does not fit in the hand is exhausted by way of
					// standby and animates toward the discard pile location.
					MoveToStandByPile(cardState, false, true);
					animationPosition = gameScreen.GetDiscardPileLocation();
					startDiscardEffect = HandUI.DiscardEffect.Exhausted;
				}
				break;
			case CardPile.ExhaustedPile:
			case CardPile.KeepInStandBy:
			case CardPile.None:
			default:
				Log.Error(LogGroups.Gameplay, $"Cannot get pile information for {targetPile}.");
				return false;
		}

		// Add the card state to the pile
		CardUI newCardUI = null;
		CardAnimator.GetAssociatedCardTransform transformRetrieval = null;
		if (cardPile == pileHand)
		{
			cardPile?.Insert(0, cardState);

			// Kept the hand card logic here so that we can create the card UI for the animation
			newCardUI = handUI.DrawCard(cardState, 0.0f, true);
			relicManager.ApplyCardAddedToHandRelicEffects(cardState);
			// Dictionary.Add throws on a duplicate key, so the same CardState cannot be pending
			// twice.
			pendingAddedHandCards.Add(cardState, newCardUI);
			pendingAddedHandCards[cardState]?.SetCardVisibleAndInteractable(false);

			// Handle card being added to a hand with different room state modifiers
			RoomState room = roomManager.GetRoom(roomManager.GetSelectedRoom());
			room.UpdateCardManagerRoomStateModifiers(cardState, allGameManagers.GetCoreManagers(),
				IRoomStateCardManagerModifier.CardAction.Drawn);

			animationPosition = handUI.GetTransformedCardPosition(newCardUI);
			animationRotation = newCardUI.transform.localEulerAngles;

			transformRetrieval = () =>
			{
				if (handUI == null || newCardUI == null)
				{
					return new CardAnimator.CardTransformData();
				}
				return new CardAnimator.CardTransformData {
					position = handUI.GetTransformedCardPosition(newCardUI),
					rotation = newCardUI.transform.localEulerAngles,
					scale = handUI.CardUIScale
				};
			};

			// Invoke OnCardDrawn for the added card
			foreach (CardTraitState cardTraitState in cardState.GetTraitStates())
			{
				cardTraitState.OnCardDrawn(cardState, allGameManagers.GetCoreManagers());
			}
		}
		else
		{
			if (targetPile == CardPile.DeckPileTop)
			{
				cardPile?.Add(cardState);
			}
			else if (targetPile == CardPile.DeckPileRandom)
			{
				// Uses the Battle random stream, while shuffles use CardDraw.
				int randomIndex = RandomManager.Range(0, cardPile.Count, RngId.Battle);
				cardPile?.Insert(randomIndex, cardState);
			}
			else
			{
				cardPile?.Insert(0, cardState);
			}

			if (cardPile == pileDeck)
			{
				// Tracked as being added so the deck count excludes the card until its animation
				// completes.
				cardsBeingAdded.Add(cardState);
			}
		}

		// Merge temporary upgrades of infusion/spike into one
		if (cardState.HasTrait<CardTraitInfusion>() || cardState.HasTrait<CardTraitCraftedSpike>())
		{
			cardState.MergeUpgradeTriggers(saveManager);
			cardState.UpdateCardBodyText();
		}

		if (animate)
		{
			CardAnimator.CardAnimationParameters param = CardAnimator.CardAnimationParameters.FromCardState(cardState, handUI, animationPosition, animationRotation, startDiscardEffect);
			param.currentCardIndex = currentCardIndex;
			param.maxCardsToShowcase = maxCardsToShowcase;
			param.transformRetrieval = transformRetrieval;
			// Relic-sourced cards fly in from the right, others from the left.
			param.startSide = fromRelic ? CardAnimator.Side.Right : CardAnimator.Side.Left;
			param.timeScale = animationTimeScale;
			param.animCompleteCallback = () =>
			{
				if (cardPile == pileHand)
				{
					if (pendingAddedHandCards.TryGetValue(cardState, out var pendingCardUI))
					{
						pendingAddedHandCards.Remove(cardState);
						bool isVisible = true;
						if (handUI != null)
						{
							// The card is shown only when the hand is not hidden.
							isVisible = handUI.CurrentState != HandUI.HandState.Hidden;
						}
						pendingCardUI?.SetCardVisibleAndInteractable(isVisible, handUI);
						if (combatManager.AllowExternalInput)
						{
							GameObjectUtil.OrNull(handUI)?.GetSelectionBehaviour().FocusDefaultCard(true);
						}
					}
					else
					{
						Log.Error(LogGroups.Gameplay, "Card not found in in pending added cards.");
					}
				}

				cardsBeingAdded.Remove(cardState);
				DispatchCardPilesChangedSignal();
			};
			CardAnimator.DoCardMovementAnimation.Dispatch(param);
		}

		return true;
	}

	public bool AllowExternalInput()
	{
		return combatManager != null && combatManager.AllowExternalInput;
	}

	/// <summary>
	/// Checks the piles in a fixed order and returns the first match; the discard buffer and purged
	/// cards report None.
	/// </summary>
	public CardPile GetCardPileLocation(CardState cardState)
	{
		if (pileDeck.Contains(cardState))
		{
			return CardPile.DeckPile;
		}
		else if (pileHand.Contains(cardState))
		{
			return CardPile.HandPile;
		}
		else if (pileDiscard.Contains(cardState))
		{
			return CardPile.DiscardPile;
		}
		else if (exhaustedCards.Contains(cardState))
		{
			return CardPile.ExhaustedPile;
		}
		else if (eatenCards.Contains(cardState))
		{
			return CardPile.EatenPile;
		}
		else if (pileStandBy.ContainsKey(cardState))
		{
			return CardPile.KeepInStandBy;
		}

		return CardPile.None;
	}

	public bool IsCardInHand(CardState cardState)
	{
		return pileHand.Contains(cardState);
	}

	public bool IsCardInDiscardPile(CardState cardState)
	{
		return pileDiscard.Contains(cardState);
	}

	public bool IsCardInDrawPile(CardState cardState)
	{
		return pileDeck.Contains(cardState);
	}

	// Animates a restoration of a card
	public void AnimateRestoreExhaustedCard(CardState card, int currentCardIndex, int maxCards)
	{
		// Only plays the flight from the draw pile location; moving the card between piles is done
		// separately, for example by RestoreExhaustedOrEatenCard.
		CardAnimator.CardAnimationParameters param = CardAnimator.CardAnimationParameters.FromCardState(card, handUI, gameScreen.GetDrawPileLocation(), Vector3.zero, HandUI.DiscardEffect.Default);
		param.currentCardIndex = currentCardIndex;
		param.maxCardsToShowcase = maxCards;
		CardAnimator.DoCardMovementAnimation.Dispatch(param);
	}

	/// <summary>
	/// Applies each listed upgrade and collects the IDs those upgrades remove, then, when copying
	/// from a source card, copies its permanent and, unless ignored, temporary upgrades while
	/// skipping those IDs. When the new card has the same card data as the source, the data's own
	/// upgrades are skipped as well.
	/// </summary>
	private void ProcessAddCardUpgrades(AddCardUpgradingInfo addCardUpgradingInfo, CardState addToCardState)
	{
		using var _ = GenericPools.GetList(out List<string> ignoredUpgrades);

		if (addCardUpgradingInfo == null)
		{
			return;
		}

		// Add CardUpgrades
		if (addCardUpgradingInfo.upgradeDatas != null && addCardUpgradingInfo.upgradeDatas.Count > 0)
		{
			// We're not gonna check upgrades in this case since we can expect cards to gain modifiers via their upgrades as they're gained.
			foreach (CardUpgradeData upgradeData in addCardUpgradingInfo.upgradeDatas)
			{
				if (upgradeData == null)
				{
					continue;
				}

				if (CardUpgradeHelper.TryApplyUpgradeToCard(addToCardState, addCardUpgradingInfo.upgradingCardSource, upgradeData, addCardUpgradingInfo.tempCardUpgrade, false, allGameManagers.GetCoreManagers(), out CardUpgradeState _))
				{
					foreach (CardUpgradeData upgrade in upgradeData.GetUpgradesToRemove())
					{
						ignoredUpgrades.Add(upgrade.GetID());
					}
				}
			}
		}

		// Copy CardUpgrades from a source
		if (addCardUpgradingInfo.copyModifiersFromCard != null)
		{
			// Don't copy the card upgrade that generated this card (for example, the unit is level 0 and the spawned unit is level 1, it should stay level 0)
			if (addToCardState.GetCardDataID() == addCardUpgradingInfo.copyModifiersFromCard.GetCardDataID())
			{
				CardData cardData = allGameData.FindCardData(addToCardState.GetCardDataID());
				if (cardData != null)
				{
					foreach (CardUpgradeData upgrade in cardData.GetUpgradeData())
					{
						ignoredUpgrades.Add(upgrade.GetID());
					}
				}
				else
				{
					Log.Error(LogGroups.Gameplay, $"CardManager::ProcessAddCardUpgrades - CardData not found for card ID {addToCardState.GetCardDataID()}");
				}
			}

			CardStateModifiers modifiers = addCardUpgradingInfo.copyModifiersFromCard.GetCardStateModifiers();
			// Adds the source modifiers' own ignored upgrades to the skip list before copying.
			modifiers.TryGetIgnoredUpgrades(ignoredUpgrades);
			addToCardState.CopyPermanentUpgrades(modifiers, allGameData, saveManager, ignoredUpgrades);

			if (!addCardUpgradingInfo.ignoreTempUpgrades)
			{
				modifiers = addCardUpgradingInfo.copyModifiersFromCard.GetTemporaryCardStateModifiers();
				modifiers.TryGetIgnoredUpgrades(ignoredUpgrades);
				addToCardState.CopyTemporaryUpgrades(modifiers, allGameData, saveManager, ignoredUpgrades);
			}
		}
	}

	public void ShowHandCardVFX(CardState cardState, HandUI.HandVFX vfxType)
	{
		CardUI cardUI = GetCardInHand(cardState);
		if (cardUI != null)
		{
			CardAnimator.DoHandCardVFX.Dispatch(cardUI, vfxType);
		}
	}

	/// <summary>
	/// Only Freeze has a duration; every other effect returns 0.
	/// </summary>
	public float GetHandCardVfxDuration(HandUI.HandVFX vfxType)
	{
		if (vfxType == HandUI.HandVFX.Freeze)
		{
			return allGameData.GetBalanceData().GetAnimationTimingData().cardFrozenAnimationDuration;
		}
		return 0;
	}

	/// <summary>
	/// Body text is rebuilt before the hand refresh so the UI shows the new trait; relic
	/// trait-added effects run even when refresh is off.
	/// </summary>
	public void AddTemporaryTraitToCard(CardState cardState, CardTraitData cardTraitData, bool refreshCard = true, bool ignoreUpgrades = false, bool cleanupCardTweens = true)
	{
		cardState.AddTemporaryTrait(cardTraitData, allGameManagers.GetCoreManagers(), ignoreUpgrades);
		cardState.UpdateCardBodyText();
		if (refreshCard)
		{
			RefreshCardInHand(cardState, cleanupTweens: cleanupCardTweens);
		}
		relicManager.ApplyOnCardTraitAddedRelicEffects(cardState, cardTraitData);
	}

	public void RemoveTemporaryTraitFromCard(CardState cardState, CardTraitData cardTraitData)
	{
		cardState.RemoveTemporaryTrait(cardTraitData);
		cardState.UpdateCardBodyText();
		RefreshCardInHand(cardState);
	}

	/// <summary>
	/// Unique upgrades appear at most once in the pending list, matched by data ID.
	/// </summary>
	public void AddTempCardUpgradeToNextDrawnCard(CardUpgradeState upgradeState)
	{
		// Check for unique upgrades such as Curse and do not override if it's already pending
		if (upgradeState.IsUnique() && CardUpgradeHelper.ContainsUpgradeWithDataId(nextDrawnTempCardUpgrades, upgradeState))
		{
			return;
		}

		nextDrawnTempCardUpgrades.Add(upgradeState);
	}

	public void AddTempCardUpgradeToNextAddedCard(CardUpgradeState upgradeState)
	{
		// Check for unique upgrades such as Curse and do not override if it's already pending
		if (upgradeState.IsUnique() && CardUpgradeHelper.ContainsUpgradeWithDataId(nextAddedTempCardUpgrades, upgradeState))
		{
			return;
		}

		nextAddedTempCardUpgrades.Add(upgradeState);
	}

	/// <summary>
	/// Empties the hand UI, every pile, standby and the played-this-turn and last-turn lists;
	/// cardsBeingAdded is reset by SetupCards instead.
	/// </summary>
	public void ClearCards()
	{
		handUI.ClearCards();
		pileDeck.Clear();
		pileHand.Clear();
		pileDiscardBuffer.Clear();
		pileDiscard.Clear();

		nonPermanentPile.Clear();
		exhaustedCards.Clear();
        purgedCards.Clear();
		pileStandBy.Clear();
		eatenCards.Clear();
		cardsPlayedLastTurn.Clear();
		cardsPlayedThisTurn.Clear();
	}

	// Updates the persistent effects on the decks.
	public void UpdatePersistentEffects()
	{
		// Acts on the saved deck only, not on combat-only cards.
		List<CardState> deckCards = saveManager.GetDeckState();

		for (int i = 0; i < deckCards.Count; ++i)
		{
			CardState cardState = deckCards[i];
			cardState.ResetEffects();
		}
	}

	/// <summary>
	/// Resets draw state, piles, play counts, traits, and the temporary modifiers of deck and
	/// grafted cards, then reapplies relic modifiers to the deck after those resets.
	/// </summary>
	public void OnScenarioCompleteReset()
	{
		drawCountModifier = 0;

		SetDrawingDeckCardsDisabledThisTurn(false);

		ClearCards();

		ResetScenarioPlayCount();

		ResetCardTraitStates();

		List<CardState> deckCards = saveManager.GetDeckState();
		foreach (CardState cardState in deckCards)
		{
			cardState.ResetTemporaryCardModifiers(saveManager);
		}

		foreach (CardState cardState in saveManager.GetGraftedCardStates())
		{
			cardState.ResetTemporaryCardModifiers(saveManager);
		}

		relicManager.ApplyCardStateModifiers(deckCards);
	}

	private void ResetScenarioPlayCount()
	{
		List<CardState> deckCards = saveManager.GetDeckState();

		for (int i = 0; i < deckCards.Count; ++i)
		{
			CardState cardState = deckCards[i];
			cardState.ResetPlayCount();
		}
	}

	/// <summary>
	/// Resets traits on deck, grafted and boxed cards alike.
	/// </summary>
	private void ResetCardTraitStates()
	{
		List<CardState> deckCards = saveManager.GetDeckState();
		for (int i = 0; i < deckCards.Count; i++)
		{
			CardState cardState = deckCards[i];
			cardState.ResetTraits();
		}

		IReadOnlyList<CardState> graftedCards = saveManager.GetGraftedCardStates();
		for (int i = 0; i < graftedCards.Count; i++)
		{
			CardState cardState = graftedCards[i];
			cardState.ResetTraits();
		}

		IReadOnlyList<CardState> boxedCards = saveManager.GetBoxedCardStates();
		for (int i = 0; i < boxedCards.Count; i++)
		{
			CardState cardState = boxedCards[i];
			cardState.ResetTraits();
		}
	}

	/// <summary>
	/// Refreshes every hand card UI; the new energy value itself is not used.
	/// </summary>
	public void HandleEnergyChanged(int newEnergy)
	{
		handUI.UpdateAllCardUIs();
	}

	// ICharacterNotifications implementation.
	public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
	{
		if (character.GetTeamType() == Team.Type.Monsters)
		{
			// Update the displays on the UI in the hand (such as enchantments)
			handUI.UpdateAllCardUIs();
		}
		yield break;
	}

	/// <summary>
	/// When a monster leaves, checks its spawner card and then each equipment card separately, so
	/// each piece of equipment returns under its own condition.
	/// </summary>
	public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
	{
		if (character.GetTeamType() == Team.Type.Monsters)
		{
			yield return CheckStandByConditions(character);

			foreach (CardState card in character.GetEquipment())
			{
				yield return CheckStandByConditions(null, card);
			}
		}
	}

	public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
	{

	}

	public IEnumerator NoMoreHeroes()
	{
		yield break;
	}

	public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
	{

	}

	/// <summary>
	/// Turns off selection modifiers on the previous room before turning them on for the new one; a
	/// null room from either index is skipped.
	/// </summary>
	public void RoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode)
	{
		UpdateRoomSelectionRoomModifierEffects(prevSelection, newSelection, allGameManagers.GetCoreManagers());
		handUI.UpdateAllCardUIs();
	}

	private void UpdateRoomSelectionRoomModifierEffects(int prevSelection, int newSelection, ICoreGameManagers coreGameManagers)
	{
		if (roomManager == null)
			return;

		RoomState prevRoom = roomManager.GetRoom(prevSelection);
		RoomState newRoom = roomManager.GetRoom(newSelection);

		prevRoom?.UpdateRoomSelectedRoomStateModifiers(false, coreGameManagers);
		newRoom?.UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
	}

	/// <summary>
	/// Recounts the piles whenever any card movement animation starts.
	/// </summary>
	private void OnCardAddedAnimationFinished(CardUI cardUI, HandUI.DiscardEffect discardEffect)
	{
		DispatchCardPilesChangedSignal();
	}

	/// <summary>
	/// Counts leave out cards still in flight: the deck count subtracts cardsBeingAdded and the
	/// discard count skips cards whose discard animation is playing. Example: 12 cards in the deck
	/// with 2 still animating reports 10.
	/// </summary>
	private void DispatchCardPilesChangedSignal()
	{
		int discardCount = pileDiscard.Count(c => !handUI.IsDiscardAnimationPlayingForCardState(c));
		var pileInformation = new CardPileInformation
		{
			deckCount = pileDeck.Count - cardsBeingAdded.Count,
			handCount = pileHand.Count,
			discardCount = discardCount,
			exhaustedCount = exhaustedCards.Count,
			eatenCount = eatenCards.Count
		};

		cardPilesChangedSignal.Dispatch(pileInformation);
	}

	/// <summary>
	/// Snapshot of pile sizes sent on cardPilesChangedSignal; Extract unpacks it into separate
	/// values.
	/// </summary>
	public struct CardPileInformation
	{
		public int deckCount;
		public int handCount;
		public int discardCount;
		public int exhaustedCount;
		public int eatenCount;

		public void Extract(out int deck, out int hand, out int discard, out int exhausted, out int eaten)
		{
			deck = deckCount;
			hand = handCount;
			discard = discardCount;
			exhausted = exhaustedCount;
			eaten = eatenCount;
		}
	}

	/// <summary>
	/// Mutable options passed along the discard paths; DiscardCard may change wasPlayed, and
	/// DiscardHand reuses a single instance for every card.
	/// </summary>
	public class DiscardCardParams
	{
		public CardState discardCard;
		public bool wasPlayed = false;
		/// <summary>
		/// True for an end-of-turn discard: RemoveCardFromHandUI sends the card straight to discard
		/// instead of the buffer, and non-discardable traits can keep it in the hand.
		/// </summary>
		public bool handDiscarded = false;
		public float effectDelay;
		public HandUI.DiscardEffect overrideDiscardEffect = HandUI.DiscardEffect.Default;
		public CharacterState characterSummoned = null;
		/// <summary>
		/// Trait type whose OnCardDiscarded callback DiscardCard skips.
		/// </summary>
		public Type outSuppressTraitOnDiscard = null;
		/// <summary>
		/// Marks a discard caused by another card: DiscardCard adds a wait after the UI removal and
		/// treats treasure cards as played.
		/// </summary>
		public bool triggeredByCard = false;
		public CardState triggeredCard;
		public CharacterState firstTarget = null;
		public SpawnPoint dropLocation = null;
	}

	/// <summary>
	/// Builds a new CardState from the data for display; it is not added to any pile.
	/// </summary>
	public CardUI.StateParams GetCardUIStateParams(CardData cardData, CardUI.CardUIState uiState)
	{
		return new CardUI.StateParams
		{
			uiState = uiState,
			cardState = new CardState(cardData, saveManager, cardStatistics != null),
			cardStats = cardStatistics,
			monsterManager = monsterManager,
			heroManager = heroManager,
			relicManager = relicManager,
		};
	}

	/// <summary>
	/// Options for AddCardImpl: upgrades to apply, with their source card and temporary flag, and a
	/// card whose upgrades to copy.
	/// </summary>
	public class AddCardUpgradingInfo
	{
		public List<CardUpgradeData> upgradeDatas = new List<CardUpgradeData>();
		public bool tempCardUpgrade = false;
		public CardState upgradingCardSource;
		public CardState copyModifiersFromCard;
		public bool ignoreTempUpgrades;
	}

	/// <summary>
	/// Builds a new state for the leveled-up card data carrying the source's upgrades, with no
	/// extra upgrade.
	/// </summary>
	public static CardState GetLeveledUpCardState(CardData sourceCardData, CardState sourceCardState, SaveManager saveManager, AllGameData allGameData)
	{
		return GetUpgradedCardState(sourceCardData.GetLeveledUpCard(), sourceCardState, null, saveManager, allGameData, false);
	}

	/// <summary>
	/// Same construction for the source's own card data; the cardStatistics argument is not used.
	/// </summary>
	public static CardState CopyCardState(CardState sourceCardState, SaveManager saveManager, AllGameData allGameData, CardStatistics cardStatistics)
	{
		return GetUpgradedCardState(allGameData.FindCardData(sourceCardState.GetCardDataID()), sourceCardState, null, saveManager, allGameData, false);
	}

	/// <summary>
	/// Wraps the optional upgrade data in a new CardUpgradeState and forwards to the state-based
	/// overload.
	/// </summary>
	public static CardState GetUpgradedCardState(CardData cardData, CardState sourceCardState, CardUpgradeData upgradeData, SaveManager saveManager, AllGameData allGameData)
	{
		CardUpgradeState upgradeState = null;
		if (upgradeData != null)
		{
			upgradeState = new CardUpgradeState();
			upgradeState.Setup(upgradeData, false, false);
		}

		return GetUpgradedCardState(cardData, sourceCardState, upgradeState, saveManager, allGameData);
	}

	/// <summary>
	/// Creates a CardState from cardData, then replaces its default upgrades with the source's
	/// permanent and temporary ones, or, when forcing purification, folds the source's current
	/// stats into the base modifiers. An extra upgrade is scaled by the new card's magic-power
	/// multiplier, replaces related upgrades, is added as temporary, and has its triggers set up.
	/// </summary>
	public static CardState GetUpgradedCardState(CardData cardData, CardState sourceCardState, CardUpgradeState upgradeState, SaveManager saveManager, AllGameData allGameData, bool forcePurified = false)
	{
		CardState leveledUpState = new CardState();
		// The new card is purified when forced or when the source is purified.
		leveledUpState.Setup(cardData, saveManager, true, forcePurified || (sourceCardState?.IsPurified ?? false));

		if (sourceCardState != null && allGameData != null)
		{
			// Store the level's card state upgrades into the new one
			// - Remove upgrades added when the card was setup in the ctor
			leveledUpState.GetCardStateModifiers().ClearAllUpgrades();
			leveledUpState.GetTemporaryCardStateModifiers().ClearAllUpgrades();
			if (!forcePurified)
			{
				leveledUpState.CopyPermanentUpgrades(sourceCardState.GetCardStateModifiers(), allGameData, saveManager);
				leveledUpState.CopyTemporaryUpgrades(sourceCardState.GetTemporaryCardStateModifiers(), allGameData, saveManager);
			}
			else
			{
				// Newly Purified cards do not copy their upgrades, instead they get the current upgraded stats baked into the original data
				IGameRunManagers gameRunManagers = AllGameManagers.Instance.GetGameRunManagers();
				CardStatistics cardStatistics = gameRunManagers.GetCardStatistics();
				RelicManager relicManager = gameRunManagers.GetRelicManager();

				CopyUpgradedCardStatsToCardStateBaseStats(leveledUpState, sourceCardState, cardStatistics, null, relicManager);
			}
		}

		// Apply the upgrade passed in
		if (upgradeState != null)
		{
			CardUpgradeState scaledUpgradeState = new CardUpgradeState();
			scaledUpgradeState.Setup(upgradeState);
			scaledUpgradeState.SetAttackDamage(scaledUpgradeState.GetAttackDamage() * leveledUpState.GetMagicPowerMultiplierFromTraits());
			scaledUpgradeState.SetAdditionalHeal(scaledUpgradeState.GetAdditionalHeal() * leveledUpState.GetMagicPowerMultiplierFromTraits());
			leveledUpState.RemoveRelevantUpgrades(scaledUpgradeState, leveledUpState.GetCardStateModifiers());
			leveledUpState.GetTemporaryCardStateModifiers().AddUpgrade(scaledUpgradeState, leveledUpState.GetCardStateModifiers());
			leveledUpState.SetupTriggers(scaledUpgradeState.GetCardTriggerUpgrades(), saveManager);
		}

		leveledUpState.UpdateDamageText();
		leveledUpState.UpdateCardBodyText();
		return leveledUpState;
	}

	/// <summary>
	/// Makes the target's totals match the source's by adding each difference to the target's
	/// modifiers. Example: source damage 12 and target 8 adds 4; source cost 1 and target 3 adds
	/// -2. Health is rounded to an int before comparing.
	/// </summary>
	public static void CopyUpgradedCardStatsToCardStateBaseStats(CardState targetEmptyCardState, CardState sourceCardState, CardStatistics cardStatistics, MonsterManager monsterManager, RelicManager relicManager)
    {
		CardStateModifiers sourceModifiers = sourceCardState.GetCardStateModifiers();
		int sourceAttackDamage = sourceCardState.GetTotalAttackDamage();
		int sourceHealth = Mathf.RoundToInt(sourceCardState.GetHealth());
		int sourceCost = sourceCardState.GetCost(cardStatistics, monsterManager, relicManager);
		int sourceXCost = sourceModifiers.GetAdditionalXCost().Sum();
		int sourceHeal = sourceModifiers.GetAdditionalHeal().Sum();
		int sourceSize = sourceCardState.GetSize();

		CardStateModifiers targetModifiers = targetEmptyCardState.GetCardStateModifiers();
		int currentAttackDamage = targetEmptyCardState.GetTotalAttackDamage();
		int currentHealth = Mathf.RoundToInt(targetEmptyCardState.GetHealth());
		int currentCost = targetEmptyCardState.GetCost(cardStatistics, monsterManager, relicManager);
		int currentXCost = targetModifiers.GetAdditionalXCost().Sum();
		int currentHeal = targetModifiers.GetAdditionalHeal().Sum();
		int currentSize = targetEmptyCardState.GetSize();

		targetModifiers.IncrementAdditionalDamage(sourceAttackDamage - currentAttackDamage);
		targetModifiers.IncrementAdditionalHP(sourceHealth - currentHealth);
		targetModifiers.IncrementAdditionalCost(sourceCost - currentCost);
		targetModifiers.IncrementAdditionalXCost(sourceXCost - currentXCost);
		targetModifiers.IncrementAdditionalHeal(sourceHeal - currentHeal);
		targetModifiers.IncrementAdditionalSize(sourceSize - currentSize);
	}

	/// <summary>
	/// Lets card statistics recompute each hand card after the resource changes, one card per step.
	/// </summary>
	public IEnumerator OnDragonsHoardChanged()
	{
		foreach (CardState card in GetHand())
		{
			yield return cardStatistics.OnPlayerResourceChanged(card, null, CardStatistics.TrackedValueType.DragonsHoardAmount);
		}
	}

	public IEnumerator UpdateMoonPhasePlayerResource()
	{
		foreach (CardState card in GetHand())
		{
			yield return cardStatistics.OnPlayerResourceChanged(card, null, CardStatistics.TrackedValueType.MoonPhase);
		}
	}

	/// <summary>
	/// Only a card in the hand is affected: every trait on every hand card may adjust the running
	/// cost in turn, so the result depends on hand order; cards outside the hand keep their cost.
	/// </summary>
	public int GetHandModifiedCost(int cost, CardState cardState, CardStatistics cardStatistics, MonsterManager monsterManager)
	{
		if (IsCardInHand(cardState))
		{
			IReadOnlyList<CardState> cards = GetHand();
			foreach (CardState card in cards)
			{
				// Apply the hand modified cards
				foreach (CardTraitState traitState in card.GetTraitStates())
				{
					cost = traitState.GetHandModifiedCost(cost, card, cardState, cardStatistics, monsterManager);
				}
			}
		}

		return cost;
	}

	public IReadOnlyList<CardState> GetCardsPlayedLastTurn()
	{
		return cardsPlayedLastTurn;
	}

	/// <summary>
	/// The drop slot is the spawn point's index, or 0 with no drop location.
	/// </summary>
	private void ReplayRecordPlayCard(int cardIndex, CardState playCard, SpawnPoint dropLocation)
	{
		int roomIndex = roomManager.GetSelectedRoom();

		int dropRoomIndex = dropLocation != null ? dropLocation.GetIndexInRoom() : 0;
		if (dropLocation != null && dropLocation.IsOutsideTrain)
		{
			dropRoomIndex = -1; // This indicates that we should assume idx 0 of the train for spawn points
		}

		// The target team comes from the character on the drop point, else Monsters for spawner
		// cards, else None.
		Team.Type dropTargetTeam = Team.Type.None;
		if (dropLocation != null && dropLocation.GetCharacterState() != null)
		{
			dropTargetTeam = dropLocation.GetCharacterState().GetTeamType();
		}
		else if (playCard.IsSpawnerCard())
        {
			dropTargetTeam = Team.Type.Monsters;
		}

		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryPlayCard(
			cardIndex,
			roomIndex,
			dropTargetTeam,
			dropRoomIndex,
			playCard.GetCardDataID()));
	}

    /// <summary>
    /// Ignored in preview mode; otherwise the card goes on top of the draw pile with no animation
    /// and no cardsBeingAdded entry.
    /// </summary>
    public void AddNonPermanentCardToDeck(CardState cardState)
    {
		if(!saveManager.PreviewMode)
		{
			nonPermanentPile.Add(cardState);
			pileDeck.Add(cardState);
		}
    }

	/// <summary>
	/// Records the activator by its room and spawn index; teleport cards count as targeting
	/// monsters here as well as spawners.
	/// </summary>
	private void ReplayRecordPlayAbility(CharacterState characterThatActivatedAbility, CardState playCard, SpawnPoint dropLocation)
	{
		if (characterThatActivatedAbility == null)
		{
			return;
		}

		int roomIndexOfActivator = characterThatActivatedAbility.GetSpawnPoint().GetRoomOwner().GetRoomIndex();
		int spawnIndexOfActivator = characterThatActivatedAbility.GetSpawnPoint().GetIndexInRoom();
		int roomIndex = roomManager.GetSelectedRoom();

		int dropRoomIndex = dropLocation != null ? dropLocation.GetIndexInRoom() : 0;
		if (dropLocation != null && dropLocation.IsOutsideTrain)
		{
			dropRoomIndex = -1;	// This indicates that we should assume idx 0 of the train for spawn points
		}

		Team.Type dropTargetTeam = Team.Type.None;
		if (dropLocation != null && dropLocation.GetCharacterState() != null)
		{
			dropTargetTeam = dropLocation.GetCharacterState().GetTeamType();
		}
		else if (playCard.IsSpawnerCard() || playCard.IsTeleportCard())
        {
			dropTargetTeam = Team.Type.Monsters;
		}

		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryPlayAbility(
			roomIndexOfActivator,
			spawnIndexOfActivator,
			roomIndex,
			dropTargetTeam,
			dropRoomIndex));
	}

	private void ReplayRecordPlayRoomAbility(RoomState roomThatActivatedAbility, CardState playCard, SpawnPoint dropLocation)
	{
		if (roomThatActivatedAbility == null)
		{
			return;
		}

		int roomIndexOfActivator = roomThatActivatedAbility.GetRoomIndex();
		int roomIndex = roomManager.GetSelectedRoom();

		int dropRoomIndex = dropLocation != null ? dropLocation.GetIndexInRoom() : 0;
		if (dropLocation != null && dropLocation.IsOutsideTrain)
		{
			dropRoomIndex = -1;	// This indicates that we should assume idx 0 of the train for spawn points
		}

		Team.Type dropTargetTeam = Team.Type.None;
		if (dropLocation != null && dropLocation.GetCharacterState() != null)
		{
			dropTargetTeam = dropLocation.GetCharacterState().GetTeamType();
		}
		else if (playCard.IsSpawnerCard() || playCard.IsTeleportCard())
        {
			dropTargetTeam = Team.Type.Monsters;
		}

		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryPlayRoomAbility(
			roomIndexOfActivator,
			roomIndex,
			dropTargetTeam,
			dropRoomIndex));
	}

	/// <summary>
	/// Records an entry only for plays that came from neither a character, a room nor a direct
	/// play.
	/// </summary>
	private void ReplayRecordIndirectPlayCard(CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, bool fromDirectPlay)
	{
		if (characterThatActivatedAbility != null)
		{
			return;
		}

		if (roomThatActivatedAbility != null)
		{
			return;
		}

		if (fromDirectPlay)
		{
			return;
		}

		allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryIndirectlyPlayCard());
	}

	public delegate void OnCardEffectResolvingEvent(bool isResolving, CardState cardState);

	/// <summary>
	/// The last three arguments are the VFX, before-effects and after-effects callbacks that
	/// PlayAnyCard supplies; the last one runs OnCardPlayed.
	/// </summary>
	public delegate void OnCardPlayedEvent(CardState cardState, int roomIndex, CharacterState selfTarget, SpawnPoint dropLocation, bool fromPlayedCard, CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, CombatManager.ApplyPreEffectsVfxAction onPreEffectsFiredVfx, CombatManager.ApplyPreEffectsAction onPreEffectsFired, CombatManager.ApplyEffectsAction onEffectsFired);

	public delegate void OnCardPlayingEvent(bool isResolving, CardState cardState);
}
