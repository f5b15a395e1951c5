/*
 * Presents one card in a Unity UI. It turns a CardState and its managers into frame, cost, health,
 * ability, art, edge-effect, upgrade-slot and tooltip visuals, and builds DOTween sequences that
 * move the card between piles, hand, showcase and play. ApplyStateToUI caches the card state,
 * managers and any upgrade preview in fields that DoUpgradeSequence, the label updaters and the
 * tooltip methods read later. The CardUIState picks front or back, draggability and tooltips, and
 * should be set before ApplyStateToUI because layout and slot counts read it. Stored tweens are
 * completed or killed by CleanUpTweens before new movement starts, and LateUpdate runs one queued
 * end-of-frame callback.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DG.Tweening;
using TMPro;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Set and Clear at the end of the class toggle the GameObject and route StateParams into
/// ApplyStateToUI; the other interface members are called directly.
/// </summary>
public sealed class CardUI : MonoBehaviour, IDataView<CardUI.StateParams>, IDataViewBase, IDraftableUI, IGameUISubComponent, ICardUI
{
    /// <summary>
    /// Default focus scale for SetFocusedScale. It is applied only to the inner container's x and
    /// y, and only while the large-UI preference is on, so 1.2 turns a 300-unit-wide card into 360
    /// units.
    /// </summary>
    public const float LARGE_SCALE_FACTOR = 1.2f;

    /// <summary>
    /// Lazily finds the selectable button, searching inactive children too, and caches it in the
    /// same field Awake fills, so whichever runs first supplies the instance the other reuses.
    /// </summary>
    public IGameUIComponent SelectableUI => button ??= GetComponentInChildren<GameUISelectableButton>(true);
    /// <summary>
    /// Cached on first read from the button's GameObject. If no button has been found yet this
    /// yields null, and a later read tries again.
    /// </summary>
    public ToggleObjectOnSelect UISelectionIndicator => _uiSelectionIndicator ??= button?.GetComponent<ToggleObjectOnSelect>();

    [SerializeField] Canvas cardCanvas;
    [SerializeField] GameObject cardFront;
    [SerializeField] GameObject cardBack;
    [SerializeField] Color disabledCostColor;
    [SerializeField] Color upgradedCostColor;
    [SerializeField] Color upgradedTextColor;
    [SerializeField] Color originalCostColor;
    /// <summary>
    /// Shared game data, the source of animation timings, the reform class ID, upgrade slot counts,
    /// and the card data lookups by ID used for banners and generated art.
    /// </summary>
    [SerializeField] AllGameData allGameData;
    [SerializeField] Transform cardUIContainer;

    [Space]
    [SerializeField] CardStatUpgradeVFX cardStatUpgradeVFX;

    /// <summary>
    /// Edge highlight roots. SetEdgeFxActive keeps at most one of the six roots from here down to
    /// duplicateEdgeFXTransform active at a time.
    /// </summary>
    [SerializeField] Transform castableEdgeFXTransform;
    [SerializeField] Transform castableWithMoonPhaseUpgradeEdgeFXTransform;
    [SerializeField] Transform selectedEdgeFXTransform; 
    [SerializeField] Transform invalidEdgeFXTransform;
    [SerializeField] Transform purgeEdgeFXTransform;
    [SerializeField] Transform duplicateEdgeFXTransform;
    [SerializeField] Transform backgroundFxTransform;
    /// <summary>
    /// Exposed through GetFreezeTriggerFxTransform. The freezeFxTransform below is different:
    /// UpdateCardLayout shows it only for Freeze or Permafrost cards in the Hand state.
    /// </summary>
    [SerializeField] Transform freezeTriggerFxTransform;
    [SerializeField] Transform freezeFxTransform;
    /// <summary>
    /// Enabled by ShowEnhanceFX and switched off again when AnimateForgedFromHand starts.
    /// </summary>
    [SerializeField] Transform enhanceFxTransform;

    [SerializeField] Transform artAreaTransform;
    [SerializeField] Transform targetingSplineOriginTransform;

    /// <summary>
    /// Shared ease for the move, scale and rotate tweens of DoLocalRepositioning, so all three
    /// arrive together.
    /// </summary>
    [SerializeField] Ease repositionEaseType;
    [SerializeField] CardTooltipContainer cardTooltipsUI;

    [Header("Card Layout")]
    [SerializeField] CardFrameUI _cardFrame;
    [SerializeField] PrimaryAbilityDisplay _abilityDisplay;

    [SerializeField] GameObject _healthGeneric;
    [SerializeField] GameObject _bannerRoot;
    [SerializeField] TransformResizer _healthResizer;
    [SerializeField] TextMeshProUGUI _healthLabel;
    [SerializeField] TextMeshProUGUI _costLabel;
    [SerializeField] GameObject _costRoot;
    
    /// <summary>
    /// Refine bonus labels. UpdateCardLayout activates the plain root for unplayable Refine cards
    /// and the ember root for playable ones. UpdateCostLabel writes only into whichever root is
    /// active, so layout must run first.
    /// </summary>
    [SerializeField, AssertNotNull] GameObject _refineAmountRoot;
    [SerializeField, AssertNotNull] TextMeshProUGUI _refineAmountLabel;
    
    [SerializeField, AssertNotNull] GameObject _refineAmountWithEmberRoot;
    [SerializeField, AssertNotNull] TextMeshProUGUI _refineAmountWithEmberLabel;

    /// <summary>
    /// The main container shows upgrades plus empty slots on upgrade and region-run screens. The
    /// auxiliary one shows a single empty slot only in ScreenUpgrade while
    /// ShowRegionRunUpgradeSlots is set.
    /// </summary>
    [SerializeField] CardUpgradeDisplayContainer _cardUpgradeDisplayContainer;
    [SerializeField] CardUpgradeDisplayContainer _cardUpgradeAuxDisplayContainer;

    /// <summary>
    /// Count badge: SetCount shows the root only when the count exceeds one, but always rewrites
    /// the label.
    /// </summary>
    [Header("Card Count")]
    [SerializeField] GameObject countRoot;
    [SerializeField] TMP_Text countLabel;

    [Header("FX")]
    [SerializeField, Tooltip("Champion cards have a special edge FX which is always active.")]
    Transform _championEdgeFXTransform;
    [SerializeField, Tooltip("Reserve cards have a special edge FX")] Transform _reserveEdgeFXTransform;
    [SerializeField] Transform _positiveReserveEdgeFXTransform;
    [SerializeField] Transform _corruptFXTransform;
    [SerializeField] Transform _specialEdgeFXTransform;

    /// <summary>
    /// Localization keys whose text replaces the numeric cost for remaining-energy cost cards and
    /// for non-playable cost cards.
    /// </summary>
    [SerializeField, LocalizedTextKey(false, true)] string xCostFilterTextKey;
    [SerializeField, LocalizedTextKey(false, true)] string nonPlayableFilterTextKey;

    /// <summary>
    /// The tinter and reason label are driven together by SetDisabled and cleared together by
    /// ResetSyntheisPreview.
    /// </summary>
    [Header("Ineligible")]
    [SerializeField] ContentTinter cardFrontTinter;
    [SerializeField] TMP_Text filteredReasonLabel;

    [Header("Optional Events")]
    [SerializeField] private TMP_Text _inscryptionPathCode;
    [SerializeField] private List<Image> _mergedCardStateIcons;

    /// <summary>
    /// Upgrade IDs checked against the card's permanent upgrades. A match makes the path-code label
    /// visible while the event is unfinished.
    /// </summary>
    [SerializeField, ScriptableObjectToGuid(typeof(CardUpgradeData))] string _inscryptionPathCodeUpgradeID1;
    [SerializeField, ScriptableObjectToGuid(typeof(CardUpgradeData))] string _inscryptionPathCodeUpgradeID2;
    [SerializeField, ScriptableObjectToGuid(typeof(CardUpgradeData))] string _inscryptionPathCodeUpgradeID3;

    /// <summary>
    /// When true, card text is built without gold positive colouring. Set only through SetETLMode
    /// and read on the next UpdateTextContent.
    /// </summary>
    private bool etlMode;
    /// <summary>
    /// Written only by the StateParams overload of ApplyStateToUI. GetCardUpgrade reads its
    /// upgradeData, which stays null until that overload runs.
    /// </summary>
    private StateParams currentStateParams;
    private CardUIState currentUIState;
    private CardState currentCardState;
    /// <summary>
    /// Upgrade preview states. A non-null list makes PerformingUpgrade true, and its summed HP,
    /// cost reduction and damage recolour the labels.
    /// </summary>
    private List<CardUpgradeState> currentUpgradeStates;
    private bool showRegionRunUpgradeSlots;
    private CardStatistics currentCardStats;
    private RelicManager currentRelicManager;
    /// <summary>
    /// Cached by ApplyStateToUI for later reads. The save manager feeds text, tooltips and slot
    /// counts, and the merged-icon and path-code displays skip their work when it is null.
    /// </summary>
    private SaveManager currentSaveManager;
    private MasteryType currentMasteryType;
    private GameUISelectableButton button;
    private ToggleObjectOnSelect _uiSelectionIndicator;
    /// <summary>
    /// Hit area of the button. Its offsets are rewritten by EnableHandInteractivity and
    /// RefreshHandInteractivityBounds.
    /// </summary>
    private RectTransform cardSelectableRectTransform;
    private Graphic2DInvisRaycastTarget cardGraphicComponent;
    private GameUIDraggableHelper draggableHelper;

    /// <summary>
    /// Current art instance, the prefab it came from and the pool that supplied it. The prefab lets
    /// ApplyOverrideCardArt skip rebuilds, and the pool decides whether cleanup releases or
    /// destroys.
    /// </summary>
    private GameObject cardArtVariantInstance;
    private GameObject cardArtVariantPrefab;
    private CardArtPool cardArtVariantPool;
    private Image cardBackImage;

    /// <summary>
    /// Same bookkeeping for the special edge effect instance, managed by ApplySpecialEdgeVfx and
    /// CleanUpSpecialEdgeVfxInstance.
    /// </summary>
    private GameObject specialEdgeVfxInstance;
    private GameObject specialEdgeVfxPrefab;
    private CardEdgeVfxPool specialEdgeVfxPool;


    /// <summary>
    /// Re-read from balance data on each access, so timing changes apply to the next tween built.
    /// </summary>
    BalanceData.AnimationTimingData animationTimingData => allGameData.GetBalanceData().GetAnimationTimingData();
    /// <summary>
    /// Stored tween handles. CleanUpTweens completes or kills all four and nulls them; IsAnimating
    /// looks only at the movement sequence and the draw delay.
    /// </summary>
    Sequence cardTooltipSequence;
    Sequence movementSequence;
    Tween drawAnimationDelay;
    Sequence repositioningSequence;
    /// <summary>
    /// Set while a play animation runs, so DoLocalRepositioning ignores hand layout requests. It is
    /// cleared in the play sequence's OnComplete or by ApplyStateToUI, so a killed play sequence
    /// leaves it set until the next state apply.
    /// </summary>
    bool playAnimationActive;
    /// <summary>
    /// True while the hit area is extended downward; RefreshHandInteractivityBounds does nothing
    /// then. ApplyStateToUI clears the flag without touching the offsets.
    /// </summary>
    bool handInteractivityEnabled;
    /// <summary>
    /// Pending end-of-frame work. LateUpdate invokes its callback once and then clears it.
    /// </summary>
    UpdateEndOfFrame updateEndOfFrame = new UpdateEndOfFrame();

    public Transform rootTransform => transform;
    public Transform contentTransform => cardUIContainer;
    public float focusScale => juiceController.FocusScale;
    public bool IsAnimating => (movementSequence != null && movementSequence.IsActive() && movementSequence.IsPlaying())
        || (drawAnimationDelay != null && drawAnimationDelay.IsActive() && drawAnimationDelay.IsPlaying());

    public RectTransform rectTransform { get; private set; }
    /// <summary>
    /// Starts as Invalid, so the first IsLayoutUpdateRequired call differs for any card whose type
    /// is not Invalid. Together with the champion flag it records which layout is applied.
    /// </summary>
    private CardType _cachedCardType = CardType.Invalid;
    private bool _cachedCardIsChampion;

    private bool isSelected;
    private bool hasOnDestroyBeenCalled;
    /// <summary>
    /// Pooled cards cannot be made visible: SetCardVisible ignores show requests while this is set.
    /// </summary>
    private bool isInPool = false;

    #region Unity Behaviors

    // Position offset used when there are multiple cards.
    const float CARD_POSITIONAL_OFFSET_X = 50;

    //This is the number of cards that fit comfortably on screen at a normal sized card.
    const int MAX_CARDS_TO_SHOW_NORMAL = 5;

    /// <summary>
    /// Bottom offset used when hand interactivity is on. An offsetMin.y of -200 stretches the hit
    /// rect 200 units below the card.
    /// </summary>
    const float CARD_HAND_INTERACT_OFFSET = -200f;
    /// <summary>
    /// Horizontal inset for the outer hand cards. The first card's left offset becomes +20 and the
    /// last card's right offset -20, moving those edges 20 units toward the card centre.
    /// </summary>
    const float CARD_HAND_EDGE_OFFSET = 20f;

    /// <summary>
    /// Caches components used later. It requires a GameUISelectableButton child, since the next
    /// line dereferences button. cardBackImage feeds the discard fade and the colour reset in
    /// UpdateCardLayout.
    /// </summary>
    void Awake()
    {
        button = button ?? GetComponentInChildren<GameUISelectableButton>();
        cardSelectableRectTransform = button.GetComponent<RectTransform>();
        cardGraphicComponent = GetComponentInChildren<Graphic2DInvisRaycastTarget>();
        rectTransform = GetComponent<RectTransform>();
        cardBackImage = cardBack.GetComponent<Image>();
    }

    void OnEnable()
    {
        
    }

    void OnDisable()
    {
    }

    /// <summary>
    /// Marks destruction so the delayed draw callbacks bail out. It then kills tweens on the root
    /// and the container without completing them, and kills the stored sequences with a juice
    /// reset.
    /// </summary>
    void OnDestroy()
    {
        hasOnDestroyBeenCalled = true;
        transform.DOKill(false);
        cardUIContainer.DOKill(false);
        CleanUpTweens(true);
    }

    public Canvas GetCanvas()
    {
        return cardCanvas;
    }

    // Current tween system doesn't handle things with override orders.
    // For things that require a resolved output that CAN be overriden by tweeners we utilize LateUpdate to
    // drive the present output state of the UI.
    // StateParams can be used to store juice state that needs to be retrieved by the endOfFrameUpdate.
    void LateUpdate()
    {
        // Takes the queued callback exactly once. Anything the callback queues through
        // SetUpdateAtEndOfFrame is wiped by the clear that follows, so it must be queued again on
        // a later frame.
        updateEndOfFrame.updateFn?.Invoke();
        ClearUpdateEndOfFrame();

        // Skip juice updates during tick rate based animations (constant rotation is too dizzying).
        if (Time.timeScale < 2) juiceController.UpdateMotionJuice(cardCanvas, cardSelectableRectTransform, isSelected);
    }

    #endregion
    /// <summary>
    /// Stored only for the juice motion; LateUpdate passes this flag to it every frame.
    /// </summary>
    public void SetIsSelected(bool setIsSelected)
    {
        isSelected = setIsSelected;
    }

    #region Movement

    /// <summary>
    /// Builds and returns a sequence lifting the card by 40% of its height, e.g. 120 units for a
    /// 300-unit card. The duration is the save manager's MovementTime, or the balance play duration
    /// when no save manager exists. A scale punch is prepended only with a save manager, a speed
    /// below Fast and a non-zero intensity. The delay sits on the lift, so the punch starts at
    /// once. The sequence is not stored, so CleanUpTweens won't stop it.
    /// </summary>
    public Sequence AnimateForgedFromHand(float delay = 0)
    {
        SaveManager saveManager = AllGameManagers.Instance.OrNull()?.GetSaveManager();
        float cardPlayDuration = saveManager != null ? saveManager.GetActiveTiming().MovementTime : animationTimingData.cardPlayAnimationDuration;
        float playHorizontalOffset = rectTransform.rect.height * 0.4f;

        // Enhance FX is hidden and any hand repositioning is stopped, so no layout tween fights
        // the lift. Zeroing rotation keeps text upright.
        ResetEnhanceFX();
        ClearRepositionAnimation();
        transform.localEulerAngles = Vector3.zero;
        // Blocks DoLocalRepositioning until the OnComplete below clears it.
        playAnimationActive = true;

        Sequence sequence = DOTween.Sequence();
        if (saveManager != null && saveManager.GetActiveGameSpeed() < SaveManager.GameSpeed.Fast && juiceController.PlayPunchIntensity > Mathf.Epsilon)
        {
            sequence.Append(transform.DOPunchScale(Vector3.one * juiceController.PlayPunchIntensity, juiceController.PlayPunchDuration));
        }
        sequence.Append(transform.DOLocalMoveY(playHorizontalOffset, cardPlayDuration)
                                 .SetRelative().SetEase(Ease.InOutQuad).SetDelay(delay));

        sequence.OnComplete(() => { playAnimationActive = false; });

        return sequence;
    }

    /// <summary>
    /// Works like AnimateForgedFromHand, but uses the balance duration and a 10% lift (30 units on
    /// a 300-unit card), eased InCubic when discarding. It first tries AlternateAnimatePlay toward
    /// dropLocation. It falls back to punch plus lift only when that returns false, so a missing
    /// camera or hand still animates.
    /// </summary>
    public Tween AnimatePlay(bool discarding, float delay = 0, SpawnPoint dropLocation = null)
    {
        float cardPlayDuration = animationTimingData.cardPlayAnimationDuration;
        float verticalOffset = rectTransform.rect.height * 0.1f;

        ClearRepositionAnimation();
        transform.localEulerAngles = Vector3.zero;
        playAnimationActive = true;

        Sequence sequence = DOTween.Sequence();
        bool hasPerformedAlternateAnimation = false;

        // Takes the alternate path when a drop location is given and the matching flag is on:
        // spawns for monsters, equipment for equipment cards, or targeted effects for any card
        // type. Only monsters aim at the placement preview.
        if (dropLocation != null &&
                ((juiceController.UseAlternatePlayAnimationForSpawns && _cachedCardType == CardType.Monster)
                || (juiceController.UseAlternatePlayAnimationForEquipment && _cachedCardType == CardType.Equipment)
                || juiceController.UseAlternatePlayAnimationForTargetedEffects))
        {
            hasPerformedAlternateAnimation = AlternateAnimatePlay(sequence, cardPlayDuration, delay, dropLocation, _cachedCardType == CardType.Monster);
        }

        if (!hasPerformedAlternateAnimation)
        {
            if (juiceController.PlayPunchIntensity > Mathf.Epsilon)
            {
                sequence.Append(transform.DOPunchScale(Vector3.one * juiceController.PlayPunchIntensity, juiceController.PlayPunchDuration));
            }
            sequence.Append(transform.DOLocalMoveY(verticalOffset, cardPlayDuration)
                                 .SetRelative().SetEase(discarding ? Ease.InCubic : Ease.InOutQuad).SetDelay(delay));
        }

        sequence.OnComplete(() => { playAnimationActive = false; });

        return sequence;
    }

    /// <summary>
    /// Appends a jump toward the drop target and returns true. It returns false before touching the
    /// sequence when the main camera, room, spawn point UI, parent HandUI or its canvas is missing.
    /// Monsters aim at the room's last placement preview; other cards aim at the spawn point UI. A
    /// parallel scale sequence grows the card by 10% over the first quarter, then to
    /// AlternatePlayScale times its starting scale over the rest.
    /// </summary>
    private bool AlternateAnimatePlay(Sequence sequence, float duration, float delay, SpawnPoint dropLocation, bool spawn)
    {
        if (Camera.main == null) return false;

        Vector3 localTargetPosition = Vector3.zero;

        RoomState room = dropLocation.GetRoomOwner();
        if (room != null)
        {
            Vector3 globalTargetPosition = Vector3.zero;
            if (spawn)
            {
                globalTargetPosition = Camera.main.WorldToScreenPoint(room.GetLastActivePlacementPreviewPosition());
            }
            else
            {
                SpawnPointUI spawnPointUI = room.GetSpawnPointUIFromSpawnPoint(dropLocation);
                if (spawnPointUI == null) return false;

                globalTargetPosition = Camera.main.WorldToScreenPoint(spawnPointUI.transform.position);
            }

            HandUI hand = GetComponentInParent<HandUI>();
            if (hand == null) return false;

            Canvas parentCanvas = hand.GetSelectionBehaviour().GetParentCanvas();
            if (parentCanvas == null) return false;

            Vector2 pointToLocal;
            // Only the x of the canvas-local point is used; y stays in screen pixels and is
            // rescaled below.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)parentCanvas.transform, globalTargetPosition, this.cardCanvas.worldCamera, out pointToLocal);
            globalTargetPosition.x = pointToLocal.x;

            // Screen y is multiplied by 1080 over the screen height, then offset. On a 2160-pixel
            // screen, a y of 1000 becomes 500 plus AlternatePlayYOffset.
            float scaledHeight = 1080;
            globalTargetPosition.y *= scaledHeight / Screen.height;
            globalTargetPosition.y += juiceController.AlternatePlayYOffset;

            //We should never rotate card UIs as it can lead to text orientation differences. All of our texts are originally oriented toward upright.
            sequence.Append(transform.DOLocalJump(globalTargetPosition, juiceController.AlternatePlayJumpIntensity, 1, duration)
                .SetDelay(delay).SetEase(Ease.InQuad));

            Sequence scaleSequence = DOTween.Sequence();
            // Scale targets use the x scale captured when the sequence is built, so a card at 0.8
            // peaks at 0.88.
            scaleSequence.Append(transform.DOScale(transform.localScale.x * 1.1f, duration * 0.25f)); //Scale Up
            scaleSequence.Append(transform.DOScale(transform.localScale.x * juiceController.AlternatePlayScale, duration * 0.75f));//Scale down
            scaleSequence.SetDelay(delay);

            sequence.Insert(0, scaleSequence);

            localTargetPosition = globalTargetPosition;
            // The final local target is handed to the juice controller.
            juiceController.AlternatePlayAnimationTarget = localTargetPosition;

            return true;
        }

        return false;
    }

    //Repositioning animation. Applied to cards as they enter and leave the hand.
    public void DoLocalRepositioning(Vector3 position, float rotation, float scale, float handRepositionDuration)
    {
        // Hand layout is ignored while a play animation owns the transform. Otherwise the old
        // reposition is killed mid-way, and the new move, scale and rotation start together over
        // the same duration.
        if (playAnimationActive) return;

        repositioningSequence?.Kill();
        repositioningSequence = DOTween.Sequence();
        repositioningSequence.Insert(0, transform.DOLocalMove(position, handRepositionDuration).SetEase(repositionEaseType));
        repositioningSequence.Insert(0, transform.DOScale(scale, handRepositionDuration).SetEase(repositionEaseType));
        repositioningSequence.Insert(0, transform.DOLocalRotate(new Vector3(0, 0, rotation), handRepositionDuration).SetEase(repositionEaseType));

        // Visibility is checked when the tween is built, not when it ends. Only a card visible now
        // gets its interactivity re-enabled on completion, and a killed sequence skips that step.
        if (IsCardVisible())
        {
            repositioningSequence.OnComplete(() =>
            {
                EnableInteractivity(true);
            });
        }
    }

    //Clear the repositioning animation so we can begin animating a new positioning state.
    public void ClearRepositionAnimation()
    {
        // Killing skips the sequence's OnComplete, so a card stopped here doesn't get
        // interactivity back from it.
        repositioningSequence?.Kill();
    }

    /// <summary>
    /// Cards without a state use the spline; otherwise only targetless cards skip it.
    /// </summary>
    public bool ShouldUseTargetingSpline()
    {
        return currentCardState == null || !currentCardState.GetTargetless();
    }

    public Transform GetTransform()
    {
        return transform;
    }

    //Perform the UI logic and animation associated with a CardAdded event
    public Sequence AnimateCardAdded(Vector3 cardAddedArea, CardAnimator.CardAnimationParameters parameters, 
        Vector3 sourceLocation, float postAnimationDelay, ref List<int> existingCardPositionIndexes, 
        Action<int> callback)
    {
        // Uses two layouts. When several cards are showcased and the shared list holds no slot
        // yet, cards are placed in a row by index. Otherwise each card claims the nearest free
        // slot beside the centre, records it in existingCardPositionIndexes, and reports it
        // through callback when its spawn sequence ends. The row path neither records a slot nor
        // calls callback.
        int index = parameters.currentCardIndex;
        int cardsToShowcase = parameters.maxCardsToShowcase;

        //If we are showing multiple cards, take all of them into account and arrange them in the top center of the screen
        //according to their relative positions in the array for easier viewing.
        if (cardsToShowcase > 1 && existingCardPositionIndexes.Count == 0)
        {
            Vector3 startingPosition = transform.parent.InverseTransformPoint(cardAddedArea);
            // Row of up to five. With card width 200 and three cards, the span is 200*3+50*2 =
            // 700. The start moves left by 350-100 = 250, then right by 2*250 = 500, landing at
            // +250. Index 0 stays at +250, index 1 sits at 0 and index 2 at -250, so lower indexes
            // sit further right.
            if (cardsToShowcase <= MAX_CARDS_TO_SHOW_NORMAL)
            {
                //If we need less cards than the max comforntable screen space, show them in a single horizontally evenly spaced row at the top.
                float maxScreenSpace = rectTransform.rect.width * cardsToShowcase + CARD_POSITIONAL_OFFSET_X * Mathf.Max(0, cardsToShowcase - 1);
                startingPosition.x -= (maxScreenSpace / 2) - (rectTransform.rect.width / 2);
                startingPosition.x += (cardsToShowcase - 1) * (rectTransform.rect.width + CARD_POSITIONAL_OFFSET_X);
                for (int i = 0; i < index; ++i)
                {
                    startingPosition.x -= rectTransform.rect.width + CARD_POSITIONAL_OFFSET_X;
                }
            }
            else
            {
                //If we would need more cards than the max comfortable screen space to allow for normal cards, show them scaled-to-fit in a single horizontal row of 5 at the top.
                float maxScreenSpace = rectTransform.rect.width * MAX_CARDS_TO_SHOW_NORMAL + CARD_POSITIONAL_OFFSET_X * Mathf.Max(0, MAX_CARDS_TO_SHOW_NORMAL - 1);
                // Beyond five, the span is fixed at five cards and the step shrinks to span/count.
                // With width 200 and eight cards, the span is 1200 and the step 150. Index 0 sits
                // at +550 and index 7 at -500, so neighbours overlap whenever the step is below
                // the card width.
                startingPosition.x -= (maxScreenSpace / 2) - (rectTransform.rect.width / 2);
                startingPosition.x += (cardsToShowcase - 1) * (maxScreenSpace / cardsToShowcase);
                for (int i = 0; i < index; ++i)
                {
                    startingPosition.x -= maxScreenSpace / cardsToShowcase;
                }
            }

            Vector3 animationSourcePosition = startingPosition;
            // With no source pile the card spawns in place; otherwise it flies from sourceLocation
            // to its slot.
            if (parameters.sourcePile != CardPile.None) animationSourcePosition = sourceLocation;
            return AnimateSpawn(animationSourcePosition, startingPosition, parameters, postAnimationDelay);
        }
        else
        {
            //Add a single card, offseting it so that it's directly to the left/right of other cards added in the same "wave".
            int positionIndex = 0;

            //Try to find and available position for this card to reside in.
            //Cards are added in an alternating pattern to the left and to the right of the top center. 
            //We also mirror positions from left to right so cards added in the same "wave" are centered.
            while (existingCardPositionIndexes.Contains(positionIndex))
            {
                // Slots are searched in the order 0, -1, 1, -2, 2 and so on. With [] the card
                // takes 0; with [0] it takes -1; with [0,-1] the loop finds 1 untaken and stops
                // there; with [0,-1,1] it takes -2.
                positionIndex++;
                if (!existingCardPositionIndexes.Contains(-1 * positionIndex))
                {
                    positionIndex *= -1;
                    break;
                }
            }

            existingCardPositionIndexes.Add(positionIndex);

            Vector3 startingPosition = transform.parent.InverseTransformPoint(cardAddedArea);
            // Each step moves one card width plus 50 in the slot's direction, so slot -1 with
            // width 200 sits 250 units left of the area.
            for (int i = 0; i < Mathf.Abs(positionIndex); ++i)
            {
                startingPosition.x += Mathf.Sign(positionIndex) * (rectTransform.rect.width + CARD_POSITIONAL_OFFSET_X);
            }

            Vector3 animationSourcePosition = startingPosition;
            if (parameters.sourcePile != CardPile.None) animationSourcePosition = sourceLocation;

            Sequence sequence = AnimateSpawn(animationSourcePosition, startingPosition, parameters, postAnimationDelay);
            // The slot is reported only when the spawn sequence reaches this callback, after any
            // post-animation delay.
            sequence.AppendCallback(() => { callback(positionIndex); });
            return sequence;
        }
    }

    /// <summary>
    /// Moves to a world position converted into parent space, with y, x, rotation and scale all
    /// starting together over the discard duration. The sequence is returned, not stored, so
    /// CleanUpTweens and IsAnimating don't see it.
    /// </summary>
    public Sequence AnimateMovement(Vector3 targetPosition, Vector3 targetRotation, float targetScale, float delay = 0.0f)
    {
        Vector3 serverRelativeDiscardPosition = transform.parent.InverseTransformPoint(targetPosition);

        Sequence sequence = DOTween.Sequence();
        sequence.Insert(0, transform.DOLocalMoveY(serverRelativeDiscardPosition.y, animationTimingData.cardDiscardAnimationDuration).SetEase(Ease.InBack));
        sequence.Join(transform.DOLocalMoveX(serverRelativeDiscardPosition.x, animationTimingData.cardDiscardAnimationDuration).SetEase(Ease.InOutQuad));
        sequence.Join(transform.DOLocalRotate(targetRotation, animationTimingData.cardDiscardAnimationDuration).SetEase(Ease.InBack));
        sequence.Join(transform.DOScale(targetScale, animationTimingData.cardDiscardAnimationDuration).SetEase(Ease.InBack));
        return sequence;
    }

    /// <summary>
    /// Converts the pile's world position into parent space and reuses the outbound transition. The
    /// card arcs there, rotates to 0, shrinks to the default 0.2 scale, fades its back to a quarter
    /// alpha and flips face down.
    /// </summary>
    public Sequence AnimateDiscard(Vector3 discardPilePosition, float delay = 0)
    {
        Vector3 discardPileLocalPosition = transform.parent.InverseTransformPoint(discardPilePosition);
        return AnimateTransition(discardPileLocalPosition, 0, false, false, delay);
    }

    /// <summary>
    /// Starts the card face down, hidden, non-interactive and at zero scale at the draw pile, and
    /// finishes leftover tweens. It then waits for delay, timed regardless of time scale, in
    /// drawAnimationDelay so IsAnimating reports the wait. Consume draws hand off to AnimateReform.
    /// Other draws fly into hand with a trail and do their landing setup in OnKill, which fires
    /// both when the flight completes and when it is killed.
    /// </summary>
    public void AnimateDraw(HandUI handUI, CardManager cardManager, Vector3 drawPilePosition, Func<CardUI, bool, Vector3> positionGetter, 
        Func<CardUI, float> rotationGetter, GameVFXManager vfxManager, float delay = 0.0f, HandUI.DrawSource source = HandUI.DrawSource.Deck, 
        CardState sourceCard = null, int cardDrawIndex = 1, int totalCardsDrawn = 1)
    {
        //move to screen and move the shuffled card to hand
        transform.position = drawPilePosition;
        SetUIState(CardUIState.FaceDown);
        SetCardVisibleAndInteractable(false);
        GameObjectUtil.SetScale(transform, 0, 0, 0);
        CleanUpTweens();
        drawAnimationDelay = DOVirtual.DelayedCall(delay, () =>
        {
            // Ends the callback when the card is destroyed or a collaborator is missing. `this ==
            // null` relies on Unity's destroyed-object equality.
            if (hasOnDestroyBeenCalled || this == null || handUI == null || cardManager == null) return;

            if (source == HandUI.DrawSource.Consume)
            {
                AnimateReform(handUI, cardManager, positionGetter, rotationGetter, sourceCard, cardDrawIndex, totalCardsDrawn);
                return;
            }
            else
            {
                //Trail VFX for ease.
                CardTrail vfx = vfxManager.CardTrailManager.AttachTrail(transform, CardTrailManager.TrailType.Normal, CardTrailManager.TrailLocation.Hand);

                //Store local position before moving our transform to the draw pile.
                Vector3 targetPosition = positionGetter(this, false);
                float targetRotation = rotationGetter(this);

                //Animate to position
                AnimateTransition(targetPosition, targetRotation, true, false, 0, source, handUI.CardUIScale).OnKill(() =>
                {
                    // Landing setup, reached when the flight ends or is cut short. It is skipped
                    // by the same guard as above when the card or a collaborator is gone.
                    if (hasOnDestroyBeenCalled || this == null || handUI == null || cardManager == null) return;

                    //Setup
                    SetUIState(CardUIState.Hand);
                    GameObjectUtil.SetScale(transform, handUI.CardUIScale, handUI.CardUIScale, handUI.CardUIScale);

                    //Set visible if needed.
                    bool isCardInHand = cardManager.IsCardInHand(GetCardState());

                    // A hidden hand keeps landed cards hidden, even if they are in hand.
                    if (handUI != null) isCardInHand = isCardInHand && handUI.CurrentState != HandUI.HandState.Hidden;

                    SetCardVisibleAndInteractable(isCardInHand, handUI);

                    if (handUI != null)
                    {
                        //Ensure all hand cars are repositioned correctly.
                        handUI.RepositionCards(-1, true);

                        //Ensure draw animations do not lead to us dropping the user's selected card focus if they are using controller.
                        if (InputManager.Inst.currentInputModeUsesNavigation && cardManager.AllowExternalInput())
                        {
                            // For navigation input, a lone card receives default focus. With more
                            // cards, focus is refreshed only when none is still animating, so a
                            // draw doesn't drop controller focus.
                            if (handUI.GetCardUIsCount() == 1)
                            {
                                handUI.GetSelectionBehaviour().FocusDefaultCard();
                            }
                            else
                            {
                                handUI.RefocusCardsIfNoCardAnimating();
                            }
                        }
                    }

                    //Release the VFX.
                    vfxManager.CardTrailManager.ReleaseTrail(vfx);
                });
            }

            // Reached only by non-consume draws. The canvas is enabled as the flight begins, while
            // the zero start scale keeps the card small until it grows.
            SetCardVisible();
        }, true);
    }

    //Perform UI logic and an animation corresponding to reforming a card that was discarded/consumed.
    private void AnimateReform(HandUI handUI, CardManager cardManager, Func<CardUI, bool, Vector3> positionGetter,
        Func<CardUI, float> rotationGetter, CardState sourceCard, int cardDrawIndex = 1, int totalCardsDrawn = 1)
    {
        // Hands movement to whatever handles DoCardMovementAnimation, targeting the
        // positionGetter(this, true) point at the hand scale. It snaps to positionGetter(this,
        // false) when that animation calls back. The card stays hidden and non-interactive until
        // then.
        SetUIState(CardUIState.Hand);
        SetCardVisibleAndInteractable(false);

        //Store local position before moving our transform to its default anchor point location.
        Vector3 targetPosition = positionGetter(this, true);
        float targetRotation = rotationGetter(this);

        CardAnimator.CardAnimationParameters parameters = CardAnimator.CardAnimationParameters.FromCardState(GetCardState(), handUI, targetPosition,
            new Vector3(0, 0, targetRotation), HandUI.DiscardEffect.None);
        parameters.targetScale = handUI.CardUIScale;
        parameters.currentCardIndex = cardDrawIndex;
        parameters.maxCardsToShowcase = totalCardsDrawn;
        // When the source card is linked to the reform class, the parameters mark the exhausted
        // pile and a reform. In AnimateSpawn these select the consume-return timing and keep the
        // card hidden at the start.
        if (sourceCard != null && sourceCard.GetLinkedClassID() == allGameData.GetBalanceData().GetReformClassData().GetID())
        {
            parameters.sourcePile = CardPile.ExhaustedPile;
            parameters.showingReform = true;
        }

        //Handle repositioning of card within the Hand
        parameters.animCompleteCallback = () =>
        {
            // The card may be destroyed before the callback runs; Unity's null check ends it then.
            if (this == null) return;

            //Set Transform position directly
            transform.localPosition = positionGetter(this, false);
            transform.localEulerAngles = new Vector3(0, 0, targetRotation);
            GameObjectUtil.SetScale(transform, handUI.CardUIScale, handUI.CardUIScale, handUI.CardUIScale);

            //Reset visibility if needed
            bool isCardInHand = cardManager.IsCardInHand(GetCardState());
            if (handUI != null) isCardInHand = isCardInHand && handUI.CurrentState != HandUI.HandState.Hidden;
            SetCardVisibleAndInteractable(isCardInHand, handUI);
        };

        CardAnimator.DoCardMovementAnimation.Dispatch(parameters);
    }

    //Animation for a card spawning a monster after combat.
    public Sequence AnimateSpawn(Vector3 spawnPoint, Vector3 targetPoint, CardAnimator.CardAnimationParameters parameters, float postAnimationDelay = 0)
    {
        // Reform spawns and exhausted-pile sources keep the card hidden here. Other spawns become
        // visible at once when flying from an origin, or at cardSpawnVFXDelay when placed
        // directly.
        bool setVisibleOnScaleStart = !parameters.showingReform;
        CardPile source = parameters.sourcePile;

        CleanUpTweens(false, true);
        movementSequence = DOTween.Sequence();

        float delay = animationTimingData.cardAddedAnimationDuration;
        // Flying needs a hand for the screen-space conversion and a distinct origin; otherwise the
        // card is placed on its target directly.
        bool startFromOriginPoint = spawnPoint != targetPoint && parameters.handUI != null;

        if (startFromOriginPoint)
        {
            if (source != CardPile.ExhaustedPile) SetCardVisible();

            delay = animationTimingData.cardDrawAnimationDuration;
            transform.position = parameters.handUI.WorldToScreenPoint(spawnPoint);

            //Animate the card moving.
            HandUI.DrawSource drawSource = HandUI.DrawSource.Deck;

            // Exhausted maps to the Consume draw source, eaten to Eaten, and any other pile to
            // Deck. The source selects AnimateTransition's timing and arc.
            if (source == CardPile.ExhaustedPile) drawSource = HandUI.DrawSource.Consume;
            else if (source == CardPile.EatenPile) drawSource = HandUI.DrawSource.Eaten;

            movementSequence.Insert(0, AnimateTransition(targetPoint, 0, true, parameters.showingReform, 0, drawSource, parameters.handUI.CardUIScale, true));
        }
        else
        {
            transform.localPosition = targetPoint;
        }

        //Fade in and animate the scaling at the same time.
        if (source == CardPile.ExhaustedPile) delay = animationTimingData.cardConsumeReturnAnimationDuration;
        // Scale to 1 runs from the start. It lasts cardAddedAnimationDuration in place, or the
        // draw duration when flying; the consume-return duration from the exhausted pile overrides
        // both.
        movementSequence.Insert(0, transform.DOScale(1.0f, delay).SetEase(Ease.OutQuad));

        // The post delay is appended after everything, lengthening the returned sequence so
        // anything chained after it waits.
        movementSequence.AppendInterval(postAnimationDelay);

        if (setVisibleOnScaleStart && !startFromOriginPoint)
        {
            movementSequence.InsertCallback(animationTimingData.cardSpawnVFXDelay, () => { SetCardVisible(); });
        }

        return movementSequence;
    }

    private Sequence AnimateTransition(Vector3 targetPoint, float targetRotation, bool intoHand, bool showingReform = false,
        float delay = 0.0f, HandUI.DrawSource source = HandUI.DrawSource.Deck, float targetScale = 0.2f, bool ignoreScale = false)
    {
        // Arc move: y rises by animHeight over the first half, then falls to the target over the
        // second half, while x travels the whole time. With a 300-unit card and a 1-second draw,
        // the peak is 99 units above the start at 0.5 s. Rotation and the front/back flip run
        // alongside, and the result is stored in movementSequence.
        float heightScale = rectTransform.rect.height;
        
        float animTime = intoHand ? animationTimingData.cardDrawAnimationDuration : animationTimingData.cardDiscardAnimationDuration;
        float animHeight = heightScale * 0.33f;

        //Horizontal animation offset. Used when consuming, so draws to the sides, rather than centering the cards.
        bool animateHorizontalOffset = false;

        // Consume returns into hand use their own duration and an arc of the full card height,
        // e.g. 300 units instead of 99.
        if (source == HandUI.DrawSource.Consume && intoHand)
        {
            animTime = animationTimingData.cardConsumeReturnAnimationDuration;

            if (intoHand)
            {
                animateHorizontalOffset = true;
                animHeight = heightScale;
            }
        }

        // Leftover movement is completed and juice is reset before the new sequence replaces the
        // field.
        CleanUpTweens(false, true);
        movementSequence = DOTween.Sequence();
        movementSequence.Insert(delay, transform.DOLocalMoveY(transform.localPosition.y + animHeight, animTime / 2.0f).SetEase(Ease.OutQuad));
        // Appended, so it begins where the rise ends, at delay plus half the duration.
        movementSequence.Append(transform.DOLocalMoveY(targetPoint.y, animTime / 2.0f).SetEase(Ease.InQuad));

        if (animateHorizontalOffset)
        {
            movementSequence.Insert(delay, transform.DOLocalMoveX(targetPoint.x, animTime).SetEase(Ease.InOutQuad));
        }
        else
        {
            movementSequence.Insert(delay, transform.DOLocalMoveX(targetPoint.x, animTime).SetEase(Ease.InOutQuad));
        }

        if (!ignoreScale)
        {
            // Unless ignoreScale is set, the card scales to targetScale over the full time.
            // Outbound moves also fade the back image to 25% alpha, which UpdateCardLayout later
            // resets to white.
            Tweener scaleTweener = transform.DOScale(targetScale, animTime).SetEase(intoHand ? Ease.OutQuad : Ease.InQuad);
            movementSequence.Insert(delay, scaleTweener);

            if (!intoHand)
            {
                Color targetColor = Color.white;
                targetColor.a = 0.25f;
                movementSequence.Join(cardBackImage.DOColor(targetColor, animTime).SetEase(Ease.InQuad));
            }
        }

        //Pause-Rotate-Unpause in anim halftime
        movementSequence.Insert(animTime / 2.0f, transform.DOLocalRotate(new Vector3(0, 0, targetRotation), animTime / 2.0f));
        // Rotation starts at half the duration, without the delay. The flip starts at delay and
        // swaps sides after one draftCardTimeToFlip.
        CardUIState targetUIState = intoHand ? CardUIState.Hand : CardUIState.FaceDown;

        movementSequence.Insert(delay, FlipToUIState(targetUIState));
        
        return movementSequence;
    }
    #endregion

    #region Update Card State

    /// <summary>
    /// Stores the params, then sets the UI state first so the layout and the warning below see it.
    /// It applies the card with tween completion, no juice reset, no upgrade preview and no pools.
    /// The count is set last, overriding the count of 1 set inside.
    /// </summary>
    public void ApplyStateToUI(CardUI.StateParams stateParams)
    {
        currentStateParams = stateParams;
        SetUIState(stateParams.uiState);
        ApplyStateToUI(stateParams.cardState, stateParams.cardStats, stateParams.monsterManager, stateParams.heroManager, stateParams.relicManager, 
            stateParams.saveManager, stateParams.masteryType, true, false, null, null, null);
        SetCount(stateParams.displayCount);
    }

    /// <summary>
    /// Caches the card and managers, then rebuilds every visual from them. Layout runs first
    /// because it fixes the cached type, health visibility and refine roots that the health, cost
    /// and text updates rely on. Cost is shown as affordable, using the card's computed cost.
    /// Without pools, the art and edge effect are instantiated and later destroyed rather than
    /// pooled.
    /// </summary>
    public void ApplyStateToUI(CardState cardState, CardStatistics cardStats, MonsterManager monsterManager, 
        HeroManager heroManager, RelicManager relicManager, SaveManager saveManager, MasteryType masteryType, bool cleanupTweens = true, 
        bool resetJuice = false, List<CardUpgradeState> cardUpgradeStates = null, CardArtPool cardArtPool = null, CardEdgeVfxPool cardEdgeVfxPool = null)
    {
        if (cleanupTweens) CleanUpTweens(false, resetJuice);

        // State None means SetUIState was never called; the warning is logged but the apply
        // continues.
        if (currentUIState == CardUIState.None)
        {
            Log.Warning(LogGroups.Gameplay, "CardUI should be associated with some state before it is used.");
        }

        currentCardState = cardState;
        currentUpgradeStates = cardUpgradeStates;
        playAnimationActive = false;
        // Only the flag is cleared. The hit-area offsets stay until EnableHandInteractivity or
        // RefreshHandInteractivityBounds rewrites them.
        handInteractivityEnabled = false;

        currentCardStats = cardStats;
        currentRelicManager = relicManager;
        currentSaveManager = saveManager;
        currentMasteryType = masteryType;

        // Mastered cards use the save manager's frame type. Unmastered cards, or any card without
        // a save manager, use Default.
        UpdateCardLayout(cardState, currentMasteryType != MasteryType.None && saveManager != null ? saveManager.GetActiveMasteryFrameType() : MasteryFrameType.Default, relicManager);
        UpdateHealthLabel(cardState);
        UpdateCostLabel(cardState, relicManager, true, cardState.GetCost(cardStats, monsterManager, relicManager));
        UpdateTextContent(cardState, cardStats);
        ApplyOverrideCardArt(cardState, cardArtPool);
        ApplySpecialEdgeVfx(cardState, cardEdgeVfxPool);
        // Runs after the UI state is known. SetDisabled may move the hand duplicate or discard
        // states to Ineligible.
        SetDisabled(cardState.CurrentDisabledReason);

        //Defaul count to relevant sub ui states.
        SetCount(1);

        //Set the object instance name to be easily identifiable.
        name = "CardUI: " + cardState.GetTitleKey().LocalizeEnglish();
    }

    /// <summary>
    /// Redisplays the current card's upgrades with minimumSlotCount empty slots in the main
    /// container and none in the auxiliary one. It needs a current card state.
    /// </summary>
    public void ShowUpgradeSlots(int minimumSlotCount)
    {
        _cardUpgradeDisplayContainer.DisplayUpgrades(
            currentCardState.GetCardStateModifiers()?.GetCardUpgrades(), 
            currentCardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(), 
            minimumSlotCount);
        _cardUpgradeAuxDisplayContainer.DisplayUpgrades(
            currentCardState.GetCardStateModifiers()?.GetCardUpgrades(),
            currentCardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(),
            0);
    }

    /// <summary>
    /// Compares the current card with upgradedCardState and appends a reveal, in order, for cost,
    /// size, card text, damage and health when each has changed. Each reveal updates one label,
    /// enables its VFX and plays two sounds, then waits delayBetweenStatUpgrade unless immediate.
    /// additionalDelay totals the waits: at 0.3 each, with cost and health changed, it is
    /// 0.3+0.3+0.3 = 0.9. currentCardState itself is not replaced here.
    /// </summary>
    public Sequence DoUpgradeSequence(CardState upgradedCardState, out float additionalDelay, 
            CardStatistics cardStats, SaveManager saveManager, MonsterManager monsterManager, HeroManager heroManager, RelicManager relicManager, 
            bool immediate = false, bool showStatUpgrades = true)
    {
        Sequence sequence = DOTween.Sequence();

        additionalDelay = 0;
        int currentUpgrade = 0;

        // Upgrade slot displays switch to the upgraded card at once, before the sequence plays.
        _cardUpgradeDisplayContainer.DisplayUpgrades(
            upgradedCardState.GetCardStateModifiers()?.GetCardUpgrades(),
            upgradedCardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(),
            0);
        _cardUpgradeAuxDisplayContainer.DisplayUpgrades(
            upgradedCardState.GetCardStateModifiers()?.GetCardUpgrades(),
            upgradedCardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(),
            0);

        //Allow for some flexibility in ordering.
        if (!immediate)
        {
            // Opening pause. saveManager must be non-null whenever immediate is false, and for the
            // size reveal regardless of the flag.
            additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
            sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
        }

        if (ShouldShowCostUpgrade(upgradedCardState, cardStats, monsterManager, relicManager))
        {
            sequence.AppendCallback(() =>
            {
                UpdateCostLabel(upgradedCardState, relicManager, true, upgradedCardState.GetCost(cardStats, monsterManager, relicManager));
                cardStatUpgradeVFX.EmberCostUpgradeVFX.SetActive(true);

                if (!immediate)
                {
                    SoundManager.PlaySfxSignal.Dispatch("Upgrade_Stat_Cost");
                    // currentUpgrade is shared by the closures and increments as each callback
                    // fires, so the indexed sounds play 0, 1, 2 in reveal order.
                    SoundManager.PlaySfxSignal.Dispatch(string.Format("Upgrade_Stat_{0}", currentUpgrade++));
                }
            });

            if (!immediate)
            {
                additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
                sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
            }
        }

        // A size change rebuilds the frame and picks the capacity VFX for the new size.
        if (currentCardState.GetSize() != upgradedCardState.GetSize())
        {
            sequence.AppendCallback(() =>
            {
                _cardFrame.SetUpFrame(upgradedCardState, _cachedCardIsChampion, currentMasteryType, saveManager.GetActiveMasteryFrameType());
                cardStatUpgradeVFX.GetCapacityUpgradeVFX(upgradedCardState.GetSize()).SetActive(true);

                if (!immediate)
                {
                    SoundManager.PlaySfxSignal.Dispatch("Upgrade_Stat_Capacity");
                    SoundManager.PlaySfxSignal.Dispatch(string.Format("Upgrade_Stat_{0}", currentUpgrade++));
                }
            });

            if (!immediate)
            {
                additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
                sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
            }
        }

        // Text is compared with the same arguments used by the reveal, so only a real change in
        // rendered text triggers it.
        string oldCardText = currentCardState.GetCardText(cardStats, saveManager, true);

        if (!upgradedCardState.GetCardText(cardStats, saveManager, true).Equals(oldCardText))
        {
            sequence.AppendCallback(() =>
            {
                UpdateTextContent(upgradedCardState, cardStats);
                cardStatUpgradeVFX.CardTextUpgradeVFX.SetActive(true);

                if (!immediate)
                {
                    SoundManager.PlaySfxSignal.Dispatch("Upgrade_Stat_Text");
                    SoundManager.PlaySfxSignal.Dispatch(string.Format("Upgrade_Stat_{0}", currentUpgrade++));
                }
            });

            if (!immediate)
            {
                additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
                sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
            }
        }

        if (upgradedCardState.GetCardType() == CardType.Monster || upgradedCardState.GetCardType() == CardType.Equipment)
        {
            // Damage is revealed only when both strings are non-empty and differ. The VFX is the
            // attack one for attackers, the heal one for healers, and none otherwise.
            if (!string.IsNullOrEmpty(currentCardState.GetDamageString()) && !string.IsNullOrEmpty(upgradedCardState.GetDamageString()) && !currentCardState.GetDamageString().Equals(upgradedCardState.GetDamageString()))
            {
                sequence.AppendCallback(() =>
                {
                    UpdateAbility(upgradedCardState, upgradedCardState.GetCardType(), _cachedCardIsChampion);

                    GameObject vfx = null;
                    if(upgradedCardState.GetSpawnCharacterData() != null)
                    {
                        if (upgradedCardState.GetSpawnCharacterData().GetCanAttack()) vfx = cardStatUpgradeVFX.AttackStatUpgradeVFX;
                        else if (upgradedCardState.GetSpawnCharacterData().IsHealer()) vfx = cardStatUpgradeVFX.HealHStatUpgradeVFX;
                    }

                    if (vfx != null) vfx.SetActive(true);

                    if (!immediate)
                    {
                        SoundManager.PlaySfxSignal.Dispatch("Upgrade_Stat_Attack");
                        SoundManager.PlaySfxSignal.Dispatch(string.Format("Upgrade_Stat_{0}", currentUpgrade++));
                    }
                });

                if (!immediate)
                {
                    additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
                    sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
                }
            }

            // Health is compared only for monster and equipment upgrades, inside the type check
            // above.
            if (upgradedCardState.GetHealth() != currentCardState.GetHealth())
            {
                sequence.AppendCallback(() =>
                {
                    UpdateHealthLabel(upgradedCardState);
                    cardStatUpgradeVFX.HealthStatUpgradeVFX.SetActive(true);

                    if (!immediate)
                    {
                        SoundManager.PlaySfxSignal.Dispatch("Upgrade_Stat_Health");
                        SoundManager.PlaySfxSignal.Dispatch(string.Format("Upgrade_Stat_{0}", currentUpgrade++));
                    }
                });

                if (!immediate)
                {
                    additionalDelay += saveManager.GetActiveTiming().delayBetweenStatUpgrade;
                    sequence.AppendInterval(saveManager.GetActiveTiming().delayBetweenStatUpgrade);
                }
            }
        }

        return sequence;
    }

    /// <summary>
    /// A switch into or out of remaining-energy cost counts as a change even when the numeric costs
    /// match; otherwise the two computed costs are compared.
    /// </summary>
    private bool ShouldShowCostUpgrade(CardState upgradedCardState, CardStatistics cardStats, MonsterManager monsterManager, RelicManager relicManager)
    {
        if (upgradedCardState.IsConsumeRemainingEnergyCostType() != currentCardState.IsConsumeRemainingEnergyCostType()) return true;
        return currentCardState.GetCost(cardStats, monsterManager, relicManager) != upgradedCardState.GetCost(cardStats, monsterManager, relicManager);
    }

    public CardState GetCardState()
    {
        return currentCardState;
    }

    /// <summary>
    /// Reads the last StateParams. After a call of the explicit overload it still reports the
    /// earlier upgradeData, or null if none was ever given.
    /// </summary>
    public CardUpgradeData GetCardUpgrade()
    {
        return currentStateParams.upgradeData;
    }

    public Transform GetFreezeTriggerFxTransform()
    {
        return freezeTriggerFxTransform.OrNull();
    }

    /// <summary>
    /// Only monster and equipment cards get a value, rounded to the nearest whole number; other
    /// types leave the label as it is, hidden by the layout. The upgraded colour shows for
    /// persistent HP above 0, for temporary HP changes outside an upgrade, or for preview states
    /// adding HP (additions of 0 and 2 sum to 2). The HasModifiedHP permanent term never counts
    /// while ShouldIgnorePermanentMods returns true.
    /// </summary>
    private void UpdateHealthLabel(CardState cardState)
    {
        CardType baseCardType = cardState.GetCardType();

        if (baseCardType == CardType.Monster || baseCardType == CardType.Equipment)
        {
            TextMeshProHelper.SetTextSafe(_healthLabel, "{0}", Mathf.Round(cardState.GetHealth()));

            CardStateModifiers cardStateModifiers = cardState.GetCardStateModifiers();
            CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();
            bool hasPermModifiedHealth = (cardStateModifiers.HasModifiedHP() && !ShouldIgnorePermanentMods(cardState)) || cardStateModifiers.GetPersistentHP() > 0;
            bool hasTempModifiedHealth = temporaryCardStateModifiers.HasModifiedHP() && !PerformingUpgrade();
            bool hasAddedHealth = (currentUpgradeStates?.Sum(s => s.GetAdditionalHP()) ?? 0) > 0;
            _healthLabel.color = (hasPermModifiedHealth || hasTempModifiedHealth || hasAddedHealth) ? upgradedCostColor : originalCostColor;
        }
    }

    /// <summary>
    /// Keeps the current art when the prefab is unchanged and the instance is not a
    /// CardArtGenerator, refreshing only optional data. Generator instances are rebuilt because
    /// their art depends on card data. A missing prefab logs an error and keeps the old art.
    /// Otherwise the old instance is released or destroyed, and the new one comes from the pool or
    /// is instantiated, parented under the art area and stretched to fill it.
    /// </summary>
    private void ApplyOverrideCardArt(CardState cardState, CardArtPool pool = null)
    {
        GameObject newCardArtPrefabVariant = cardState.GetCardArtPrefabVariant();
        if (newCardArtPrefabVariant == null)
        {
            Log.Error(LogGroups.UI, $"Missing sprite card art prefab variant on card: {cardState.GetTitle()}");
            return;
        }

        // If the prefab matches but no instance exists, generator stays null and the method
        // returns with no art instance.
        if (cardArtVariantPrefab == newCardArtPrefabVariant)
        {
            CardArtGenerator generator = null;
            if (cardArtVariantInstance != null)
            {
                generator = cardArtVariantInstance.GetComponent<CardArtGenerator>();
            }

            //If the requested variant is the same as the current variant, return.
            if (generator == null)
            {
                SetOptionalData(cardState);
                return;
            }
        }

        CleanUpCardArtInstance();

        cardArtVariantPrefab = newCardArtPrefabVariant;
        cardArtVariantPool = pool;
        // The pool given now is remembered, so cleanup returns the instance to that same pool.
        cardArtVariantInstance = pool != null ? pool.Retrieve(newCardArtPrefabVariant) : CreateCardArtInstance(newCardArtPrefabVariant, artAreaTransform);
        // World position is kept on reparenting, but UpdateArtRectTransform below resets the
        // offsets and z anyway.
        cardArtVariantInstance.transform.SetParent(artAreaTransform, true);
        cardArtVariantInstance.transform.localScale = Vector3.one;
        cardArtVariantInstance.transform.localRotation = Quaternion.identity;

        //If the card prefab is now a dynamic card art generator, tell it to generate it's art with the standard sprites.
        CardArtGenerator cardArtGenerator = cardArtVariantInstance.GetComponent<CardArtGenerator>();
        if (cardArtGenerator)
        {
            string cardDataId = cardState.GetCardDataID();
            CardData cardData = allGameData.FindCardData(cardDataId);
            // Generated art is built from the card data found by ID, and the corrupt-asset signal
            // is dispatched afterward.
            cardArtGenerator.GenerateArt(cardData);

            //Corrupt any dynamic and prefab assets that have changed.
            CoreSignals.CorruptAssetSignal.Dispatch();
        }

        // Stretches the art to its parent. The first child's rotation is reset afterward to keep
        // text upright.
        UpdateArtRectTransform(cardArtVariantInstance.GetComponent<RectTransform>(), cardState);

        //All of our texts are oriented toward upright. To prevent text orientation issues, reset any child rotations on the card art.
        if (artAreaTransform.transform.childCount > 0)
            artAreaTransform.transform.GetChild(0).localRotation = Quaternion.identity;

        SetOptionalData(cardState);
    }

    /// <summary>
    /// Releases to the pool that supplied the instance, or destroys it, then clears all three
    /// fields so the next apply rebuilds.
    /// </summary>
    public void CleanUpCardArtInstance()
    {
        if (cardArtVariantInstance != null)
        {
            if (cardArtVariantPool != null)
                cardArtVariantPool.Release(cardArtVariantInstance);
            else
                DestroyCardArtInstance(cardArtVariantInstance);
        }

        cardArtVariantPrefab = null;
        cardArtVariantPool = null;
        cardArtVariantInstance = null;
    }

    /// <summary>
    /// Anchors of 0 to 1 with zero offsets fill the parent rect exactly, and z is zeroed. The
    /// parameter hides the class's rectTransform property.
    /// </summary>
    private void UpdateArtRectTransform(RectTransform rectTransform, CardState cardState)
    {
        if (rectTransform == null)
        {
            Log.Error(LogGroups.UI, $"Rect transform missing on card art prefab for card: {cardState.GetTitle()}");
            return;
        }

        rectTransform.anchorMax = Vector2.one;
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
        rectTransform.offsetMin = Vector2.zero;
        GameObjectUtil.SetLocalPosition(rectTransform, z: 0);
    }

    /// <summary>
    /// An unchanged prefab, including null to null, leaves the instance and its pool alone.
    /// Otherwise the old instance is cleaned up. When the card has a prefab, a new instance is
    /// taken from the pool or instantiated under the special edge root at zero local position, unit
    /// scale and no rotation.
    /// </summary>
    private void ApplySpecialEdgeVfx(CardState cardState, CardEdgeVfxPool pool)
    {
        GameObject newSpecialEdgeVfxPrefab = cardState.GetSpecialEdgeVfxPrefab();
        if (specialEdgeVfxPrefab == newSpecialEdgeVfxPrefab)
        {
            return;
        }

        CleanUpSpecialEdgeVfxInstance();

        if (newSpecialEdgeVfxPrefab != null)
        {
            specialEdgeVfxPrefab = newSpecialEdgeVfxPrefab;
            specialEdgeVfxPool = pool;
            specialEdgeVfxInstance = pool != null ? pool.Retrieve(newSpecialEdgeVfxPrefab) :
                CreateCardArtInstance(newSpecialEdgeVfxPrefab, _specialEdgeFXTransform);

            specialEdgeVfxInstance.transform.SetParent(_specialEdgeFXTransform);
            specialEdgeVfxInstance.transform.localPosition = Vector3.zero;
            specialEdgeVfxInstance.transform.localScale = Vector3.one;
            specialEdgeVfxInstance.transform.localRotation = Quaternion.identity;
        }
    }

    public void CleanUpSpecialEdgeVfxInstance()
    {
        if (specialEdgeVfxInstance != null) 
        {
            if (specialEdgeVfxPool != null)
                specialEdgeVfxPool.Release(specialEdgeVfxInstance);
            else
                DestroyCardArtInstance(specialEdgeVfxInstance);
        }

        specialEdgeVfxPrefab = null;
        specialEdgeVfxPool = null;
        specialEdgeVfxInstance = null;
    }

    /// <summary>
    /// Instantiates through the asset loading manager; used for art and edge effects when no pool
    /// is supplied.
    /// </summary>
    public static GameObject CreateCardArtInstance(GameObject cardArtPrefab, Transform parent)
    {
        return AssetLoadingManager.GetInst().Instantiate(cardArtPrefab, parent);
    }

    /// <summary>
    /// Addressable instances are released through their own component. Others use Destroy in play
    /// mode, which waits for the end of the frame, and DestroyImmediate in edit mode, where Destroy
    /// is not allowed. Null does nothing.
    /// </summary>
    public static void DestroyCardArtInstance(GameObject cardArtInst)
    {
        if (cardArtInst != null)
        {
            AddressableAssetPrefab addressableAssetPrefab = cardArtInst.GetComponent<AddressableAssetPrefab>();
            if (addressableAssetPrefab != null)
            {
                addressableAssetPrefab.DestroyInstance();
            }
            else
            {
                if (Application.isPlaying)
                {
                    Destroy(cardArtInst);
                }
                else
                {
                    DestroyImmediate(cardArtInst);
                }
            }
        }
    }

    public Transform GetArtAreaTransform()
    {
        return artAreaTransform;
    }

    public GameObject GetCardArtVariantInstance()
    {
        return cardArtVariantInstance;
    }

    /// <summary>
    /// Searches the art instance and its active children for an effects animator; returns null when
    /// there is no art.
    /// </summary>
    public AnimateCardEffects GetArtAreaAnimator()
    {
        if (cardArtVariantInstance != null)
        {
            return cardArtVariantInstance.GetComponentInChildren<AnimateCardEffects>();
        }

        return null;
    }

    /// <summary>
    /// Normal text carries gold positive colouring unless ETL mode is on. The highlight-entire path
    /// builds body text with upgrades fully highlighted. Either way, the custom highlight tags
    /// become colour tags before the frame receives the title, body and type text.
    /// </summary>
    public void UpdateTextContent(CardState cardState, CardStatistics cardStatistics, bool highlightEntireUpgrades = false)
    {
        string inCombatFormattedCardText;
        if (!highlightEntireUpgrades)
        {
            bool colorGoldAsPositive = !etlMode; // Positive text is not colorized in ETL
            inCombatFormattedCardText = cardState.GetCardText(cardStatistics, currentSaveManager, colorGoldAsPositive);
        }
        else
        {
            cardState.GenerateCardBodyText(out inCombatFormattedCardText, highlightEntireUpgrades:true);
        }
        UpdateUpgradeHighlightText(cardState, ref inCombatFormattedCardText);

        cardState.GetCardTypeCardText(out string packageFormattedCardText);

        _cardFrame.SetTextContent(cardState.GetCardType(), cardState.GetTitle(), inCombatFormattedCardText, packageFormattedCardText);
    }

    public void UpdateCostLabel(CardState cardState, RelicManager relicManager, bool affordable, int cost)
    {
        CardStateModifiers cardStateModifiers = cardState.GetCardStateModifiers();
        CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();

        // The numeric cost is replaced by localized text for remaining-energy and non-playable
        // cost types, with remaining-energy taking precedence.
        string labelText = cost.ToString();

        if (cardState.IsConsumeRemainingEnergyCostType())
        {
            labelText = xCostFilterTextKey.Localize();
        }
        else if (cardState.IsNonPlayableEnergyCostType())
        {
            labelText = nonPlayableFilterTextKey.Localize();
        }
        
        // An unaffordable card uses the disabled colour. Otherwise the upgraded colour shows when
        // a temporary modifier, a difference from the trait-free cost, a modify-cost effect or a
        // preview cost reduction applies, but never for remaining-energy cost. Example: a
        // trait-free cost of 3 and a computed cost of 2 differ, so the label turns to the upgraded
        // colour unless ShouldIgnoreTemporaryMods is true.
        Color color = originalCostColor;
        if (!affordable)
        {
            color = disabledCostColor;
        }
        else
        {
            bool hasModifiedCostPerm = cardStateModifiers.HasModifiedCost() && !ShouldIgnorePermanentMods(cardState);
            bool hasModifiedCostTemp = (temporaryCardStateModifiers.HasModifiedCost() || cost != cardState.GetCostWithoutTraits(false)) && !ShouldIgnoreTemporaryMods(cardState, relicManager);
            bool hasModifyCostEffect = cardState.HasModifyCostEffect();
            bool hasAdditionalCostReduction = (currentUpgradeStates?.Sum(s => s.GetCostReduction()) ?? 0) > 0;
            if ((hasModifiedCostPerm || hasModifiedCostTemp || hasAdditionalCostReduction || hasModifyCostEffect) && !cardState.IsConsumeRemainingEnergyCostType())
            {
                color = upgradedCostColor;
            }
        }

        _costLabel.color = color;
        TextMeshProHelper.SetTextSafe(_costLabel, labelText);
        _costLabel.gameObject.SetActive(true);

        // Handle Refine (+x Embers label)
        if (cardState.TryGetTraitState(out CardTraitRefine refine))
        {
            // Only the root activated by UpdateCardLayout is written. The ember variant gets a
            // plus sign, so a bonus of 2 reads +2.
            int refineAmount = refine.GetTotalRefineBonus(cardState);

            if (_refineAmountRoot.activeSelf)
                TextMeshProHelper.SetTextSafe(_refineAmountLabel, refineAmount.ToString());

            if (_refineAmountWithEmberRoot.activeSelf)
                TextMeshProHelper.SetTextSafe(_refineAmountWithEmberLabel, $"+{refineAmount}");
        }
    }

    /// <summary>
    /// Disabled only for a real reason in the upgrade, merge, duplicate, discard or ineligible
    /// states. The duplicate and discard states are rewritten to Ineligible directly in the field,
    /// without SetUIState. All three map to the same display option, so the visible side doesn't
    /// change.
    /// </summary>
    public void SetDisabled(CardState.UpgradeDisabledReason disabledReason)
    {
        bool disabled = disabledReason != CardState.UpgradeDisabledReason.NONE && (currentUIState == CardUIState.ScreenUpgrade
            || currentUIState == CardUIState.SpellMergeSelection || currentUIState == CardUIState.HandDuplicateCard
            || currentUIState == CardUIState.Ineligible || currentUIState == CardUIState.HandDiscardCard);
        if (currentUIState == CardUIState.HandDuplicateCard || currentUIState == CardUIState.HandDiscardCard) currentUIState = CardUIState.Ineligible;
        cardFrontTinter.Toggle(disabled);
        // The label is hidden first. It is shown again only when the key built from the reason's
        // enum name, CardState_UpgradeDisabledReason_ followed by that name, has a translation.
        filteredReasonLabel.enabled = false;

        if (disabled)
        {
            string key = $"CardState_UpgradeDisabledReason_{disabledReason.ToString()}";
            if (key.HasTranslation())
            {

                TextMeshProHelper.SetTextSafe(filteredReasonLabel, key.Localize(), true);
                filteredReasonLabel.enabled = true;
                filteredReasonLabel.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Clears the tint and the reason label without changing the UI state.
    /// </summary>
    public void ResetSyntheisPreview()
    {
        cardFrontTinter.Toggle(false);
        filteredReasonLabel.enabled = false;
    }

    public void SetETLMode(bool setETLMode)
    {
        etlMode = setETLMode;
    }
    #endregion

    #region Visuals

    public CardUIState GetUIState()
    {
        return currentUIState;
    }

    //CardUIState communicates how publicly visible cards are to the player, and how the player can interact with them.
    public void SetUIState(CardUIState uiState)
    {
        // Front and back switch only when the state changes, using the table at the end of the
        // class, which has an entry for every CardUIState. Draggability and the optional displays
        // are reapplied on every call.
        if (currentUIState != uiState)
        {
            DisplayOption displayOption = UIStateToDisplayOptions[uiState];

            cardBack.SetActive(displayOption.ShowBack);
            cardFront.SetActive(!displayOption.ShowBack);
            currentUIState = uiState;
        }

        // Determine if this card is draggable based on the uiState:
        bool draggableScreens =
           uiState == CardUIState.Screen
           || uiState == CardUIState.ScreenUpgrade
           || uiState == CardUIState.SpellMergeSelection;

        // Cards are draggable in every state except Screen, ScreenUpgrade and SpellMergeSelection.
        // The helper is destroyed or added to match; when added, it accepts only the left button.
        bool draggable = !draggableScreens;

        draggableHelper = draggableHelper ?? GetComponentInChildren<GameUIDraggableHelper>();

        if (draggableHelper != null && !draggable)
        {
            Destroy(draggableHelper);
        }
        else if (draggableHelper == null && draggable)
        {
            draggableHelper = gameObject.AddComponent<GameUIDraggableHelper>();
            draggableHelper.SetAllowedInput(GameUIDraggableHelper.InputButtonFlags.Left);
        }

        // Apply state cleanup if required
        SetOptionalData(currentCardState);
    }

    /// <summary>
    /// Squashes the container to 10% width, switches state at the thinnest point so the face change
    /// is hidden, and expands back. Each half lasts draftCardTimeToFlip, so 0.15 gives 0.3 s in
    /// total. The callback runs after the expansion. The sequence is not stored, so CleanUpTweens
    /// won't stop it.
    /// </summary>
    public Tween FlipToUIState(CardUIState uiState, Action completedCallback = null)
    {
        Sequence sequence = DOTween.Sequence();
        sequence.Append(cardUIContainer.DOScale(new Vector3(0.1f, 1 ,1), animationTimingData.draftCardTimeToFlip).SetEase(Ease.InQuad));
        sequence.AppendCallback(() =>
        {
            SetUIState(uiState);
        });
        sequence.Append(cardUIContainer.DOScale(1, animationTimingData.draftCardTimeToFlip).SetEase(Ease.OutQuad));
        sequence.AppendCallback(() =>
        {
            completedCallback?.Invoke();
        });
        return sequence;
    }

    /// <summary>
    /// Read by UpdateCardLayout. When true, the main container shows no empty slots and, in
    /// ScreenUpgrade, the auxiliary container shows one. Set it before ApplyStateToUI for it to
    /// take effect.
    /// </summary>
    public bool ShowRegionRunUpgradeSlots
    {
        get
        {
            return showRegionRunUpgradeSlots;
        }
        set
        {
            showRegionRunUpgradeSlots = value;
        }
    }

    #endregion

    //Sets Tooltip content representing the current CardState.
    public void UpdateTooltip(CardState cardState)
    {
        // Uses the save manager cached by ApplyStateToUI.
        cardTooltipsUI.SetSelectedCard(cardState, currentSaveManager);
    }

    public void OverrideTooltipsFontSize(int titleSize, int bodySize)
    {
        cardTooltipsUI.OverrideTooltipsFontSize(titleSize, bodySize);
    }

    public void SetBonusCardTooltip(CardState cardState, CardData cardData)
    {
        // Tooltips change only when the helper supplies extra content: the card's own tooltip is
        // set first, then the extra title tooltip is created after it. Otherwise the current
        // tooltips stay as they are.
        if (currentSaveManager == null) return; //ETL has no save manager.

        //Some bonus cards have tooltips that should be absent unless certain conditions are met.
        //Ensure we display no tooltip if we should not show the base tooltip.
        if (CardTooltipHelper.TryGetAddedCardTooltipContent(cardData, out TooltipContent tooltipContent, cardState, currentSaveManager))
        {
            //Always add the desired card's tooltip. If there is one, order is important.
            cardTooltipsUI.SetSelectedCard(cardState, currentSaveManager);

            //Add the "extra" tooltip above.
            var tooltipUI = cardTooltipsUI.InstantiateTooltip(tooltipContent.tooltipId, TooltipDesigner.TooltipDesignType.Title, false, false, false);

            if (tooltipUI != null)
            {
                tooltipUI.Set(tooltipContent.title, tooltipContent.body);
                cardTooltipsUI.ForceUpdateLayoutAndPosition();
            }
        }
    }

    public void SetTooltipScrollPosition(float position)
    {
        cardTooltipsUI.SetScrollPosition(position);
    }

    public float GetTooltipScrollPosition()
    {
        return cardTooltipsUI.GetScrollPosition();
    }

    public float GetTooltipScrollMaxPosition()
    {
        // The scroll range is the tooltip height minus the card height, floored at 0: 900 against
        // 600 gives 300, and 500 gives 0. GetTooltipCanScroll is true exactly when this is above
        // 0.
        return Mathf.Max(cardTooltipsUI.GetScrollHeight() - transform.GetComponent<RectTransform>().rect.height, 0);
    }

    public bool GetTooltipCanScroll()
    {
        return cardTooltipsUI.GetScrollHeight() > transform.GetComponent<RectTransform>().rect.height;
    }

    public bool GetTooltipIsEmpty()
    {
        return cardTooltipsUI.GetNumTooltipsDisplayed() == 0;
    }

    public void SetTooltipHorizontalOffset(float offset)
    {
        GameObjectUtil.SetLocalPosition(cardTooltipsUI.transform, offset);
    }

    public bool IsInPool() 
    {
        return isInPool;
    } 
    
    public void SetInPool(bool set)
    {
        isInPool = set;
    }

    //Toggle a visualized state, does not change interactivity.
    public void SetCardVisible(bool visible = true)
    {
        // Show requests from pooled cards are dropped; hiding always works. Only the canvas
        // toggles, so interactivity and the GameObject stay as they are.
        if (visible && isInPool) return;

        if (cardCanvas != null) cardCanvas.enabled = visible;
    }

    public bool IsCardVisible()
    {
        return cardCanvas != null && cardCanvas.enabled;
    }

    /// <summary>
    /// Toggles each direct child while the root stays active, so this component keeps updating.
    /// </summary>
    public void SetCardActiveInDeckScreen(bool active)
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(active);
        }
    }

    public void EnableInteractivity(bool isInteractive = true)
    {
        EnableInteractivity(isInteractive, false);
    }

    //Toggle the interactability state of the button that's captured input
    public void EnableInteractivity(bool isInteractive = true, bool ignoreFocusReset = false)
    {
        // Disabling switches off button input, navigation and raycasts and, unless
        // ignoreFocusReset is set, cancels pending tooltips and hides them.
        if (button != null)
        {
            button.interactable = isInteractive;
            button.ToggleNavigation(isInteractive);
        }

        if (cardGraphicComponent != null)
        {
            cardGraphicComponent.raycastTarget = isInteractive;
        }

        if (!isInteractive && !ignoreFocusReset) ResetFocus();
    }

    public bool IsCardInteractable()
    {
        return button != null && button.interactable;
    }

    /// <summary>
    /// Visibility and input change together. Enabling with a hand focuses the card under the
    /// pointer. Disabling completes all stored tweens and resets juice, so running callbacks fire
    /// first.
    /// </summary>
    public void SetCardVisibleAndInteractable(bool isEnabled = true, HandUI handUI = null)
    {
        SetCardVisible(isEnabled);
        EnableInteractivity(isEnabled);

        if (isEnabled && handUI != null)
        {
            handUI.GetSelectionBehaviour().FocusCardUnderPointer();
        }

        if (!isEnabled) CleanUpTweens();
    }

    //Disable anchored interactability on the hand cards if not dragging, ensuring clicking on the cards will still register to move them.
    public void EnableHandInteractivity(bool enable = true)
    {
        // Enabling pushes the hit area's bottom 200 units down and clears the horizontal offsets.
        // Disabling restores the bottom to 0 but leaves the horizontal offsets for
        // RefreshHandInteractivityBounds.
        handInteractivityEnabled = enable;
        Vector2 offsetMin = cardSelectableRectTransform.offsetMin;
        Vector2 offsetMax = cardSelectableRectTransform.offsetMax;

        offsetMin.y = 0;
        if (enable)
        {
            offsetMin.y = CARD_HAND_INTERACT_OFFSET;
            offsetMin.x = 0;
            offsetMax.x = 0;
        }

        cardSelectableRectTransform.offsetMin = offsetMin;
        cardSelectableRectTransform.offsetMax = offsetMax;
    }

    //Extend child interactivity bounds left/right for smoother hand interaction.
    public void RefreshHandInteractivityBounds(int index, int cardCount)
    {
        // Skipped while hand interactivity is on. With three cards, index 0 gets a left offset of
        // 20, index 2 a right offset of -20, and index 1 none; a single card gets none.
        if (handInteractivityEnabled) return;
        Vector2 offsetMin = cardSelectableRectTransform.offsetMin;
        Vector2 offsetMax = cardSelectableRectTransform.offsetMax;
        offsetMin.x = 0;
        offsetMax.x = 0;

        if (cardCount > 1)
        {
            if (index == 0)
            {
                offsetMin.x = CARD_HAND_EDGE_OFFSET;
            }
            else if (index == cardCount - 1)
            {
                offsetMax.x = -CARD_HAND_EDGE_OFFSET;
            }
        }

        cardSelectableRectTransform.offsetMin = offsetMin;
        cardSelectableRectTransform.offsetMax = offsetMax;
    }

    /// <summary>
    /// Does nothing when the container is unassigned.
    /// </summary>
    public void SetTooltipActive(bool active = true)
    {
        if (cardTooltipsUI != null)
        {
            if (active)
            {
                cardTooltipsUI.EnableTooltips();
            }
            else
            {
                cardTooltipsUI.DisableTooltips();
            }
        }
    }

    public void SetTooltipSide(TooltipSide side)
    {
        if (cardTooltipsUI != null)
        {
            cardTooltipsUI.SetSide(side);
        }
    }

    /// <summary>
    /// Off, or any value without a matching root, turns every highlight off.
    /// </summary>
    public enum EdgeHighlight
    {
        Off,
        Castable,
        Selected,
        Invalid,
        Purge,
        Duplicate,
        CastableWithMoonPhaseUpgrade,
    }

    /// <summary>
    /// Shows at most the one highlight named. A champion card suppresses them all unless
    /// forceChampionOff is set, and its own edge appears only in Hand. Example: a champion in hand
    /// set to Castable shows only the champion edge; with forceChampionOff the castable edge shows
    /// instead.
    /// </summary>
    public void SetEdgeFxActive(EdgeHighlight highlightType, bool forceChampionOff = false)
    {
        //Champion cards have a special edge FX that always takes top priority.
        bool useChampionOverride = _cachedCardIsChampion && !forceChampionOff;

        castableEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.Castable && !useChampionOverride);
        castableWithMoonPhaseUpgradeEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.CastableWithMoonPhaseUpgrade && !useChampionOverride);
        selectedEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.Selected && !useChampionOverride);
        invalidEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.Invalid && !useChampionOverride);
        purgeEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.Purge && !useChampionOverride);
        duplicateEdgeFXTransform.gameObject.SetActive(highlightType == EdgeHighlight.Duplicate && !useChampionOverride);

        _championEdgeFXTransform.gameObject.SetActive(_cachedCardIsChampion && currentUIState == CardUIState.Hand && !forceChampionOff);
    }

    public Transform GetBackgroundFXTransform()
    {
        return backgroundFxTransform;
    }

    /// <summary>
    /// World position of the spline origin.
    /// </summary>
    public Vector3 GetTargetingSplineOriginPosition()
    {
        return targetingSplineOriginTransform.position;
    }

    public void ResetEnhanceFX()
    {
        enhanceFxTransform.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows the enhance FX with its sound; it is hidden again when AnimateForgedFromHand starts.
    /// </summary>
    public void ShowEnhanceFX()
    {
        enhanceFxTransform.gameObject.SetActive(true);
        SoundManager.PlaySfxSignal.Dispatch("Card_Enhance_Faster");
    }

    /// <summary>
    /// Returns false if the card or any manager is null, or if the hand card at the found index
    /// can't be selected. Otherwise the hand check and every trait check are all evaluated, since
    /// &amp;= doesn't short-circuit. Only if all pass are the card's effects tested against the
    /// selected room, and that result is returned.
    /// </summary>
    public static bool IsPlayableAndAffectsState(CardState cardState, RoomManager roomManager, CardManager cardManager, CombatManager combatManager)
    {
        if (cardState != null && roomManager != null && cardManager != null && combatManager != null)
        {
            int room = roomManager.GetSelectedRoom();
            int cardIndex = cardManager.GetCardIndexInHand(cardState);

            if (cardManager.CanSelectCard(cardIndex))
            {
                bool success = cardManager.CanPlayHandCard(cardIndex, room, out _);

                //Ensure trait requirements are met.
                foreach (var traitState in cardState.GetTraitStates())
                {
                    success &= traitState.GetIsPlayableFromPlay(cardManager, roomManager, room, out _);
                }

                if (success) return combatManager.TestEffects(cardState.GetEffectStates(), room, cardState, null, null, null, null, out _, false, null);
                else return success;
            }
        }

        return false;
    }

    //Use a CardData prefab and its associated CardState to setup up the visual state of the card UI.
    //This operates under the UIState and Upgrade State.
    //Supporting changes in UIState when CardState changes are important so we can represent cards that are both in hand and in deck at the same time.
    private void UpdateCardLayout(CardState cardState, MasteryFrameType masteryFrameType, RelicManager relicManager)
    {
        //Set up the alternative card layout. Monster Units with | Monster Buildings with the absence of a | Equipments 
        CardType cardType = CardType.Invalid;
        // The ref outputs always hold the card's type and champion flag. The health layout is
        // rebuilt and cached only when IsLayoutUpdateRequired says so, while everything after it
        // runs on each call.
        bool isChampion = false;
        
        if (IsLayoutUpdateRequired(cardState, ref cardType, ref isChampion))
        {
            SetCardLayout(cardState, cardType, isChampion);
            _cachedCardType = cardType;
            _cachedCardIsChampion = isChampion;
        }

        // Unplayable cards hide the cost, and a Refine card then shows the plain bonus instead of
        // the ember variant.
        var cardUnplayable = cardState.HasTrait(typeof(CardTraitUnplayable));
        if (_costRoot != null) _costRoot.SetActive(!cardUnplayable);
        
        if (cardState.HasTrait<CardTraitRefine>())
        {
            _refineAmountRoot.SetActive(cardUnplayable);
            _refineAmountWithEmberRoot.SetActive(!cardUnplayable);
        }
        else
        {
            _refineAmountRoot.SetActive(false);
            _refineAmountWithEmberRoot.SetActive(false);
        }
        
        _cardFrame.SetUpFrame(cardState, isChampion, currentMasteryType, masteryFrameType);

        _cardUpgradeDisplayContainer.cardType = cardType;
        _cardUpgradeAuxDisplayContainer.cardType = cardType;

        if (cardBackImage == null) cardBackImage = cardBack.GetComponent<Image>();
        // White undoes the quarter-alpha fade from an outbound AnimateTransition.
        cardBackImage.color = Color.white;

        // UpdateAbility runs after SetCardLayout and reapplies the health resizer dimensions, so
        // its choice wins. An equipment card with health 5 and no damage ends on alternative2, not
        // alternative1.
        UpdateAbility(cardState, cardType, isChampion);
        UpdateBannerRoot(cardState);

        //Update the Upgrade Slots
        using var _ = GenericPools.GetList(out List<IModifyCardUpgradeSlotCountRelicEffect> outCardUpgradeMods);

        // The main slot count is the balance data's count, with relic slot modifiers gathered
        // through a pooled list returned at method exit. It applies in ScreenUpgrade, or in Screen
        // on a region run for non-champions, unless ShowRegionRunUpgradeSlots is set; otherwise it
        // is 0. Example: a non-champion in Screen on a region run shows balance slots with the
        // flag off, and none with it on.
        int upgradeSlotCount = ((currentUIState == CardUIState.ScreenUpgrade || ((currentUIState == CardUIState.Screen && currentSaveManager != null && currentSaveManager.IsRegionRun) && !isChampion)) && !showRegionRunUpgradeSlots) ?
            allGameData.GetBalanceData().GetUpgradeSlots(cardState, relicManager?.GetRelicEffects(outCardUpgradeMods), relicManager) : 0;

        _cardUpgradeDisplayContainer.DisplayUpgrades(
            cardState.GetCardStateModifiers()?.GetCardUpgrades(), 
            cardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(), 
            upgradeSlotCount);

        // The auxiliary container gets one slot only in ScreenUpgrade with the flag set.
        upgradeSlotCount = (currentUIState == CardUIState.ScreenUpgrade) && showRegionRunUpgradeSlots ? 1 : 0;

        _cardUpgradeAuxDisplayContainer.DisplayUpgrades(
            cardState.GetCardStateModifiers()?.GetCardUpgrades(),
            cardState.GetTemporaryCardStateModifiers()?.GetCardUpgrades(),
            upgradeSlotCount); 

        //Update Misc. FX
        freezeFxTransform.OrNull()?.gameObject.SetActive((cardState.HasTrait(typeof(CardTraitFreeze))
            || cardState.HasTrait(typeof(CardTraitPermafrost))) && currentUIState == CardUIState.Hand);

        // The freeze, reserve and special edge effects show only in Hand, while the corrupt FX
        // follows its trait alone. OrNull lets unassigned roots be skipped.
        _reserveEdgeFXTransform.OrNull()?.gameObject.SetActive(cardState.HasTriggerType(CardTriggerType.OnUnplayedNegative)
            && currentUIState == CardUIState.Hand);

        _positiveReserveEdgeFXTransform.OrNull()?.gameObject.SetActive(cardState.HasTriggerType(CardTriggerType.OnUnplayedPositive)
            && currentUIState == CardUIState.Hand);

        _specialEdgeFXTransform.OrNull()?.gameObject.SetActive(currentUIState == CardUIState.Hand);
        _corruptFXTransform.OrNull()?.gameObject.SetActive(cardState.HasTrait(typeof(CardTraitCorruptState)));
    }

    //Return true if updates based on CardType, or alternately being champion, are required.
    private bool IsLayoutUpdateRequired(CardState cardState, ref CardType outCardType, ref bool isChampion)
    {
        // Outputs are written before any check, so callers get fresh values even when the result
        // is false. Returns true on a type change, on a champion flag change for monsters, and
        // always for equipment; a champion change on other types returns false.
        outCardType = cardState.GetCardType();
        isChampion = cardState.IsChampionCard();

        if (outCardType != _cachedCardType)
        {
            return true;
        }

        if (_cachedCardType == CardType.Monster)
        {
            if (_cachedCardIsChampion != isChampion)
            {
                return true;
            }
        }
        else if (_cachedCardType == CardType.Equipment)
        {
            //Update unique equipment cards, each loaded equipment requires layout changes.
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Monsters and champions always show health at default size. Equipment shows health only when
    /// it is non-zero, sized alternative1. Other cards hide it. The champion edge FX follows the
    /// champion flag and the Hand state.
    /// </summary>
    private void SetCardLayout(CardState cardState, CardType cardType, bool isChampion)
    {
        bool isEquipment = cardType == CardType.Equipment;
        bool isEquippederEquipment = false;

        UpdateBannerRoot(cardState);

        if (isEquipment)
            isEquippederEquipment = cardState.GetHealth() != 0;

        if (isChampion || cardType == CardType.Monster)
        {
            //Monster Unit Card &/ Dummy Monster Unit Card
            _healthGeneric.SetActive(true);
            _healthLabel.gameObject.SetActive(true);
            _healthResizer.ApplyDimensions("default");
        }
        else if (isEquipment)
        {
            //Equipment Card
            _healthGeneric.SetActive(isEquippederEquipment);
            _healthLabel.gameObject.SetActive(isEquippederEquipment);
            _healthResizer.ApplyDimensions("alternative1");
        }
        else
        {
            //Non-Monster Unit Card & non equipment Card
            _healthGeneric.SetActive(false);
            _healthLabel.gameObject.SetActive(false);
            _healthResizer.ApplyDimensions("default");
        }

        _championEdgeFXTransform.gameObject.SetActive(isChampion && currentUIState == CardUIState.Hand);
    }

    /// <summary>
    /// For both unit types, the ability value turns the upgraded colour for damage, multistrike or
    /// burst modifiers, or for preview states adding them. ShouldIgnorePermanentMods suppresses the
    /// permanent term and PerformingUpgrade the temporary one. Damage text is refreshed before it
    /// is read. Monsters always show the display, equipment only with non-zero total attack damage,
    /// and other types hide it.
    /// </summary>
    private void UpdateAbility(CardState cardState, CardType cardType, bool isChampion)
    {
        if (cardType == CardType.Monster)
        {
            var characterData = cardState.GetSpawnCharacterData();

            CardStateModifiers cardStateModifiers = cardState.GetCardStateModifiers();
            CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();
            bool hasModifiedPowerPerm = (cardStateModifiers.HasModifiedDamage()
                || cardStateModifiers.HasStatusEffectUpgrade("multistrike")
                || cardStateModifiers.HasStatusEffectUpgrade("burst"))
                && !ShouldIgnorePermanentMods(cardState);
            bool hasModifiedPowerTemp = (temporaryCardStateModifiers.HasModifiedDamage()
                || temporaryCardStateModifiers.HasStatusEffectUpgrade("multistrike")
                || cardStateModifiers.HasStatusEffectUpgrade("burst")) && !PerformingUpgrade();
            bool hasAddedDamage = (currentUpgradeStates?.Sum(s => s.GetAttackDamage()) ?? 0) > 0
                || currentUpgradeStates?.Any(s => s.HasStatusEffect("multistrike")) == true
                || currentUpgradeStates?.Any(s => s.HasStatusEffect("burst")) == true;
            Color color = (hasModifiedPowerPerm || hasModifiedPowerTemp || hasAddedDamage) ? upgradedCostColor : originalCostColor;
            cardState.UpdateDamageText();
            _abilityDisplay.Set(characterData, cardState.GetDamageString(), color);
            _abilityDisplay.gameObject.SetActive(true);
            _healthResizer.ApplyDimensions("default");
        }
        else if (cardType == CardType.Equipment)
        {
            CardStateModifiers cardStateModifiers = cardState.GetCardStateModifiers();
            CardStateModifiers temporaryCardStateModifiers = cardState.GetTemporaryCardStateModifiers();
            bool hasModifiedPowerPerm = (cardStateModifiers.HasModifiedDamage()
                || cardStateModifiers.HasStatusEffectUpgrade("multistrike")
                || cardStateModifiers.HasStatusEffectUpgrade("burst"))
                && !ShouldIgnorePermanentMods(cardState);
            bool hasModifiedPowerTemp = (temporaryCardStateModifiers.HasModifiedDamage()
                || temporaryCardStateModifiers.HasStatusEffectUpgrade("multistrike")
                || cardStateModifiers.HasStatusEffectUpgrade("burst")) && !PerformingUpgrade();
            bool hasAddedDamage = (currentUpgradeStates?.Sum(s => s.GetAttackDamage()) ?? 0) > 0
                || currentUpgradeStates?.Any(s => s.HasStatusEffect("multistrike")) == true
                || currentUpgradeStates?.Any(s => s.HasStatusEffect("burst")) == true;
            Color color = (hasModifiedPowerPerm || hasModifiedPowerTemp || hasAddedDamage) ? upgradedCostColor : originalCostColor;
            cardState.UpdateDamageText();
            _abilityDisplay.SetForEquipment(cardState.GetDamageString(), color);
            // Equipment with damage uses alternative1 and without damage alternative2, overriding
            // what SetCardLayout applied.
            if (cardState.GetTotalAttackDamage() != 0)
            {
                _abilityDisplay.gameObject.SetActive(true);
                _healthResizer.ApplyDimensions("alternative1");
            }
            else
            {
                _abilityDisplay.gameObject.SetActive(false);
                _healthResizer.ApplyDimensions("alternative2");
            }
        }
        else
        {
            //Dummy unit card needs space.
            _abilityDisplay.gameObject.SetActive(false);
            _healthResizer.ApplyDimensions("default");
        }
    }

    /// <summary>
    /// Banner visibility depends only on the card data found by ID; it is reset to hidden first.
    /// </summary>
    private void UpdateBannerRoot(CardState cardState)
    {
        string cardDataId = cardState.GetCardDataID();
        CardData cardData = allGameData.FindCardData(cardDataId);

        _bannerRoot.SetActive(false);

        if (cardData.IsBannerUnit())
        {
            _bannerRoot.SetActive(true);
        }
    }

    /// <summary>
    /// Turns the custom tags into TextMeshPro colour tags, using the upgraded text colour as RGBA
    /// hex, so &lt;tempUpgradeHighlight&gt;5&lt;/tempUpgradeHighlight&gt; becomes a colour-wrapped
    /// 5. Permanent highlight tags are removed with no colour while ShouldIgnorePermanentMods
    /// returns true.
    /// </summary>
    private void UpdateUpgradeHighlightText(CardState cardState, ref string cardText)
    {
        bool ignorePermMods = ShouldIgnorePermanentMods(cardState);
        string color = ColorUtil.ToHtmlStringRGBACached(upgradedTextColor);
        cardText = cardText.Replace("</upgradeHighlight>", ignorePermMods ? string.Empty : "</color>").Replace("<upgradeHighlight>", ignorePermMods ? string.Empty : "<color=#" + color + ">");
        cardText = cardText.Replace("</tempUpgradeHighlight>", "</color>").Replace("<tempUpgradeHighlight>", "<color=#" + color + ">");
    }

    /// <summary>
    /// Returns true for every card, so each permanent-modifier term in the colour checks is false.
    /// </summary>
    private bool ShouldIgnorePermanentMods(CardState cardState)
    {
        // Permanent changes to state are never highlighted.
        return true;
    }

    /// <summary>
    /// A relic reporting a permanent upgrade change forces temporary changes to show; otherwise
    /// they are hidden only during an upgrade.
    /// </summary>
    private bool ShouldIgnoreTemporaryMods(CardState cardState, RelicManager relicManager)
    {
        bool permanentUpgradeChange;
        if (relicManager != null && relicManager.HasPermanentUpgradeChangeRelicEffects(cardState, out permanentUpgradeChange) && permanentUpgradeChange)
        {
            return false;
        }

        return PerformingUpgrade();
    }

    /// <summary>
    /// An upgrade preview list and the ScreenUpgrade state each count as performing an upgrade.
    /// </summary>
    private bool PerformingUpgrade()
    {
        return currentUpgradeStates != null || currentUIState == CardUIState.ScreenUpgrade;
    }
    #region Tooltips

    //Sets the state of the card's tooltip, must send an update tooltip event at some point to ensure it is set to the correct card.
    public void SetFocus(CardState cardState = null, bool showTooltips = true, CardTooltipContainer.LoreTooltipSetting includeLoreTooltips = CardTooltipContainer.LoreTooltipSetting.Preferences, bool skipTooltipDelay = false, Action onTooltipDisplayComplete = null)
    {
        // Defaults to the current card, which the closure captures so later focus changes don't
        // alter it. Tooltips appear after cardFocusedTooltipsDelay, or at once when the delay is
        // skipped, using an empty delayed sequence as a timer. A new focus kills the previous
        // timer, so only the latest fills them. Tooltip states get card tooltips, Locked gets the
        // locked tooltip with the unlock level, and other states get nothing. With showTooltips
        // false nothing changes, including any pending timer.
        if (cardState == null)
        {
            cardState = currentCardState;
        }

        if (showTooltips)
        {
            cardTooltipSequence?.Kill();

            float delay = skipTooltipDelay ? 0.0f : animationTimingData.cardFocusedTooltipsDelay;
            if (UIStateToDisplayOptions[GetUIState()].ShowTooltips)
            {
                //CardTooltipContainer is a scroll rect, if we are coming from another card scroll to the top while we animate tooltips so transitions look nice.
                cardTooltipsUI.DisableTooltips();

                cardTooltipSequence = DOTween.Sequence().SetDelay(delay);
                cardTooltipSequence.OnComplete(() =>
                {
                    cardTooltipsUI.includeLoreTooltips = includeLoreTooltips;
                    UpdateTooltip(cardState);
                    cardTooltipSequence = null;
                    onTooltipDisplayComplete?.Invoke();
                });
            }
            else if (GetUIState() == CardUIState.Locked)
            {
                cardTooltipSequence = DOTween.Sequence().SetDelay(delay);
                cardTooltipSequence.OnComplete(() =>
                {
                    cardTooltipsUI.EnableLockedTooltip(cardState.GetUnlockLevel());
                    cardTooltipSequence = null;
                    onTooltipDisplayComplete?.Invoke();
                });

            }
        }
    }

    //Disables tooltips in response to hover end events, but leaves the focus content intact.
    public void ResetFocus()
    {
        // Killing the timer means neither the tooltip fill nor onTooltipDisplayComplete runs.
        cardTooltipSequence?.Kill();
        cardTooltipSequence = null;
        SetTooltipActive(false);
    }


    /// <summary>
    /// Scales the inner container's x and y, not the root, so layout positions stay put. Without
    /// the large-UI preference nothing happens, while ResetFocusedScale always restores 1.
    /// </summary>
    public void SetFocusedScale(float scale = LARGE_SCALE_FACTOR)
    {
        if (PreferencesManager.Instance.UseLargeUIScale())
        {
            GameObjectUtil.SetScale(cardUIContainer, scale, scale);
        }
    }

    public void ResetFocusedScale()
    {
        GameObjectUtil.SetScale(cardUIContainer, 1, 1);
    }
    #endregion

    #region Juice
    /// <summary>
    /// Holds the motion juice, play punch and alternate play settings. It must be assigned, since
    /// many methods dereference it.
    /// </summary>
    [SerializeField]
    private CardJuiceController juiceController;
    public void ResetJuice()
    {
        juiceController.ResetJuice();
    }

    /// <summary>
    /// Completing jumps each tween to its end with callbacks, so OnComplete and OnKill work still
    /// happens, such as landing setup and clearing playAnimationActive. Killing stops tweens
    /// without their OnComplete. Either way the fields are nulled, and juice is reset unless
    /// resetJuice is false.
    /// </summary>
    private void CleanUpTweens(bool killTweens = false, bool resetJuice = true)
    {
        if (killTweens)
        {
            movementSequence?.Kill();
            drawAnimationDelay?.Kill();
            cardTooltipSequence?.Kill();
            repositioningSequence?.Kill();
        }
        else
        {
            movementSequence?.Complete(true);
            drawAnimationDelay?.Complete(true);
            cardTooltipSequence?.Complete(true);
            repositioningSequence?.Complete(true);
        }

        //Important to call before killing the juice sequence.
        movementSequence = null;
        drawAnimationDelay = null;
        cardTooltipSequence = null;
        repositioningSequence = null;

        if (resetJuice)
        {
            //Reset juice.
            juiceController.ResetJuice();
        }
    }
    #endregion
    /// <summary>
    /// Activates the object before applying, so its components run.
    /// </summary>
    void IDataView<StateParams>.Set(CardUI.StateParams data, int index)
    {
        this.gameObject.SetActive(true);
        ApplyStateToUI(data);
    }

    /// <summary>
    /// Only deactivates; cached state and art remain for the next Set.
    /// </summary>
    void IDataViewBase.Clear()
    {
        this.gameObject.SetActive(false);
    }

    #region Layout

    /// <summary>
    /// Uses the cached type, so it reflects the last layout update.
    /// </summary>
    public void ForceCurvedTextRedraw()
    {
        _cardFrame.ForceCurvedTextRedraw(_cachedCardType);
    }

    public RectTransform GetCardFrameRectTransform()
    {
        // Null if the frame's transform is not a RectTransform.
        return _cardFrame.transform.transform as RectTransform;
    }
    #endregion

    public void SetRevealed(bool revealed)
    {
        // Instant switch; AnimateReveal reaches the same state through the flip.
        SetUIState(revealed ? CardUIState.Screen : CardUIState.FaceDown);
    }

    public Tween AnimateReveal()
    {
        return FlipToUIState(CardUIState.Screen);
    }

    /// <summary>
    /// The badge shows only above one, but the label is always rewritten. A count of 3 shows the
    /// badge with the localized count format.
    /// </summary>
    public void SetCount(int count)
    {
        countRoot.SetActive(count > 1);
        TextMeshProHelper.SetTextSafe(countLabel, LocalizationUtil.LocalizeWithNumber("CountFormat", count));
    }

    #region Optional Events

    /// <summary>
    /// The guard checks currentCardState, not the argument. SetUIState passes the current state,
    /// which is null before the first apply.
    /// </summary>
    private void SetOptionalData(CardState cardState)
    {
        if (currentCardState == null)
        {
            return;
        }

        UpdateInscryptionEventData(cardState);
        UpdateMergedCardIcons(cardState);
    }

    /// <summary>
    /// Icon i shows the upgrade icon of the merged card with the i-th ID, when that card resolves
    /// and has a primary upgrade icon; icons without a match hide. With three icons and one ID,
    /// icons 1 and 2 hide. Nothing changes without a save manager.
    /// </summary>
    private void UpdateMergedCardIcons(CardState cardState)
    {
        if (currentSaveManager != null)
        {
            IReadOnlyList<int> mergedCardStateIDs = cardState.GetCardStateModifiers().GetMergedCardStateIDs();

            for (int i = 0; i < _mergedCardStateIcons.Count; i++)
            {
                if (i >= mergedCardStateIDs.Count)
                {
                    _mergedCardStateIcons[i].gameObject.SetActive(false);
                    continue;
                }

                CardState mergedCardState = currentSaveManager.GetMergedCardState(mergedCardStateIDs[i]);

                bool hasImage = false;
                if (mergedCardState != null && mergedCardState.TryGetPrimaryUpgradeForEquipment(out CardUpgradeData cardUpgradeData))
                {
                    if (cardUpgradeData.GetUpgradeIcon() != null)
                    {
                        _mergedCardStateIcons[i].gameObject.SetActive(true);
                        _mergedCardStateIcons[i].sprite = cardUpgradeData.GetUpgradeIcon();
                        hasImage = true;
                    }
                }
                if (!hasImage)
                {
                    _mergedCardStateIcons[i].gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// A completed event hides the path-code label. Otherwise, the first permanent upgrade matching
    /// one of the three IDs, with a path code other than -1, shows the code in binary padded to
    /// three digits: 5 gives 101 and 2 gives 010, while values above 7 give more digits. With no
    /// match the label is hidden.
    /// </summary>
    private void UpdateInscryptionEventData(CardState cardState)
    {
        if (currentSaveManager == null)
        {
            return;
        }

        if (currentSaveManager.GetInscryptionEventSuccessfullyCompleted())
        {
            // Success. Always hide the inscription path code if the player has been successful for this event.
            if (_inscryptionPathCode.gameObject.activeSelf)
            {
                _inscryptionPathCode.gameObject.SetActive(false);
            }

            return;
        }

        List<CardUpgradeState> cardUpgrades = cardState.GetCardStateModifiers().GetCardUpgrades();
        foreach (CardUpgradeState cardUpgradeState in cardUpgrades)
        {
            string cardUpgradeDataId = cardUpgradeState.GetCardUpgradeDataId();
            if (cardUpgradeDataId == _inscryptionPathCodeUpgradeID1 || cardUpgradeDataId == _inscryptionPathCodeUpgradeID2 || cardUpgradeDataId == _inscryptionPathCodeUpgradeID3)
            {
                int inscriptionPathCode = currentSaveManager.GetInscryptionEventPath();
                if (inscriptionPathCode != -1)
                {
                    _inscryptionPathCode.text = Convert.ToString(inscriptionPathCode, 2).PadLeft(3, '0');
                    _inscryptionPathCode.gameObject.SetActive(true);
                    return;
                }
            }
        }

        if (_inscryptionPathCode.gameObject.activeSelf)
        {
            _inscryptionPathCode.gameObject.SetActive(false);
        }
    }

    #endregion

    public void ClearUpdateEndOfFrame()
    {
        // Drops the pending callback. Its flags stay, but SetUpdateAtEndOfFrame ignores them once
        // the callback is null.
        updateEndOfFrame.updateFn = null;
    }

    /// <summary>
    /// Returns a copy of the struct; edits to it matter only when passed back through
    /// SetUpdateAtEndOfFrame.
    /// </summary>
    public UpdateEndOfFrame GetUpdateEndOfFrame()
    {
        return updateEndOfFrame;
    }

    /// <summary>
    /// Replaces the pending callback but merges flags while one is pending: a pending text flag
    /// plus a new highlight flag yields the new callback with both flags set. The replaced callback
    /// never runs. Flags of a request already run or cleared are dropped.
    /// </summary>
    public void SetUpdateAtEndOfFrame(UpdateEndOfFrame updateNew)
    {
        bool updateText = updateNew.updateText || (updateEndOfFrame.updateFn != null && updateEndOfFrame.updateText);
        bool updateHighlight = updateNew.updateHighlight || (updateEndOfFrame.updateFn != null && updateEndOfFrame.updateHighlight);
        updateEndOfFrame = updateNew;
        updateEndOfFrame.updateText = updateText;
        updateEndOfFrame.updateHighlight = updateHighlight;
    }

    /// <summary>
    /// Every value has a DisplayOption entry below, which SetUIState and SetFocus look up.
    /// </summary>
    public enum CardUIState
    {
        None,
        Hand,
        FaceDown,
        Screen,
        Locked,
        ScreenUpgrade,
        SpellMergeSelection,
        HandDuplicateCard,
        Ineligible,
        HandDiscardCard,
    }

    /// <summary>
    /// Mastered makes the frame use the save manager's mastery frame type.
    /// </summary>
    public enum MasteryType
    {
        None,
        Mastered
    }

    /// <summary>
    /// ShowBack selects the back over the front in SetUIState, and ShowTooltips lets SetFocus fill
    /// card tooltips. Only FaceDown and Locked show the back.
    /// </summary>
    private struct DisplayOption
    {
        public bool ShowBack;
        public bool ShowTooltips;

        public DisplayOption(bool back, bool tooltips)
        {
            ShowBack = back;
            ShowTooltips = tooltips;
        }
    }

    //Responsible for collapsing various forms of fliping card UIs to a single "state".
    private static readonly Dictionary<CardUIState, DisplayOption> UIStateToDisplayOptions = new Dictionary<CardUIState, DisplayOption>()
    {
        { CardUIState.None, new DisplayOption(false, false) },
        { CardUIState.Hand, new DisplayOption(false, true) },
        { CardUIState.FaceDown, new DisplayOption(true, false) },
        { CardUIState.Screen, new DisplayOption(false, true) },
        { CardUIState.ScreenUpgrade, new DisplayOption(false, true) },
        { CardUIState.SpellMergeSelection, new DisplayOption(false, true) },
        { CardUIState.Locked, new DisplayOption(true, false) },
        { CardUIState.HandDuplicateCard, new DisplayOption(false, true) },
        { CardUIState.Ineligible, new DisplayOption(false, true) },
        { CardUIState.HandDiscardCard, new DisplayOption(false, true) },
    };

    /// <summary>
    /// Input for the StateParams overload of ApplyStateToUI. uiState is applied first, displayCount
    /// sets the badge, and upgradeData is kept for GetCardUpgrade.
    /// </summary>
    public struct StateParams
    {
        public CardUIState uiState;
        public CardState cardState;
        public CardStatistics cardStats;
        public MonsterManager monsterManager;
        public HeroManager heroManager;
        public RelicManager relicManager;
        public SaveManager saveManager;
        public MasteryType masteryType;
        public int displayCount;
        public CardUpgradeData upgradeData;
    }

    /// <summary>
    /// A callback plus flags. SetUpdateAtEndOfFrame ORs the flags of a still-pending request into
    /// the new one.
    /// </summary>
    public struct UpdateEndOfFrame
    {
        public Action updateFn;
        public bool updateText;
        public bool updateHighlight;
    }
}
