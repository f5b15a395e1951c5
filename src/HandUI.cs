/*
 * Displays and drives the player's hand during battle. It keeps a list of pooled card views in
 * hand order and lays them out in a fan. It also keeps one separate focused-card view that stands
 * in, raised, for whichever hand card is focused while that card is made invisible. Dependencies
 * arrive through provider callbacks, which subscribe to combat, screen and card-effect signals and
 * build the card and art pools, so drawing needs the game screen and save manager to have been
 * provided first. Screen input goes through a control-to-handler table into three selection
 * behaviours, for hand cards, unit abilities and room abilities, which hold the actual focus,
 * selection and play state. Coroutines replay plays and hand selections by driving the same
 * keyboard paths step by step, and a timed, fading message shows selection errors.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Besides receiving managers, the component registers itself as a provider in Start. The
/// focused-card scheme keeps one rule: while a card is focused, hiddenCardUI is that card's own
/// view made invisible and hiddenCardIndex is its position in cardUIs, while focusedCardUI shows
/// the same state at the raised spot. Both fields go back to null and -1 in HideFocusedCardUI.
/// </summary>
public class HandUI : MonoBehaviour, IProvider, IClient, IRoomSelectionNotifications, HandUI.IMainHandUI, IHandUI
{
    /// <summary>
    /// With None, RemoveCard and MoveCardFromHandToDeck despawn the view at once and relay the
    /// hand. Any other value is passed to the card movement animation, and
    /// OnCardAddedAnimationStarted then tracks the card in discardingCards until that animation
    /// finishes.
    /// </summary>
    public enum DiscardEffect
    {
        None = 0,
        Default = 1,
        Exhausted = 2,
        Purged = 3,
        PlayedMonster = 4,
        Ephemeral = 5,
    }

    /// <summary>
    /// Chooses, through GetDrawLocation, the pile whose screen location a drawn card animates from;
    /// a value without its own case starts from the draw pile.
    /// </summary>
    public enum DrawSource
    {
        Deck = 0,
        Discard = 1,
        Consume = 2,
        Eaten = 3,
    }

    /// <summary>
    /// ShowHandSelection switches to CardSelection and its completion callback switches back to
    /// Battle, while ClearCards sets Hidden. CardSelection changes how submit and click input are
    /// routed, and it makes UpdateCardUIAtEndOfFrame take edge highlights from the hand selection
    /// instead of from playability.
    /// </summary>
    public enum HandState
    {
        Battle = 0,
        CardSelection = 1,
        Hidden = 2,
    }

    public enum HandVFX
    {
        Freeze = 0,
    }

    /// <summary>
    /// Signature of every entry in the screen input table; ApplyScreenInput returns the result as
    /// whether the input was consumed.
    /// </summary>
    private delegate bool HandleScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI);

    /// <summary>
    /// The subset of this class that it exposes to others under its own interface type; each member
    /// is implemented further down.
    /// </summary>
    public interface IMainHandUI
    {
        bool HasControlOfRoomVisuals(CommonSelectionBehavior selectionBehaviourQuery);
        void ShowCardSelectionErrorMessage(string errorMessage, bool useCenterPositioning = false);
        void ShowHandSelectionErrorMessage();
        void HideCardSelectionErrorMessage();
        bool IsInViewCharactersMode();
        void RequestExitViewCharactersMode();
        void RequestViewCharacter(CharacterState characterStateToView);
        Vector3? GetKeyboardSelectedTargetWorldPos();
        HandState CurrentState { get; }
        Signal<bool> ViewCharacterModeChangedSignal { get; }
    }

    private Dictionary<InputManager.Controls, HandleScreenInput> _screenInputCallbacks;
    /// <summary>
    /// Built on first access so the instance methods bind to this object. Deselect, Escape, Cancel
    /// and Close all share InputDeselect. Card01 to Card10 map to zero-based hand indices, so
    /// Card03 calls InputNumber with 2.
    /// </summary>
    private Dictionary<InputManager.Controls, HandleScreenInput> ScreenInputCallbacks => _screenInputCallbacks ??= new Dictionary<InputManager.Controls, HandleScreenInput>
    {
        { InputManager.Controls.Left, InputLeft },
        { InputManager.Controls.Right, InputRight },
        { InputManager.Controls.Up, InputUp },
        { InputManager.Controls.Submit, InputSubmit },
        { InputManager.Controls.Deselect, InputDeselect },
        { InputManager.Controls.Escape, InputDeselect },
        { InputManager.Controls.Cancel, InputDeselect },
        { InputManager.Controls.Close, InputDeselect },
        { InputManager.Controls.Down, InputDown },
        { InputManager.Controls.PointerExit, InputPointerExit },
        { InputManager.Controls.PointerEnter, InputPointerEnter },
        { InputManager.Controls.DragBegin, InputDragBegin },
        { InputManager.Controls.DragEnd, InputDragEnd },
        { InputManager.Controls.DragDroppedOn, InputDragDroppedOn },
        { InputManager.Controls.Clicked, InputClicked },
        { InputManager.Controls.Card01, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 0) },
        { InputManager.Controls.Card02, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 1) },
        { InputManager.Controls.Card03, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 2) },
        { InputManager.Controls.Card04, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 3) },
        { InputManager.Controls.Card05, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 4) },
        { InputManager.Controls.Card06, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 5) },
        { InputManager.Controls.Card07, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 6) },
        { InputManager.Controls.Card08, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 7) },
        { InputManager.Controls.Card09, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 8) },
        { InputManager.Controls.Card10, (mapping, triggeredUI) => InputNumber(mapping, triggeredUI, 9) },
    };

    /// <summary>
    /// Raised again, without the state value, whenever any of the three selection behaviours
    /// reports a state change.
    /// </summary>
    public Signal BehaviorStateChangedSignal { get; } = new Signal();

    /// <summary>
    /// Extra height the focused card rises above focusedCardCurrentPosition.y when it is in the up
    /// position, both in ShowFocusedCardUI and in ShiftFocusedCardUp.
    /// </summary>
    [SerializeField] private float focusedCardTweenDistance = 20f;
    [Tooltip("The amount of time it takes for the selected card to move the distance above.")]
    [SerializeField] private float focusedCardTweenDuration = 0.25f;
    /// <summary>
    /// Horizontal tween time, used only when the focused card first snaps to the hand card.
    /// Otherwise ShowFocusedCardUI uses focusedCardTweenDuration for both axes and halves it.
    /// </summary>
    [SerializeField] private float focusedCardHorizontalTweenDuration = 0.2f;
    [Tooltip("The delay in showing of tooltips after the selected card has reached its destination, i.e. additional time over the duration mentioned above.")]
    [SerializeField] private float focusedCardTooltipsAdditionalDelay = 0.1f;

    /// <summary>
    /// The down position of the focused card sits shiftFocusedCardDownAmount below its scene
    /// position, so 100 with a scene Y of 0 gives -100. The two durations below time the moves in
    /// ShiftFocusedCardDown and ShiftFocusedCardUp.
    /// </summary>
    [Space]
    [SerializeField] private float shiftFocusedCardDownAmount = 100f;
    [SerializeField] private float shiftFocusedCardDownDuration = 0.15f;
    [SerializeField] private float shiftFocusedCardUpDuration = 0.15f;

    /// <summary>
    /// Start adds this to half the hand's rect height to get handLayoutInitialY, the base Y of
    /// every card slot; with a rect height of 300 that base is 50 + 150 = 200.
    /// </summary>
    [SerializeField, Tooltip("The initial Y-position offset for cards in hand.")] private float yPositionOffset = 50f;
    /// <summary>
    /// Applied to the up position only when the large UI scale is off. With a scene Y of 0 the card
    /// rests at -25 in the default scale and at 0 in the large one.
    /// </summary>
    [SerializeField, Tooltip("The additional Y-position offset for the focused card in the default UI scale.")] private float yPositionDefaultUIScaleOffset = -25f;
    [SerializeField, Tooltip("The amount of time cards in hand take to reposition(and rotate) to their new desitnations.")] private float handRepositionDuration = 0.25f;
    /// <summary>
    /// Applied to every spawned card and multiplied into cardWidth, so layout spacing follows the
    /// scaled width.
    /// </summary>
    [SerializeField, Tooltip("The scale at which to show cards in the hand.")] private float cardUIScale = 1f;

    [SerializeField] public GameObject cardPrefab;
    [SerializeField] private Transform cardsRoot;
    [SerializeField] private Transform cardArtPoolRoot;

    /// <summary>
    /// Holds focus, selection and play state for ordinary hand cards. The unit and room ability
    /// behaviours further down do the same for their kinds, and most handlers here only pick which
    /// one gets the call.
    /// </summary>
    [SerializeField, IgnoreForUnitTest] private CardSelectionBehaviour selectionBehaviour;
    /// <summary>
    /// Runs the pick-cards-from-hand mode opened by ShowHandSelection; it gets the first chance at
    /// every screen input that passes the early gates.
    /// </summary>
    [SerializeField, IgnoreForUnitTest] private HandSelectionUI handSelectionUI;

    //Allows for the pool to be filled up so this only needs to be done once. 
    [SerializeField] AllGameData _allGameData;

    [Header("Selected Card")]
    [SerializeField] private CardUI focusedCardUI;

    [Header("Card Arrangement")]
    [SerializeField] private HandUITransformData handUITransformData;
    /// <summary>
    /// Its width is read once in Start and caps the hand width used by CalculateCardPosition.
    /// </summary>
    [SerializeField, Tooltip("The cards in hand must fit within this rect.")] private RectTransform cardAreaLimiter;
    [SerializeField] private Transform outOfHandBarrier;
    /// <summary>
    /// The navigation links between hand cards are rebuilt from this group after each relayout.
    /// </summary>
    [SerializeField, IgnoreForUnitTest] private HandNavigationGroup navGroup;

    [Header("Card FX")]
    [SerializeField] private Transform cardFXContainer;
    /// <summary>
    /// Only one of these two FX objects is shown at a time, tracked by currentCardSelectedFX.
    /// ShowSelectedCardFX moves it onto a card and HideSelectedCardFX returns it to
    /// cardFXContainer.
    /// </summary>
    [SerializeField] private GameObject cardSelectedFX;
    [SerializeField] private GameObject cardWithExhaustSelectedFX;

    [Header("Card Selection Error")]
    [SerializeField] private Image errorBackdrop;
    [SerializeField] private TMPro.TMP_Text selectionErrorMessage;
    [SerializeField] private float errorMessageDuration = 1.5f;
    [SerializeField] private float errorMessageFadeDuration = 0.5f;

    [Header("Unit Abilities")]
    [SerializeField] private UnitAbilitySelectionBehaviour unitAbilitySelectionBehavior;

    [Header("Room Abilities")]
    [SerializeField, AssertNotNull] private RoomAbilitySelectionBehaviour roomAbilitySelectionBehavior;

    /// <summary>
    /// Views of the cards in hand, in hand order, with the newest draw at index 0. A removed card
    /// leaves this list at once, even while its exit animation still runs. A played card can stay
    /// here after the card manager's hand has dropped it, which UpdateAllCardUIs allows for.
    /// </summary>
    protected List<CardUI> cardUIs = new List<CardUI>();

    /// <summary>
    /// Filled once, when the game screen is provided. Views go back to it when their exit animation
    /// completes, or immediately for DiscardEffect.None.
    /// </summary>
    private CardPoolUtility cardPool = new CardPoolUtility();

    private AllGameManagers allGameManagers = null;
    private ScreenManager screenManager = null;
    private CardManager cardManager = null;
    private CombatManager combatManager = null;
    private MonsterManager monsterManager = null;
    private HeroManager heroManager = null;
    private RelicManager relicManager = null;
    private SaveManager saveManager = null;
    private SoundManager soundManager = null;
    private RoomManager roomManager = null;
    private PlayerManager playerManager = null;
    private AssetLoadingManager assetLoadingManager = null;
    private GameVFXManager gameVFXManager = null;
    private CardStatistics cardStatistics = null;

    private GameScreen gamescreen = null;
    private CardArtPool cardArtPool;
    private CardEdgeVfxPool cardEdgeVfxPool;

    private Camera cameraUI = null;

    /// <summary>
    /// Set together by ShowFocusedCardUI and reset together by HideFocusedCardUI; the index counts
    /// positions in cardUIs.
    /// </summary>
    private CardUI hiddenCardUI = null;
    private int hiddenCardIndex = -1;

    /// <summary>
    /// Scene position of focusedCardUI, captured in Start; both default heights are measured from
    /// its Y.
    /// </summary>
    private Vector3 focusedCardInitialPosition;

    /// <summary>
    /// Only y and z are read for tweens. y holds the up or down default chosen by
    /// SetDefaultFocusedCardPosition or the shift methods, without the raise distance.
    /// </summary>
    private Vector3 focusedCardCurrentPosition;
    /// <summary>
    /// Every new focused-card tween kills this one first, so two tweens never move the card at the
    /// same time.
    /// </summary>
    private Sequence focusedCardPositionSequence = null;

    /// <summary>
    /// State last shown in focusedCardUI. UpdateCardUI forwards updates for this state to the
    /// focused view, and HideFocusedCardUI does not clear it.
    /// </summary>
    private CardState focusedCardState = null;

    private Tween errorMessageDisplayTween = null;
    private Tween errorMessageFadeTween = null;

    private Coroutine showFocusedCardTooltipsCoroutine = null;

    /// <summary>
    /// While hand selection is open but hidden, ApplyScreenInput refuses every control not listed
    /// here before it consults the handler table.
    /// </summary>
    private static readonly List<InputManager.Controls> HiddenHandSelectionAllowedControls = new List<InputManager.Controls>
    {
        InputManager.Controls.Left,
        InputManager.Controls.Right,
        InputManager.Controls.Escape,
        InputManager.Controls.Deselect,
        InputManager.Controls.Cancel,
        InputManager.Controls.PointerEnter,
        InputManager.Controls.PointerExit,
        InputManager.Controls.Clicked,
        InputManager.Controls.Submit
    };

    private bool suppressErrorMessages = false;
    private bool ignoreScreenChangeSignal = false;
    /// <summary>
    /// Drag bookkeeping for pointer input. isCardFocused marks a drag that started on a card and
    /// lets InputClicked tell a drag's release from a click. isCardSelected marks a card dropped
    /// back onto itself, so the following drag end is swallowed.
    /// </summary>
    private bool isCardFocused = false;
    private bool isCardSelected = false;

    /// <summary>
    /// Layout metrics cached once in Start; later size changes of the prefab, limiter or hand rect
    /// are not picked up.
    /// </summary>
    private float cardWidth;
    private float cardAreaLimiterWidth;
    private float handLayoutInitialY;

    private AudioHandle cardActivatedAudioHandle;
    /// <summary>
    /// Cards already out of cardUIs whose exit animation with an effect is still running; the
    /// CardAnimator listeners fill and empty it.
    /// </summary>
    private List<CardUI> discardingCards = new List<CardUI>();

    /// <summary>
    /// Set when combat finishes. From then on ApplyScreenInput returns false for every input, and
    /// nothing here resets it.
    /// </summary>
    private bool scenarioCompleted = false;

    private GameObject currentCardSelectedFX;

    /// <summary>
    /// Dispatched after each card movement animation finishes, once the hand has been relaid.
    /// </summary>
    public Signal discardAnimationSignal = new Signal();

    private HandState currentHandState = HandState.Battle;
    public LansaLix.Signal<bool> ViewCharacterModeChangedSignal { get; } = new Signal<bool>();

    public float CardUIScale => cardUIScale;
    public Vector3 OutOfHandBarrier => outOfHandBarrier.position;
    public HandState CurrentState => currentHandState;

    /// <summary>
    /// Registers as a provider, then caches the layout metrics and puts the focused card into its
    /// resting state. The scene position must be captured before SetDefaultFocusedCardPosition
    /// runs, because both default heights are derived from it.
    /// </summary>
    private void Start()
    {
        DepInjector.AddProvider(this);

        handSelectionUI.Close();

        focusedCardInitialPosition = focusedCardUI.transform.localPosition;
        focusedCardCurrentPosition = focusedCardInitialPosition;
        SetDefaultFocusedCardPosition();

        // With a 200-wide prefab and a scale of 1 this is 200, the width CalculateCardPosition
        // subtracts from the hand width.
        cardWidth = cardPrefab.GetComponent<RectTransform>().rect.width * cardUIScale;
        cardAreaLimiterWidth = cardAreaLimiter.rect.width;
        handLayoutInitialY = yPositionOffset + transform.GetComponent<RectTransform>().rect.height / 2f;

        Canvas cardParentCanvas = GetComponentInParent<Canvas>();
        cameraUI = cardParentCanvas.worldCamera;

        float canvasWidth = cardParentCanvas.GetComponent<RectTransform>().rect.width;
        // Parks the focused card a full canvas width to the right at its resting height, with no
        // interactivity, until ShowFocusedCardUI uses it.
        focusedCardUI.transform.localPosition = new Vector3(canvasWidth, focusedCardCurrentPosition.y, focusedCardCurrentPosition.z);
        focusedCardUI.SetUIState(CardUI.CardUIState.Hand);
        focusedCardUI.EnableInteractivity(false);

        currentHandState = HandState.Battle;
        isCardFocused = false;
        isCardSelected = false;

        // All three behaviours feed the one BehaviorStateChangedSignal. The CardAnimator signals
        // are static and report every card movement animation.
        selectionBehaviour.StateChangedSignal.AddListener(HandleBehaviorStateChangedSignal);
        unitAbilitySelectionBehavior.StateChangedSignal.AddListener(HandleBehaviorStateChangedSignal);
        roomAbilitySelectionBehavior.StateChangedSignal.AddListener(HandleBehaviorStateChangedSignal);
        CardAnimator.CardMovementAnimationStarted.AddListener(OnCardAddedAnimationStarted);
        CardAnimator.CardMovementAnimationFinished.AddListener(OnCardAddedAnimationFinished);
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
        // The preferences instance may be missing, in which case the UI scale listener is skipped.
        PreferencesManager.Instance?.uiScaleModeChanged.AddListener(OnUIScaleModeChanged);
    }

    /// <summary>
    /// Undoes Start and the provider subscriptions for managers that are still mapped, then
    /// releases the pools and stops the tweens.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<HandUI>(this);

        if (cardManager != null)
        {
            cardManager.OnCardEffectResolving -= OnCardEffectResolveChange;
        }

        combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
        combatManager?.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
        screenManager?.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
        CardAnimator.CardMovementAnimationStarted.RemoveListener(OnCardAddedAnimationStarted);
        CardAnimator.CardMovementAnimationFinished.RemoveListener(OnCardAddedAnimationFinished);

        // The focused card is outside the pool, so its art and edge instances are released here
        // separately.
        GameObjectUtil.OrNull(focusedCardUI)?.CleanUpCardArtInstance();
        GameObjectUtil.OrNull(focusedCardUI)?.CleanUpSpecialEdgeVfxInstance();

        cardPool?.DestroyAllCardUIs();
        cardArtPool?.DestroyAll();
        cardEdgeVfxPool?.DestroyAll();

        KillTweens();

        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        PreferencesManager.Instance?.uiScaleModeChanged.RemoveListener(OnUIScaleModeChanged);
    }

    private void Update()
    {
        // Keeps the backdrop at four fifths of the message's alpha. A message at 0.5 gives a
        // backdrop of 0.4, and an inactive message gives a transparent one.
        float errorMessageAlpha = selectionErrorMessage.gameObject.activeSelf ? selectionErrorMessage.alpha : 0f;
        errorBackdrop.color = new Color(0f, 0f, 0f, errorMessageAlpha * (4f / 5f));
    }

    private void KillTweens()
    {
        focusedCardPositionSequence?.Kill();
        errorMessageDisplayTween?.Kill();
        errorMessageFadeTween?.Kill();
    }

    /// <summary>
    /// Called for each provider that becomes available; each MapProvider line fills its field when
    /// the provider matches that type. The conditional blocks add listeners or build pools only
    /// when that particular mapping succeeds.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref allGameManagers);
        DepInjector.MapProvider(newProvider, ref monsterManager);
        DepInjector.MapProvider(newProvider, ref heroManager);
        DepInjector.MapProvider(newProvider, ref relicManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref roomManager);
        DepInjector.MapProvider(newProvider, ref playerManager);
        DepInjector.MapProvider(newProvider, ref cardStatistics);
        DepInjector.MapProvider(newProvider, ref assetLoadingManager);
        DepInjector.MapProvider(newProvider, ref gameVFXManager);

        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChangedSignal);
        }

        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
            combatManager.combatFinishedSignal.AddListener(HandleCombatFinishedSignal);
        }

        if (DepInjector.MapProvider(newProvider, ref cardManager))
        {
            cardManager.OnCardEffectResolving += OnCardEffectResolveChange;
        }

        if (DepInjector.MapProvider(newProvider, ref gamescreen))
        {
            // The pool holds twice the maximum hand size, so a maximum of 10 gives 20 views.
            // Removed cards keep their view until their exit animation completes, and the extra
            // room covers them.
            uint maxCardNum = (uint)_allGameData.GetBalanceData().GetMaxHandSize();
            // Reset the pool applies to each view: hand state, invisible and not interactable.
            cardPool.InitCardPool(cardPrefab.GetComponent<CardUI>(), (CardUI cardUI) =>
            {
                if (cardUI != null)
                {
                    cardUI.SetUIState(CardUI.CardUIState.Hand);
                    cardUI.SetCardVisibleAndInteractable(false);
                }
            }, cardsRoot, maxCardNum * 2, 1, gamescreen.GetSelectablesCollection());
        }

        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            // The art and edge VFX pools are created when the save manager arrives and are
            // pre-reserved for every card of the saved deck.
            cardArtPool = new CardArtPool("HandUI", cardArtPoolRoot);
            cardEdgeVfxPool = new CardEdgeVfxPool("HandUI-EdgeVfx", cardArtPoolRoot);
            cardArtPool.ReserveCards(saveManager.GetDeckState());
            cardEdgeVfxPool.ReserveCards(saveManager.GetDeckState());
        }
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {
    }

    /// <summary>
    /// Mirror of NewProviderAvailable. For the three managers with subscriptions, the callback
    /// removes the listeners before the field is cleared.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref heroManager);
        DepInjector.UnmapProvider(removeProvider, ref relicManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
        DepInjector.UnmapProvider(removeProvider, ref playerManager);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);
        DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
        DepInjector.UnmapProvider(removeProvider, ref gameVFXManager);
        DepInjector.UnmapProvider(removeProvider, ref gamescreen);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);

        DepInjector.UnmapProvider(removeProvider, ref screenManager, (screenManager) =>
        {
            screenManager.screenChangedSignal.RemoveListener(HandleScreenChangedSignal);
        });

        DepInjector.UnmapProvider(removeProvider, ref combatManager, (combatManager) =>
        {
            combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
            combatManager.combatFinishedSignal.RemoveListener(HandleCombatFinishedSignal);
        });

        DepInjector.UnmapProvider(removeProvider, ref cardManager, (cardManager) =>
        {
            cardManager.OnCardEffectResolving -= OnCardEffectResolveChange;
        });
    }

    public MonoBehaviour GetMonoBehaviour()
    {
        return this;
    }

    public AllGameManagers GetAllGameManagers()
    {
        return allGameManagers;
    }

    /// <summary>
    /// Spreads cardCount slots evenly so the outer card edges fill the hand width. That width comes
    /// from the transform data, capped by the limiter, or is the limiter width when the data gives
    /// none. With a width of 800, cardWidth 200 and 4 cards, the free space is 600, so x runs -300,
    /// -100, 100, 300. A single card gets zero spacing and sits at xStart. Y adds the per-slot and
    /// global offsets from the transform data to the base height.
    /// </summary>
    private Vector3 CalculateCardPosition(int cardCount, int cardIndex)
    {
        float handWidth;
        if (handUITransformData.TryGetHandWidth((uint)cardCount, out handWidth))
        {
            handWidth = Mathf.Min(handWidth, cardAreaLimiterWidth);
        }
        else
        {
            handWidth = cardAreaLimiterWidth;
        }

        // Clamped at 0, so a hand narrower than one card stacks every card at x 0 instead of
        // reversing the order.
        float spaceAvailableForCards = Mathf.Max(handWidth - cardWidth, 0f);
        float xStart = -spaceAvailableForCards / 2f;
        float spacing = cardCount <= 1 ? 0f : spaceAvailableForCards / (cardCount - 1);
        float xPos = xStart + (cardIndex * spacing);
        float yPos = handLayoutInitialY + handUITransformData.GetCardYPositionOffset((uint)cardCount, cardIndex);
        return new Vector3(xPos, yPos + handUITransformData.GetGlobalYOffset(), 0f);
    }

    /// <summary>
    /// Uses the card's live index in cardUIs. It is passed to AnimateDraw so a draw animation can
    /// keep asking for its target while the hand changes. The screen-space branch maps the local
    /// slot through the card's parent into world space and then through the UI camera.
    /// </summary>
    private Vector3 GetCardPosition(CardUI card, bool screenSpace)
    {
        int cardCount = cardUIs.Count;
        int cardIndex = cardUIs.IndexOf(card);
        Vector3 pos = CalculateCardPosition(cardCount, cardIndex);
        if (screenSpace)
        {
            Vector3 pWorld = card.transform.parent.localToWorldMatrix.MultiplyPoint(pos);
            Vector2 viewportPoint = cameraUI.WorldToScreenPoint(pWorld);
            pos = new Vector3(viewportPoint.x, viewportPoint.y, 0f);
        }
        return pos;
    }

    public Vector3 WorldToScreenPoint(Vector3 position)
    {
        return cameraUI.WorldToScreenPoint(position);
    }

    private float CalculateCardRotation(int cardCount, int cardIndex)
    {
        float rot = handUITransformData.GetCardRotationOffset((uint)cardCount, cardIndex);
        return rot;
    }

    private float GetCardRotation(CardUI card)
    {
        int cardCount = cardUIs.Count;
        int cardIndex = cardUIs.IndexOf(card);
        return CalculateCardRotation(cardCount, cardIndex);
    }

    /// <summary>
    /// Relays every card. The slot count comes from GetNumCardsInHand and each card's slot from
    /// GetAdjustedIndex, so a card taken out of the hand leaves no gap. With 5 cards and card 2
    /// played out of hand, 4 slots are used and cards 3 and 4 move into slots 2 and 3. Cards still
    /// animating are left alone.
    /// </summary>
    public void RepositionCards(int previouslyHiddenIndex = -1, bool updateText = true)
    {
        int cardCount = GetNumCardsInHand();

        // This local shadows the field and also yields the index of a card being played.
        int hiddenCardIndex = GetHiddenCardIndex();
        bool isAnyCardOutOfHand = AreCardsOutOfHand();

        for (int i = 0; i < cardUIs.Count; ++i)
        {
            // Hit bounds use the raw index and total, even for cards that are skipped below.
            cardUIs[i].RefreshHandInteractivityBounds(i, cardUIs.Count);

            int cardIndex = GetAdjustedIndex(i);

            // A card already out of the hand, whether hidden or hand-selected, keeps whatever pose
            // it has.
            if (isAnyCardOutOfHand && (i == hiddenCardIndex || handSelectionUI.CurrentlySelectedCardUI == cardUIs[i]))
                continue;

            // The hidden card that is still in the hand is snapped to the focused view's pose, so
            // its hit area stays under the raised card.
            if (i == hiddenCardIndex && !selectionBehaviour.IsCardOutOfHand() && !selectionBehaviour.IsPlayingCard())
            {
                PositionCardAsFocused(hiddenCardUI);
            }

            if (!cardUIs[i].IsAnimating && i != hiddenCardIndex)
            {
                Vector3 position = CalculateCardPosition(cardCount, cardIndex);
                position.x += GetCardHighlightedOffset(cardIndex, isAnyCardOutOfHand);

                float rotation = CalculateCardRotation(cardCount, cardIndex);

                // Sibling order follows the card manager's hand index, so render order matches
                // hand order after cards are inserted or removed.
                cardUIs[i].transform.SetSiblingIndex(cardManager.GetCardIndexInHand(cardUIs[i].GetCardState()));

                cardUIs[i].DoLocalRepositioning(position, rotation, CardUIScale, handRepositionDuration);
                // Text and highlight are queued for end of frame after the move starts.
                UpdateCardUI(cardUIs[i], cardUIs[i].GetCardState(), updateText);
            }
        }
        navGroup.RefreshNavigation();
    }

    public void RefreshHandNavigation()
    {
        navGroup.RefreshNavigation();
    }

    public bool AreAnyCardsAnimating()
    {
        foreach (CardUI cardUI in cardUIs)
        {
            if (cardUI.IsAnimating)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when a card has left the hand: the hidden card once the selection behaviour reports it
    /// out of hand, any hand-selected card, or a targetless card being played. &amp;&amp; binds
    /// tighter than ||, so the hand-selected test applies at every index, whatever the hidden
    /// index.
    /// </summary>
    private bool AreCardsOutOfHand()
    {
        for (int i = 0; i < cardUIs.Count; ++i)
        {
            if (i == hiddenCardIndex && selectionBehaviour.IsCardOutOfHand() || handSelectionUI.CurrentlySelectedCardUI == cardUIs[i])
            {
                return true;
            }
        }
        return selectionBehaviour.IsPlayingCard() && selectionBehaviour.GetPlayingCardState()?.GetTargetless() == true;
    }

    /// <summary>
    /// The field set by ShowFocusedCardUI wins. Otherwise a card being played counts as hidden, and
    /// the result is -1 when neither applies.
    /// </summary>
    public int GetHiddenCardIndex()
    {
        if (hiddenCardIndex != -1)
            return hiddenCardIndex;

        if (selectionBehaviour.IsPlayingCard())
        {
            return selectionBehaviour.GetFocusedOrSelectedCardIndex();
        }
        return -1;
    }

    /// <summary>
    /// Counts the slots the layout needs. The hand-selected card never takes one, and the hidden
    /// card drops out only while it is out of hand and hand selection is closed. Five cards with
    /// one hand-selected give 4.
    /// </summary>
    private int GetNumCardsInHand()
    {
        int num = 0;
        for (int i = 0; i < cardUIs.Count; ++i)
        {
            if (i == GetHiddenCardIndex() && AreCardsOutOfHand() && !IsHandSelectionActive()) continue;
            if (handSelectionUI.CurrentlySelectedCardUI == cardUIs[i]) continue;
            ++num;
        }
        return num;
    }

    /// <summary>
    /// Maps a raw index to a layout slot by closing the gap left by the card that is out of hand.
    /// That card is looked up first as the hand-selected card and otherwise as the hidden card.
    /// With the gap at 2, indices 3 and 4 become 2 and 3 and lower ones stay.
    /// </summary>
    private int GetAdjustedIndex(int index)
    {
        if (!AreCardsOutOfHand())
        {
            return index;
        }

        // hand selection
        int handSelectedIndex = cardUIs.IndexOf(handSelectionUI.CurrentlySelectedCardUI);
        if (handSelectedIndex == -1)
        {
            // playing card
            handSelectedIndex = GetHiddenCardIndex();
        }
        if (handSelectedIndex == -1)
        {
            Log.Warning(LogGroups.UI, "Can't find the index of hidden card.");
        }

        //adjust for selected card
        if (index > handSelectedIndex)
        {
            return index - 1;
        }
        else
        {
            return index;
        }
    }

    /// <summary>
    /// Pushes neighbours away from the hidden card. The nearest card on each side moves by the
    /// initial spread, each further one by one increment less, never below 0, and cards to the left
    /// move negatively. With 60 and 20, distances 1 to 4 give 60, 40, 20 and 0, and a card two
    /// places left gets -40. There is no spread when no card is hidden, or when it has left the
    /// hand and hand selection is inactive.
    /// </summary>
    private float GetCardHighlightedOffset(int index, bool removeHiddenCardFromHand)
    {
        if (removeHiddenCardFromHand && handSelectionUI.Active)
        {
            removeHiddenCardFromHand = false;
        }

        if (GetHiddenCardIndex() != -1 && index != GetHiddenCardIndex() && !removeHiddenCardFromHand)
        {
            int distanceFromSelectedCard = Mathf.Abs(index - GetHiddenCardIndex());
            handUITransformData.TryGetHighlightSpread((uint)cardUIs.Count, out float initialOffset, out float incrementalOffset);
            initialOffset -= (distanceFromSelectedCard - 1) * incrementalOffset;
            initialOffset = Mathf.Max(0f, initialOffset);

            if (index < GetHiddenCardIndex())
            {
                initialOffset *= -1f;
            }

            return initialOffset;
        }
        else
        {
            return 0f;
        }
    }

    /// <summary>
    /// Screen-space target for a card about to be drawn, computed for a hand one card larger than
    /// now.
    /// </summary>
    public Vector3 GetIntendedNewCardPosition()
    {
        // index is always 0 since newly drawn cards are inserted to 0 index of CardsUIs
        Vector3 postionInCanvases = CalculateCardPosition(cardUIs.Count + 1, 0);

        Vector3 position = cardsRoot.TransformPoint(postionInCanvases);
        return WorldToScreenPoint(position);
    }

    /// <summary>
    /// this == null uses Unity's destroyed-object check, so a call after destruction returns
    /// Vector3.zero instead of throwing. The card's local position is treated as relative to
    /// cardsRoot.
    /// </summary>
    public Vector3 GetTransformedCardPosition(CardUI cardUI)
    {
        if (this == null || cardUI == null || cameraUI == null || cardsRoot == null)
            return Vector3.zero;

        Vector3 localCardPosition = cardUI.transform.localPosition;
        Vector3 worldCardPosition = cardsRoot.TransformPoint(localCardPosition);
        return WorldToScreenPoint(worldCardPosition);
    }

    /// <summary>
    /// Takes the view out of cardUIs at once and hands it to the movement animation, which despawns
    /// it on completion. With DiscardEffect.None it is despawned, hidden and the hand relaid
    /// immediately. A card played from the hand is first moved to the focused view's pose and put
    /// last among its siblings, so it leaves from where the player saw it and draws above the
    /// others.
    /// </summary>
    public void RemoveCard(int atIndex, bool wasPlayed, bool handDiscarded, DiscardEffect discardEffect = DiscardEffect.Default, float effectDelay = 0, CardState cardDiscarded = null, bool triggeredByCard = false, SpawnPoint dropLocation = null)
    {
        CardUI removeCard = cardUIs[atIndex];

        //Keep  empty Treasure cards highlighted if they remain in the hand
        bool shouldKeepCardSelected = false;
        // A Treasure card removed without being played or discarded with the hand, and not the
        // hand-selected one, is animated as if it had been played.
        if (!wasPlayed && !handDiscarded && cardDiscarded != null && cardDiscarded.HasTrait(typeof(CardTraitTreasure)))
        {
            if (handSelectionUI.CurrentlySelectedCardUI != removeCard)
            {
                shouldKeepCardSelected = true;
            }
        }

        if (wasPlayed || shouldKeepCardSelected)
        {
            // Only a targeted card still in the hand resets the focused view's rotation, which
            // PositionCardAsFocused then copies.
            if (!cardDiscarded.GetTargetless() && !selectionBehaviour.IsCardOutOfHand())
            {
                focusedCardUI.transform.localEulerAngles = Vector3.zero;
            }

            if (wasPlayed && !triggeredByCard)
            {
                PositionCardAsFocused(removeCard);

                removeCard.transform.SetAsLastSibling();
            }
        }

        if (wasPlayed && !triggeredByCard)
        {
            // The selection behaviour is told the index before the list shifts.
            selectionBehaviour.OnPlayingCardRemove(atIndex);
        }

        selectionBehaviour.UnFocusCard();

        removeCard.ClearRepositionAnimation();

        cardUIs.RemoveAt(atIndex);

        if (discardEffect != DiscardEffect.None)
        {
            CardAnimator.CardAnimationParameters cardAnimationParameters = CardAnimator.CardAnimationParameters.FromExistingCardUI(
                cardUI: removeCard,
                handUI: this,
                wasPlayed: wasPlayed || shouldKeepCardSelected,
                discardEffect: discardEffect,
                effectDelay: effectDelay,
                targetLocation: gamescreen.GetDiscardPileLocation(),
                animCompleteCallback
                    : () => cardPool.DespawnCardUI(removeCard)
                );
            cardAnimationParameters.dropLocation = dropLocation;

            CardAnimator.DoCardMovementAnimation.Dispatch(cardAnimationParameters);
        }
        else
        {
            cardPool.DespawnCardUI(removeCard);
            DisableCardUI(removeCard);
            RepositionCards();
        }
    }

    /// <summary>
    /// Same flow as RemoveCard, but the view animates to the draw pile with the default effect and
    /// never as a played card.
    /// </summary>
    public void MoveCardFromHandToDeck(int atIndex, bool showAnimation = true, float effectDelay = 0)
    {
        CardUI removeCard = cardUIs[atIndex];

        selectionBehaviour.UnFocusCard();

        removeCard.ClearRepositionAnimation();

        cardUIs.RemoveAt(atIndex);

        if (showAnimation)
        {
            CardAnimator.CardAnimationParameters cardAnimationParameters = CardAnimator.CardAnimationParameters.FromExistingCardUI(
                cardUI: removeCard,
                handUI: this,
                wasPlayed: false,
                discardEffect: DiscardEffect.Default,
                effectDelay: effectDelay,
                targetLocation: gamescreen.GetDrawPileLocation(),
                animCompleteCallback
                    : () => cardPool.DespawnCardUI(removeCard)
                );

            CardAnimator.DoCardMovementAnimation.Dispatch(cardAnimationParameters);
        }
        else
        {
            cardPool.DespawnCardUI(removeCard);
            DisableCardUI(removeCard);
            RepositionCards();
        }
    }

    /// <summary>
    /// Listens to every card movement animation CardAnimator starts; a card with any effect is
    /// tracked as discarding.
    /// </summary>
    void OnCardAddedAnimationStarted(CardUI cardUI, HandUI.DiscardEffect discardEffect)
    {
        if (discardEffect != HandUI.DiscardEffect.None)
        {
            discardingCards.Add(cardUI);
        }
    }

    /// <summary>
    /// Relays the hand first, so the signal's listeners see final positions; removing a card that
    /// was never tracked does nothing.
    /// </summary>
    void OnCardAddedAnimationFinished(CardUI cardUI)
    {
        RepositionCards();
        discardingCards.Remove(cardUI);

        discardAnimationSignal.Dispatch();
    }

    /// <summary>
    /// Inserts a pooled view at index 0, which shifts every existing index by one, so focus and the
    /// remembered focus index are cleared first. When the pool is exhausted it logs an error and
    /// returns null. With skipDrawAnimation the view is not positioned and the hand is not relaid,
    /// which is left to the caller.
    /// </summary>
    public CardUI DrawCard(CardState drawCardState, float effectDelay = 0, bool instantly = false, bool skipDrawAnimation = false, DrawSource source = DrawSource.Deck, CardState sourceCard = null, int cardDrawIndex = 1, int totalCardsDrawn = 1)
    {
        selectionBehaviour.UnFocusCard();
        selectionBehaviour.ResetPreviousFocusedCardIndex();

        CardUI drawnCardUI = SpawnCardUI();

        if (drawnCardUI == null)
        {
            LansaLix.Logging.Log.Error(LogGroups.Gameplay, "Enough cards not cached in the hand to draw the card.");
            return null;
        }

        drawnCardUI.ApplyStateToUI(drawCardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(drawCardState), true, false, cardArtPool: cardArtPool, cardEdgeVfxPool: cardEdgeVfxPool);
        drawnCardUI.transform.SetAsFirstSibling();
        cardUIs.Insert(0, drawnCardUI);
        // Queues the end-of-frame text and highlight refresh for the new view.
        UpdateCardUI(0, drawCardState);

        if (!skipDrawAnimation)
        {
            // instantly move the card to their new locations.
            if (instantly)
            {
                drawnCardUI.transform.localPosition = CalculateCardPosition(cardUIs.Count, 0);
            }
            // or animate
            else
            {
                // Position and rotation are passed as callbacks so the animation follows the hand
                // as it changes.
                drawnCardUI.AnimateDraw(this, cardManager, GetDrawLocation(source), GetCardPosition, GetCardRotation, gameVFXManager, effectDelay, source, sourceCard, cardDrawIndex, totalCardsDrawn);
            }
            RepositionCards();
        }

        // A card drawn during an open hand selection gets the same eligibility marking as the
        // cards already there.
        if (currentHandState == HandState.CardSelection && IsHandSelectionActive())
        {
            ApplyCardSelectionEligibilityByFilter(drawnCardUI);
        }

        return drawnCardUI;
    }

    /// <summary>
    /// Opens the pick-from-hand mode and registers the completion step. That step returns to
    /// Battle, relays the hand, reports the mode closed and resets focus on all three behaviours.
    /// The state becomes CardSelection only after the callback is registered.
    /// </summary>
    public void ShowHandSelection(HandSelectionUI.Params parameters)
    {
        parameters.cardManager = cardManager;
        handSelectionUI.Open(parameters);
        cardManager.handSelectionUIActive.Dispatch(true);

        selectionBehaviour.ResetPreviousFocusedCardIndex();

        handSelectionUI.OnCompleted(() =>
        {
            currentHandState = HandState.Battle;
            RepositionCards();
            cardManager.handSelectionUIActive.Dispatch(false);
            selectionBehaviour.ResetPreviousFocusedCardIndex();
            selectionBehaviour.FocusDefaultCard(true);
            unitAbilitySelectionBehavior.UnFocusCard(false);
            roomAbilitySelectionBehavior.UnFocusCard(false);
        });
        currentHandState = HandState.CardSelection;
    }

    public void AddHandSelectionOnCompletedCallback(System.Action callback)
    {
        handSelectionUI.OnCompleted(callback);
    }

    public bool CanSelectCardFromHand(ICardUI selectedICardUI)
    {
        return selectedICardUI is CardUI cardUI && handSelectionUI.CanSelectCard(cardUI);
    }

    public bool IsHandSelectionActive()
    {
        return handSelectionUI.Active;
    }

    public bool IsHandSelectionHidden()
    {
        return handSelectionUI.Hidden;
    }

    /// <summary>
    /// Matches by CardState reference and focuses the first match; nothing happens when no view
    /// holds that state.
    /// </summary>
    public void FocusCardFromHand(CardState selectedCardState)
    {
        foreach (var cardUI in cardUIs)
        {
            if (cardUI.GetCardState() == selectedCardState)
            {
                selectionBehaviour.FocusCard(cardUI);
                break;
            }
        }
    }

    /// <summary>
    /// The focused view is hidden and the hand relaid only when the hand selection accepts the
    /// card, so the chosen card is then laid out as out of hand.
    /// </summary>
    public void SelectCardFromHand(ICardUI selectedICardUI)
    {
        if (selectedICardUI is CardUI cardUI && handSelectionUI.SelectCard(cardUI))
        {
            HideFocusedCardUI();
            RepositionCards();
        }
    }

    public void DeselectCardFromHand()
    {
        if (handSelectionUI.UnSelectCard() != null)
        {
            RepositionCards();
        }
    }

    /// <summary>
    /// An out-of-range index throws from the list indexer.
    /// </summary>
    public bool IsCardHandSelected(int cardIndex)
    {
        var cardUI = cardUIs[cardIndex];
        return handSelectionUI.CurrentlySelectedCardUI == cardUI;
    }

    private Vector3 GetDrawLocation(DrawSource source)
    {
        switch (source)
        {
            case DrawSource.Consume: return gamescreen.GetConsumePileLocation();
            case DrawSource.Deck: return gamescreen.GetDrawPileLocation();
            case DrawSource.Discard: return gamescreen.GetDiscardPileLocation();
            case DrawSource.Eaten: return gamescreen.GetEatenPileLocation();
            default: return gamescreen.GetDrawPileLocation();
        }
    }

    /// <summary>
    /// Returns null when the pool is empty; the null-conditional calls pass that null on for
    /// DrawCard to report.
    /// </summary>
    private CardUI SpawnCardUI()
    {
        CardUI cardUI = cardPool.SpawnCardUI();
        cardUI?.transform.SetScale(cardUIScale);
        cardUI?.SetUIState(CardUI.CardUIState.Hand);
        cardUI?.ResetEnhanceFX();
        cardUI?.SetCardVisibleAndInteractable(false);
        return cardUI;
    }

    private void DisableCardUI(CardUI cardUI)
    {
        cardUI.SetCardVisibleAndInteractable(false);
    }

    /// <summary>
    /// Out-of-range indices are ignored without logging.
    /// </summary>
    public void UpdateCardUI(int index, CardState cardState)
    {
        if (index < 0 || index >= cardUIs.Count)
        {
            return;
        }

        UpdateCardUI(cardUIs[index], cardState);
    }

    /// <summary>
    /// Walks the card manager's hand and maps each model index to a view index. While a played card
    /// is still in cardUIs but gone from the model, indices at or after the playing index shift up
    /// by one. With 5 views, 4 model cards and index 2 playing, model cards 2 and 3 update views 3
    /// and 4.
    /// </summary>
    public void UpdateAllCardUIs()
    {
        for (int i = 0; i < cardManager.GetHand().Count; i++)
        {
            int uiIndex = i;
            //we need a separate indexing for cards that are piled and used, but not removed from hand
            if (selectionBehaviour.IsPlayingCard() && cardUIs.Count > cardManager.GetHand().Count && i >= selectionBehaviour.GetFocusedOrSelectedCardIndex())
            {
                uiIndex++;
            }
            UpdateCardUI(uiIndex, cardManager.GetHandCard(i));
        }
    }

    public CardSelectionBehaviour GetSelectionBehaviour()
    {
        return selectionBehaviour;
    }

    public UnitAbilitySelectionBehaviour GetUnitAbilitySelectionBehavior()
    {
        return unitAbilitySelectionBehavior;
    }

    public RoomAbilitySelectionBehaviour GetRoomAbilitySelectionBehavior()
    {
        return roomAbilitySelectionBehavior;
    }

    public List<CardUI> GetCardUIList()
    {
        return cardUIs;
    }

    public int GetCardUIsCount()
    {
        return cardUIs.Count;
    }

    public ICardUI GetCardUI(int cardIndex)
    {
        return cardUIs[cardIndex];
    }

    public ICardUI GetCardUIOrDefault(int cardIndex)
    {
        return cardUIs.HasIndex(cardIndex) ? cardUIs[cardIndex] : null;
    }

    public IEnumerable<ICardUI> GetCardsUIs()
    {
        return cardUIs;
    }

    /// <summary>
    /// Without a selection hand state nothing changes. Every card the filter returns true for is
    /// put into that state and disabled as not eligible, so the filter names the cards to exclude.
    /// </summary>
    public void SetIneligibleCardsForDuplicationByFilter(HandSelectionUI.Params parameters)
    {
        if (!parameters.selectionHandState.HasValue)
        {
            return;
        }

        var filterCallback = parameters.filterCallback;
        foreach (var cardUI in cardUIs)
        {
            if (filterCallback(cardUI.GetCardState()))
            {
                cardUI.SetUIState(parameters.selectionHandState.Value);
                cardUI.SetDisabled(CardState.UpgradeDisabledReason.NotEligible);
            }
        }
    }

    public void ApplyCardSelectionEligibilityByFilter(CardUI cardUI)
    {
        handSelectionUI.ApplyCardSelectionEligibilityByFilter(cardUI);
    }

    /// <summary>
    /// Compares by reference through the interface; returns -1 when the view is absent.
    /// </summary>
    public int IndexOfCardUIs(ICardUI cardUI)
    {
        for (int i = 0; i < cardUIs.Count; ++i)
        {
            if (cardUIs[i] == cardUI)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sets Hidden, then removes from the end so each RemoveAt leaves the unvisited indices intact.
    /// DiscardEffect.None despawns each view immediately, and the discarding list is emptied as
    /// well.
    /// </summary>
    public void ClearCards()
    {
        currentHandState = HandState.Hidden;

        for (int i = cardUIs.Count - 1; i >= 0; --i)
        {
            RemoveCard(i, false, false, DiscardEffect.None);
        }
        discardingCards.Clear();
    }

    /// <summary>
    /// Tells all three behaviours that a card effect is starting or ending. The flag is true only
    /// for the behaviour that owns the card kind: unit abilities, room abilities, or ordinary cards
    /// for anything else.
    /// </summary>
    void OnCardEffectResolveChange(bool resolveState, CardState cardState)
    {
        if (resolveState)
        {
            selectionBehaviour.OnPlayingCardBegin(!cardState.IsUnitAbility() && !cardState.IsRoomAbility());
            unitAbilitySelectionBehavior.OnPlayingCardBegin(cardState.IsUnitAbility());
            roomAbilitySelectionBehavior.OnPlayingCardBegin(cardState.IsRoomAbility());
        }
        else
        {
            selectionBehaviour.OnPlayingCardEnd(!cardState.IsUnitAbility() && !cardState.IsRoomAbility());
            unitAbilitySelectionBehavior.OnPlayingCardEnd(cardState.IsUnitAbility());
            roomAbilitySelectionBehavior.OnPlayingCardEnd(cardState.IsRoomAbility());
        }
    }

    public bool ShouldEnableCharacterTooltips()
    {
        return !selectionBehaviour.IsCardSelected() && !unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected();
    }

    /// <summary>
    /// False while any of the three behaviours has a card selected or is playing one.
    /// </summary>
    public bool ShouldCharacterStatsBeInteractable()
    {
        return !(
            selectionBehaviour.GetState() == CommonSelectionBehavior.BehaviorState.Selected || // playing a regular card
            selectionBehaviour.GetState() == CommonSelectionBehavior.BehaviorState.Playing ||
            unitAbilitySelectionBehavior.GetState() == CommonSelectionBehavior.BehaviorState.Selected || // playing a unit ability
            unitAbilitySelectionBehavior.GetState() == CommonSelectionBehavior.BehaviorState.Playing ||
            roomAbilitySelectionBehavior.GetState() == CommonSelectionBehavior.BehaviorState.Selected || // playing a room ability
            roomAbilitySelectionBehavior.GetState() == CommonSelectionBehavior.BehaviorState.Playing
        );
    }

    /// <summary>
    /// The gates run in order. Nothing is handled after combat ends. Nothing is handled while a
    /// card is being played or cards are being added, unless the card behaviour allows focus then.
    /// The hand selection consumes whatever it handles, and a hidden hand selection limits controls
    /// to the whitelist. Then the table handler runs. An unhandled ShowCardPreview with no card
    /// selected opens the details screen for the focused card, and counts as handled even when
    /// there is none.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (scenarioCompleted)
        {
            return false;
        }

        //Allow same room interaction if a room ability is focused, selected, or playing
        if (selectionBehaviour.AllowFocusDuringCardPlay() == false)
        {
            if (selectionBehaviour.IsPlayingCard() || cardManager.isAddingCardsToHand)
            {
                return false;
            }
        }

        if (handSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (handSelectionUI.Active && handSelectionUI.Hidden && !HiddenHandSelectionAllowedControls.Contains((InputManager.Controls)mapping.GetID()))
        {
            return false;
        }

        bool didInput = false;

        // Controls without an entry leave didInput false.
        if (ScreenInputCallbacks.TryGetValue((InputManager.Controls)mapping.GetID(), out var inputDelegate) && inputDelegate != null)
        {
            didInput = inputDelegate(mapping, triggeredUI);
        }

        if (!selectionBehaviour.IsCardSelected() && !didInput && triggeredMappingID == InputManager.Controls.ShowCardPreview)
        {
            CardState currentCardState = selectionBehaviour.GetFocusedOrSelectedCardState();
            if (currentCardState != null)
            {
                screenManager.ShowScreen(ScreenName.CardDetails, (screen) =>
                {
                    if (screen is CardDetailsScreen cardDetailsScreen)
                    {
                        cardDetailsScreen.ShowCard(currentCardState, cardStatistics, monsterManager, heroManager, relicManager, cardArtPool);
                    }
                });
            }

            didInput = true;
        }

        return didInput;
    }

    /// <summary>
    /// Pressing the number of the selected card plays it against whatever is under the pointer, or
    /// under the keyboard target in navigation mode. Otherwise the number selects that card, unless
    /// an ability is selected. The mapping and triggeredUI arguments are not read, so PlayCard can
    /// pass nulls, and the input is always reported as consumed.
    /// </summary>
    private bool InputNumber(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, int number)
    {
        if (selectionBehaviour.IsCardSelected() && selectionBehaviour.IsFocusedOrSelectedCard(number))
        {
            // If we're using navigation, use the card's targeting position
            Vector3 mouseInputLocation = Input.mousePosition;
            Vector3? targetPos = selectionBehaviour.GetKeyboardSelectedTargetScreenPos();
            if (InputManager.Inst.currentInputModeUsesNavigation && targetPos.HasValue)
            {
                mouseInputLocation = targetPos.Value;
            }
            TryGetTriggeredItems(CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(mouseInputLocation, false), out CardUI _, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay _);
            selectionBehaviour.PlayCard(triggeredSpawnPointUI, triggeredRoom);
        }
        else if (!unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected())
        {
            selectionBehaviour.SelectCard(number, true, true);
        }

        return true;
    }

    /// <summary>
    /// A selected unit ability takes the target move first, then a selected room ability. Otherwise
    /// the card target moves one step left, and the input is always consumed.
    /// </summary>
    private bool InputLeft(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        if (unitAbilitySelectionBehavior.IsCardSelected())
        {
            unitAbilitySelectionBehavior.MoveTargetWithKeyboard(-1);
        }
        else if (roomAbilitySelectionBehavior.IsCardSelected())
        {
            roomAbilitySelectionBehavior.MoveTargetWithKeyboard(-1);
        }
        else
        {
            ShiftSelectedRoomTargetCardLeft();
        }
        return true;
    }

    /// <summary>
    /// Checked in order. With nothing selected and a room attachment active, the attachment is
    /// selected. With an open hand selection whose confirm button is showing, that button is
    /// selected. Otherwise only a selected card can consume Up, by moving its room target.
    /// </summary>
    private bool InputUp(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        //Select room attachment from hand
        if (handSelectionUI.Active == false &&
            unitAbilitySelectionBehavior.IsCardSelected() == false &&
            roomAbilitySelectionBehavior.IsCardSelected() == false &&
            selectionBehaviour.IsCardSelected() == false &&
            selectionBehaviour.RoomAttachmentIsActive())
        {
            selectionBehaviour.SelectTrainRoomAttachment();
            return true;
        }

        var confirmButton = handSelectionUI.GetConfirmButton();
        if (confirmButton != null && confirmButton.gameObject.activeInHierarchy && handSelectionUI.Active)
        {
            confirmButton.Select();
            return true;
        }

        return selectionBehaviour.IsCardSelected() && ShiftSelectedRoomTargetCardUp();
    }

    /// <summary>
    /// Mirror of InputLeft with a step of +1.
    /// </summary>
    private bool InputRight(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        if (unitAbilitySelectionBehavior.IsCardSelected())
        {
            unitAbilitySelectionBehavior.MoveTargetWithKeyboard(1);
        }
        else if (roomAbilitySelectionBehavior.IsCardSelected())
        {
            roomAbilitySelectionBehavior.MoveTargetWithKeyboard(1);
        }
        else
        {
            ShiftSelectedRoomTargetCardRight();
        }
        return true;
    }

    /// <summary>
    /// A focused card is lowered, and a viewed room attachment hands navigation back to the tower.
    /// A selected card moves its room target down. Anything else leaves Down unconsumed.
    /// </summary>
    private bool InputDown(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        if (selectionBehaviour.IsCardFocused())
        {
            ShiftFocusedCardDown();
            return true;
        }
        else if (selectionBehaviour.IsViewingTrainRoomAttachment())
        {
            gamescreen.MoveNavigationToTower();
            return true;
        }
        return selectionBehaviour.IsCardSelected() && ShiftSelectedRoomTargetCardDown();
    }

    /// <summary>
    /// Held repeats are swallowed without acting, so one press submits once. Otherwise the first
    /// match picks the behaviour that submits: card selected or card selection mode, a selected
    /// unit ability, a focused or selected room ability, or view-characters mode with a keyboard
    /// target. The card behaviour is the fallback.
    /// </summary>
    private bool InputSubmit(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        if (!mapping.IsNotHeld())
        {
            return true;
        }

        // Need to check if in card selection mode, so that Unit abilities are valid targets
        if (selectionBehaviour.IsCardSelected() || currentHandState == HandState.CardSelection)
        {
            selectionBehaviour.HandleSubmit();
        }
        else if (unitAbilitySelectionBehavior.IsCardSelected())
        {
            unitAbilitySelectionBehavior.HandleSubmit();
        }
        else if (roomAbilitySelectionBehavior.IsCardFocusedOrSelected())
        {
            roomAbilitySelectionBehavior.HandleSubmit();
        }
        // Special handling for Crumble Down to treat the spawn points as valid targets, even in view character mode
        else if (selectionBehaviour.IsInViewCharactersMode() && selectionBehaviour.HasKeyboardSelectedTarget())
        {
            unitAbilitySelectionBehavior.HandleSubmit();
        }
        else
        {
            selectionBehaviour.HandleSubmit();
        }
        return true;
    }

    /// <summary>
    /// Public with defaulted arguments so it can be called outside input handling. Each behaviour
    /// that has a selection clears it, and the card behaviour also refocuses its default card.
    /// Returns whether anything was cleared.
    /// </summary>
    public bool InputDeselect(CoreInputControlMapping mapping = null, IGameUIComponent triggeredUI = null)
    {
        bool didInput = false;

        if (selectionBehaviour != null && selectionBehaviour.IsCardSelected())
        {
            selectionBehaviour.UnFocusCard();
            selectionBehaviour.FocusDefaultCard(false);
            didInput = true;
        }

        if (unitAbilitySelectionBehavior != null && unitAbilitySelectionBehavior.IsCardSelected())
        {
            unitAbilitySelectionBehavior.DeselectAbility();
            didInput = true;
        }

        if (roomAbilitySelectionBehavior != null && roomAbilitySelectionBehavior.IsCardSelected())
        {
            roomAbilitySelectionBehavior.DeselectAbility();
            didInput = true;
        }

        return didInput;
    }

    private bool InputPointerEnter(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        // Any input type other than None is treated as mouse input. Mouse enter and exit events
        // are dropped while a navigation input mode is active.
        bool isMouseInput = mapping.inputTypeID != InputType.None;
        if (isMouseInput && InputManager.Inst.currentInputModeUsesNavigation)
            return false;

        // Forwards to the card and unit behaviours only outside navigation mode, but always to the
        // room behaviour.
        TryGetTriggeredItems(triggeredUI, out CardUI triggeredCardUI, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay triggeredRoomAttachment);

        if (!InputManager.Inst.currentInputModeUsesNavigation)
        {
            selectionBehaviour.OnPointerEnter(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);
            unitAbilitySelectionBehavior.OnPointerEnter(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);
        }
        roomAbilitySelectionBehavior.OnPointerEnter(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);

        // Only non-mouse input can put the tower into view-characters mode from here.
        if (!isMouseInput)
        {
            OnTowerSelected(triggeredUI, true);
        }

        // Hovering focuses the card unless one is selected or the left button is held, which keeps
        // a drag from refocusing.
        if (!selectionBehaviour.IsCardSelected() && !Input.GetMouseButton(0))
        {
            selectionBehaviour.FocusCard(triggeredCardUI);
        }

        return true;
    }

    /// <summary>
    /// Drops mouse exits in navigation mode and non-mouse exits outside it, then forwards the same
    /// way as InputPointerEnter. The hovered card loses focus only if it is the focused one,
    /// nothing is selected and the left button is up.
    /// </summary>
    private bool InputPointerExit(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        bool isMouseInput = mapping.inputTypeID != InputType.None;
        if (isMouseInput && InputManager.Inst.currentInputModeUsesNavigation)
            return false;
        else if (!isMouseInput && !InputManager.Inst.currentInputModeUsesNavigation)
            return false;

        TryGetTriggeredItems(triggeredUI, out CardUI triggeredCardUI, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay triggeredRoomAttachment);

        if (!InputManager.Inst.currentInputModeUsesNavigation)
        {
            selectionBehaviour.OnPointerExit(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);
            unitAbilitySelectionBehavior.OnPointerExit(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);
        }
        roomAbilitySelectionBehavior.OnPointerExit(triggeredRoom, triggeredCardUI, triggeredSpawnPointUI, triggeredRoomAttachment);

        OnTowerSelected(triggeredUI, false);

        if (!selectionBehaviour.IsCardSelected() && selectionBehaviour.IsFocusedOrSelectedCard(triggeredCardUI) && !Input.GetMouseButton(0))
        {
            selectionBehaviour.UnFocusCard();
        }

        return true;
    }

    /// <summary>
    /// Starting a drag on a card selects it when nothing of any kind is selected, and marks the
    /// drag in isCardFocused.
    /// </summary>
    private bool InputDragBegin(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        TryGetTriggeredItems(triggeredUI, out CardUI triggeredCardUI, out RoomState _, out SpawnPointUI _, out TrainRoomAttachmentDisplay _);

        if (triggeredCardUI != null && !selectionBehaviour.IsCardSelected() && !unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected())
        {
            selectionBehaviour.SelectCard(triggeredCardUI, true, false);
            isCardFocused = true;
            isCardSelected = false;
        }
        return true;
    }

    /// <summary>
    /// A drop back onto the card itself set isCardSelected, so this drag end is consumed. A
    /// selected card dragged out of the hand is played as a drop, and one still inside loses focus.
    /// Then any card under the pointer is focused, unless an ability is selected.
    /// </summary>
    private bool InputDragEnd(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        if (isCardSelected)
        {
            isCardSelected = false;
            return true;
        }
        else if (selectionBehaviour.IsCardSelected())
        {
            if (selectionBehaviour.IsCardOutOfHand())
            {
                InputDragDroppedOn(mapping, triggeredUI);
                return true;
            }
            else
            {
                selectionBehaviour.UnFocusCard();
            }
        }
        isCardFocused = false;

        // EndDrag only doesn't give us the right point if we click on a card, drag it around, and release on the same card (not as a drop)
        CardUI targetedCard = CoreInput.GetUIComponentAtScreenPos<CardUI>(Input.mousePosition, false);
        if (targetedCard != null && !unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected())
        {
            selectionBehaviour.FocusCard(targetedCard);
        }

        return true;
    }

    /// <summary>
    /// A selected card dropped back on the focused view stays selected and marks the next drag end
    /// to be swallowed. Any other drop plays the card on the spawn point or room under the pointer.
    /// </summary>
    private bool InputDragDroppedOn(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        TryGetTriggeredItems(triggeredUI, out CardUI triggeredCardUI, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay _);

        isCardFocused = false;

        if (selectionBehaviour.IsCardSelected())
        {
            if (!selectionBehaviour.IsCardOutOfHand() && triggeredCardUI != null && focusedCardUI != null && triggeredCardUI == focusedCardUI)
            {
                // Ignore dragging card back into itself
                isCardSelected = true;
                return true;
            }

            // EndDrag sometimes doesn't dispatch this, so we'll do it here, just in case.
            selectionBehaviour.PlayCard(triggeredSpawnPointUI, triggeredRoom);
        }

        return true;
    }

    /// <summary>
    /// Both drag flags are reset first. A click after a drag begun on a card, when the card
    /// behaviour no longer holds a focus or selection and card selection mode is off, is handled
    /// like a click on nothing: all three behaviours drop their selection. Otherwise a clicked card
    /// is selected when no card is selected and no ability is selected, or when card selection mode
    /// is on. Any other clicked item goes to whichever behaviour has a selection or focus.
    /// </summary>
    private bool InputClicked(CoreInputControlMapping mapping, IGameUIComponent triggeredUI)
    {
        bool isDragging = !selectionBehaviour.IsCardFocusedOrSelected() && isCardFocused && currentHandState != HandState.CardSelection;
        isCardSelected = false;
        isCardFocused = false;
        if (triggeredUI != null && !isDragging)
        {
            TryGetTriggeredItems(triggeredUI, out CardUI triggeredCardUI, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay triggeredRoomAttachment);

            CharacterState triggeredCharacterState = GameObjectUtil.OrNull(triggeredSpawnPointUI)?.GetParentSpawnPoint().GetCharacterState();

            // Card selection mode lets a clicked card be selected even while an ability is
            // selected.
            if (triggeredCardUI != null && !selectionBehaviour.IsCardSelected() && ((!unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected()) || currentHandState == HandState.CardSelection))
            {
                selectionBehaviour.SelectCard(triggeredCardUI, true, false);
            }
            else
            {
                if (selectionBehaviour.IsCardSelected())
                {
                    if (!focusedCardUI.ShouldUseTargetingSpline() && !selectionBehaviour.IsCardOutOfHand())
                    {
                        selectionBehaviour.UnFocusCard();
                    }
                    else if (!selectionBehaviour.PlayCard(triggeredSpawnPointUI, triggeredRoom) && !selectionBehaviour.IsFocusedOrSelectedCard(triggeredCardUI))
                    {
                        // Reached when the play was refused and the click was not on the focused
                        // card, so focus moves to the clicked card.
                        selectionBehaviour.FocusCard(triggeredCardUI);
                    }
                }
                else if (roomAbilitySelectionBehavior.IsCardSelected())
                {
                    roomAbilitySelectionBehavior.PlayCard(triggeredSpawnPointUI, triggeredRoom);
                }
                else if (triggeredRoomAttachment != null && roomAbilitySelectionBehavior.IsCardFocusedOrSelected())
                {
                    // A click on a room attachment while a room ability is focused selects ability
                    // 0 and plays it at once if it needs no targeting spline. The unit ability
                    // branch below does the same for a clicked character.
                    roomAbilitySelectionBehavior.SelectCard(0, true, false);
                    if (!roomAbilitySelectionBehavior.ShouldUseTargetingSpline())
                    {
                        roomAbilitySelectionBehavior.PlayCard(null, triggeredRoom);
                    }
                }
                else if (unitAbilitySelectionBehavior.IsCardSelected())
                {
                    unitAbilitySelectionBehavior.PlayCard(triggeredSpawnPointUI, triggeredRoom);
                }
                else if (triggeredCharacterState != null && unitAbilitySelectionBehavior.IsCardFocusedOrSelected())
                {
                    unitAbilitySelectionBehavior.SelectCard(0, true, false);
                    if (!unitAbilitySelectionBehavior.ShouldUseTargetingSpline())
                    {
                        unitAbilitySelectionBehavior.PlayCard(triggeredSpawnPointUI, triggeredRoom);
                    }
                }
            }
        }
        else
        {
            selectionBehaviour.UnFocusCard();
            unitAbilitySelectionBehavior.UnSelectCard();
            roomAbilitySelectionBehavior.UnSelectCard();
        }

        return true;
    }

    /// <summary>
    /// Acts only on the tower selectable. Entering is honoured only in navigation mode and only
    /// with nothing selected; leaving exits view-characters mode whatever the input mode.
    /// </summary>
    public void OnTowerSelected(IGameUIComponent triggeredUI, bool enter)
    {
        if (triggeredUI == null || !triggeredUI.IsGameUIComponent(selectionBehaviour.TowerSelectable)) return;

        //Don't set tower interactions w/ mouse if not allowed
        if (enter && !InputManager.Inst.currentInputModeUsesNavigation) return;

        if (enter && !selectionBehaviour.IsCardSelected() && !unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected())
        {
            selectionBehaviour.EnterViewCharactersMode();
        }
        else if(!enter && IsInViewCharactersMode())
        {
            selectionBehaviour.ExitViewCharactersMode();
        }
    }

    /// <summary>
    /// A selected room ability owns the room visuals, then a selected unit ability, then the card
    /// behaviour; the query is true only for that owner.
    /// </summary>
    public bool HasControlOfRoomVisuals(CommonSelectionBehavior selectionBehaviourQuery)
    {
        CommonSelectionBehavior selectionBehaviourMain = !unitAbilitySelectionBehavior.IsCardSelected() ? selectionBehaviour : unitAbilitySelectionBehavior;
        CommonSelectionBehavior selectionBehaviourOnScreen = roomAbilitySelectionBehavior.IsCardSelected() ? roomAbilitySelectionBehavior : selectionBehaviourMain;
        return selectionBehaviourOnScreen == selectionBehaviourQuery;
    }

    public bool IsInViewCharactersMode()
    {
        return selectionBehaviour.IsInViewCharactersMode();
    }

    public void RequestExitViewCharactersMode()
    {
        if (selectionBehaviour.IsInViewCharactersMode())
        {
            selectionBehaviour.ExitViewCharactersMode();
        }
    }

    /// <summary>
    /// Ignored while any behaviour has a selection.
    /// </summary>
    public void RequestViewCharacter(CharacterState characterStateToView)
    {
        if (!selectionBehaviour.IsCardSelected() && !unitAbilitySelectionBehavior.IsCardSelected() && !roomAbilitySelectionBehavior.IsCardSelected())
        {
            selectionBehaviour.EnterViewCharactersMode();
            selectionBehaviour.SetViewCharacter(characterStateToView);
        }
    }

    // Return the world position of the keyboard selected target of the active card or unit (does not ray cast).
    public Vector3? GetKeyboardSelectedTargetWorldPos()
    {
        if (roomAbilitySelectionBehavior.IsCardSelected())
        {
            return roomAbilitySelectionBehavior.GetKeyboardSelectedTargetWorldPos();
        }
        return unitAbilitySelectionBehavior.IsCardSelected()
            ? unitAbilitySelectionBehavior.GetKeyboardSelectedTargetWorldPos()
            : selectionBehaviour.GetKeyboardSelectedTargetWorldPos();
    }

    public bool IsSelectingTargetWithMouse()
    {
        return selectionBehaviour.IsSelectingTargetWithMouse()
            || unitAbilitySelectionBehavior.IsSelectingTargetWithMouse()
            || roomAbilitySelectionBehavior.IsSelectingTargetWithMouse();
    }

    /// <summary>
    /// Replays a card play through the keyboard path with 0.1 s pauses: select the room, press the
    /// card's number, move the target from its default to dropLocation, then submit. Each step
    /// checks its result and stops silently when the game state no longer matches. successCallback
    /// runs only when the final submit succeeds, and input is forced to keyboard mode so navigation
    /// targets are used.
    /// </summary>
    public IEnumerator PlayCard(int cardIndex, int roomIndex, SpawnPoint dropLocation, System.Action successCallback)
    {
        float delaySecs = 0.1f;

        InputManager.Inst.ForceInputDeviceMode(InputDeviceType.Keyboard);

        if (roomManager.GetSelectedRoom() != roomIndex)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex, false);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        // user messed with things, break out
        if (roomManager.GetSelectedRoom() != roomIndex)
        {
            yield break;
        }

        InputNumber(null, null, cardIndex);
        yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

        // A second press runs only if the first left the card unselected, since pressing a
        // selected card's number would play it.
        if (!selectionBehaviour.IsCardSelected() || !selectionBehaviour.IsFocusedOrSelectedCard(cardIndex))
        {
            InputNumber(null, null, cardIndex);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        if (!selectionBehaviour.IsCardSelected() || !selectionBehaviour.IsFocusedOrSelectedCard(cardIndex))
        {
            yield break; // something went wrong, bail early
        }

        // We sometimes end up in this loop after a room is destroyed, need to break out
        if (dropLocation != null)
        {
            // The move is a step count from the default target, and a target that cannot be
            // reached ends the replay.
            if (!selectionBehaviour.TryGetIncrToTarget(dropLocation, out int dropLocationDeltaFromDefault))
            {
                yield break;
            }
            else
            {
                selectionBehaviour.MoveTargetWithKeyboard(dropLocationDeltaFromDefault);
                yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
            }
        }

        selectionBehaviour.UpdateKeyboardNavSplinePointer(false);

        if (selectionBehaviour.HandleSubmit())
        {
            successCallback();
        }
    }

    /// <summary>
    /// Replays a unit ability the way a keyboard player would reach it. It clears all selections,
    /// selects the ability's room, moves navigation to the tower, enters view-characters mode,
    /// steps to the ability's spawn point and submits to select it. If there is a target, it then
    /// selects the target's room, steps to the target and submits. Each stage waits 0.1 s and stops
    /// quietly when the expected state is missing.
    /// </summary>
    public IEnumerator PlayAbility(SpawnPointUI spawnPointUIAbility, SpawnPoint spawnPointTarget, System.Action successCallback)
    {
        Log.Assert(spawnPointUIAbility != null, LogGroups.UI);

        float delaySecs = 0.1f;

        InputManager.Inst.ForceInputDeviceMode(InputDeviceType.Keyboard);

        // Remove player submitted card as we don't allow simultaneous actions
        selectionBehaviour.UnFocusCard();
        unitAbilitySelectionBehavior.UnSelectCard();
        roomAbilitySelectionBehavior.UnSelectCard();

        // Select room with ability
        int abilityRoomIndex = spawnPointUIAbility.GetParentRoom().GetRoomIndex();
        if (roomManager.GetSelectedRoom() != abilityRoomIndex)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(abilityRoomIndex, false);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (roomManager.GetSelectedRoom() != abilityRoomIndex)
            {
                yield break;
            }
        }

        // Focus Tower
        if (!selectionBehaviour.IsNavigatingTower())
        {
            gamescreen.MoveNavigationToTower();

            // cannot navigate to tower, break out
            if (!selectionBehaviour.IsNavigatingTower())
            {
                yield break;
            }
        }

        // View characters
        if (!IsInViewCharactersMode())
        {
            OnTowerSelected(selectionBehaviour.TowerSelectable, true);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (!IsInViewCharactersMode() || !selectionBehaviour.IsNavigatingTower())
            {
                yield break;
            }
        }

        // Move monster to proper room
        if (!selectionBehaviour.TryGetIncrToTarget(spawnPointUIAbility.GetParentSpawnPoint(), out int spawnPointIncr))
        {
            yield break;
        }
        // This moves the card behaviour's character cursor. The check below then needs the unit
        // ability behaviour to report focus on the ability.
        selectionBehaviour.MoveTargetWithKeyboard(spawnPointIncr);
        unitAbilitySelectionBehavior.UpdateKeyboardNavSplinePointer(true);
        yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

        // user changed room unexpectedly, break out
        if (!unitAbilitySelectionBehavior.IsCardFocusedOrSelected())
        {
            yield break;
        }

        // Select the ability
        if (!unitAbilitySelectionBehavior.IsCardSelected())
        {
            unitAbilitySelectionBehavior.HandleSubmit();
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        // unexpected error state
        if (!unitAbilitySelectionBehavior.IsCardSelected())
        {
            yield break;
        }

        // some abilities don't require an additional target
        if (spawnPointTarget == null)
        {
            if (unitAbilitySelectionBehavior.HandleSubmit())
            {
                successCallback();
            }
            yield break;
        }

        int targetRoomIndex = spawnPointTarget.GetRoomOwner().GetRoomIndex();

        // Select room with target
        if (roomManager.GetSelectedRoom() != targetRoomIndex)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(targetRoomIndex, false);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (roomManager.GetSelectedRoom() != targetRoomIndex)
            {
                yield break;
            }
        }

        if (!unitAbilitySelectionBehavior.TryGetIncrToTarget(spawnPointTarget, out int incrToTarget))
        {
            yield break;
        }

        if (incrToTarget != 0)
        {
            unitAbilitySelectionBehavior.MoveTargetWithKeyboard(incrToTarget);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        if (unitAbilitySelectionBehavior.HandleSubmit())
        {
            successCallback();
        }
    }

    /// <summary>
    /// Same stages as PlayAbility, except that the ability is reached through the room attachment
    /// rather than a spawn point, and the target room index is given rather than read from the
    /// target.
    /// </summary>
    public IEnumerator PlayRoomAbility(int roomAbilityIndex, int targetRoomIndex, SpawnPoint spawnPointTarget, System.Action successCallback)
    {
        float delaySecs = 0.1f;

        InputManager.Inst.ForceInputDeviceMode(InputDeviceType.Keyboard);

        // Remove player submitted card as we don't allow simultaneous actions
        selectionBehaviour.UnFocusCard();
        unitAbilitySelectionBehavior.UnSelectCard();
        roomAbilitySelectionBehavior.UnSelectCard();

        // Select room with ability
        if (roomManager.GetSelectedRoom() != roomAbilityIndex)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(roomAbilityIndex, false);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (roomManager.GetSelectedRoom() != roomAbilityIndex)
            {
                yield break;
            }
        }

        // Focus Tower
        if (!selectionBehaviour.IsNavigatingTower())
        {
            gamescreen.MoveNavigationToTower();

            // cannot navigate to tower, break out
            if (!selectionBehaviour.IsNavigatingTower())
            {
                yield break;
            }
        }

        // View characters
        if (!IsInViewCharactersMode())
        {
            OnTowerSelected(selectionBehaviour.TowerSelectable, true);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (!IsInViewCharactersMode() || !selectionBehaviour.IsNavigatingTower())
            {
                yield break;
            }
        }

        // Select trainroom attachment
        if (!selectionBehaviour.RoomAttachmentIsActive())
        {
            yield break;
        }

        selectionBehaviour.SelectTrainRoomAttachment();
        yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

        // user changed room unexpectedly, break out
        if (!roomAbilitySelectionBehavior.IsCardFocusedOrSelected())
        {
            yield break;
        }

        // Select the ability
        if (!roomAbilitySelectionBehavior.IsCardSelected())
        {
            roomAbilitySelectionBehavior.HandleSubmit();
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        // unexpected error state
        if (!roomAbilitySelectionBehavior.IsCardSelected())
        {
            yield break;
        }

        // some abilities don't require an additional target
        if (spawnPointTarget == null)
        {
            if (roomAbilitySelectionBehavior.HandleSubmit())
            {
                successCallback();
            }
            yield break;
        }

        // Select room with target
        if (roomManager.GetSelectedRoom() != targetRoomIndex)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(targetRoomIndex, false);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);

            // user messed with things, break out
            if (roomManager.GetSelectedRoom() != targetRoomIndex)
            {
                yield break;
            }
        }

        if (!roomAbilitySelectionBehavior.TryGetIncrToTarget(spawnPointTarget, out int incrToTarget))
        {
            yield break;
        }

        if (incrToTarget != 0)
        {
            roomAbilitySelectionBehavior.MoveTargetWithKeyboard(incrToTarget);
            yield return ManualCoroutine.WaitForSecondsOrBreak(delaySecs);
        }

        if (roomAbilitySelectionBehavior.HandleSubmit())
        {
            successCallback();
        }
    }

    /// <summary>
    /// Selects the given card in an open hand selection, waits one frame, then keeps trying to
    /// click confirm for up to 2 seconds. An inactive selection, a bad index or a refused selection
    /// ends it at once.
    /// </summary>
    public IEnumerator ReplayHandSelection(int cardIndex)
    {
        if(!IsHandSelectionActive())
        {
            yield break;
        }
        if(cardIndex < 0 || cardIndex >= cardUIs.Count)
        {
            yield break;
        }
        if(!handSelectionUI.SelectCard(cardUIs[cardIndex]))
        {
            yield break;
        }
        yield return null;
        yield return new ManualCoroutine.WaitForSecondsOrCondition(2f, () => ReplayManager.TryClickButton(handSelectionUI.GetConfirmButton()));
    }

    /// <summary>
    /// Same wait-and-click as ReplayHandSelection, on the cancel button, and only while hand
    /// selection is active.
    /// </summary>
    public IEnumerator ReplayHandSelectionDone()
    {
        if (!IsHandSelectionActive())
        {
            yield break;
        }

        yield return new ManualCoroutine.WaitForSecondsOrCondition(2f, () => ReplayManager.TryClickButton(handSelectionUI.GetCancelButton()));
    }

    /// <summary>
    /// The input mode decides between the up and down default, so the resting height is recomputed.
    /// </summary>
    public void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        SetDefaultFocusedCardPosition();
    }

    /// <summary>
    /// The up height depends on UI scale, so the resting height is recomputed here too.
    /// </summary>
    private void OnUIScaleModeChanged(PreferencesManager.UIScaleMode uiScaleMode)
    {
        SetDefaultFocusedCardPosition();
    }

    private void HandleCombatPhaseSignal(CombatManager.Phase newPhase)
    {
        selectionBehaviour.HandleCombatPhaseSignal(newPhase);
    }

    /// <summary>
    /// Focus is dropped whenever the game screen stops being interactable, unless the ignore flag
    /// is set.
    /// </summary>
    private void HandleScreenChangedSignal()
    {
        if (gamescreen != null && !gamescreen.IsInteractable() && !ignoreScreenChangeSignal)
        {
            selectionBehaviour?.UnFocusCard();
        }
    }

    private void HandleBehaviorStateChangedSignal(CommonSelectionBehavior.BehaviorState behaviorState)
    {
        BehaviorStateChangedSignal.Dispatch();
    }

    /// <summary>
    /// When interactivity returns, navigation links are rebuilt before navigation moves back to the
    /// focused card.
    /// </summary>
    public void OnSetScreenInteractable(bool interactable)
    {
        if (interactable)
        {
            navGroup.RefreshNavigation();
            selectionBehaviour?.NavigateToFocusedCard();
        }
    }

    /// <summary>
    /// Blocks further input through scenarioCompleted, drops card selection and focus, and stops
    /// the focused-card and error tweens.
    /// </summary>
    private void HandleCombatFinishedSignal()
    {
        scenarioCompleted = true;
        selectionBehaviour.UnSelectCard();
        selectionBehaviour.UnFocusCard(false);
        KillTweens();
    }

    /// <summary>
    /// Costs and playability depend on the selected room, so the visible focused card is refreshed
    /// after the behaviours learn of the change. A change the player makes while viewing a room
    /// attachment sends navigation back to the tower.
    /// </summary>
    public void RoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode)
    {
        selectionBehaviour.OnRoomChanged(prevSelection, newSelection);
        unitAbilitySelectionBehavior.OnRoomChanged(prevSelection, newSelection);
        roomAbilitySelectionBehavior.OnRoomChanged(prevSelection, newSelection);

        if (mode == RoomState.SelectionMode.Player && selectionBehaviour.IsViewingTrainRoomAttachment())
        {
            gamescreen.MoveNavigationToTower();
        }

        if (focusedCardUI.IsCardVisible() && cardManager.CanSelectCard(selectionBehaviour.GetFocusedOrSelectedCardIndex()) && selectionBehaviour.GetFocusedOrSelectedCardState() != null)
        {
            UpdateCardUI(focusedCardUI, selectionBehaviour.GetFocusedOrSelectedCardState());
            focusedCardUI.UpdateTextContent(selectionBehaviour.GetFocusedOrSelectedCardState(), cardStatistics, false);
        }
    }

    /// <summary>
    /// Hides the hand card at index and shows its state in focusedCardUI, then tweens both to the
    /// card's slot x and to the resting height, plus focusedCardTweenDistance when up. Snapping
    /// first jumps the focused view to the hand card's x and uses a 0.2 s horizontal and a 0.25 s
    /// vertical move. Without it, both moves take 0.25 × 0.5 = 0.125 s. The index is checked
    /// against the card manager's hand, not against cardUIs.
    /// </summary>
    public void ShowFocusedCardUI(int index, bool snapFocus = true)
    {
        if (index < 0 || index >= cardManager.GetNumCardsInHand())
        {
            return;
        }

        bool snapCardOnSelect = snapFocus || !InputManager.Inst.currentInputModeUsesNavigation;

        focusedCardState = cardManager.GetHandCard(index);

        Vector3 targetPosition = CalculateCardPosition(GetNumCardsInHand(), GetAdjustedIndex(index));

        if (snapCardOnSelect)
        {
            // Snapping puts the focused view above the hand card, so the slide starts from it.
            focusedCardUI.transform.localPosition = new Vector3(cardUIs[index].transform.localPosition.x, focusedCardCurrentPosition.y, focusedCardCurrentPosition.z);
        }

        focusedCardUI.ApplyStateToUI(focusedCardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(focusedCardState), true, false, cardArtPool: cardArtPool, cardEdgeVfxPool: cardEdgeVfxPool);
        focusedCardUI.SetCardVisible(true);
        UpdateCardUI(focusedCardUI, focusedCardState);

        // The hand card's UI state is copied, so an ineligible card also looks ineligible when
        // focused.
        CardUI.CardUIState cardUIState = cardUIs[index].GetUIState();
        focusedCardUI.SetUIState(cardUIState);
        if (cardUIState == CardUI.CardUIState.Ineligible)
        {
            focusedCardUI.SetDisabled(CardState.UpgradeDisabledReason.NotEligible);
        }

        if (hiddenCardUI != null)
        {
            Log.Warning(LogGroups.Gameplay, "A previous hidden card has not been set to visible, but a new card is being selected.");
        }
        hiddenCardUI = cardUIs[index];
        hiddenCardIndex = index;
        // The hand card stays hit-testable while invisible, so pointer exits and clicks still
        // reach it under the focused view.
        hiddenCardUI.SetCardVisible(false);
        hiddenCardUI.EnableHandInteractivity(true);

        // Neighbours spread first; then the hidden card is moved to the focused view's pose so it
        // tweens along with it below.
        RepositionCards(updateText: false);
        PositionCardAsFocused(hiddenCardUI);

        float horizontalDuration = focusedCardHorizontalTweenDuration;
        float durationModifier = 1f;
        if (!snapCardOnSelect)
        {
            horizontalDuration = focusedCardTweenDuration;
            durationModifier = 0.5f;
        }

        float yDelta = IsFocusedCardUp() ? focusedCardTweenDistance : 0f;

        focusedCardPositionSequence?.Kill();
        focusedCardPositionSequence = DOTween.Sequence();
        focusedCardPositionSequence.Insert(0f, focusedCardUI.transform.DOLocalMoveX(targetPosition.x, horizontalDuration * durationModifier));
        focusedCardPositionSequence.Insert(0f, focusedCardUI.transform.DOLocalMoveY(focusedCardCurrentPosition.y + yDelta, focusedCardTweenDuration * durationModifier));
        focusedCardPositionSequence.Insert(0f, hiddenCardUI.transform.DOLocalMoveX(targetPosition.x, horizontalDuration * durationModifier));
        focusedCardPositionSequence.Insert(0f, hiddenCardUI.transform.DOLocalMoveY(focusedCardCurrentPosition.y + yDelta, focusedCardTweenDuration * durationModifier));

        // A quick pulse up to focusScale and back, each half taking a quarter of the move time,
        // which is 0.0625 s with the defaults when snapping.
        Sequence scaleSequence = DOTween.Sequence();
        float pingPongScaleDuration = focusedCardTweenDuration * durationModifier;
        scaleSequence.Append(focusedCardUI.GetCanvas().transform.DOScale(focusedCardUI.focusScale, pingPongScaleDuration / 4f));
        scaleSequence.Append(focusedCardUI.GetCanvas().transform.DOScale(1f, pingPongScaleDuration / 4f));
        focusedCardPositionSequence.Insert(0f, scaleSequence);

        // Tooltips start only in the up position; ShiftFocusedCardUp starts them when the card is
        // raised later.
        if (IsFocusedCardUp())
        {
            showFocusedCardTooltipsCoroutine = StartCoroutine(ShowFocusedCardTooltips(focusedCardState));
        }
    }

    /// <summary>
    /// Only while a card is selected: shows externalCardState in the focused view and queues its
    /// refresh.
    /// </summary>
    public void ApplyStateToSelectedCardUI(CardState externalCardState)
    {
        if (selectionBehaviour.IsCardSelected())
        {
            focusedCardUI.ApplyStateToUI(externalCardState, cardStatistics, monsterManager, heroManager, relicManager, saveManager, saveManager.GetMastery(focusedCardState), true, false, cardArtPool: cardArtPool, cardEdgeVfxPool: cardEdgeVfxPool);
            UpdateCardUI(focusedCardUI, focusedCardState);
        }
    }

    /// <summary>
    /// Down only in navigation mode with the down preference set, otherwise up; skipped entirely
    /// while the ignore flag is set.
    /// </summary>
    public void SetDefaultFocusedCardPosition()
    {
        if (ignoreScreenChangeSignal)
            return;

        if (InputManager.Inst.currentInputModeUsesNavigation && PreferencesManager.IsCurrentDefaultFocusedCardPositionDown)
        {
            focusedCardCurrentPosition.y = GetDefaultYDownPosition();
        }
        else
        {
            focusedCardCurrentPosition.y = GetDefaultYUpPosition();
        }
    }

    /// <summary>
    /// With a scene Y of 0 and the default amount this is -100.
    /// </summary>
    private float GetDefaultYDownPosition()
    {
        return focusedCardInitialPosition.y - shiftFocusedCardDownAmount;
    }

    /// <summary>
    /// With a scene Y of 0 this is -25 in the default UI scale and 0 in the large one.
    /// </summary>
    private float GetDefaultYUpPosition()
    {
        float uiScaleOffset = PreferencesManager.Instance.UseLargeUIScale() ? 0f : yPositionDefaultUIScaleOffset;
        return focusedCardInitialPosition.y + uiScaleOffset;
    }

    /// <summary>
    /// Stores the down preference, tweens the card to the down height without the raise distance,
    /// records that height and stops any pending tooltips.
    /// </summary>
    public void ShiftFocusedCardDown()
    {
        PreferencesManager.IsCurrentDefaultFocusedCardPositionDown = true;

        focusedCardPositionSequence?.Kill();

        focusedCardPositionSequence = DOTween.Sequence();
        focusedCardPositionSequence.Append(focusedCardUI.transform.DOLocalMoveY(GetDefaultYDownPosition(), shiftFocusedCardDownDuration));

        focusedCardCurrentPosition.y = GetDefaultYDownPosition();

        HideFocusedCardTooltips();
    }

    /// <summary>
    /// Exact comparison holds because, once SetDefaultFocusedCardPosition has run, y is only ever
    /// set from the two default-height helpers.
    /// </summary>
    public bool IsFocusedCardUp()
    {
        return focusedCardCurrentPosition.y == GetDefaultYUpPosition();
    }

    /// <summary>
    /// Stores the up preference and tweens to the up height plus the raise distance, while
    /// recording the height without it, which matches ShowFocusedCardUI.
    /// </summary>
    public void ShiftFocusedCardUp()
    {
        PreferencesManager.IsCurrentDefaultFocusedCardPositionDown = false;

        focusedCardPositionSequence?.Kill();

        focusedCardPositionSequence = DOTween.Sequence();
        focusedCardPositionSequence.Append(focusedCardUI.transform.DOLocalMoveY(GetDefaultYUpPosition() + focusedCardTweenDistance, shiftFocusedCardUpDuration));

        focusedCardCurrentPosition.y = GetDefaultYUpPosition();

        // back up the card
        if (focusedCardState != null)
            showFocusedCardTooltipsCoroutine = StartCoroutine(ShowFocusedCardTooltips(focusedCardState));
    }

    public bool IsRoomTargetCardSelected()
    {
        return selectionBehaviour.IsCardTargetingRoom();
    }

    /// <summary>
    /// Also switches all three behaviours' ignore-mouse mode and suspends
    /// SetDefaultFocusedCardPosition.
    /// </summary>
    public void SetIgnoreScreenChangeSignal(bool value)
    {
        ignoreScreenChangeSignal = value;
        selectionBehaviour.SetIgnoreMouseMode(value);
        unitAbilitySelectionBehavior.SetIgnoreMouseMode(value);
        roomAbilitySelectionBehavior.SetIgnoreMouseMode(value);
    }

    public RoomTargetPos GetRoomTargetPos()
    {
        return (RoomTargetPos)selectionBehaviour.GetKeyboardSelectedTarget();
    }

    public bool ShiftSelectedRoomTargetCardUp()
    {
        return selectionBehaviour.MoveRoomTargetUpWithKeyboard();
    }

    public bool ShiftSelectedRoomTargetCardDown()
    {
        return selectionBehaviour.MoveRoomTargetDownWithKeyboard();
    }

    public bool ShiftSelectedRoomTargetCardLeft()
    {
        return selectionBehaviour.MoveTargetWithKeyboard(-1);
    }

    public bool ShiftSelectedRoomTargetCardRight()
    {
        return selectionBehaviour.MoveTargetWithKeyboard(1);
    }

    /// <summary>
    /// Measures where the focused card sits when raised from its scene height. The tween is killed,
    /// the card is moved to that height for the reads, then put back. The killed tween is not
    /// restarted, so the card stays where it was when this was called.
    /// </summary>
    public void GetUnshiftedFocusedCardPosition(out Vector3 cardPosition, out Vector3 splineOriginPosition)
    {
        focusedCardPositionSequence?.Kill();

        Vector3 currentPosition = focusedCardUI.transform.localPosition;

        GameObjectUtil.SetLocalPosition(focusedCardUI.transform, float.NaN, focusedCardInitialPosition.y + focusedCardTweenDistance, float.NaN);
        cardPosition = focusedCardUI.transform.position;
        splineOriginPosition = focusedCardUI.GetTargetingSplineOriginPosition();

        focusedCardUI.transform.localPosition = currentPosition;
    }

    /// <summary>
    /// Defers the refresh to end of frame; the closure reads the text and highlight flags from the
    /// card when it runs, not the ones passed here. When the state is the focused one, the focused
    /// view gets the same deferred refresh. A null view or state is logged and ignored.
    /// </summary>
    public void UpdateCardUI(ICardUI cardUIIface, CardState cardState, bool updateText = true, bool updateHighlight = true)
    {
        if (cardUIIface == null || cardState == null)
        {
            Log.Error(LogGroups.Gameplay, $"Trying to update CardUI [{cardUIIface}] in hand with CardState [{cardState}].");
            return;
        }

        if (!TryCastCardUI(cardUIIface, out CardUI cardUI))
            return;

        cardUI.SetUpdateAtEndOfFrame(new CardUI.UpdateEndOfFrame
        {
            updateFn = () => UpdateCardUIAtEndOfFrame(cardUI, cardState, cardUI.GetUpdateEndOfFrame().updateText, cardUI.GetUpdateEndOfFrame().updateHighlight),
            updateText = updateText,
            updateHighlight = updateHighlight
        });

        if (focusedCardState != null && cardState == focusedCardState)
        {
            focusedCardUI.SetUpdateAtEndOfFrame(new CardUI.UpdateEndOfFrame
            {
                updateFn = () =>
                {
                    if (focusedCardState != null && focusedCardUI != null)
                    {
                        UpdateCardUIAtEndOfFrame(focusedCardUI, focusedCardState, focusedCardUI.GetUpdateEndOfFrame().updateText, focusedCardUI.GetUpdateEndOfFrame().updateHighlight);
                    }
                },
                updateText = updateText,
                updateHighlight = updateHighlight
            });
        }
    }

    /// <summary>
    /// A null input returns false without logging; any other non-CardUI implementation is logged
    /// unless expectSuccess is false.
    /// </summary>
    private bool TryCastCardUI(ICardUI cardUIIface, out CardUI cardUI, bool expectSuccess = true)
    {
        cardUI = cardUIIface as CardUI;
        bool isValid = cardUI != null;

        if (expectSuccess && !isValid && cardUIIface != null)
        {
            Log.Error(LogGroups.Engine, "HandUI cast CardUI failed: " + cardUIIface.GetType().Name);
        }

        return isValid;
    }

    /// <summary>
    /// Refreshes cost and text, the selected flag and the edge highlight of one view against the
    /// selected room, using room 0 when no index comes back.
    /// </summary>
    private void UpdateCardUIAtEndOfFrame(CardUI cardUI, CardState cardState, bool updateText, bool updateHighlight)
    {
        int? selectedRoomIndex = roomManager?.GetSelectedRoom();

        RoomState selectedRoom = roomManager?.GetRoom(selectedRoomIndex?? 0);

        if (updateText)
        {
            if (playerManager != null)
            {
                cardUI.UpdateCostLabel(cardState, relicManager, cardState.IsAffordable(playerManager.GetEnergy(), cardStatistics, monsterManager, relicManager, selectedRoom), cardState.GetCost(cardStatistics, monsterManager, relicManager, selectedRoom));
            }
            else
            {
                    Log.Error(LogGroups.Gameplay, "Can't updateCostLabel on CardUI in hand because playerManager is null.");
            }
            cardUI.UpdateTextContent(cardState, cardStatistics, false);
        }

        // This local shadows the field. The focused view counts as selected while it is visible,
        // in addition to the card the behaviour marks.
        bool isCardSelected = selectionBehaviour.IsFocusedOrSelectedCard(cardUI)
            || (cardUI == focusedCardUI && focusedCardUI.IsCardVisible());

        cardUI.SetIsSelected(isCardSelected);

        if (updateHighlight)
        {
            // Castable needs every condition: not a champion card, not triggering on unplayed, an
            // enabled selected room, being the selected card when one is selected, no card being
            // played, and passing IsPlayableAndAffectsState.
            bool overrideStatus = false;
            bool highlight = !cardState.IsChampionCard();
            highlight = highlight && !cardState.TriggersOnUnplayed();
            highlight = highlight && selectedRoom != null && selectedRoom.IsRoomEnabled();
            highlight = highlight && (selectionBehaviour.IsCardSelected() ? isCardSelected : true);
            highlight = highlight && !selectionBehaviour.IsPlayingCard();

            highlight = highlight && CardUI.IsPlayableAndAffectsState(cardState, roomManager, cardManager, combatManager);

            CardUI.EdgeHighlight edgeHighlight = CardUI.EdgeHighlight.Off;
            // In card selection mode the hand selection decides instead: selectable cards are
            // castable, and when the selection is not showing the override flag is passed.
            if (currentHandState == HandState.CardSelection)
            {
                // Hide the highlight if mouse is hovering over disabled foreground due to "CardUpgradeQuantityType.SameCard" condition check
                if (handSelectionUI.IsShowing() && handSelectionUI.CanSelectCard(cardUI))
                {
                    edgeHighlight = CardUI.EdgeHighlight.Castable;
                }
                else if (!handSelectionUI.IsShowing())
                {
                    overrideStatus = true;
                }
            }
            else if (highlight)
            {
                edgeHighlight = CardUI.EdgeHighlight.Castable;
                if (cardUI == focusedCardUI && focusedCardUI.IsCardVisible() && selectionBehaviour.IsCardSelected())
                {
                    edgeHighlight = CardUI.EdgeHighlight.Selected;
                }
            }

            // A castable card whose moon-phase upgrade trait asks for it gets the moon-phase
            // highlight; the traits come from the view's own state.
            if (edgeHighlight == CardUI.EdgeHighlight.Castable)
            {
                foreach (var traitState in cardUI.GetCardState().GetTraitStates())
                {
                    if (traitState is CardTraitAddCardUpgradeOnMoonPhase cardTraitAddCardUpgradeOnMoonPhase && cardTraitAddCardUpgradeOnMoonPhase.ShouldHighlightCard())
                    {
                        edgeHighlight = CardUI.EdgeHighlight.CastableWithMoonPhaseUpgrade;
                    }
                }
            }

            cardUI.SetEdgeFxActive(edgeHighlight, overrideStatus);
        }
    }

    /// <summary>
    /// Does nothing when no tooltip coroutine is pending; HideFocusedCardUI turns the tooltip off
    /// separately.
    /// </summary>
    public void HideFocusedCardTooltips()
    {
        if (showFocusedCardTooltipsCoroutine != null)
        {
            StopCoroutine(showFocusedCardTooltipsCoroutine);
            showFocusedCardTooltipsCoroutine = null;
            focusedCardUI.SetTooltipActive(false);
        }
    }

    /// <summary>
    /// Hides the focused view and shows the hidden card again at the focused pose, so the relayout
    /// tweens it back from where the player saw it. A card that has left the hand without a
    /// targeting spline stays non-interactive. The index is saved before the fields are cleared and
    /// then passed to RepositionCards.
    /// </summary>
    public void HideFocusedCardUI(bool previouslySelected = false)
    {
        focusedCardPositionSequence?.Kill();
        HideFocusedCardTooltips();
        focusedCardUI.SetTooltipActive(false);
        focusedCardUI.SetCardVisible(false);
        focusedCardUI.EnableInteractivity(false);

        int hiddenCardIndex = this.hiddenCardIndex;
        if (hiddenCardUI != null)
        {
            PositionCardAsFocused(hiddenCardUI); // bring back to its position
            if (hiddenCardUI.GetUIState() == CardUI.CardUIState.Ineligible)
            {
                hiddenCardUI.SetDisabled(CardState.UpgradeDisabledReason.NotEligible);
            }
            if (!hiddenCardUI.ShouldUseTargetingSpline() && selectionBehaviour.IsCardOutOfHand(previouslySelected))
            {
                hiddenCardUI.EnableInteractivity(false);
            }
            hiddenCardUI.SetCardVisible(true);
            hiddenCardUI.EnableHandInteractivity(false);

            hiddenCardUI = null;
            this.hiddenCardIndex = -1;
        }

        // Reposition to update siblings based on discard pile/effects
        RepositionCards(hiddenCardIndex, false);
    }

    public CardUI GetFocusedCardUI()
    {
        return focusedCardUI;
    }

    public ICardUI GetFocusedICardUI()
    {
        return focusedCardUI;
    }

    public void KillFocusedSequence()
    {
        focusedCardPositionSequence?.Kill();
    }

    /// <summary>
    /// World position and rotation are copied, but scale is copied as local scale.
    /// </summary>
    private void PositionCardAsFocused(CardUI card)
    {
        card.ClearRepositionAnimation();
        card.transform.position = focusedCardUI.transform.position; // bring back to its position
        card.transform.rotation = focusedCardUI.transform.rotation; // bring back to its rotation
        card.transform.localScale = focusedCardUI.transform.localScale;
    }

    /// <summary>
    /// Any animating card cancels the refocus.
    /// </summary>
    public void RefocusCardsIfNoCardAnimating()
    {
        foreach (CardUI cardUI in cardUIs)
        {
            if (cardUI.IsAnimating)
            {
                return;
            }
        }

        if (selectionBehaviour != null)
        {
            selectionBehaviour.FocusDefaultCard(true);
        }
    }

    /// <summary>
    /// Waits until the focus tween should have ended plus the extra delay, 0.25 + 0.1 = 0.35 s by
    /// default.
    /// </summary>
    private IEnumerator ShowFocusedCardTooltips(CardState cardState)
    {
        yield return CoreUtil.WaitForSecondsOrBreak(focusedCardTweenDuration + focusedCardTooltipsAdditionalDelay);

        focusedCardUI.UpdateTooltip(cardState);
    }

    /// <summary>
    /// Resolves a triggered UI element into the card, room, spawn point and room attachment it
    /// stands for; each is null when absent. An attachment icon counts only when it has a room
    /// ability, a unit ability icon yields its character's spawn point UI, and a missing room is
    /// taken from the spawn point.
    /// </summary>
    public static void TryGetTriggeredItems(IGameUIComponent triggeredUI, out CardUI triggeredCardUI, out RoomState triggeredRoom, out SpawnPointUI triggeredSpawnPointUI, out TrainRoomAttachmentDisplay triggeredRoomAttachment)
    {
        triggeredCardUI = triggeredUI?.GetUISubComponent<CardUI>();
        triggeredRoom = triggeredUI?.GetUISubComponent<RoomState>();
        triggeredSpawnPointUI = triggeredUI?.GetUISubComponent<SpawnPointUI>();
        triggeredRoomAttachment = null;
        RoomAttachmentIconUI triggeredRoomAttachmentIconUI = triggeredUI?.GetUISubComponent<RoomAttachmentIconUI>();
        if (triggeredRoomAttachmentIconUI != null && triggeredRoomAttachmentIconUI.HasRoomAbility)
        {
            triggeredRoomAttachment = triggeredRoomAttachmentIconUI.GetAttachmentDisplay();
        }

        // handle unity abilities which return a spawnpoint
        UnitAbilityIconUI triggeredUnitAbilityIconUI = triggeredUI?.GetUISubComponent<UnitAbilityIconUI>();
        if (triggeredSpawnPointUI == null && triggeredUnitAbilityIconUI != null)
        {
            SpawnPoint spawnPoint = triggeredUnitAbilityIconUI.GetCharacterState().GetSpawnPoint();
            if (spawnPoint != null && spawnPoint.GetRoomOwner() != null)
            {
                // we need the UI component of the room
                triggeredSpawnPointUI = spawnPoint.GetRoomOwner().GetSpawnPointUIFromSpawnPoint(spawnPoint);
            }
        }

        if (triggeredRoom == null && triggeredSpawnPointUI != null)
        {
            triggeredRoom = triggeredSpawnPointUI.GetParentRoom();
        }
    }

    public void ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError selectionError)
    {
        ShowCardSelectionErrorMessage(CommonSelectionBehavior.GetErrorMessage(selectionError), true);
    }

    /// <summary>
    /// Refused while suppressed, for an empty message, or in undo mode. A newly shown message fades
    /// in, and every call restarts the hold timer. When the timer runs out the message fades out in
    /// half the fade time and deactivates, so the defaults give a 1.5 s hold then a 0.25 s fade.
    /// The true argument makes the timer ignore time scale.
    /// </summary>
    public void ShowCardSelectionErrorMessage(string errorMessage, bool useCenterPositioning = false)
    {
        if (suppressErrorMessages)
        {
            return;
        }

        if (string.IsNullOrEmpty(errorMessage))
        {
            return;
        }

        if (saveManager.IsInUndoMode)
        {
            return;
        }

        TextMeshProHelper.SetTextSafe(selectionErrorMessage, errorMessage, true);
        if (!selectionErrorMessage.gameObject.activeSelf)
        {
            selectionErrorMessage.gameObject.SetActive(true);
            selectionErrorMessage.alpha = 0f;

            float xPos = 0f;
            useCenterPositioning = true;
            if (cardUIs.Count > 0 && !useCenterPositioning)
            {
                if (cardUIs.Count % 2 != 0)
                {
                    xPos = cardUIs[cardUIs.Count / 2].transform.position.x;
                }
                else
                {
                    xPos = (cardUIs[cardUIs.Count / 2].transform.position.x + cardUIs[(cardUIs.Count / 2) - 1].transform.position.x) / 2f;
                }
            }
            selectionErrorMessage.transform.position = new Vector3(xPos, selectionErrorMessage.transform.position.y, selectionErrorMessage.transform.position.z);

            errorBackdrop.transform.position = selectionErrorMessage.transform.position;

            errorMessageFadeTween?.Kill();
            errorMessageFadeTween = selectionErrorMessage.DOFade(1f, errorMessageFadeDuration);
        }

        errorMessageDisplayTween?.Kill();
        errorMessageDisplayTween = DOVirtual.DelayedCall(errorMessageDuration, () =>
        {
            errorMessageFadeTween?.Kill();
            errorMessageFadeTween = selectionErrorMessage.DOFade(0f, errorMessageFadeDuration / 2f).OnComplete(() =>
            {
                selectionErrorMessage.gameObject.SetActive(false);
            });
        }, true);
    }

    public void ShowHandSelectionErrorMessage()
    {
        ShowCardSelectionErrorMessage(CommonSelectionBehavior.GetErrorMessage(handSelectionUI.GetCurrentSelectionError()), true);
    }

    /// <summary>
    /// Deactivates the message and cancels its pending fade-out timer.
    /// </summary>
    public void HideCardSelectionErrorMessage()
    {
        errorMessageDisplayTween?.Kill();
        selectionErrorMessage.gameObject.SetActive(false);
    }

    public bool IsSuppressErrorMessages()
    {
        return suppressErrorMessages;
    }

    public void SetSuppressErrorMessages(bool setSuppressErrorMessages)
    {
        suppressErrorMessages = setSuppressErrorMessages;
    }

    /// <summary>
    /// Marks both the focused view and the given view as selected, then moves the exhaust or plain
    /// FX onto the view's background. Its offsets are zeroed so it fills that rect, and it keeps
    /// its own scale. Any FX already shown is returned first.
    /// </summary>
    public void ShowSelectedCardFX(ICardUI cardUIIface, bool hasExhaust = false)
    {
        if (!TryCastCardUI(cardUIIface, out CardUI cardUI))
            return;

        if (currentCardSelectedFX != null)
        {
            HideSelectedCardFX();
        }

        focusedCardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Selected, false);
        cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Selected, false);

        currentCardSelectedFX = hasExhaust ? cardWithExhaustSelectedFX : cardSelectedFX;
        Vector3 fxScale = currentCardSelectedFX.transform.localScale;
        currentCardSelectedFX.transform.SetParent(cardUI.GetBackgroundFXTransform());
        currentCardSelectedFX.GetComponent<RectTransform>().offsetMin = Vector2.zero;
        currentCardSelectedFX.GetComponent<RectTransform>().offsetMax = Vector2.zero;
        currentCardSelectedFX.transform.localRotation = Quaternion.identity;
        currentCardSelectedFX.transform.localScale = fxScale;
    }

    /// <summary>
    /// Returns the FX to its container and keeps its local scale across the reparent.
    /// </summary>
    public void HideSelectedCardFX()
    {
        if (currentCardSelectedFX == null)
        {
            return;
        }

        Vector3 fxScale = currentCardSelectedFX.transform.localScale;
        currentCardSelectedFX.transform.SetParent(cardFXContainer);
        currentCardSelectedFX.transform.localScale = fxScale;
        currentCardSelectedFX = null;
    }

    public void SetFocusedCardEdgeFx(CardUI.EdgeHighlight highlight)
    {
        if (focusedCardUI != null)
        {
            focusedCardUI.SetEdgeFxActive(highlight, false);
        }
    }

    /// <summary>
    /// Compares CardState by reference across the cards still in their discard animation.
    /// </summary>
    public bool IsDiscardAnimationPlayingForCardState(CardState cardState)
    {
        foreach (CardUI card in discardingCards)
        {
            if (card?.GetCardState() == cardState)
            {
                return true;
            }
        }
        return false;
    }
}
