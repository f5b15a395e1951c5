/*
 * Runs the hand, focus and play flow for a train room's ability card, and draws a room's capacity
 * pips. RoomAbilityHandUI holds a single card UI plus a focused copy, and most of its IHandUI
 * members are empty. RoomAbilitySelectionBehaviour reacts to the pointer over room attachments: an
 * attachment with an ability loads into both card UIs and is focused, and playing it goes to the
 * card manager with the owning room. On success the attachment's cooldown starts. RoomCapacityUI
 * compares the room's monster capacity info with the last value it passed on, and only on a change
 * does RoomCapacityIndicator rebuild or restyle its main, blinking preview and overflow pips.
 * Managers reach these objects through DepInjector's NewProviderAvailable, and signal listeners
 * are added only when the combat or screen manager is mapped.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;

public partial class RoomAbilityHandUI : MonoBehaviour, IProvider, IClient, IRoomSelectionNotifications, IHandUI
{
	[SerializeField] Transform cardsRoot;
	/// <summary>
	/// Serialized here, but NewProviderAvailable also maps it, so a registered provider of this
	/// type replaces the scene reference.
	/// </summary>
	[SerializeField, IgnoreForUnitTest] RoomAbilitySelectionBehaviour selectionBehaviour;
	[SerializeField] AllGameData _allGameData;
	[Header("Selected Card")]
	[SerializeField] RoomAbilityCardUI focusedCardUI;
	[SerializeField] Transform outOfHandBarrier;

	/// <summary>
	/// The only entry of cardUIs, which the selection behaviour always reads as index 0 whatever
	/// index it is given.
	/// </summary>
	[SerializeField] RoomAbilityCardUI cardUI;


	/// <summary>
	/// These references stay null until a matching provider arrives through NewProviderAvailable,
	/// and ProviderRemoved sets them back.
	/// </summary>
	ScreenManager screenManager;
	CardManager cardManager;
	CombatManager combatManager;
	MonsterManager monsterManager;
	HeroManager heroManager;
	RelicManager relicManager;
	SaveManager saveManager;
	SoundManager soundManager;
	RoomManager roomManager;
	PlayerManager playerManager;
	AssetLoadingManager assetLoadingManager;
	GameVFXManager gameVFXManager;
	CardStatistics cardStatistics;
	GameScreen gamescreen;

	/// <summary>
	/// Captured from the authored layout in Start before the card is moved; its y and z are reused
	/// for both cards.
	/// </summary>
	Vector3 focusedCardInitialPosition;

	/// <summary>
	/// After Start this holds exactly cardUI. Start must have run before the selection behaviour
	/// indexes [0], because the list begins empty.
	/// </summary>
	protected List<RoomAbilityCardUI> cardUIs = new List<RoomAbilityCardUI>();

	public float CardUIScale => 1.0f;
	/// <summary>
	/// World position of the barrier object, read live on each access.
	/// </summary>
	public Vector3 OutOfHandBarrier => outOfHandBarrier.position;

	//------------------------------------------------------------------------------------------------
	void Start()
	{
		// Registers as a provider before any layout work, so clients can map this hand UI as soon
		// as it starts.
		DepInjector.AddProvider(this);
		focusedCardInitialPosition = focusedCardUI.transform.localPosition;
		// Reads the width of the parent canvas's rect; for a 1920-wide canvas both cards get local
		// x = 1920 and keep the authored y and z.
		float screenWidth = GetComponentInParent<Canvas>().GetComponent<RectTransform>().rect.width;
		focusedCardUI.transform.localPosition = new Vector3(screenWidth, focusedCardInitialPosition.y, focusedCardInitialPosition.z);
		focusedCardUI.SetUIState(CardUI.CardUIState.Hand);
		focusedCardUI.EnableInteractivity(true);

		// cardUI takes the focused card's authored y and z, not its own.
		cardUI.transform.localPosition = new Vector3(screenWidth, focusedCardInitialPosition.y, focusedCardInitialPosition.z);
		cardUI.SetUIState(CardUI.CardUIState.Hand);
		cardUI.SetCardVisibleAndInteractable(true);
		// Clearing first leaves the list with exactly one entry.
		cardUIs.Clear();
		cardUIs.Add(cardUI);
	}

	void OnDestroy()
	{
		// Null-conditional calls because either manager may never have been mapped before
		// destruction.
		DepInjector.Remove<RoomAbilityHandUI>(this);
		combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
		combatManager?.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
		screenManager?.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
	}
};
public partial class RoomAbilityHandUI
{
	public void NewProviderAvailable(IProvider newProvider)
	{
		DepInjector.MapProvider(newProvider, ref cardManager);
		DepInjector.MapProvider(newProvider, ref monsterManager);
		DepInjector.MapProvider(newProvider, ref heroManager);
		DepInjector.MapProvider(newProvider, ref relicManager);
		DepInjector.MapProvider(newProvider, ref soundManager);
		DepInjector.MapProvider(newProvider, ref roomManager);
		DepInjector.MapProvider(newProvider, ref selectionBehaviour);
		DepInjector.MapProvider(newProvider, ref playerManager);
		DepInjector.MapProvider(newProvider, ref cardStatistics);
		DepInjector.MapProvider(newProvider, ref assetLoadingManager);
		DepInjector.MapProvider(newProvider, ref gameVFXManager);
		DepInjector.MapProvider(newProvider, ref gamescreen);
		DepInjector.MapProvider(newProvider, ref saveManager);
		// MapProvider's return value gates the hookup, so the combat listeners are added only when
		// that call reports a mapping.
		if (DepInjector.MapProvider(newProvider, ref combatManager))
		{
			combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
			combatManager.combatFinishedSignal.AddListener(HandleCombatFinishedSignal);
		}
		// Same pattern for the screen manager: subscribe to screen changes only when it is mapped
		// here.
		if (DepInjector.MapProvider(newProvider, ref screenManager))
		{
			screenManager.screenChangedSignal.AddListener(HandleScreenChangedSignal);
		}
	}

	//------------------------------------------------------------------------------------------------
	public void NewProviderFullyInstalled(IProvider provider)
	{
	}

	//------------------------------------------------------------------------------------------------
	public void ProviderRemoved(IProvider removeProvider)
	{
		DepInjector.UnmapProvider(removeProvider, ref screenManager);
		DepInjector.UnmapProvider(removeProvider, ref monsterManager);
		DepInjector.UnmapProvider(removeProvider, ref heroManager);
		DepInjector.UnmapProvider(removeProvider, ref relicManager);
		DepInjector.UnmapProvider(removeProvider, ref soundManager);
		DepInjector.UnmapProvider(removeProvider, ref roomManager);
		DepInjector.UnmapProvider(removeProvider, ref playerManager);
		DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
		DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
		DepInjector.UnmapProvider(removeProvider, ref gameVFXManager);
		DepInjector.UnmapProvider(removeProvider, ref cardManager);
		DepInjector.UnmapProvider(removeProvider, ref gamescreen);
		DepInjector.UnmapProvider(removeProvider, ref saveManager);
		// The callback removes this object's listeners from the combat manager being unmapped.
		DepInjector.UnmapProvider(removeProvider, ref combatManager, (combatManager) =>
		{
			combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
			combatManager.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
		});
		// Removes the screen-changed listener through the unmap callback.
		DepInjector.UnmapProvider(removeProvider, ref screenManager, (screenManager) =>
		{
			screenManager.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
		});
	}

	//------------------------------------------------------------------------------------------------
	public MonoBehaviour GetMonoBehaviour()
	{
		// Lets DepInjector reach this component as a MonoBehaviour.
		return this;
	}
};
public partial class RoomAbilityHandUI
{
	/// <summary>
	/// These IHandUI members do nothing here, and CanSelectCardFromHand and IsCardHandSelected
	/// always report false.
	/// </summary>
	public void RepositionCards(int previouslyHiddenIndex = -1, bool updateText = true)
	{
	}
	public bool CanSelectCardFromHand(ICardUI selectedCard)
	{
		return false;
	}
	public void SelectCardFromHand(ICardUI selectedCard)
	{
	}
	public void DeselectCardFromHand()
	{
	}
	public bool IsCardHandSelected(int cardIndex)
	{
		return false;
	}
	public void UpdateAllCardUIs()
	{}

	//------------------------------------------------------------------------------------------------
	public RoomAbilitySelectionBehaviour GetSelectionBehaviour()
	{
		// Returns whichever selection behaviour is current: the serialized one or the one mapped
		// from a provider.
		return selectionBehaviour;
	}

	//------------------------------------------------------------------------------------------------
	public List<RoomAbilityCardUI> GetCardUIList()
	{
		// Returns the live list itself, so callers see and share its one entry.
		return cardUIs;
	}

	//------------------------------------------------------------------------------------------------
	public int GetCardUIsCount()
	{
		return cardUIs.Count;
	}

	//------------------------------------------------------------------------------------------------
	public ICardUI GetCardUI(int cardIndex)
	{
		// Indexes directly with no bounds check, unlike GetCardUIOrDefault below.
		return cardUIs[cardIndex];
	}

	public ICardUI GetCardUIOrDefault(int cardIndex)
	{
		// Returns null instead of indexing when HasIndex reports the index absent, e.g. any index
		// other than 0 after Start.
		if (!cardUIs.HasIndex(cardIndex))
		{
			return null;
		}
		return cardUIs[cardIndex];
	}

	//------------------------------------------------------------------------------------------------
	public IEnumerable<ICardUI> GetCardsUIs()
	{
		return cardUIs;
	}

	//------------------------------------------------------------------------------------------------
	public int IndexOfCardUIs(ICardUI cardUI)
	{
		// Linear search that returns the first matching position, or -1 when the card is not in
		// the list.
		for (int cardIndex = 0; cardIndex < cardUIs.Count; ++cardIndex)
		{
			if (cardUIs[cardIndex] == cardUI)
				return cardIndex;
		}
		return -1;
	}
};
public partial class RoomAbilityHandUI
{
	//------------------------------------------------------------------------------------------------
	void HandleCombatPhaseSignal(CombatManager.Phase newPhase)
	{
		// Forwards without a null check, so selectionBehaviour must be set before combat phase
		// signals arrive.
		selectionBehaviour.HandleCombatPhaseSignal(newPhase);
	}

	//------------------------------------------------------------------------------------------------
	void HandleScreenChangedSignal()
	{
		// Unfocuses only when the game screen exists, has turned non-interactable, and a card is
		// focused or selected. A screen change that keeps it interactable leaves focus alone.
		if (gamescreen != null && !gamescreen.IsInteractable() && selectionBehaviour != null && selectionBehaviour.IsCardFocusedOrSelected())
		{
			selectionBehaviour?.UnFocusCard(false);
		}
	}

	//------------------------------------------------------------------------------------------------
	void HandleCombatFinishedSignal()
	{
		// Any finished combat drops focus without checking the current state.
		selectionBehaviour.UnFocusCard(false);
	}

	//------------------------------------------------------------------------------------------------
	public void RoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode)
	{
		// Only the two indices are forwarded; the selection mode is ignored.
		selectionBehaviour.OnRoomChanged(prevSelection, newSelection);
	}
};

//Focused Card
public partial class RoomAbilityHandUI
{
	//------------------------------------------------------------------------------------------------
	public void ShowFocusedCardUI(int index, bool snapFocus = true)
	{

	}

	//------------------------------------------------------------------------------------------------
	public void GetUnshiftedFocusedCardPosition(out Vector3 cardPosition, out Vector3 splineOriginPosition )
	{	
		// Both values are read from the focused card as it is now, with no offset applied.
		cardPosition = focusedCardUI.transform.position;
		splineOriginPosition = focusedCardUI.GetTargetingSplineOriginPosition();
	}

	//------------------------------------------------------------------------------------------------
	public void UpdateCardUI(ICardUI cardUI, CardState cardState, bool updateText = true, bool updateHighlight = true)
	{
	}

	//------------------------------------------------------------------------------------------------
	public void HideFocusedCardTooltips()
	{}

	//------------------------------------------------------------------------------------------------
	public void HideFocusedCardUI(bool previouslySelected = false)
	{}

	//------------------------------------------------------------------------------------------------
	public RoomAbilityCardUI GetFocusedCardUI()
	{
		// Same object as GetFocusedICardUI, typed concretely for callers that need the room
		// ability card API.
		return focusedCardUI;
	}

	//------------------------------------------------------------------------------------------------
	public ICardUI GetFocusedICardUI()
	{
		return focusedCardUI;
	}

	//------------------------------------------------------------------------------------------------
	public void KillFocusedSequence()
	{}

	//------------------------------------------------------------------------------------------------
	public void ShowSelectedCardFX(ICardUI cardUI, bool hasExhaust = false)
	{
	}

	//------------------------------------------------------------------------------------------------
	public void HideSelectedCardFX()
	{}

	//------------------------------------------------------------------------------------------------
	public void SetFocusedCardEdgeFx(CardUI.EdgeHighlight highlight)
	{}
}
/// <summary>
/// Selection logic for room ability cards. The current attachment display, its attachment state and
/// the owning room are set together in SetCurrentRoomAttachment and cleared together in
/// ClearCurrentRoomAttachment.
/// </summary>
public sealed class RoomAbilitySelectionBehaviour : CommonSelectionBehavior
{
	RoomAbilityHandUI roomAbilityHandUI;
	TrainRoomAttachmentDisplay currentRoomAttachmentDisplay;
	TrainRoomAttachmentState selectedRoomAttachmentState;
	RoomState selectedRoomAbilityOwner;
	/// <summary>
	/// Position last taken from the attachment display while its owner room was the selected room;
	/// reused when another room is selected.
	/// </summary>
	Vector3 lastAbilityCardPosition;
	bool doesControlCardPlaying;

	//------------------------------------------------------------------------------------------------
	protected override bool hasMovedTargetingCursorOutOfHand
	{
		get => true;
		set { }
	}

	//------------------------------------------------------------------------------------------------
	public bool TryGetTrainRoomAttachmentDisplayFromGameUI(IGameUIComponent gameUI, out TrainRoomAttachmentDisplay attachState)
	{
		// Succeeds only when the UI component has a RoomAttachmentIconUI with a room ability;
		// otherwise the out value is null and the result false.
		if (gameUI != null)
		{
			var roomAttachmentIcon = gameUI.GetUISubComponent<RoomAttachmentIconUI>();
			if (roomAttachmentIcon != null && roomAttachmentIcon.HasRoomAbility)
			{
				attachState = roomAttachmentIcon.GetAttachmentDisplay();
				return true;
			}
		}
		attachState = null;
		return false;
	}
	protected override void MapProviderToHandUI(IProvider newProvider)
	{
		// Fills the base class's handUI through the IHandUI interface and also keeps the concrete
		// reference for card 0 and focused card access.
		DepInjector.MapProvider<RoomAbilityHandUI, IHandUI>(newProvider, ref handUI);
		DepInjector.MapProvider(newProvider, ref roomAbilityHandUI);
	}

	//------------------------------------------------------------------------------------------------
	protected override void OnPointerEnterSpecific(RoomState enteredRoom, CardUI enteredCardUI, SpawnPointUI enteredSpawnPointUI, TrainRoomAttachmentDisplay enteredRoomAttachment)
	{
		// Hover input is ignored entirely while the combat manager reports IsMixing.
		if (combatManager.IsMixing)
		{
			return;
		}

		// Hovering an attachment changes focus only when no card is selected. An attachment
		// without an ability clears the current one, which also unfocuses.
		if (enteredRoomAttachment != null && !IsCardSelected())
		{
			if (enteredRoomAttachment.HasRoomAbility)
			{
				SetCurrentRoomAttachment(enteredRoomAttachment);
			}
			else
			{
				// If selected card does nothing, clear stuff.
				ClearCurrentRoomAttachment();
			}
		}


		// Hover effects update on every non-mixing enter, with the card UI passed as null and
		// spawn point validity meaning only that one was entered.
		bool isValidSpawnPointUI = enteredSpawnPointUI != null;
		UpdateHoveringEffects(enteredRoom, null, enteredSpawnPointUI, isValidSpawnPointUI);
	}

	//------------------------------------------------------------------------------------------------
	protected override void OnPointerExitSpecific(RoomState room, CardUI cardUI, SpawnPointUI spawnPointUI, TrainRoomAttachmentDisplay exitedRoomAttachment, bool targetlessOutOfHand)
	{
		// Clears only when leaving the very attachment being tracked while nothing is selected or
		// playing. Leaving some other attachment keeps the current one.
		if (exitedRoomAttachment != null &&
			exitedRoomAttachment == currentRoomAttachmentDisplay &&
			!IsCardSelected() &&
			!IsPlayingCard())
		{
			ClearCurrentRoomAttachment();
		}
	}

	//------------------------------------------------------------------------------------------------
	protected override void OnPlayingCardBeginSpecific(bool doesControlCard)
	{
		// Stored flag from the latest play start.
		doesControlCardPlaying = doesControlCard;

		// A play driven by this behaviour drops the selection only when the focused or selected
		// index is valid for this hand.
		if (doesControlCard && IsValidCardIndex(GetFocusedOrSelectedCardIndex()))
		{
			UnSelectCard();
		}
	}

	//------------------------------------------------------------------------------------------------
	protected override void OnPlayingCardEndSpecific(bool doesControlCard)
	{
		// Restores the state from before the play. If cards still count as focused or selected but
		// no card state exists, the state falls back to NoFocus.
		if (this.GetState() == BehaviorState.Playing)
		{
			SetState(GetBehaviorStateBeforePlaying());
			if (IsCardFocusedOrSelected() && GetFocusedOrSelectedCardState() == null)
			{ // Something is very wrong, neither focused nor selected yet our cards dictate that we should be.  Do something to resolve this.
				SetState(BehaviorState.NoFocus);
			}

			// When another source played and the pointer still tracks an attachment, card 0 is
			// focused again so the hover stays visible.
			if (!doesControlCard && currentRoomAttachmentDisplay != null)
			{
				FocusCard(roomAbilityHandUI.GetCardUIList()[0]);
			}
		}

		if (doesControlCard)
		{
			UnSelectCard();
		}

		// Runs after every play end so the hovered attachment matches where the mouse actually is.
		ReevaluateMousePositionIfNecessary();
	}

	//------------------------------------------------------------------------------------------------
	void ReevaluateMousePositionIfNecessary()
	{
		// Skipped in preview mode and in navigation input modes, where the mouse position does not
		// drive hover.
		if (saveManager != null && saveManager.PreviewMode)
		{
			return;
		}
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			return;
		}
		// Resolves what is under the mouse now. If the attachment differs from the tracked one, it
		// clears and replays a pointer enter for the new one, so a play ending over a different
		// room reloads the card.
		HandUI.TryGetTriggeredItems(CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(Input.mousePosition), out CardUI cardUI, out RoomState room, out SpawnPointUI spawnPointUI, out TrainRoomAttachmentDisplay trainRoomAttachment);
		if (trainRoomAttachment != currentRoomAttachmentDisplay)
		{
			ClearCurrentRoomAttachment();
			if (trainRoomAttachment != null)
			{
				OnPointerEnter(room, cardUI, spawnPointUI, trainRoomAttachment);
			}
		}
	}

	//------------------------------------------------------------------------------------------------
	public override bool IsValidFocusCardIndex(int cardIndex)
	{
		return IsValidCardIndex(cardIndex);
	}

	//------------------------------------------------------------------------------------------------
	protected override CharacterState.UnitAbilityAvailability GetCurrentAbilityAvailability()
	{
		// Placement phase takes priority over cooldown. Any cooldown above 0 blocks activation,
		// and with no attachment state the card can activate.
		if (combatManager != null && combatManager.IsPlacementPhase)
		{
			return CharacterState.UnitAbilityAvailability.DeploymentPhase;
		}
		if (selectedRoomAttachmentState != null && selectedRoomAttachmentState.CurrentAbilityCooldown > 0)
		{
			return CharacterState.UnitAbilityAvailability.Cooldown;
		}
		return CharacterState.UnitAbilityAvailability.CanActivate;
	}

	//------------------------------------------------------------------------------------------------
	protected override CharacterState GetCurrentAbilityCharacterState()
	{
		// Room abilities have no owning character, so callers get null.
		return null;
	}

	//------------------------------------------------------------------------------------------------
	protected override RoomState GetCurrentAbilityRoomState()
	{
		// The owner room is reported only while a card is focused or selected.
		if (!IsCardFocusedOrSelected())
		{
			return null;
		}
		return selectedRoomAbilityOwner;
	}

	//------------------------------------------------------------------------------------------------
	protected override bool PlayCard_PlayCardSpecific(
		SpawnPoint hoveredSpawnPoint,
		ref SelectionError lastSelectionError)
	{
		// Refuses to play without a focused card state, with a warning and no error code set.
		if (focusedCardState == null)
		{
			Log.Warning(LogGroups.Engine, "RoomAbilitySelectionBehavior.PlayCard_PlayCardSpecific: focusedCardState is null");
			return false;
		}
		var characterState = (CharacterState)null;

		// Card state, attachment state and owner are cached because ClearCurrentRoomAttachment
		// below nulls the fields and may unfocus the card.
		var cardState = focusedCardState;
		var cachedattachmentState = selectedRoomAttachmentState;

		var ownerRoomState = selectedRoomAbilityOwner;

		ClearCurrentRoomAttachment();

		// Played with no character and without discarding; the owner room is passed as the room
		// that activated the ability.
		bool cardPlayed = cardManager.PlayAnyCard(
			cardState,
			out SelectionError error,
			characterState,
			hoveredSpawnPoint,
			discardCard: false,
			roomThatActivatedAbility: ownerRoomState);

		// The behaviour ends unfocused whether or not the play succeeded.
		SetState(BehaviorState.NoFocus);

		if (cardPlayed)
		{
			// The cooldown starts only on a successful play that had an attachment state.
			if (cachedattachmentState != null)
			{
				cachedattachmentState.SetAbilityCooldown();
			}
		}
		else
		{
			// A failed play must always report an error. When the card manager gives None,
			// Invalid is used.
			lastSelectionError = (error != SelectionError.None) ? error : SelectionError.Invalid;
			
			// InvalidTarget gets an extra info log; other errors are only reported through
			// lastSelectionError.
			if (error == SelectionError.InvalidTarget)
			{
				Log.Info(LogGroups.Engine, "RoomAbilitySelectionBehavior.PlayCard_PlayCardSpecific: Triggered SelectionError.InvalidTarget");
			}
		}
		return cardPlayed;
	}

	//------------------------------------------------------------------------------------------------
	protected override CardState FocusCardInternal_GetHandCard(int cardIndex)
	{
		// The index is ignored: the state always comes from the single hand card.
		return roomAbilityHandUI.GetCardUIList()[0].GetCardState();
	}

	//------------------------------------------------------------------------------------------------
	protected override void SetAbilityCardPosition()
	{
		// Updates the stored position only when the owner room is the selected room; otherwise
		// both card UIs get the last stored position.
		if (currentRoomAttachmentDisplay)
		{
			if (selectedRoomAbilityOwner.GetRoomIndex() == roomManager.GetSelectedRoom())
			{
				lastAbilityCardPosition = currentRoomAttachmentDisplay.transform.position;
			}
			roomAbilityHandUI.GetCardUIList()[0].SetAbilityCardPosition(lastAbilityCardPosition);
			roomAbilityHandUI.GetFocusedCardUI().SetAbilityCardPosition(lastAbilityCardPosition);
		}
	}

	//------------------------------------------------------------------------------------------------
	protected override void SetupTargetingCursor_SetHasMovedTargetingCursorOutOfHand()
	{
		// The property's setter discards this value.
		hasMovedTargetingCursorOutOfHand = true;
	}

	//------------------------------------------------------------------------------------------------
	protected override void SetupTargetingCursor_AbilityBhv_SetTargetingSplineActive()
	{
		// The spline is turned on only for a focused or selected card that asks for it; nothing
		// here turns it off.
		if (ShouldUseTargetingSpline())
		{
			SetTargetingSplineActive(true);
		}
	}

	#region UnSelectCard
	//------------------------------------------------------------------------------------------------
	protected override void UnSelectCardInternal_AbilityBhv_ClearRoomHighlights()
	{
		// Clears highlights for the currently selected room.
		ClearRoomHighlights(GetSelectedRoom());
	}
	#endregion //UnSelectCard

	#region HandleSubmit
	//------------------------------------------------------------------------------------------------
	protected override bool HandleSubmit_AbilityBhv_PlayCard()
	{
		// Submit plays only a selected card that needs no spline, aimed at the default spawn
		// point. The && chain means PlayCard is never called otherwise.
		return (IsCardSelected() && !ShouldUseTargetingSpline() && PlayCard(GetDefaultSpawnPointUI(), null));
	}
	#endregion //HandleSubmit

	//------------------------------------------------------------------------------------------------
	public bool ShouldUseTargetingSpline()
	{
		// A negative index means no card is focused or selected, so no spline.
		int handIndex = GetFocusedOrSelectedCardIndex();
		if (handIndex < 0)
		{
			return false;
		}

		// Reads the card through handUI, which resolves only index 0 in this hand.
		return handUI.GetCardUI(handIndex).ShouldUseTargetingSpline();
	}

	//------------------------------------------------------------------------------------------------
	protected override bool IsHighlightPossibleTargetsEnabled()
	{
		// Target highlighting needs a selected card, not just a focused one, and one that uses the
		// spline.
		if (IsCardFocused() || !ShouldUseTargetingSpline())
		{
			return false;
		}
		return true;
	}

	//------------------------------------------------------------------------------------------------
	public void DeselectAbility()
	{
		// Always drops the selection first. With a mouse, focus is kept only while the pointer is
		// still over the tracked attachment; in navigation modes focus is always dropped.
		UnSelectCard();

		if (!InputManager.Inst.currentInputModeUsesNavigation)
		{
			HandUI.TryGetTriggeredItems(CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(Input.mousePosition), out CardUI cardUI, out RoomState room, out SpawnPointUI spawnPointUI, out TrainRoomAttachmentDisplay trainRoomAttachment);
			if (trainRoomAttachment != currentRoomAttachmentDisplay)
			{
				UnFocusCard(false);
			}
		}
		else
		{
			UnFocusCard(false);
		}
	}

	//------------------------------------------------------------------------------------------------
	void SetCurrentRoomAttachment(TrainRoomAttachmentDisplay newRoomAttachment)
	{
		// Fields are set before the card UIs are filled and focused, and the owner is the room
		// selected at hover time.
		currentRoomAttachmentDisplay = newRoomAttachment;
		selectedRoomAttachmentState = newRoomAttachment.GetAttachmentState();
		selectedRoomAbilityOwner = GetSelectedRoom();

		// Both the hand card and the focused copy get the same attachment state so they show the
		// same ability.
		roomAbilityHandUI.GetCardUIList()[0].ApplyStateToUI(newRoomAttachment, relicManager, saveManager);
		roomAbilityHandUI.GetFocusedCardUI().ApplyStateToUI(newRoomAttachment, relicManager, saveManager);
		FocusCard(roomAbilityHandUI.GetCardUIList()[0]);
	}

	//------------------------------------------------------------------------------------------------
	void ClearCurrentRoomAttachment()
	{
		// Nulls all three tracked values and unfocuses only when a card is focused or selected.
		currentRoomAttachmentDisplay = null;
		selectedRoomAttachmentState = null;
		selectedRoomAbilityOwner = null;

		if (IsCardFocusedOrSelected())
		{
			UnFocusCard(false);
		}
	}

	//------------------------------------------------------------------------------------------------
	SpawnPointUI GetDefaultSpawnPointUI()
	{
		// Uses the selected room and returns null when the room or its monster point 0 is missing.
		RoomState room = roomManager.GetRoom(roomManager.GetSelectedRoom());
		if (room == null)
		{
			return null;
		}

		var spawnPoint = room.GetMonsterPoint(0); // Only use the first spawn point.
		if (spawnPoint == null)
		{
			return null;
		}

		return room.GetSpawnPointUIFromSpawnPoint(spawnPoint);
	}

	//------------------------------------------------------------------------------------------------
	public override bool AllowFocusDuringCardPlay() => false;
}
/// <summary>
/// Draws a room's capacity as pips: one per point of max, shown up to count, blinking for the next
/// spawns, with extra pips in an overflow container when count exceeds the main pips.
/// </summary>
public sealed class RoomCapacityIndicator : CapacityIndicator
{
	const float OverflowLeftPadding = 1f;

	/// <summary>
	/// Lazily built from previewColor at half alpha, e.g. alpha 0.8 gives 0.4. Color.clear marks it
	/// as not yet computed.
	/// </summary>
	Color PreviewBlinkColor
	{
		get
		{
			if (_previewBlinkColor == Color.clear)
				_previewBlinkColor = new Color(previewColor.r, previewColor.g, previewColor.b, previewColor.a / 2);
			return _previewBlinkColor;
		}
	}

	[SerializeField] Color previewColor;
	[SerializeField] RoomCapacityObject roomCapacityObjectPrefab;

	// Overall layout properties.
	[Header("Overall Layout Properties")]
	[SerializeField] UnityEngine.UI.HorizontalLayoutGroup overflowContainer;
	[SerializeField] UnityEngine.UI.Image overflowContainerBackground;
	[SerializeField] Color overflowBackingColor;
	[SerializeField] Color overflowPipHighlightedColor;

	// Max room properties.
	[Header("Max Properties")]
	[SerializeField, LocalizedTextKey(false, true)] private string maxRoomSizeTextKey;
	[SerializeField] TMPro.TMP_Text maxRoomTextElement;

	/// <summary>
	/// Cleared when max changes so SetupMainPips rebuilds the pips on the next call.
	/// </summary>
	volatile bool hasSetUpDisplay = false;
	List<RoomCapacityObject> pips;
	/// <summary>
	/// Created on first overflow and reused. Surplus pips are hidden, not destroyed.
	/// </summary>
	List<RoomCapacityObject> overflowPips;

	//-------------------------------------------------------------------------------------------------------
	void Start()
	{
		// The max room text starts hidden until SetCapacity reports the room at max spawn points.
		maxRoomTextElement.gameObject.SetActive(false);
		maxRoomTextElement.enabled = false;
	}

	//-------------------------------------------------------------------------------------------------------
	void OnDestroy()
	{
		KillPipsTweens();
	}

	//-------------------------------------------------------------------------------------------------------
	public void KillPipsTweens()
	{
		// DOKill(false) stops tweens on each main pip image without completing them.
		foreach (UnityEngine.UI.Image capacityIndicator in CapacityIndicators)
		{
			capacityIndicator?.DOKill(false);
		}
	}

	//-------------------------------------------------------------------------------------------------------
	public override void SetCapacity(CapacityInfo capacityInfo)
	{
		// Order matters: SetupMainPips fills CapacityIndicators, which the show/hide and overflow
		// steps index and count.
		SetupMainPips(capacityInfo);
		ShowHideMainPips(capacityInfo);
		ShowHideOverflowPips(capacityInfo);
		ShowHideMaxRoomTextElement(capacityInfo);
	}

	//-------------------------------------------------------------------------------------------------------
	void SetupMainPips(CapacityInfo capacityInfo)
	{
		// A different max discards the old main pips. Each is detached before Destroy, whose
		// effect is deferred to the end of the frame.
		if (pips != null && capacityInfo.max != pips.Count)
		{
			for (var pipIndex = 0; pipIndex < pips.Count; pipIndex++)
			{
				pips[pipIndex].gameObject.transform.SetParent(null);
				Destroy(pips[pipIndex].gameObject);
			}
			pips.Clear();
			hasSetUpDisplay = false;
		}

		// Draw main pips.
		if (!hasSetUpDisplay)
		{
			hasSetUpDisplay = true;
			pips = new List<RoomCapacityObject>();
			CapacityIndicators.Clear();

			// Creates one pip per point of max and registers its pip image; a max of 0 creates
			// none.
			for (var capacityIndex = 0; capacityIndex < capacityInfo.max; capacityIndex++)
			{
				var roomCapacityObject = GameObject.Instantiate(roomCapacityObjectPrefab, Vector3.zero, Quaternion.identity, transform);
				pips.Add(roomCapacityObject);
				roomCapacityObject.transform.localPosition = Vector3.zero;

				CapacityIndicators.Add(roomCapacityObject.PipGraphic);
			}
		}
	}

	//-------------------------------------------------------------------------------------------------------
	void ShowHideMainPips(CapacityInfo capacityInfo)
	{
		// Example: max 6, count 3, nextSpawn 2 shows indices 0 to 2 in white, blinks 3 and 4, and
		// hides 5.
		int numberOfPipsToShow = capacityInfo.count;
		int pipsToBlink = capacityInfo.nextSpawn;

		for (var capacityIndex = 0; capacityIndex < CapacityIndicators.Count; capacityIndex++)
		{
			UnityEngine.UI.Image capacityIndicator = CapacityIndicators[capacityIndex];
			// Earlier blink tweens are killed and the colour reset to white before each pip's
			// visibility is decided.
			capacityIndicator?.DOKill(false);

			if (capacityIndicator)
			{
				capacityIndicator.color = Color.white;
			}

			capacityIndicator?.gameObject.SetActive(capacityIndex < numberOfPipsToShow);

			if (capacityIndex >= numberOfPipsToShow && capacityIndex < numberOfPipsToShow + pipsToBlink)
			{
				if (capacityIndicator)
				{
					capacityIndicator.color = PreviewBlinkColor;
				}
				capacityIndicator?.gameObject.SetActive(true);
				
				// Prefer that a preview pip be partially transparent and flashing instead of bigger.
				capacityIndicator?.DOColor(previewColor, 0.5f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutFlash);
			}
		}
	}

	//-------------------------------------------------------------------------------------------------------
	void ShowHideOverflowPips(CapacityInfo capacityInfo)
	{
		// Overflow is count minus the main pip count; e.g. count 8 with 6 main pips needs 2
		// overflow pips.
		int overflowPipsToShow = capacityInfo.count - CapacityIndicators.Count;
		bool showOverflowContainer = overflowPipsToShow > 0;

		if (showOverflowContainer)
		{
			// Make sure there are total number of room pips available.
			overflowPips = overflowPips ?? new List<RoomCapacityObject>(CapacityIndicators.Count);

			// Creates only the missing overflow pips, coloured with the overflow backing and
			// highlight colours.
			for (var overflowPipIndex = overflowPips.Count; overflowPipIndex < overflowPipsToShow; overflowPipIndex++)
			{
				var roomCapacityObject = GameObject.Instantiate(roomCapacityObjectPrefab, Vector3.zero, Quaternion.identity, overflowContainer.transform);
				roomCapacityObject.transform.localPosition = Vector3.zero;

				roomCapacityObject.BackgroundGraphic.color = overflowBackingColor;
				roomCapacityObject.PipGraphic.color = overflowPipHighlightedColor;

				overflowPips.Add(roomCapacityObject);
			}

			for (var overflowPipIndex = 0; overflowPipIndex < overflowPips.Count; overflowPipIndex++)
			{
				// Pips beyond the needed number stay in the list but are deactivated.
				overflowPips[overflowPipIndex].gameObject.SetActive(overflowPipIndex < overflowPipsToShow);
			}
		}

		// Hidden when there is no overflow, keeping any created pips for later.
		overflowContainer.gameObject.SetActive(showOverflowContainer);
	}

	//-------------------------------------------------------------------------------------------------------
	void ShowHideMaxRoomTextElement(CapacityInfo capacityInfo)
	{
		// Visibility and enabled state follow isAtMaxSpawnPoints. The text is formatted with
		// numSpawnPoints on every call, even when hidden.
		maxRoomTextElement.gameObject.SetActive(capacityInfo.isAtMaxSpawnPoints);
		maxRoomTextElement.enabled = capacityInfo.isAtMaxSpawnPoints;
	    maxRoomTextElement.text = string.Format(maxRoomSizeTextKey.Localize(), capacityInfo.numSpawnPoints);
	}

	//-------------------------------------------------------------------------------------------------------
	public void ForceHideUnitLimitTextElement()
	{
		// Only deactivates the GameObject; the enabled flag is left as is.
		maxRoomTextElement.gameObject.SetActive(false);
	}
	
	Color _previewBlinkColor = Color.clear;
}
/// <summary>
/// One pip prefab instance: a background image and a pip image exposed for colouring.
/// </summary>
public sealed class RoomCapacityObject : MonoBehaviour
{
	public UnityEngine.UI.Image BackgroundGraphic => bg;
	public UnityEngine.UI.Image PipGraphic => pip;

	[SerializeField] UnityEngine.UI.Image bg;
	[SerializeField] UnityEngine.UI.Image pip;

	//-------------------------------------------------------------------------------------------------------
	void OnDestroy()
	{
		// Kills tweens on both images when the pip is destroyed, with OrNull applied before each
		// kill.
		bg.OrNull()?.DOKill(false);
		pip.OrNull()?.DOKill(false);
	}
}
/// <summary>
/// Room display that passes monster capacity info to the indicator only when it changes, so the
/// pips are not rebuilt on every show.
/// </summary>
public sealed class RoomCapacityUI : RoomUIDisplayBase
{
	[SerializeField] RoomCapacityIndicator capacityIndicator;

	CapacityInfo currentCapacityInfo;

	//---------------------------------------------------
	protected override void OnDestroy()
	{
		base.OnDestroy();
		// Base cleanup runs first, then the indicator's pip tweens are stopped.
		KillPipsTween();
	}

	//---------------------------------------------------
	public void KillPipsTween()
	{
		capacityIndicator?.KillPipsTweens();
	}

	//---------------------------------------------------
	bool GetAndCompareCapacityInfo(RoomState room)
	{
		if (room.PreviewMode)
		{
			// All monsters have been cleared in preview mode meaning it is always in cleared state (unit has no enemies).
			// So we need to force the Room UI not to update on Preview Mode.
			return false;
		}

		// currentCapacityInfo holds the last value passed on, and the indicator is updated only
		// when the new info is not equal to it.
		CapacityInfo capacityInfo = room.GetCapacityInfo(Team.Type.Monsters);
		if (!currentCapacityInfo.Equals(capacityInfo))
		{
			currentCapacityInfo = capacityInfo;
			return true;
		}
		return false;
	}

	//---------------------------------------------------
	protected override void DoShowAnimate(RoomState room, SaveManager saveManager)
	{
		// We must not animate on every selection.
		DoShowNonAnimate(room, saveManager);
	}

	//---------------------------------------------------
	protected override void DoShowNonAnimate(RoomState room, SaveManager saveManager)
	{
		// Unchanged capacity, or preview mode, leaves the pips as they are.
		if (GetAndCompareCapacityInfo(room))
		{
			capacityIndicator.SetCapacity(currentCapacityInfo);
		}
	}

	//---------------------------------------------------
	public RectTransform GetContentRectTransform() => capacityIndicator.GetComponent<RectTransform>();
	
	//---------------------------------------------------
	public void ForceHideUnitLimitTextElement()
	{
		// Forwards to the indicator, which hides the text's GameObject.
		capacityIndicator.ForceHideUnitLimitTextElement();
	}
}
