/*
 * Runs a modal screen where the player picks one card from the hand or cancels. Open copies the
 * callbacks, filter and labels from a Params object. SelectCard then tweens the clicked card to a
 * fixed spot and shows the confirm button once it lands. ApplyScreenInput routes presses of the
 * confirm, cancel and hide buttons, and confirm or cancel start the Finish coroutine. Finish hides
 * the controls, records a replay entry, waits for the caller's coroutine and then calls Close,
 * which resets all per-session state and runs the queued OnCompleted actions.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using LansaLix;
using TMPro;

public class HandSelectionUI : MonoBehaviour
{
	/// <summary>
	/// The callbacks return IEnumerator so Finish can yield them and wait for the caller's
	/// follow-up work before it closes.
	/// </summary>
	public delegate IEnumerator CancelledDelegate(CardManager cardManager);
	public delegate IEnumerator CardStateChosenDelegate(CardState chosenCardState, CardManager cardManager);
	/// <summary>
	/// A true result marks a card that must not be picked; CanSelectCard and
	/// ApplyCardSelectionEligibilityByFilter both read it that way.
	/// </summary>
	public delegate bool FilterCardStateDelegate(CardState cardState);

	/// <summary>
	/// Settings for one Open call. Open copies them into fields, and empty override keys fall back
	/// to the serialized default labels.
	/// </summary>
	public class Params
	{
		public string descriptionKey;
		public string overrideActionKey;
		public string overrideCancelKey;
		public CardStateChosenDelegate cardChosenCallback;
		public System.Action<CardState, HandSelectionUI> cardSelectedCallback;
		public CancelledDelegate cancelledCallback;
		public FilterCardStateDelegate filterCallback;
		public CommonSelectionBehavior.SelectionError selectionErrorType;
		public float instantApplyDelay;
		public bool allowShowHide;
		public bool allowShowCancel;
		public Sprite sourceIcon;
		public bool disableIneligibleCards;
		/// <summary>
		/// UI state given to ineligible cards; when null, ApplyCardSelectionEligibilityByFilter
		/// marks no card.
		/// </summary>
		public CardUI.CardUIState? selectionHandState;
		public CardManager cardManager;
	}

	enum FinishMode
	{
		CardSelected,
		Cancelled
	}

	[SerializeField]
	private HandUI handUI;
	
	[SerializeField]
	private Transform overlay;

	[SerializeField]
	private TMP_Text instructionsDescriptionLabel;

	[SerializeField]
	private Transform selectedCardPosition;

	[Space]
	[SerializeField]
	private float selectedCardScale = 0.7f;

	[SerializeField]
	private GameUISelectableButton confirmButton;

	[SerializeField]
	private TMP_Text confirmButtonLabel;

	[SerializeField]
	private GameUISelectableButton cancelButton;

	[SerializeField]
	private TMP_Text cancelButtonLabel;

	[SerializeField]
	private GameUISelectableButton hideButton;

	[SerializeField]
	private TMP_Text hideButtonLabel;

	[SerializeField]
	private Transform selectionScreenTransform;

	[SerializeField]
	private Transform hideButtonHighlightImage;

	[SerializeField]
	private Transform additionalInfoTransform;

	[SerializeField]
	private TMP_Text showHideButtonDescription;

	[SerializeField]
	private Image sourceImage;

	[SerializeField]
	private Transform bonusForgePointsTransform;

	[SerializeField]
	private TMP_Text bonusForgePointsCount;

	[SerializeField]
	private Transform bonusEmberTransform;

	[SerializeField]
	private TMP_Text bonusEmberCount;

	[Space]
	[SerializeField]
	[LocalizedTextKey]
	string confirmButtonLabelKey;

	[Space]
	[SerializeField]
	[LocalizedTextKey]
	string cancelButtonLabelKey;

	[Space]
	[SerializeField]
	[LocalizedTextKey]
	string showButtonLabelKey;

	[SerializeField]
	[LocalizedTextKey]
	string hideButtonLabelKey;

	private CardStateChosenDelegate cardStateChosenCallback;
	private System.Action<CardState, HandSelectionUI> cardStateSelectedCallback;
	private CancelledDelegate cancelledCallback;
	private FilterCardStateDelegate currentFilterDelegate;
	private CommonSelectionBehavior.SelectionError currentSelectionError;
	private CardUI.CardUIState? currentSelectionHandState;
	private bool disableIneligibleCards;
	/// <summary>
	/// Close runs and then empties these, so each registered action fires at most once, at the next
	/// Close.
	/// </summary>
	private List<System.Action> onCompletedActions = new List<System.Action>();

	private bool active;
	private CardUI currentlySelectedCardUI;

	private CardManager cardManager;

	private Sequence cardAnimationSequence;
	/// <summary>
	/// Finish sets this and Close clears it; while it is set, ApplyScreenInput swallows every input
	/// by returning true.
	/// </summary>
	private bool selectionResolving;

	public bool Active
	{
		get
		{
			return active;
		}
	}

	/// <summary>
	/// True while the hide button has toggled the screen away.
	/// </summary>
	public bool Hidden
	{
		get
		{
			return selectionScreenTransform.gameObject.activeSelf == false;
		}
	}

	public Vector3 SelectedCardPosition
	{
		get
		{
			return selectedCardPosition.position;
		}
	}

	public CardUI CurrentlySelectedCardUI
	{
		get
		{
			return currentlySelectedCardUI;
		}
	}

	/// <summary>
	/// Starts closed, with the confirm button and the hidden-mode extras switched off until Open or
	/// a selection turns them on.
	/// </summary>
	void Awake()
	{
		Close();
		confirmButton.gameObject.SetActive(false);
		hideButton.gameObject.SetActive(false);
		hideButtonHighlightImage.gameObject.SetActive(false);
		additionalInfoTransform.gameObject.SetActive(false);
	}

	/// <summary>
	/// Kills the running tween so its OnComplete cannot touch the confirm button after destruction,
	/// and drops the caller's callbacks.
	/// </summary>
	void OnDestroy()
	{
		if (cardAnimationSequence != null)
		{
			cardAnimationSequence.Kill();
			cardAnimationSequence = null;
		}
		cardStateChosenCallback = null;
		cardStateSelectedCallback = null;
		cancelledCallback = null;
		onCompletedActions.Clear();
	}

	public GameUISelectableButton GetConfirmButton()
	{
		return confirmButton;
	}

	public GameUISelectableButton GetCancelButton()
	{
		return cancelButton;
	}

	/// <summary>
	/// Returns true when the input was consumed. Confirm and cancel start Finish; the hide button
	/// toggles visibility but still returns false.
	/// </summary>
	public bool ApplyScreenInput( CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID )
	{
		if( selectionResolving )
		{
			return true;
		}

		if( confirmButton.TryTrigger( mapping, triggeredUI, triggeredMappingID ) )
		{
			this.StartCoroutineController( Finish( FinishMode.CardSelected ) );
			return true;
		}

		if( cancelButton.TryTrigger( mapping, triggeredUI, triggeredMappingID ) )
		{
			this.StartCoroutineController( Finish( FinishMode.Cancelled ) );
			return true;
		}

		if( hideButton.TryTrigger( mapping, triggeredUI, triggeredMappingID ) )
		{
			// Flips the current state: a hidden screen is shown and a shown screen is hidden.
			bool setActive = selectionScreenTransform.gameObject.activeSelf == false;
			ShowHandSelectionUI( setActive );
		}

		return false;
	}

	/// <summary>
	/// The highlight and extra info appear only in hidden mode, the opposite of the screen. The
	/// chosen card's visibility follows the screen, and the label names the next action: the hide
	/// text when shown, the show text when hidden.
	/// </summary>
	private void ShowHandSelectionUI(bool setActive)
	{
		selectionScreenTransform.gameObject.SetActive(setActive);
		hideButtonHighlightImage.gameObject.SetActive(setActive == false);
		additionalInfoTransform.gameObject.SetActive(setActive == false);

		CurrentlySelectedCardUI?.SetCardVisible(setActive);
		
		string buttonInfoKey = setActive ? hideButtonLabelKey : showButtonLabelKey;
		hideButtonLabel.text = buttonInfoKey.Localize();

		handUI.UpdateAllCardUIs();
	}

	public bool IsShowing()
	{
		return selectionScreenTransform.gameObject.activeSelf;
	}

	/// <summary>
	/// A queued action runs at the next Close, whether Close follows a confirm, a cancel or a
	/// direct call.
	/// </summary>
	public void OnCompleted(System.Action callback)
	{
		onCompletedActions.Add(callback);
	}

	/// <summary>
	/// Clears any earlier selection and hides confirm, so each session needs a fresh SelectCard;
	/// cancel and hide appear only when Params allows them.
	/// </summary>
	public void Open( Params parameters )
	{
		active = true;
		gameObject.SetActive(true);
		overlay.gameObject.SetActive(true);
		hideButtonHighlightImage.gameObject.SetActive(false);
		additionalInfoTransform.gameObject.SetActive(false);

		cardManager = parameters.cardManager;

		instructionsDescriptionLabel.gameObject.SetActive(true);
		instructionsDescriptionLabel.text = parameters.descriptionKey.Localize();

		cardStateChosenCallback = parameters.cardChosenCallback;
		cardStateSelectedCallback = parameters.cardSelectedCallback;
		cancelledCallback = parameters.cancelledCallback;

		currentFilterDelegate = parameters.filterCallback;
		currentSelectionError = parameters.selectionErrorType;
		currentSelectionHandState = parameters.selectionHandState;
		disableIneligibleCards = parameters.disableIneligibleCards;

		
		ClearCurrentlySelectedCardUI();
		confirmButton.gameObject.SetActive(false);
		cancelButton.gameObject.SetActive(parameters.allowShowCancel);
		hideButton.gameObject.SetActive(parameters.allowShowHide);

		// The screen starts shown, so the toggle button starts with the hide label.
		hideButtonLabel.text = hideButtonLabelKey.Localize();;

		sourceImage.sprite = parameters.sourceIcon;
		// The image is disabled when no icon is given.
		sourceImage.enabled = parameters.sourceIcon != null;

		showHideButtonDescription.text = parameters.descriptionKey.Localize();

		// A null or empty override falls back to the serialized key; the cancel label uses the
		// same rule.
		string confirmKey = string.IsNullOrEmpty(parameters.overrideActionKey) ? confirmButtonLabelKey : parameters.overrideActionKey;
		confirmButtonLabel.text = confirmKey.Localize();

		string cancelKey = string.IsNullOrEmpty(parameters.overrideCancelKey) ? cancelButtonLabelKey : parameters.overrideCancelKey;
		cancelButtonLabel.text = cancelKey.Localize();

		// Only when requested is the hand told to mark cards through the given filter.
		if( parameters.disableIneligibleCards )
		{
			handUI.SetIneligibleCardsForDuplicationByFilter( parameters );
		}
	}

	/// <summary>
	/// Resets every per-session field before it runs the completion listeners, so a listener sees
	/// the screen already closed.
	/// </summary>
	public void Close()
	{
		selectionResolving = false;
		active = false;
		gameObject.SetActive(false);
		
		ClearCurrentlySelectedCardUI();

		currentFilterDelegate = null;
		currentSelectionHandState = null;
		disableIneligibleCards = false;
		currentSelectionError = CommonSelectionBehavior.SelectionError.None;
		cardStateChosenCallback = null;
		cardStateSelectedCallback = null;
		cancelledCallback = null;
		// The actions are copied into a pooled list and the field is cleared before the loop. An
		// action that registers a new OnCompleted then waits for the next Close and does not alter
		// this loop.
		using(LansaLix.GenericPools.GetList(out var onCompletedCopy, onCompletedActions))
		{
			onCompletedActions.Clear();
			foreach (System.Action callback in onCompletedCopy)
			{
				callback();
			}
		}
	}

	/// <summary>
	/// Does nothing unless Open asked to disable cards, a hand state was given and a filter exists.
	/// A card the filter rejects gets that state and is disabled as NotEligible; eligible cards are
	/// left as they are, not re-enabled.
	/// </summary>
	public void ApplyCardSelectionEligibilityByFilter(CardUI cardUI)
	{
		if (disableIneligibleCards == false)
		{
			return;
		}

		if (currentSelectionHandState == null)
		{
			return;
		}

		if (currentFilterDelegate == null)
		{
			return;
		}

		bool isIneligible = currentFilterDelegate(cardUI.GetCardState());
		if (isIneligible)
		{
			cardUI.SetUIState(currentSelectionHandState.Value);	
			cardUI.SetDisabled(CardState.UpgradeDisabledReason.NotEligible);
		}
	}

	public CommonSelectionBehavior.SelectionError GetCurrentSelectionError()
	{
		return currentSelectionError;
	}

	/// <summary>
	/// With no filter every card can be picked; otherwise the filter's answer is inverted.
	/// </summary>
	public bool CanSelectCard(CardUI cardUI)
	{
		if (currentFilterDelegate == null)
		{
			return true;
		}

		return !currentFilterDelegate(cardUI.GetCardState());
	}

	/// <summary>
	/// Returns false when the current card is clicked again; the hand then deselects it. Otherwise
	/// the previous card regains interactivity, and the new one is locked and tweened to the
	/// selected position at selectedCardScale. The selected callback fires at once, before the
	/// tween ends.
	/// </summary>
	public bool SelectCard(CardUI cardUI)
	{
		// A selection always brings the screen back from hidden mode.
		ShowHandSelectionUI(true);

		if (cardUI == currentlySelectedCardUI)
		{
			handUI.DeselectCardFromHand();
			return false;
		}

		ClearCurrentlySelectedCardUI();

		currentlySelectedCardUI = cardUI;

		cardUI.EnableInteractivity(false);

		// Killing the old tween without completing it stops its OnComplete from showing confirm
		// for a card that is no longer selected.
		if (cardAnimationSequence != null)
		{
			cardAnimationSequence.Kill();
		}

		cardAnimationSequence = cardUI.AnimateMovement(SelectedCardPosition, Vector3.zero, selectedCardScale);
		// Confirm appears only after the card lands, and under navigation input focus moves to it.
		cardAnimationSequence.OnComplete(() =>
		{
			confirmButton.gameObject.SetActive(true);
			if (InputManager.Inst.currentInputModeUsesNavigation)
			{
				InputManager.Inst.SelectGameUIComponent(confirmButton, true);
			}
		});

		cardStateSelectedCallback?.Invoke(cardUI.GetCardState(), this);

		return true;
	}

	/// <summary>
	/// Returns the card that was selected, or null, and hides confirm. It only restores
	/// interactivity and does not move the card back.
	/// </summary>
	public CardUI UnSelectCard()
	{
		if (cardAnimationSequence != null)
		{
			cardAnimationSequence.Kill();
			cardAnimationSequence = null;
		}
		var cardUI = currentlySelectedCardUI;
		ClearCurrentlySelectedCardUI();
		confirmButton.gameObject.SetActive(false);
		return cardUI;
	}

	/// <summary>
	/// Hides every control before the callback runs, then waits for the callback's coroutine and
	/// only afterwards calls Close. Close's state reset and listeners therefore come after the
	/// caller's work.
	/// </summary>
	IEnumerator Finish( FinishMode finishMode )
	{
		selectionResolving = true;

		if (cardAnimationSequence != null)
		{
			cardAnimationSequence.Kill();
			cardAnimationSequence = null;
		}

		// Navigation focus is cleared only if it sits on a button that is about to be hidden.
		IGameUIComponent selectedComponent = InputManager.Inst.GetSelectedGameUIComponent();
		if( confirmButton.IsGameUIComponent( selectedComponent ) || cancelButton.IsGameUIComponent( selectedComponent ) )
		{
			InputManager.Inst.SelectGameUIComponent( null );
		}

		confirmButton.gameObject.SetActive(false);
		cancelButton.gameObject.SetActive(false);
		hideButton.gameObject.SetActive(false);
		overlay.gameObject.SetActive(false);
		instructionsDescriptionLabel.gameObject.SetActive(false);
		bonusForgePointsTransform.gameObject.SetActive(false);
		bonusEmberTransform.gameObject.SetActive(false);

		switch( finishMode )
		{
		case FinishMode.CardSelected:

			// The replay stores the selected card's position in the hand.
			handUI.GetAllGameManagers().GetReplayManager().RecordEntry( new ReplayEntryHandSelectionCard( handUI.IndexOfCardUIs( currentlySelectedCardUI ) ) );

			if( cardStateChosenCallback != null )
			{
				// Yielding the returned enumerator holds this coroutine until the callback's
				// coroutine finishes.
				yield return cardStateChosenCallback( currentlySelectedCardUI.GetCardState(), cardManager );
			}

			break;

		case FinishMode.Cancelled:

			handUI.GetAllGameManagers().GetReplayManager().RecordEntry( new ReplayEntryHandSelectionDone() );

			if( cancelledCallback != null )
			{
				yield return cancelledCallback( cardManager );
			}

			break;
		}

		Close();
	}

	/// <summary>
	/// Interactivity is restored only for a card that is still visible; a hidden card keeps it off.
	/// </summary>
	private void ClearCurrentlySelectedCardUI()
	{
		if (currentlySelectedCardUI != null && currentlySelectedCardUI.IsCardVisible())
		{
			currentlySelectedCardUI.EnableInteractivity(true);
		}

		currentlySelectedCardUI = null;
	}

	/// <summary>
	/// Turns the counter on at first use, and Finish hides it again; for example, an amount of 3
	/// shows "+3".
	/// </summary>
	public void SetBonusForgePoints(int amount)
	{
		if(bonusForgePointsTransform.gameObject.activeSelf == false)
		{
			bonusForgePointsTransform.gameObject.SetActive(true);
		}
		bonusForgePointsCount.text = amount >= 0 ? $"+{amount}": $"-{amount}";
	}

	/// <summary>
	/// Works like SetBonusForgePoints; for example, an amount of 2 shows "+2", and Finish hides the
	/// counter.
	/// </summary>
	public void SetBonusEmber(int amount)
	{
		if (bonusEmberTransform.gameObject.activeSelf == false)
		{
			bonusEmberTransform.gameObject.SetActive(true);
		}
		bonusEmberCount.text = amount > 0 ? $"+{amount}" : $"-{amount}";
	}
}
