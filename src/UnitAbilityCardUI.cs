using UnityEngine;
using DG.Tweening;
using LansaLix;
using UnityEngine.UI;

/// <summary>
/// Represents the UI tied to an unit ability.
/// </summary>
public sealed class UnitAbilityCardUI : MonoBehaviour, IDraftableUI, IGameUISubComponent, ICardUI
{
	/// <summary>
	/// Flag for whether the card is interactable.
	/// </summary>
	bool isCardInteractable = true;

	/// <summary>
	/// The card canvas.
	/// Used to turn the card off.
	/// </summary>
	[SerializeField]
	Canvas cardCanvas;

	
	[SerializeField]
	AllGameData allGameData;

	[SerializeField]
	Transform cardUIContainer;
	[SerializeField]
	Transform artAreaTransform;

	[SerializeField]
	Transform targetingSplineOriginTransform;

	CardUI.CardUIState currentUIState;
	CardState currentCardState;
	GameUISelectableButton button;
	ToggleObjectOnSelect _uiSelectionIndicator;
	bool handInteractivityEnabled;

	#region IGameUISubComponent

	/// <summary>
	/// Found lazily, including inactive children, so the button is available even before Awake runs
	/// or while it is disabled.
	/// </summary>
	public IGameUIComponent SelectableUI => button ?? (button = GetComponentInChildren<GameUISelectableButton>(true));

	/// <summary>
	/// Stays null while no button has been found; it is cached only once a ToggleObjectOnSelect is
	/// actually present.
	/// </summary>
	public ToggleObjectOnSelect UISelectionIndicator => _uiSelectionIndicator ?? (_uiSelectionIndicator = button?.GetComponent<ToggleObjectOnSelect>());

	#endregion IGameUISubComponent

	public Transform rootTransform => transform;

	public Transform contentTransform => cardUIContainer;

	/// <summary>
	/// This card never reports itself as animating, so callers waiting on IsAnimating never block
	/// on it.
	/// </summary>
	public bool IsAnimating => false;

	public RectTransform rectTransform { get; private set; }

	void Awake()
	{
		button = button ?? GetComponentInChildren<GameUISelectableButton>();
		rectTransform = GetComponent<RectTransform>();
	}

	void OnEnable()
	{

	}

	void OnDisable()
	{

	}

	void OnDestroy()
	{
		//When the card ui is destroyed, go ahead and kill any tweening we have going on, it is no longer needed and trying to animate a non-existent ui could cause exceptions
		transform.DOKill();
		// cardUIContainer is a separate transform, so its tweens are killed apart from the root's
		// tweens.
		cardUIContainer.DOKill();
	}

	public bool ShouldUseTargetingSpline()
	{
		// With no card state applied yet, this defaults to using the spline; only a state marked
		// targetless turns the spline off.
		return currentCardState == null || !currentCardState.GetTargetless();
	}

	public Transform GetTransform()
	{
		return transform;
	}

	/// <summary>
	/// Sets this card UI to visually represent a specific card state in hand, and allows for a specific degree of interactivity
	/// </summary>
	/// <param name="characterState"></param>
	/// <param name="relicManager"></param>
	/// <param name="saveManager"></param>
	/// <param name="cleanupTweens"></param>
	public void ApplyStateToUI(CharacterState characterState, RelicManager relicManager, SaveManager saveManager, bool cleanupTweens = true)
	{
		// Characters without an ability leave the previous card state, name and position
		// untouched.
		if (!characterState.HasUnitAbility())
		{
			return;
		}

		currentCardState = characterState.GetUnitAbilityCardState();


		// Hand interactivity is reset each time a new state is applied; EnableHandInteractivity
		// must be called again afterwards.
		handInteractivityEnabled = false;
		SetDisabled(currentCardState.CurrentDisabledReason);

		name = "UnitAbilityCardUI: " + currentCardState.GetTitle();

		// position of ability target commands in combat, character selected, next to the character
		SetAbilityCardPosition(characterState);
	}

	public void SetAbilityCardPosition(CharacterState characterState)
	{
		transform.position = characterState.GetCharacterUI().GetNotificationPosition();
	}

	public CardState GetCardState()
	{
		return currentCardState;
	}

	void SetDisabled(CardState.UpgradeDisabledReason disabledReason)
	{
	}

	public CardUI.CardUIState GetUIState()
    {
		return currentUIState;
	}

	public void SetUIState(CardUI.CardUIState uiState)
	{
		// Assigning only on change keeps the state write idempotent when the same state is
		// requested repeatedly.
		if (currentUIState != uiState)
		{
			currentUIState = uiState;
		}
	}

	//Flips card to particular state playing an animation
	public Tween FlipToUIState(CardUI.CardUIState uiState, System.Action completedCallback = null)
	{
		//Flip the card to represent the state it could be in
		var tween = DOTween.Sequence();

		// The sequence only sets the state and runs the callback, so callers still get a Tween to
		// chain or wait on, and both happen on completion.
		tween.AppendCallback(() => 
		{ 
			SetUIState(uiState);
			completedCallback?.Invoke(); 
		});

		return tween;
	}

	public void SetCardVisible(bool visible = true)
    {
		if (cardCanvas != null)
        {
			cardCanvas.enabled = visible;
		}
    }

	public bool IsCardVisible()
	{
		// A card with no canvas assigned always counts as hidden, even though SetCardVisible on it
		// does nothing.
		return cardCanvas != null && cardCanvas.enabled;
	}

	public void EnableInteractivity(bool isInteractive = true)
	{
		EnableInteractivity(isInteractive, false);
	}

	/// <summary>
	/// Turns the card interactivity on or off
	/// </summary>
	/// <param name="isInteractive"></param>
	public void EnableInteractivity(bool isInteractive = true, bool ignoreFocusReset = false)
    {
		// ignoreFocusReset is accepted for the interface but has no effect here.
		isCardInteractable = isInteractive;
	}

	public bool IsCardInteractable()
	{
		return isCardInteractable;
	}

	public void SetCardVisibleAndInteractable(bool isEnabled = true, HandUI handUI = null)
    {
		SetCardVisible(isEnabled);
		EnableInteractivity(isEnabled);
	}

	public void EnableHandInteractivity(bool enable = true)
	{
		handInteractivityEnabled = enable;
	}

	public void SetTooltipSide(TooltipSide side)
	{
		
	}

	public Vector3 GetTargetingSplineOriginPosition()
	{
		return targetingSplineOriginTransform.position;
	}

	public void SetRevealed(bool revealed)
	{
		// revealed maps to the Screen state and hidden maps to the Back state, matching what
		// AnimateReveal flips to.
		SetUIState(revealed ? CardUI.CardUIState.Screen : CardUI.CardUIState.FaceDown);
	}
	public Tween AnimateReveal()
	{
		return FlipToUIState(CardUI.CardUIState.Screen);
	}
}
