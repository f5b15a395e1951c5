/*
 * Card presentation for a train room's ability, implementing the card interfaces with minimal
 * behavior. ApplyStateToUI resolves the ability's CardState from the room attachment's attach
 * effect through UnitOrRoomAbilityCardStateCache. It then names the GameObject after the card's
 * title and moves to the display's position. Visibility goes through the canvas, interactivity is
 * a stored flag, and UI state changes happen without animation, so reveal and flip tweens only run
 * a callback.
 */
using System;
using System.Linq;
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.Assertions;

public sealed class RoomAbilityCardUI : MonoBehaviour, IDraftableUI, ICardUI
{
    [SerializeField] private Canvas cardCanvas;
    [SerializeField] private AllGameData allGameData;
    [SerializeField] private Transform cardUIContainer;
    [SerializeField] private Transform artAreaTransform;
    [SerializeField] private Transform targetingSplineOriginTransform;

    /// <summary>
    /// Looked up lazily, including inactive children, in case it is read before Awake or Awake
    /// found no active button.
    /// </summary>
    public IGameUIComponent SelectableUI => button ?? (button = GetComponentInChildren<GameUISelectableButton>(true));
    private CardUI.CardUIState currentUIState;
    private CardState currentCardState;

    private GameUISelectableButton button;

    public ToggleObjectOnSelect UISelectionIndicator => _uiSelectionIndicator ?? (_uiSelectionIndicator = button?.GetComponent<ToggleObjectOnSelect>());
    private ToggleObjectOnSelect _uiSelectionIndicator;

    private bool isCardInteractable = true;
    public RectTransform rectTransform { get; private set; }

    public Transform rootTransform => transform;
    public Transform contentTransform => cardUIContainer;

    private bool handInteractivityEnabled;

    public bool IsAnimating => false;

    private void Awake()
    {
        button = button ?? GetComponentInChildren<GameUISelectableButton>();
        rectTransform = GetComponent<RectTransform>();
    }

    private void OnEnable()
    {
        // nothing to pull from save data
    }

    private void OnDisable()
    {
        // save not loaded because we don't have anything to pull from
    }

    private void OnDestroy()
    {
        // Kills tweens on both transforms so none keep running against a destroyed object.
        transform.DOKill();
        cardUIContainer.DOKill();
    }

    /// <summary>
    /// A spline is drawn unless a card state exists and reports itself targetless; with no state
    /// yet this returns true.
    /// </summary>
    public bool ShouldUseTargetingSpline() => currentCardState == null || !currentCardState.GetTargetless();

    public Transform GetTransform()
    {
        return transform;
    }

    public void ApplyStateToUI(TrainRoomAttachmentDisplay display, RelicManager relicManager, SaveManager saveManager, bool cleanupTweens = true)
    {
        // Leaves everything unchanged when the display has no room ability, or when the
        // attachment's card is missing or is not a TrainRoomAttachment.
        if (!display.HasRoomAbility) return;

        var attachment = display.GetAttachmentState();
        var attachmentCardState = attachment?.CardState;
        if (attachmentCardState == null || attachmentCardState.GetCardType() != CardType.TrainRoomAttachment)
        {
            return;
        }

        // Only an attach-train-room-attachment effect whose upgrade carries a room ability
        // replaces currentCardState. Otherwise the state from an earlier call is kept and used
        // below.
        if (attachmentCardState.TryGetCardEffectState(out CardEffectAttachTrainRoomAttachment attachTrainRoomAttachment, out var effectState))
        {
            CardUpgradeData attachCard = effectState.GetParamCardUpgradeData();
            if (attachCard != null && attachCard.GetRoomAbilityUpgrade() != null)
            {
                currentCardState = UnitOrRoomAbilityCardStateCache.Instance.Get(attachCard.GetRoomAbilityUpgrade(), relicManager, saveManager);
            }
        }
        
        handInteractivityEnabled = false;

        SetDisabled(currentCardState.CurrentDisabledReason);

        name = "RoomAbilityCardUI: " + currentCardState.GetTitle();

        SetAbilityCardPosition(display);
    }

    public void SetAbilityCardPosition(TrainRoomAttachmentDisplay display)
    {
        transform.position = display.transform.position;
    }

    public void SetAbilityCardPosition(Vector3 position)
    {
        transform.position = position;
    }

    public CardState GetCardState()
    {
        return currentCardState;
    }

    private void SetDisabled(CardState.UpgradeDisabledReason disabledReason)
    {
    }
    public CardUI.CardUIState GetUIState()
    {
        return currentUIState;
    }

    public void SetUIState(CardUI.CardUIState uiState)
    {
        if (currentUIState != uiState)
        {
            currentUIState = uiState;
        }
    }

    /// <summary>
    /// No flip animation plays; the returned sequence only sets uiState and runs the callback.
    /// </summary>
    public Tween FlipToUIState(CardUI.CardUIState uiState, Action completedCallback = null)
    {
        // The callback runs when DOTween plays the sequence, after this method returns. The state
        // change and completedCallback therefore wait for the tween to play, and killing it first
        // skips both.
        var sequence = DOTween.Sequence();
        sequence.AppendCallback(() =>
        {
            SetUIState(uiState);
            completedCallback?.Invoke();
        });

        return sequence;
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
        // False when no canvas is assigned, matching SetCardVisible, which does nothing in that
        // case.
        return cardCanvas != null && cardCanvas.enabled;
    }
    
    public void EnableInteractivity(bool isInteractive = true)
    {
        EnableInteractivity(isInteractive, false);
    }

    public void EnableInteractivity(bool isInteractive = true, bool ignoreFocusReset = false)
    {
        isCardInteractable = isInteractive;
    }

    public bool IsCardInteractable() => isCardInteractable;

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
        // nothing for now
    }

    /// <summary>
    /// Requires targetingSplineOriginTransform to be assigned.
    /// </summary>
    public Vector3 GetTargetingSplineOriginPosition() => targetingSplineOriginTransform.position;

    public void SetRevealed(bool revealed)
    {
        // Revealed maps to the Screen state and hidden maps to FaceDown, both set at once with no
        // animation.
        SetUIState(revealed ? CardUI.CardUIState.Screen : CardUI.CardUIState.FaceDown);
    }

    public Tween AnimateReveal()
    {
        // Completes through FlipToUIState, so the reveal is a single callback rather than an
        // animation.
        return FlipToUIState(CardUI.CardUIState.Screen);
    }
}
