/*
 * Drives how the player focuses, selects, aims and plays cards from the hand. It handles both
 * mouse input and keyboard or gamepad navigation. A card moves through BehaviorState: NoFocus,
 * then Focused, then Selected, then Playing, and back again. FocusCardInternal,
 * SelectCardInternal, UnSelectCardInternal and UnFocusCardInternal each update the hand UI, the
 * possible-target list, the room highlights and the combat previews. Dependencies come in through
 * the provider callbacks, and the target validators are only built once a RoomManager with a
 * RoomUI is fully installed, so targeting calls need that to have happened first. Subclasses fill
 * in the abstract members and the many *Specific and _CardBhv_/_AbilityBhv_ hooks.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using System;
using System.Collections;
using System.Text;
using Coffee.UIExtensions;
using LansaLix.Logging;
using LansaLix.Audio;
using UnityEngine.EventSystems;

/// <summary>
/// Abstract MonoBehaviour base for hand selection. As an IClient it gets its managers from
/// DepInjector, and as ICharacterNotifications it refreshes spawn placement when characters arrive.
/// A subclass must supply hand-card lookup, play logic, provider mapping for the hand UI and index
/// validation through the abstract members.
/// </summary>
public abstract class CommonSelectionBehavior : MonoBehaviour, IClient, ICharacterNotifications {
  /// <summary>
  /// The selection state machine. NoFocus is the starting value. None is never assigned by this
  /// class; it only shows up as the default of behaviorStateBeforePlaying before any card has been
  /// played.
  /// </summary>
  public enum BehaviorState {
    None,
    NoFocus,
    Focused,
    Selected,
    Playing
  }
  
  /// <summary>
  /// Reasons a card cannot be selected or played. CanSelectCard and PlayCard store them in
  /// lastSelectionError, and GetErrorMessage maps every value except None to a localization key.
  /// </summary>
  public enum SelectionError {
    None,
    Invalid, // Default "Can't be played for some reason"
    RoomDisabled,
    RoomFurnace,
    RoomFull,
    InsufficientEnergy,
    InvalidTarget,
    NoCardsDrawn,
    LowCardsDrawn,
    CardFreeze,
    SpellAffinity,
    Unplayable, // No valid targets to play card on
    HandFull,
    InsufficientCorruption,
    Cooldown,
    UnitAbilitiesDisabled,
    TrainRoomRoomFurnace,
    DeploymentPhase,
    InsufficientGold,
    NoUnitsToReform,
    RoomSummonBlocked,
    CardDrawBlocked,
    RoomTargetedFull
  }


  /// <summary>
  /// Holds one validator per TargetHighlightType, filled by SetupTargetValidators. Dictionary.Add
  /// throws if that setup runs again with the same keys.
  /// </summary>
  private Dictionary<TargetHighlightType, TargetValidator> validatorMap = new Dictionary<TargetHighlightType, TargetValidator>();
  /// <summary>
  /// Last frame's mouse position. Update compares against it to tell real mouse movement from
  /// navigation input.
  /// </summary>
  private Vector3                                          prevMousePosition = Vector3.zero;
  /// <summary>
  /// The selected room, spawn point and card currently under the pointer or keyboard cursor.
  /// OnPointerEnter rebuilds it, OnPointerExit removes entries, OnRoomChanged empties it, and
  /// IsHoveringComponent queries it.
  /// </summary>
  private HashSet<IGameUISubComponent>                     hoveredUIComponents = new HashSet<IGameUISubComponent>();

  /// <summary>
  /// Errors that still let CanSelectCard return true. A card with a full room or no valid target
  /// can be picked up and dragged, but SetSpineSelectionStyle shows it as invalid.
  /// </summary>
  private static readonly List<SelectionError> DraggableSelectionErrors = new List<SelectionError>()
  {
    SelectionError.None,
    SelectionError.RoomFull,
    SelectionError.InvalidTarget
  };

  /// <summary>
  /// Keys passed to Localize in GetErrorMessage. Every SelectionError except None has an entry, so
  /// only None produces an empty message without a warning.
  /// </summary>
  private static readonly Dictionary<SelectionError, string> SelectionErrorToMessageKey = new()
  {
	{ SelectionError.Invalid, string.Empty },
	{SelectionError.RoomDisabled, "SelectionError_RoomDisabled" },
	{SelectionError.RoomSummonBlocked, "SelectionError_RoomSummonBlocked" },
	{SelectionError.RoomFurnace, "SelectionError_RoomFurnace" },
	{SelectionError.TrainRoomRoomFurnace, "SelectionError_TrainRoomRoomFurnace" },
	{ SelectionError.RoomFull, "SelectionError_RoomFull" },
	{SelectionError.InsufficientEnergy, "SelectionError_InsufficientEnergy" },
	{SelectionError.InvalidTarget, "SelectionError_InvalidTarget" },
	{ SelectionError.NoCardsDrawn, "SelectionError_NoCardsDrawn" },
	{ SelectionError.LowCardsDrawn, "SelectionError_LowCardsDrawn" },
	{SelectionError.CardFreeze, "SelectionError_CardFreeze" },
	{SelectionError.SpellAffinity, "SelectionError_SpellAffinity" },
	{SelectionError.Unplayable, "SelectionError_Unplayable"},
	{SelectionError.HandFull, "SelectionError_HandFull" },
	{SelectionError.InsufficientCorruption, "SelectionError_InsufficientCorruption" },
	{SelectionError.Cooldown, "SelectionError_Cooldown" },
	{SelectionError.UnitAbilitiesDisabled, "SelectionError_UnitAbilitiesDisabled" },
	{SelectionError.DeploymentPhase, "SelectionError_DeploymentPhase" },
	{SelectionError.InsufficientGold, "SelectionError_InsufficientGold" },
	{SelectionError.NoUnitsToReform, "SelectionError_NoUnitsToReform" },
	{SelectionError.CardDrawBlocked, "SelectionError_CardDrawBlocked"},
	{SelectionError.RoomTargetedFull, "SelectionError_RoomTargetedFull" }
};

  /// Dispatched whenever the card behavior state (noFocus, focus, selected)
  /// changes.
  public Signal<BehaviorState> StateChangedSignal { get; } = new Signal<BehaviorState>();

  /// <summary>
  /// Dispatched after FocusCardInternal and after UnFocusCardInternal have finished updating the
  /// hand.
  /// </summary>
  public Signal FocusedCardChangedSignal { get; } = new Signal();

  /// <summary>
  /// The three styles are chosen by SetSpineSelectionStyle and HighlightDropTarget. The default
  /// style's outline color is also used when ClearRoomHighlights switches spawn point highlights
  /// off.
  /// </summary>
  [SerializeField] private SelectionStyle colorSelectionDefault;
  [SerializeField] private SelectionStyle colorSelectionValid;
  [SerializeField] private SelectionStyle colorSelectionInvalid;
  /// <summary>
  /// Curved aiming line used by cards whose UI reports ShouldUseTargetingSpline. While it is
  /// enabled, SetTargetingSplineActive hides the system cursor.
  /// </summary>
  [SerializeField] private GameUISpline   _targetingSpline;

  // Keyboard UI navigation will frequently focus the tower, so adding it here
  // to allow for easier linking/unlinking when the focus mode changes.
  [SerializeField] protected GameUISelectableWithNavigation towerSelectable;
  /// <summary>
  /// Nav target that IsViewingRoomTooltips compares against the current selection. The Unity
  /// truthiness check skips that comparison when no object is assigned.
  /// </summary>
  [SerializeField] protected GameUISelectableWithNavigation roomTooltipTarget;
  /// <summary>
  /// Nav target for the room attachment. It only counts as active while its GameObject is
  /// activeSelf.
  /// </summary>
  [SerializeField] protected GameUISelectableButton         roomAttachmentTarget;
  /// <summary>
  /// Only used to read animation timing from the balance data for spawn placement previews.
  /// </summary>
  [SerializeField] private   AllGameData                    allGameData;

  /// <summary>
  /// Not mapped in NewProviderAvailable; the subclass sets it through MapProviderToHandUI.
  /// ProviderRemoved still unmaps it here.
  /// </summary>
  protected IHandUI              handUI;
  /// <summary>
  /// Mapped from the HandUI provider under its IMainHandUI interface. Almost every visual step
  /// first asks it HasControlOfRoomVisuals(this).
  /// </summary>
  protected HandUI.IMainHandUI   handUIMain;
  /// <summary>
  /// Set only in NewProviderFullyInstalled from the RoomUI. It stays null until a RoomManager with
  /// a RoomUI is installed, which is why several callers check it for null.
  /// </summary>
  protected RoomTargetingUI      roomTargetingUI;
  protected SoundManager         soundManager;
  protected ScreenManager        screenManager;
  protected CardManager          cardManager;
  protected CombatManager        combatManager;
  protected GameScreen           gamescreen;
  protected RoomManager          roomManager;
  protected InputManager         inputManager;
  protected StatusEffectManager  statusEffectManager;
  protected PlayerManager        playerManager;
  protected PopupNotificationManager popupNotificationManager;
  protected SaveManager          saveManager;
  protected RelicManager         relicManager;
  protected MonsterManager       monsterManager;
  protected HeroManager          heroManager;
  /// <summary>
  /// Source of GetCoreManagers for effect tests and spawner checks.
  /// </summary>
  protected AllGameManagers      allGameMangers;

  /// <summary>
  /// The validator for the current card or mode. It is null until SetupTargetValidators runs, and
  /// UpdatePossibleTargets dereferences it without a check.
  /// </summary>
  private TargetValidator activeValidator;

  // keyboard based state variables
  protected List<TargetValidator.TargetWrapper> possibleTargets              = new List<TargetValidator.TargetWrapper>();
  /// <summary>
  /// True when the most recent actionable input was mouse movement. Update recomputes it every
  /// frame.
  /// </summary>
  private   bool                                isUsingMouse                      = false;
  /// <summary>
  /// When true, Update stops steering the cursor from the mouse, focusing the card under the
  /// pointer is skipped, and a switch to a non-navigation input mode does not drop the hand
  /// selection.
  /// </summary>
  private   bool                                ignoreMouseMode                   = false;
  /// <summary>
  /// Fallback aim point for keyboard targeting when no entry of possibleTargets is selected.
  /// GetKeyboardSelectedTargetWorldPos returns null while this is null.
  /// </summary>
  private   TargetValidator.TargetWrapper       keyboardNoTarget                  = null;
  /// <summary>
  /// Index into possibleTargets. For RoomTargetValidator it is set to RoomTargetPos values cast to
  /// int instead of being stepped.
  /// </summary>
  protected int                                 keyboardSelectedTargetIndex;
  /// <summary>
  /// The validator's preferred starting target, recomputed whenever possibleTargets is rebuilt.
  /// SelectCardInternal copies it into keyboardSelectedTargetIndex.
  /// </summary>
  protected int                                 keyboardDefaultTargetIndex        = -1;
  /// <summary>
  /// The UI element last found under the keyboard cursor. Keeping it lets
  /// UpdateKeyboardNavSplinePointer send exit and enter events only when it changes.
  /// </summary>
  private   IGameUIComponent                    keyboardHoveredUI                 = null;

  /// <summary>
  /// Read through GetState and the Is* helpers. It should only be written through SetState so
  /// listeners are notified.
  /// </summary>
  private BehaviorState behaviorState       = BehaviorState.NoFocus;
  /// <summary>
  /// The card at focusedCardIndex. It is null whenever nothing is focused, selected or playing.
  /// </summary>
  protected CardState    focusedCardState    = null;
  /// <summary>
  /// The index the last unfocused card had. FocusDefaultCard restores navigation focus near it, and
  /// a combat phase change resets it to -1.
  /// </summary>
  private   int           previouslyFocusedCardIndex            = -1;
  /// <summary>
  /// -1 means no card is focused.
  /// </summary>
  protected int           focusedCardIndex      = -1;
  /// <summary>
  /// The state that held just before entering Playing, recorded by SetState.
  /// </summary>
  private   BehaviorState behaviorStateBeforePlaying;
  /// <summary>
  /// Canvas found in Start. Its world camera and RectTransform turn screen points into world points
  /// and back.
  /// </summary>
  private Canvas          _parentCanvas;

  [Header("Card Targeting Tuning Values")]
  [SerializeField] private float                  cardTargetSmoothTime = 0.3f;
  /// <summary>
  /// SmoothDamp velocity for the card following the cursor. SetupTargetingCursor zeroes it so a new
  /// drag does not carry old momentum.
  /// </summary>
  private                  Vector3                currentTargetVelocity;
  /// <summary>
  /// Shared by CanSelectCard, PlayCard and subclasses. It holds the last failure reason that
  /// PlayCard reports to the player.
  /// </summary>
  protected                SelectionError         lastSelectionError;
  /// <summary>
  /// Screen-pixel distance at which the card's pull toward the cursor saturates on each axis.
  /// </summary>
  [SerializeField] private float                  maxPullTensionRadius = 100;
  /// <summary>
  /// Largest card offset per axis once the pull reaches maxPullTensionRadius. UpdateTargetingCursor
  /// scales linearly up to it.
  /// </summary>
  [SerializeField] private Vector2                maxCardPullTension;
  /// <summary>
  /// Vertical world offset added to the card's position while it is being aimed with the spline.
  /// </summary>
  [SerializeField] private float                  splineTargetingCardOffset = -3.5f;
  /// <summary>
  /// Screen positions captured when the spline is first enabled for a selection.
  /// UpdateTargetingCursor measures the pull relative to them, so the card does not drift away from
  /// where it started.
  /// </summary>
  private                  Vector2                initialFocusedCardPosition;
  private                  Vector2                initialSplineOriginPosition;

  /// <summary>
  /// True between the RoomUI camera-motion begin and complete signals.
  /// </summary>
  protected bool _isRoomMoving;
  /// <summary>
  /// Written by SetSpineSelectionStyle: true only when CanSelectCard reported no error, or when no
  /// card is focused. HighlightDropTarget will not show a valid drop highlight while it is false.
  /// </summary>
  private   bool _canCastCard;
  /// <summary>
  /// Frame number of the last enabling PreviewCardPlay. It limits enable requests to one per frame.
  /// </summary>
  private   int  _framePreviewCardLastCalled;

  /// <summary>
  /// Called last in NewProviderAvailable so the subclass can map its own hand UI references,
  /// including handUI.
  /// </summary>
  protected abstract void MapProviderToHandUI(IProvider newProvider);

  /// <summary>
  /// Performs the actual play after PlayCard has checked the target. It may write a new failure
  /// reason into the passed error and returns whether the card was played.
  /// </summary>
  protected abstract bool PlayCard_PlayCardSpecific(SpawnPoint hoveredSpawnPoint,
    ref SelectionError lastSelectionError);
  /// <summary>
  /// Returns the CardState for a hand index. FocusCardInternal stores the result as
  /// focusedCardState.
  /// </summary>
  protected abstract CardState FocusCardInternal_GetHandCard(int cardIndex);
  /// <summary>
  /// Called from SetupTargetingCursor so the subclass can set hasMovedTargetingCursorOutOfHand at
  /// the start of a selection.
  /// </summary>
  protected abstract void SetupTargetingCursor_SetHasMovedTargetingCursorOutOfHand();

  // PUBLIC API ACCESSIBLE BY OTHER CLASSES

  protected virtual bool hasMovedTargetingCursorOutOfHand { get; set; }
  /// <summary>
  /// Decides which indices may be focused. IsValidSelectCardIndex delegates to it, so it also
  /// decides selection.
  /// </summary>
  public abstract   bool IsValidFocusCardIndex(int cardIndex);
  /// <summary>
  /// Registers with DepInjector so the provider callbacks start arriving, and subscribes to
  /// input-mode changes.
  /// </summary>
  private void       Start() {
    Log.Assert(!(this is IProvider), LogGroups.Gameplay,
      "Please don't make CommonSelectionBehavior an IProvider.  See class comments.");

    DepInjector.AddClient(this);

    // Cached once. Every world/screen conversion and UpdateTargetingCursor's canvas math depends
    // on it.
    _parentCanvas = GetComponentInParent<Canvas>();
    //add listener for input mode changes: will put them back into no focus mode if necessary
    CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
  }

  /// <summary>
  /// Mirrors Start, then drops manager references and all signal listeners so nothing keeps calling
  /// into a destroyed object.
  /// </summary>
  private void OnDestroy() {
    //remove listener for input mode changes
    CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);

    DepInjector.Remove(this);
    cardManager = null;
    combatManager = null;
    roomManager = null;
    StateChangedSignal.RemoveAllListeners();
    FocusedCardChangedSignal.RemoveAllListeners();
  }

  /// <summary>
  /// Runs every frame. It updates the input-source flag, steers the targeting cursor from the mouse
  /// when allowed, and always gives keyboard navigation a chance to move the cursor.
  /// </summary>
  private void Update() {
    // IsUsingMouse is follows the definition of "Was the most recent actionable input mouse"?
    if (prevMousePosition != Input.mousePosition)
    {
      // Any mouse movement counts as mouse use; navigation input without mouse movement sets it back to false.
      isUsingMouse = true;
    }
    else if (InputManager.Inst.currentInputModeUsesNavigation) {
      // A navigation-mode frame with a still mouse hands control back to the keyboard. Other
      // frames leave the flag unchanged.
      isUsingMouse = false;
    }
    prevMousePosition = Input.mousePosition;

    // don't move the targeting spline if we have a mouse device, but we're using keyboard navigation
    if (!ignoreMouseMode && IsCardSelected() && InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse) {
      // Only while a card is Selected, the device is a mouse, and ignoreMouseMode is off.
      UpdateTargetingCursor(Input.mousePosition);
    }

    // Called every frame, but it does nothing unless the input mode uses navigation and a target
    // position exists.
    UpdateKeyboardNavSplinePointer();
  }


  /// <summary>
  /// Keyboard counterpart of mouse hovering. It points the cursor at the keyboard-selected target
  /// and turns changes of the UI under that point into the same OnPointerExit/OnPointerEnter calls
  /// the mouse path uses. force resends the events even when nothing changed.
  /// </summary>
  public void UpdateKeyboardNavSplinePointer(bool force = false) {
    // Null means there is no aim point, for example while keyboardNoTarget is unset, and then
    // nothing is moved.
    Vector3? targetPos = handUIMain.GetKeyboardSelectedTargetWorldPos();
    if (InputManager.Inst.currentInputModeUsesNavigation && targetPos != null) {
      Vector2 screenPosition = TransformWorldPointToScreenPoint(targetPos.Value);

      UpdateTargetingCursor(screenPosition);

      // The UI under the point is only looked up while the spline is showing or in view-characters
      // mode. Otherwise it counts as nothing hovered, and the previous element gets an exit.
      IGameUIComponent currentHoveredUI = _targetingSpline.IsEnabled() || handUIMain.IsInViewCharactersMode()
        ? CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(screenPosition, false)
        : null;

      // Exit goes to the old element before enter goes to the new one. OnPointerEnter clears
      // hoveredUIComponents, so the reverse order would wipe the new hover state.
      if (currentHoveredUI != keyboardHoveredUI || force) {
        // Treat keyboard selection as UI interactions
        if (keyboardHoveredUI != null) {
          HandUI.TryGetTriggeredItems(keyboardHoveredUI, out var hoveredCardUI, out var hoveredRoom,
            out var hoveredSpawnPointUI, out var hoverAttachment);
          OnPointerExit(hoveredRoom, hoveredCardUI, hoveredSpawnPointUI, hoverAttachment);
        }

        keyboardHoveredUI = currentHoveredUI;

        if (keyboardHoveredUI != null) {
          HandUI.TryGetTriggeredItems(keyboardHoveredUI, out var hoveredCardUI, out var hoveredRoom,
            out var hoveredSpawnPointUI, out var hoverAttachment);
          OnPointerEnter(hoveredRoom, hoveredCardUI, hoveredSpawnPointUI, hoverAttachment);
        }
      }
    }
  }

  /// <summary>
  /// Called by DepInjector for each new provider. Every field whose type the provider offers is
  /// mapped, then the subclass hook runs. Work that needs several providers at once belongs in
  /// NewProviderFullyInstalled.
  /// </summary>
  public void NewProviderAvailable(IProvider newProvider) {
    DepInjector.MapProvider<HandUI, HandUI.IMainHandUI>(newProvider, ref handUIMain);
    DepInjector.MapProvider(newProvider, ref screenManager);
    DepInjector.MapProvider(newProvider, ref soundManager);
    DepInjector.MapProvider(newProvider, ref cardManager);
    DepInjector.MapProvider(newProvider, ref combatManager);
    DepInjector.MapProvider(newProvider, ref gamescreen);
    DepInjector.MapProvider(newProvider, ref roomManager);
    DepInjector.MapProvider(newProvider, ref inputManager);
    DepInjector.MapProvider(newProvider, ref statusEffectManager);
    DepInjector.MapProvider(newProvider, ref playerManager);
    DepInjector.MapProvider(newProvider, ref popupNotificationManager);
    DepInjector.MapProvider(newProvider, ref saveManager);
    DepInjector.MapProvider(newProvider, ref relicManager);
    DepInjector.MapProvider(newProvider, ref monsterManager);
    DepInjector.MapProvider(newProvider, ref heroManager);
    DepInjector.MapProvider(newProvider, ref allGameMangers);
    // Last, so the subclass can rely on the managers mapped above.
    MapProviderToHandUI(newProvider);
  }
  /// <summary>
  /// The local roomManager hides the field. It is the provider being installed, and only a
  /// RoomManager that already has a RoomUI triggers setup.
  /// </summary>
  public void NewProviderFullyInstalled(IProvider newProvider) {
    // inject code here that requires multiple dependencies to be loaded
    RoomManager roomManager = newProvider as RoomManager;
    if (roomManager != null && roomManager.GetRoomUI() != null) {
      // The targeting UI must be in place before SetupTargetValidators, because
      // UpdatePossibleTargets passes it to the validators.
      roomTargetingUI = roomManager.GetRoomUI().GetTargetingUI();

      RoomUI roomUI = roomManager.GetRoomUI();
      // Keeps _isRoomMoving in step with the room camera, and refreshes tooltips when the motion
      // ends.
      roomUI._onCameraMotionBeginSignal.AddListener(this.OnRoomMotionBegin);
      roomUI._onCameraMotionCompleteSignal.AddListener(this.OnRoomMotionEnd);

      // Builds the validator map and selects the Unselected validator. Until this runs,
      // activeValidator is null.
      SetupTargetValidators();
    }
  }

  /// <summary>
  /// Unsubscribes from a departing RoomManager's camera signals, then unmaps every dependency the
  /// provider supplied.
  /// </summary>
  public void ProviderRemoved(IProvider removeProvider) {
    RoomManager roomManager = removeProvider as RoomManager;
    if (roomManager != null && roomManager.GetRoomUI() != null) {
      RoomUI roomUI = roomManager.GetRoomUI();
      roomUI._onCameraMotionBeginSignal.RemoveListener(this.OnRoomMotionBegin);
      roomUI._onCameraMotionCompleteSignal.RemoveListener(this.OnRoomMotionEnd);
    }

    DepInjector.UnmapProvider(removeProvider, ref handUI);
    DepInjector.UnmapProvider(removeProvider, ref handUIMain);
    DepInjector.UnmapProvider(removeProvider, ref screenManager);
    DepInjector.UnmapProvider(removeProvider, ref soundManager);
    DepInjector.UnmapProvider(removeProvider, ref cardManager);
    DepInjector.UnmapProvider(removeProvider, ref combatManager);
    DepInjector.UnmapProvider(removeProvider, ref gamescreen);
    // this. is needed because the local roomManager hides the field.
    DepInjector.UnmapProvider(removeProvider, ref this.roomManager);
    DepInjector.UnmapProvider(removeProvider, ref inputManager);
    DepInjector.UnmapProvider(removeProvider, ref statusEffectManager);
    DepInjector.UnmapProvider(removeProvider, ref playerManager);
    DepInjector.UnmapProvider(removeProvider, ref popupNotificationManager);
    DepInjector.UnmapProvider(removeProvider, ref saveManager);
    DepInjector.UnmapProvider(removeProvider, ref relicManager);
    DepInjector.UnmapProvider(removeProvider, ref monsterManager);
    DepInjector.UnmapProvider(removeProvider, ref heroManager);
    DepInjector.UnmapProvider(removeProvider, ref allGameMangers);
  }

  /// <summary>
  /// Records what the pointer or keyboard cursor now covers, then passes it to the subclass. The
  /// set is cleared first, so it only ever describes the latest hover.
  /// </summary>
  public void OnPointerEnter(RoomState enteredRoom, CardUI enteredCardUI, SpawnPointUI enteredSpawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment) {
    hoveredUIComponents.Clear();

    // A hovered room only counts when it is the selected room.
    if (enteredRoom != null && enteredRoom == GetSelectedRoom()) {
      hoveredUIComponents.Add(enteredRoom);
      // If we're deploying (and this doesn't have space), we need to fudge it a bit.
      enteredSpawnPointUI = enteredSpawnPointUI ?? CoreInput.GetUIComponentAtScreenPos<SpawnPointUI>(Input.mousePosition, false);
    }
    // When the room was hovered without a spawn point, the lookup just above has already tried the
    // UI under the mouse. The spawn point is only kept if it belongs to the selected room.
    if (enteredSpawnPointUI != null && enteredSpawnPointUI.GetParentRoom() == GetSelectedRoom()) {
      hoveredUIComponents.Add(enteredSpawnPointUI);
    }
    // Cards are kept no matter which room is selected.
    if (enteredCardUI != null) {
      hoveredUIComponents.Add(enteredCardUI);
    }
    // The subclass receives the spawn point after that lookup, which may differ from what the
    // caller passed in.
    OnPointerEnterSpecific(enteredRoom, enteredCardUI, enteredSpawnPointUI, triggeredRoomAttachment);
  }

  /// <summary>
  /// Undoes hover effects for whatever was left. targetlessOutOfHand is true when
  /// UpdateTargetingCursor reports a non-spline card moving back into the hand.
  /// </summary>
  public void OnPointerExit(RoomState room, CardUI cardUI, SpawnPointUI spawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment, bool targetlessOutOfHand = false) {
    // True for a focused targetless card, unless this is an out-of-hand exit and the card is not a
    // spawner spell effect for the room. Such cards keep their placement preview and skip the
    // target preview reset below.
    var isCardTargetScreen = focusedCardState != null && focusedCardState.GetTargetless() &&
                             (!targetlessOutOfHand || focusedCardState.IsSpawnerSpellEffectForRoom(room, allGameMangers.GetCoreManagers()));
    // All three are removed whether or not they were in the set.
    hoveredUIComponents.Remove(room);
    hoveredUIComponents.Remove(cardUI);
    hoveredUIComponents.Remove(spawnPointUI);

    // Leaving a card while nothing is selected restores spawn point layout and clears highlights
    // that hovering the card may have shown.
    if (cardUI != null && IsCardSelected() == false ) {
      RoomState selectedRoom = room ?? GetSelectedRoom();
      if (selectedRoom != null) {
        selectedRoom.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters, -1, false);
        ClearAllRoomHighlights();
      }
    }
    // only reset these things when we're hovering over the selected room; otherwise
    // if we change rooms both the "before" and "after" rooms will fire OnPointerExit
    // and mess with our keyboard-provided hover points
    if (room != null && room == GetSelectedRoom() && IsCardSelected()) {
      // Corruption preview always resets here. Placement preview resets only for cards that are
      // not in the targetless target-screen case.
      ResetCorruptionPreview(room);
      if(!isCardTargetScreen)
        ResetPlacementPreview(room);
    }

    // Reverts hovered-target previews. A room-targeting card resets every character spawn point it
    // covers; other cards reset only the spawn point that was left.
    if (IsCardSelected() && !isCardTargetScreen) {
      UpdateTargetPreviews(true);
      // Used during DnD, reverted to highlighted characters highlighted.
      if (activeValidator is RoomTargetValidator roomTargetValidator) {
        foreach (SpawnPointUI spawnPoint in roomTargetValidator.GetCharacterSpawnPointUIs()) {
          SetCardEffectVisualsForHoveredTarget(false, spawnPoint, true);
        }
      }
      // Targeted area effect, resetting to the spawnpoint the mouse is now over.
      else if (spawnPointUI != null) {
        SetCardEffectVisualsForHoveredTarget(false, spawnPointUI);
      }
    }

    // forceOff makes PreviewCardPlay use no card at all, which clears any preview left from
    // hovering.
    if (!IsCardSelected()) {
      PreviewCardPlay(setEnabled: false, spawnPoint: null, forceOff: true);
    }

    OnPointerExitSpecific(room, cardUI, spawnPointUI, triggeredRoomAttachment, targetlessOutOfHand);
  }


  /// <summary>
  /// Returns the current BehaviorState as it stands.
  /// </summary>
  public BehaviorState GetState() { return behaviorState; }

  /// <summary>
  /// The one place behaviorState changes. It dispatches StateChangedSignal even when the state is
  /// unchanged.
  /// </summary>
  protected void SetState(BehaviorState state) {
    // if we're about to start playing a card, store off our current state for returning
    // to later if the card has no targets and requires manual reselection
    if (state == BehaviorState.Playing && behaviorState != BehaviorState.Playing) {
      // Only the first move into Playing is recorded, so behaviorStateBeforePlaying never holds
      // Playing.
      behaviorStateBeforePlaying = behaviorState;
    }

    behaviorState = state;
    // Listeners run right away. FocusCardInternal calls this before assigning focusedCardIndex and
    // focusedCardState, so at that point listeners still see the old card.
    StateChangedSignal.Dispatch(state);
  }

  /// <summary>
  /// Returns the state to restore after a play. Before any card has been played the stored value is
  /// None, and NoFocus is returned instead.
  /// </summary>
  protected BehaviorState GetBehaviorStateBeforePlaying() {
    if (behaviorStateBeforePlaying != BehaviorState.None && behaviorStateBeforePlaying != BehaviorState.Playing) {
      return behaviorStateBeforePlaying;
    }
    else {
      return BehaviorState.NoFocus;
    }
  }

  /// <summary>
  /// Entered for every played card. doesControlCard is passed straight to the subclass hook.
  /// </summary>
  public void OnPlayingCardBegin(bool doesControlCard) {
    SetState(BehaviorState.Playing);

    OnPlayingCardBeginSpecific(doesControlCard);
  }


  /// This method handles removing a card
  public void OnPlayingCardRemove(int cardIndex) {
    // Only an assertion; the subclass hook runs even outside Playing.
    Log.Assert(IsPlayingCard(), LogGroups.UI, "OnPlayingCardRemove called when not playing a card.");

    OnPlayingCardRemoveSpecific(cardIndex);
  }

  /// <summary>
  /// Does not change behaviorState itself; leaving Playing is up to the subclass hook.
  /// </summary>
  public void OnPlayingCardEnd(bool doesControlCard) {
    OnPlayingCardEndSpecific(doesControlCard);
  }

  /// <summary>
  /// Reached lazily through CharacterAdded. For a new monster, while this behavior controls the
  /// room visuals, it re-lays out the monster spawn points and resets the placement preview in the
  /// room the monster landed in.
  /// </summary>
  private void OnCharacterAdded(CharacterState character, CardState fromCard) {
    Log.Assert(character != null, LogGroups.UI, "OnCharacterAdded called with null character");

    // In preview mode nothing is done here, and the subclass hook is skipped as well.
    if (saveManager.PreviewMode) {
      return;
    }

    // Only monsters shift the spawn layout and the placement preview.
    if (character.GetTeamType() == Team.Type.Monsters &&
        handUIMain.HasControlOfRoomVisuals(this)) {
      var selectedRoom = GetSelectedRoom();
      // The room is taken from the character when it has both a spawn point and a room. Otherwise
      // the selected room is used, and a debug line records which lookup failed.
      if (character.GetSpawnPoint(false) != null
          && character.GetCurrentRoom(false) != null) {
        selectedRoom = character.GetCurrentRoom(false);
      }
      else {
        var charSpawnPointNull = character.GetSpawnPoint(false) == null;
        // The shared builder is cleared before each message because it is reused between calls.
        debugStringBuilder.Clear();
        debugStringBuilder.AppendFormat("CardSelectionBehaviour.CharacterAdded(): Could not get room owner from character <{0}>, using selected room. ", character.GetSourceCharacterData().name);
        debugStringBuilder.AppendFormat("IsCharacterSpawnPointNull={0}", charSpawnPointNull);
        debugStringBuilder.AppendFormat(", IsCharacterRoomOwnerNull={0}", charSpawnPointNull ? true : character.GetCurrentRoom(false) == null);
        Log.Debug(LogGroups.Gameplay, debugStringBuilder.ToString());
      }

      // Only the character's team is re-laid out, then the placement preview is rebuilt against
      // the new layout.
      selectedRoom.UpdateSpawnPointPositions(character.GetTeamType());
      ResetPlacementPreview(selectedRoom);
      
    }

    OnCharacterAddedSpecific(character, fromCard);
  }

  private void OnCharacterRemoved(CharacterState character) {
    OnCharacterRemovedSpecific(character);
  }

  /// <summary>
  /// Forwards the move straight to the subclass.
  /// </summary>
  public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
  {
    OnCharacterSpawnPointChangedSpecific(character, prev, current);
  }

  /// <summary>
  /// After a batch removal both teams' spawn points are re-laid out and the placement preview
  /// reset, but only for the behavior that controls room visuals.
  /// </summary>
  public void OnCharactersRemoved(RoomState room) {
    if (!handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    room.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters);
    ResetPlacementPreview(room);
  }


  /// <summary>
  /// Moves all targeting state from the old selected room to the new one. A call with equal indices
  /// does nothing.
  /// </summary>
  public void OnRoomChanged(int prevSelection, int newSelection) {
    if (prevSelection != newSelection) {
      // Hovered items belonged to the old room, so they are dropped.
      hoveredUIComponents.Clear();

      RoomState prevSelectedRoom = roomManager.GetRoom(prevSelection);
      RoomState newSelectedRoom  = roomManager.GetRoom(newSelection);

      // The preview is switched off on the old room through overrideRoom, because GetSelectedRoom
      // already returns the new room.
      ClearAllRoomHighlights();

      PreviewCardPlay(setEnabled: false, spawnPoint: null, overrideRoom: prevSelectedRoom);
      if (IsCardSelected() && handUIMain.HasControlOfRoomVisuals(this)) {
        // Spawn points shifted for a placement preview in the old room go back to their normal
        // layout. The new room then gets a card preview with no spawn point chosen.
        prevSelectedRoom.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters);
        PreviewCardPlay(setEnabled: true, spawnPoint: null, overrideRoom: newSelectedRoom);
      }
      if (handUIMain.CurrentState == HandUI.HandState.Battle) {
        if (!InputManager.Inst.currentInputModeUsesNavigation) {
          // With the mouse, only the target list is rebuilt. The next hover supplies the aim.
          UpdatePossibleTargets(GetFocusedOrSelectedCardState());
        }
        else if (IsCardSelected()) {
          // With navigation, reselecting reruns all targeting setup, which aims the cursor at the
          // new room's default target. reselect skips the select sound.
          SelectCardInternal(true, true);
        }
        else if (IsCardFocusedOrSelected()) {
          // refresh is true, so the focus animation and sound do not replay; only targets and
          // previews are recomputed.
          FocusCardInternal(GetFocusedOrSelectedCardIndex(), true, true);
        }
      }
      OnRoomChangedSpecific();
    }
  }

  /// <summary>
  /// Read by subclasses while the room camera is moving.
  /// </summary>
  private void OnRoomMotionBegin() { _isRoomMoving = true; }

  /// <summary>
  /// When the camera settles in view-characters mode, the spawn point under the keyboard cursor is
  /// given to the subclass so tooltips can appear at the final position.
  /// </summary>
  private void OnRoomMotionEnd() {
    _isRoomMoving = false;
    if (handUIMain.IsInViewCharactersMode()) {
      HandUI.TryGetTriggeredItems(keyboardHoveredUI, out var hoveredCardUI, out var hoveredRoom,
        out var hoveredSpawnPointUI, out var hoveredAttachment);
      OnRoomMotionEnd_CardBhv_ShowCharacterTooltips(hoveredSpawnPointUI);
    }
  }

  /// <summary>
  /// Any combat phase change drops focus and view-characters mode. It also forgets the last focused
  /// index, so FocusDefaultCard starts again from the first card.
  /// </summary>
  public void HandleCombatPhaseSignal(CombatManager.Phase newPhase) {
    UnFocusCard();
    HandleCombatPhaseSignal_CardBhv_ExitViewCharactersMode();
    ResetPreviousFocusedCardIndex();
  }

  /// <summary>
  /// Runs on each input device change. Switching to a mode without navigation drops the game
  /// screen's hand selection, unless ignoreMouseMode is set.
  /// </summary>
  private void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousDeviceID) {
    OnInputModeChanged_CardBhv_ExitViewCharacters();
    if (!InputManager.Inst.currentInputModeUsesNavigation && !ignoreMouseMode) {
      gamescreen.DropHandUISelect();
    }
  }

  public void OnUnitAbilityChanged(CharacterState characterStateAbilityChanged) {
    OnUnitAbilityChangedSpecific(characterStateAbilityChanged);
  }

  /// <summary>
  /// Playing counts as neither focused nor selected.
  /// </summary>
  public bool IsCardFocusedOrSelected() { return behaviorState == BehaviorState.Focused || behaviorState == BehaviorState.Selected; }

  public bool IsCardFocused() { return behaviorState == BehaviorState.Focused; }

  public bool IsCardSelected() { return behaviorState == BehaviorState.Selected; }
  // Certain cards are meant to be played regardless of where they are placed (such as "Stand Down").
  public bool IsCardOutOfHand(bool previouslySelected = false) {
    // Navigation input always counts as out of hand. With the mouse, the hand barrier's world
    // point is turned into screen space, and the card counts as out of hand when the mouse is
    // above it.
    bool isTargetScreenCard = InputManager.Inst.currentInputModeUsesNavigation
      ? true
      : TransformWorldPointToScreenPoint(handUI.OutOfHandBarrier).y < Input.mousePosition.y;
    // Only targetless cards that are selected, or were selected just before, can be out of hand.
    return (IsCardSelected() || previouslySelected) && focusedCardState.GetTargetless() &&
      isTargetScreenCard;
  }

  public bool IsPlayingCard() {
    return behaviorState == BehaviorState.Playing;
  }

  /// <summary>
  /// Room-targeting cards aim at fixed room positions instead of characters.
  /// </summary>
  public bool IsCardTargetingRoom() {
    return IsCardSelected() && activeValidator is RoomTargetValidator;
  }

  /// <summary>
  /// Keeps its value while Playing, because UnFocusCardInternal is what resets it.
  /// </summary>
  public int GetFocusedOrSelectedCardIndex() {
    return focusedCardIndex;
  }

  /// <summary>
  /// Afterwards FocusDefaultCard's index math clamps to the first card.
  /// </summary>
  public void ResetPreviousFocusedCardIndex() {
    previouslyFocusedCardIndex = -1;
  }
  
  /// <summary>
  /// Checks the index against the hand's current card count. Compare IsValidFocusCardIndex, whose
  /// rules the subclass defines.
  /// </summary>
  public bool IsValidCardIndex(int cardIndex) {
    return cardIndex >= 0 && cardIndex < handUI.GetCardUIsCount();
  }
  
  /// <summary>
  /// Returns -1 for a null card or when the hand UI is not mapped.
  /// </summary>
  public int FindCardIndex(ICardUI cardUI) {
    if (cardUI == null || handUI == null) {
      return -1;
    }
    return handUI.IndexOfCardUIs(cardUI);
  }
  
  /// <summary>
  /// Returns the preferred index when that card exists and is interactable, or when forceHighlight
  /// is set. Otherwise it returns the lowest interactable index, or -1 if none. Example: preferred
  /// 3 is not interactable, cards 0 and 1 are not interactable, card 2 is, so the result is 2.
  /// </summary>
  private int FindFirstInteractableCard(int preferredCardIndex, bool forceHighlight = false) {
    ICardUI cardUI = handUI.GetCardUIOrDefault(preferredCardIndex);
    if (cardUI != null && (cardUI.IsCardInteractable() || forceHighlight)) {
      return preferredCardIndex;
    }
    // The fallback always searches from the start of the hand, not outward from the preferred
    // index.
    for (int i = 0; i < handUI.GetCardUIsCount(); i++) {
      cardUI = handUI.GetCardUI(i);
      if (cardUI != null && cardUI.IsCardInteractable()) {
        return i;
      }
    }
    return -1;
  }

  /// <summary>
  /// Returns null while Playing; use GetPlayingCardState for that case.
  /// </summary>
  public CardState GetFocusedOrSelectedCardState() {
    return IsCardFocusedOrSelected() ? focusedCardState : null;
  }

  public CardState GetPlayingCardState() {
    return behaviorState == BehaviorState.Playing ? focusedCardState : null;
  }

  /// <summary>
  /// A card that is not in the hand gives index -1 and so never matches.
  /// </summary>
  public bool IsFocusedOrSelectedCard(ICardUI cardUI) {
    return IsFocusedOrSelectedCard(FindCardIndex(cardUI));
  }

  public bool IsFocusedOrSelectedCard(int cardIndex) {
    return IsCardFocusedOrSelected() && cardIndex == focusedCardIndex;
  }

  public bool IsValidSelectCardIndex(int cardIndex) {
    return IsValidFocusCardIndex(cardIndex);
  }

  /// <summary>
  /// Takes the behavior back to an unfocused card. In battle the card is unselected first, then
  /// unfocused. forceNoFocusState also leaves Playing, which UnFocusCardInternal deliberately
  /// keeps. The card preview is always cleared.
  /// </summary>
  public void UnFocusCard(bool forceNoFocusState = false) {
    // Read before UnSelectCard changes the state, so the hide animation knows the card was
    // selected.
    var previouslySelected = IsCardSelected();

    if (handUIMain != null && handUIMain.CurrentState == HandUI.HandState.Battle) {
      UnSelectCard();
    }
    if (IsCardFocusedOrSelected()) {
      UnFocusCardInternal(previouslySelected);
    }
    // UnFocusCardInternal keeps the Playing state, so a caller that wants to leave play entirely
    // has to pass this flag.
    if (forceNoFocusState) {
      SetState(BehaviorState.NoFocus);
    }

    PreviewCardPlay(setEnabled: false, spawnPoint: null);
    Log.Assert(IsCardFocusedOrSelected() == false, LogGroups.UI, "");
  }
  /// <summary>
  /// Mouse entry point. refresh is false, so focusing an already-focused card returns early.
  /// </summary>
  public bool FocusCard(ICardUI cardUI) { return FocusCard(FindCardIndex(cardUI), refresh: false); }

  /// <summary>
  /// Returns false when the card cannot take focus. Returning true means the card at cardIndex ends
  /// up Focused. refresh reruns focus setup for the same card without the animation, and snapFocus
  /// goes to the hand UI's focus display.
  /// </summary>
  public bool FocusCard(int cardIndex, bool snapFocus = true, bool refresh = false) {
    // Focus during play is only allowed when AllowFocusDuringCardPlay says so.
    if (behaviorState == BehaviorState.Playing && !AllowFocusDuringCardPlay()) {
      return false;
    }
    
    if (!IsValidFocusCardIndex(cardIndex)) {
      return false;
    }

    // Re-focusing the already-focused card succeeds without replaying anything.
    if (behaviorState == BehaviorState.Focused && IsFocusedOrSelectedCard(cardIndex) && !refresh) {
      return true;
    }

    // Cards already picked in hand-selection mode cannot take focus.
    if (handUI.IsCardHandSelected(cardIndex)) {
      return false;
    }

    // A different card holds focus, so it is released first, selection included.
    if (IsCardFocusedOrSelected() && !IsFocusedOrSelectedCard(cardIndex)) {
      UnFocusCard();
    }
    Log.Assert(IsFocusedOrSelectedCard(cardIndex) || behaviorState == BehaviorState.NoFocus, LogGroups.UI, "");

    // If the player selected a card while another was selected, unselect the first.
    if (IsCardSelected() && handUIMain.CurrentState == HandUI.HandState.Battle) {
      // In battle a selected card is unselected here instead of a new card being focused.
      UnSelectCard();
    }
    else {
      // Runs the full focus path: state, targets, animation and signal.
      FocusCardInternal(cardIndex, refresh, snapFocus);
    }

    Log.Assert(IsFocusedOrSelectedCard(cardIndex) && behaviorState == BehaviorState.Focused, LogGroups.UI, "");
    return true;
  }

  /// <summary>
  /// Unselecting means different things in each hand state. In battle it leaves the selected card
  /// focused; in card-selection mode it takes the card back out of the hand selection. Other states
  /// are ignored.
  /// </summary>
  public void UnSelectCard() {
    switch (handUIMain.CurrentState) {
      case HandUI.HandState.Battle:
        if (IsCardSelected() || IsPlayingUnitAbility()) {
          UnSelectCardInternal();
        }
        Log.Assert(IsCardSelected() == false, LogGroups.UI, "");
        break;

      case HandUI.HandState.CardSelection:
        // No BehaviorState change here; the hand UI owns selection in this mode.
        handUI.DeselectCardFromHand();
        break;
    }
  }

  /// <summary>
  /// Looks up the card's index and selects it; a card not in the hand gives index -1.
  /// </summary>
  public bool SelectCard(ICardUI cardUI, bool displayError = true, bool usingKeyboard = false) {
    return SelectCard(FindCardIndex(cardUI), displayError, usingKeyboard);
  }
  
  /// <summary>
  /// True only while a combat manager exists and reports mixing. CanSelectCard treats that same
  /// condition as Invalid.
  /// </summary>
  public virtual bool AllowFocusDuringCardPlay() {
    return combatManager != null && combatManager.IsMixing;
  }

  /// Selects the card at the provided index.
  public bool SelectCard(int cardIndex, bool displayError = true, bool usingKeyboard = false) {
    // A card cannot be selected while another is being played.
    if (behaviorState == BehaviorState.Playing) {
      return false;
    }

    if (!IsValidSelectCardIndex(cardIndex)) {
      return false;
    }

    // Non-interactable cards are rejected before any mode-specific handling, without an error
    // message.
    if (handUI.GetCardUI(cardIndex).IsCardInteractable() == false) {
      return false;
    }

    // Card-selection mode picks cards into a hand selection; every other hand state uses battle
    // targeting.
    switch (handUIMain.CurrentState) {
      case HandUI.HandState.CardSelection:
        return HandleCardSelectionSelect(cardIndex, displayError, usingKeyboard);

      default:
        return HandleBattleSelect(cardIndex, displayError, usingKeyboard);
    }
  }

  /// <summary>
  /// Battle selection: the card is focused first if needed, then CanSelectCard decides whether it
  /// moves to Selected. On failure the error can be shown and false is returned. In this base class
  /// the card stays focused, and the hook may change that.
  /// </summary>
  private bool HandleBattleSelect(int cardIndex, bool displayError = true, bool usingKeyboard = false) {
    // card behavior is already selected
    if (IsCardSelected() && IsFocusedOrSelectedCard(cardIndex)) {
      return true;
    }

    // Another card holds focus, so it is dropped, selection included.
    if (!IsFocusedOrSelectedCard(cardIndex)) {
      // if the card behavior is locked into another card, unfocus card
      UnFocusCard();
    }
    Log.Assert(IsFocusedOrSelectedCard(cardIndex) || behaviorState == BehaviorState.NoFocus, LogGroups.UI, "");

    // if the card behavior is not locked into another card, focus this one
    if (IsCardFocusedOrSelected() == false) {
      // Focusing first means CanSelectCard and the target list see this card.
      FocusCardInternal(cardIndex);
    }

    // True for no error and also for the errors in DraggableSelectionErrors.
    if (CanSelectCard(out var selectionError)) {
      SelectCardInternal(usingKeyboard);
      return true;
    } else {
      // Subclass hook that runs before the error is reported.
      HandleBattleSelect_CardBhv_UnFocusCard();

      if (displayError) {
        // These four errors are shown even when another behavior controls the room visuals. Any
        // other error is only shown by the controlling behavior.
        if (selectionError == SelectionError.DeploymentPhase ||
            selectionError == SelectionError.Cooldown ||
            selectionError == SelectionError.HandFull ||
            selectionError == SelectionError.InsufficientCorruption ||
            handUIMain.HasControlOfRoomVisuals(this)) {
          CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(null);
          handUIMain.ShowCardSelectionErrorMessage(GetErrorMessage(selectionError));
          soundManager.PlaySfx("UI_PlayInvalidCard");
        }
      }

      return false;
    }
  }

  /// <summary>
  /// Asks the hand whether the card may be picked. If not, focus is dropped and the controlling
  /// behavior shows the hand error and sound; otherwise the card is added to the hand selection.
  /// </summary>
  private bool HandleCardSelectionSelect(int cardIndex, bool displayError = true, bool usingKeyboard = false) {
    if (handUI.CanSelectCardFromHand(handUI.GetCardUI(cardIndex)) == false) {
      UnFocusCard();
      if (handUIMain.HasControlOfRoomVisuals(this)) {
        handUIMain.ShowHandSelectionErrorMessage();
        soundManager.PlaySfx("UI_PlayInvalidCard");
      }

      return false;
    }
    else {
      handUI.SelectCardFromHand(handUI.GetCardUI(cardIndex));
      return true;
    }
  }


  /// <summary>
  /// Works out why the focused card cannot be selected. The first matching check wins, stored in
  /// lastSelectionError and returned through selectionError. The return value only says whether the
  /// error is draggable. PrunePossibleTargets shrinks the shared possibleTargets list along the
  /// way, so calls from SetSpineSelectionStyle change the live target list too.
  /// </summary>
  public bool CanSelectCard(out SelectionError selectionError) {
    RoomState selectedRoom = GetSelectedRoom();

    // Cleared first so a check that passes leaves None behind.
    lastSelectionError = SelectionError.None;

    // Unit ability availability is checked before the room, so for example Cooldown is reported
    // even when no room is selected.
    CharacterState.UnitAbilityAvailability ability = GetCurrentAbilityAvailability();
    if (ability == CharacterState.UnitAbilityAvailability.DeploymentPhase) {
      lastSelectionError = SelectionError.DeploymentPhase;
    }
    else if (ability == CharacterState.UnitAbilityAvailability.Disabled) {
      lastSelectionError = SelectionError.UnitAbilitiesDisabled;
    }
    else if (ability == CharacterState.UnitAbilityAvailability.Cooldown) {
      lastSelectionError = SelectionError.Cooldown;
    }
    else if (ability == CharacterState.UnitAbilityAvailability.HandFull) {
      lastSelectionError = SelectionError.HandFull;
    }
    else if (selectedRoom == null) {
      // No selected room at all.
      lastSelectionError = SelectionError.Invalid;
    }
    else if (!selectedRoom.IsRoomEnabled()) {
      lastSelectionError = SelectionError.RoomDisabled;
    } else if (AllowFocusDuringCardPlay())  {
      // While mixing, selection is refused as Invalid.
      lastSelectionError = SelectionError.Invalid;
    } else {
      // No spawn point is passed, so this only asks whether the card can be played in the room at
      // all.
      bool canPlay = cardManager.CanPlayHandCard(GetFocusedOrSelectedCardState(), selectedRoom.GetRoomIndex(),
        null, GetCurrentAbilityCharacterState(), GetCurrentAbilityRoomState(),
        out selectionError);
      lastSelectionError = selectionError;

      if (lastSelectionError == SelectionError.None) {
        // A card that CanPlayHandCard refused without an error gives null here. The summon-block
        // check is then skipped, and pruning returns without touching the list.
        var newCardState = canPlay ? GetFocusedOrSelectedCardState() : null;
        // Add additional checks for eligibility for things like room furnace blocking a room.
        if (newCardState != null &&
            (newCardState.IsSpawnerSpellEffectForRoom(selectedRoom, allGameMangers.GetCoreManagers()) || newCardState.IsSpawnerCard()) && 
            selectedRoom.IsRoomSummonBlocked(relicManager)) {
            // The room blocks summoning, and the card is a spawner or spawns through a spell
            // effect for this room.
            lastSelectionError = SelectionError.RoomSummonBlocked;
        } else {
          // Pruning runs again on the current list. An empty result means nothing is targetable,
          // reported as InvalidTarget, which is still draggable.
          PrunePossibleTargets(newCardState);
          if (possibleTargets.Count <= 0) {
            lastSelectionError = SelectionError.InvalidTarget;
            Log.Info(LogGroups.Engine, "CommonSelectionBehavior.CanSelectCard: Triggered SelectionError.InvalidTarget");
          }
        }
      }
    }

    // Example: a spawner card in a full room. CanPlayHandCard reports RoomFull, so selectionError
    // is RoomFull and the result is true, because RoomFull is draggable.
    selectionError = lastSelectionError;
    return DraggableSelectionErrors.Contains(lastSelectionError);
  }

  /// <summary>
  /// Plays at the first hovered spawn point, or at none. The hovered room passed on is always the
  /// selected room.
  /// </summary>
  public bool PlayCardOnHoveredTarget() {
    IsHoveringComponent(out SpawnPointUI hoveredSpawnPointUI);
    return PlayCard(hoveredSpawnPointUI, GetSelectedRoom());
  }

  /// <summary>
  /// Final checks on the target, then the subclass play. On failure it plays the invalid sound,
  /// shows lastSelectionError if set, and drops the card back. Nothing happens unless a card is
  /// Selected and the cursor has left the hand.
  /// </summary>
  public bool PlayCard(SpawnPointUI hoveredSpawnPointUI, RoomState hoveredRoom) {
    if (!IsCardSelected() || !hasMovedTargetingCursorOutOfHand) {
      return false;
    }
    CardState     thisCard                = GetFocusedOrSelectedCardState();
    RoomState     selectedRoom            = GetSelectedRoom();
    bool          playedCard              = false;

    // If the card being targeted is Targetless, use the selected room instead of the hoveredRoom (which will be null in this case).
    if (IsCardOutOfHand()) {
      // Targetless cards released out of the hand have no hovered room, so the selected room
      // stands in for it.
      hoveredRoom = selectedRoom;
    }

    // The last argument lets the validator check characters against possibleTargets, or the room
    // validator's own list.
    bool isValidTarget =
      activeValidator.IsValidTarget(combatManager, monsterManager, relicManager, selectedRoom, hoveredSpawnPointUI,
        selectedRoom == hoveredRoom, IsCharacterPossibleTarget);
    if (isValidTarget) {
      SpawnPoint spawnPoint = null;
      // A spawn point is only taken for spawners, teleports, and targeted cards that do not drop
      // onto the room itself.
      if (activeValidator.IsSpawnerCard() || activeValidator.IsTeleportCard()
          || (thisCard.GetTargetless() == false && TargetHelper.IsCardDropTargetRoom(thisCard) == false)) {
        if (hoveredSpawnPointUI != null) {
          spawnPoint = hoveredSpawnPointUI.GetParentSpawnPoint();
          var charState = spawnPoint.GetCharacterState();
          // Occupied by the pyre heart: the target is rejected even though the validator accepted
          // it.
          if (charState != null && charState.IsPyreHeart()) {
            isValidTarget = false;
            lastSelectionError = SelectionError.InvalidTarget;
            Log.Info(LogGroups.Engine, "CommonSelectionBehavior.PlayCard: Triggered SelectionError.InvalidTarget");
          }
        }
      }

      if (isValidTarget) {
        // For cards that take away character resource, make sure target has enough resource for the card.
        var selectedCharacter = GetCurrentAbilityCharacterState();
        // Traits are tested against the ability character's room when there is one, otherwise the
        // selected room.
        var dropRoomIndex = selectedCharacter != null ? selectedCharacter.GetCurrentRoomIndex() : selectedRoom.GetRoomIndex();
        // Every trait is tested. Each call writes lastSelectionError, so the reported reason is
        // the one the last trait in the list gave.
        foreach (var cardStateTrait in thisCard.GetTraitStates()) {
          if (cardStateTrait.GetIsPlayableFromPlay(cardManager, roomManager,dropRoomIndex, out lastSelectionError) == false) {
            isValidTarget = false;
          }
        }
      }

      if (isValidTarget) {
        // Availability is checked again here because it can change between selection and release.
        CharacterState.UnitAbilityAvailability ability = GetCurrentAbilityAvailability();
        if (ability == CharacterState.UnitAbilityAvailability.Disabled) {
          isValidTarget = false;
          lastSelectionError = SelectionError.UnitAbilitiesDisabled;
        }
        else if (ability == CharacterState.UnitAbilityAvailability.Cooldown) {
          isValidTarget = false;
          lastSelectionError = SelectionError.Cooldown;
        }
      }

      if (isValidTarget) {
        // A null spawn point is passed for targetless and room-drop cards.
        playedCard = PlayCard_PlayCardSpecific(spawnPoint, ref lastSelectionError);
      }
    }
    else {
      // When the validator rejects the target, a room ability with the bump effect can supply a
      // more specific reason.
      if (thisCard != null && thisCard.IsRoomAbility() &&
          thisCard.TryGetCardEffect<CardEffectRoomAbilityBumpToCurrentRoom>(out var abilityBump)) {
        if (!abilityBump.CanPlayCard(GetCurrentAbilityRoomState(),
              GameObjectUtil.OrNull(hoveredSpawnPointUI)?.GetParentSpawnPoint(), out var error)) {
          lastSelectionError = error;
        }
      }
    }

    // deselect if we can't play the card
    if (!playedCard) {
      // Every failed play gets the invalid sound; the message is only shown when a reason was
      // recorded.
      soundManager.PlaySfx("UI_PlayInvalidCard");

      if (lastSelectionError != SelectionError.None) {
        handUIMain.ShowCardSelectionErrorMessage(GetErrorMessage(lastSelectionError));
      }

      // Subclass hook that returns the card to the hand.
      PlayCard_CardBhv_DropCardBackDown();
    }

    // Runs whether or not the card was played, so costs and playability are redrawn.
    handUI.UpdateAllCardUIs();

    return playedCard;
  }

  /// <summary>
  /// Picking a card through the hand-selection flow drops this behavior's focus.
  /// </summary>
  public void SelectCardFromHand() { UnFocusCard(); }

  /// <summary>
  /// Moves to Focused on cardIndex. In battle it also computes targets and previews, and unless
  /// refresh is set it replays the focus animation. The caller must already have cleared any other
  /// focus. An invalid index is logged but focus goes ahead.
  /// </summary>
  private void FocusCardInternal(int cardIndex, bool refresh = false, bool snapFocus = true) {
    Log.Assert(behaviorState == BehaviorState.NoFocus || (refresh && behaviorState == BehaviorState.Focused),
      LogGroups.UI, "");

    if (IsValidFocusCardIndex(cardIndex) == false) {
      Log.Error(LogGroups.UI,
        $"Card index is invalid. {focusedCardIndex} from set of {handUI.GetCardUIsCount()}");
    }

    // The state is set before the index and card are assigned, so StateChangedSignal listeners
    // still see the old values.
    SetState(BehaviorState.Focused);
    focusedCardIndex = cardIndex;
    // Must be assigned before UpdatePossibleTargets, which uses it to pick the validator.
    focusedCardState = FocusCardInternal_GetHandCard(cardIndex);

    if (handUIMain.CurrentState == HandUI.HandState.Battle) {
      UpdatePossibleTargets(focusedCardState);
    }

    // if we've refreshed the card UI, such as to update felt/corruption cost, then don't run the
    // focus animation/audio again
    if (refresh == false) {
      // Hide then show, so the focus animation restarts even when some focused card is already up.
      handUI.HideFocusedCardUI();
      handUI.ShowFocusedCardUI(cardIndex, snapFocus);
    }

    // Previews only; spawn point positions are left as they are.
    if (handUIMain.CurrentState == HandUI.HandState.Battle) {
      UpdateTargetPreviews(false);
    }

    FocusedCardChangedSignal.Dispatch();

    // AWS Hybrid fix: We need to fake hovering over the card for AWS Hybrid players to see it enlarge.
    if (PreferencesManager.Instance.UseLargeUIScale()) {
      // With the large UI scale, the focused card is switched to its large layout, like a pointer
      // hover would.
      if (handUI.GetFocusedICardUI() is CardUI focusedCard) {
        focusedCard.GetComponentInChildren<UIScaleSwapper>(true)?.SetUIScaleMode(PreferencesManager.UIScaleMode.Large);
      }
    }
    // Last, so the subclass's navigation select sees the finished focus state.
    FocusCardInternal_CardBhv_NavSelect(cardIndex);
  }

  /// <summary>
  /// Clears targets, previews and highlights, hides the card, and forgets the focused index and
  /// card. During play the Playing state is kept, so OnPlayingCard* can still see the play through.
  /// </summary>
  protected void UnFocusCardInternal(bool previouslySelected) {
    Log.Assert(behaviorState == BehaviorState.Focused || behaviorState == BehaviorState.Playing, LogGroups.UI, "");

    if (IsValidCardIndex(focusedCardIndex) == false) {
      Log.Error(LogGroups.UI,
        $"Card index is invalid. {focusedCardIndex} from set of {handUI.GetCardUIsCount()}");
    }

    // NOTE: Unfocusing a card to then play it could happen (lower odds).
    // In the case that it happens, we may want to move this condition to the outer scope.
    bool playingCard = behaviorState == BehaviorState.Playing;

    // null switches back to the Unselected validator and empties possibleTargets.
    UpdatePossibleTargets(null);

    handUI.HideFocusedCardUI(previouslySelected);

    UpdateTargetPreviews(false);

    ClearAllRoomHighlights();

    // Only outside play does this return to NoFocus.
    if (playingCard == false) {
      SetState(BehaviorState.NoFocus);
    }

    FocusedCardChangedSignal.Dispatch();

    // FocusDefaultCard later restores navigation focus near this index.
    previouslyFocusedCardIndex = focusedCardIndex;
    focusedCardIndex = -1;
    focusedCardState = null;
  }

  /// <summary>
  /// Moves from Focused to Selected and sets up aiming. reselect reruns the setup on an already
  /// selected card, for example after a room change, without the select sound. usingKeyboard also
  /// aims at the keyboard target straight away.
  /// </summary>
  private void SelectCardInternal(bool usingKeyboard = false, bool reselect = false) {
    Log.Assert(reselect || behaviorState == BehaviorState.Focused, LogGroups.UI, "");

    Log.Assert(!reselect || behaviorState == BehaviorState.Selected, LogGroups.UI, "");
    Log.Assert(IsValidSelectCardIndex(focusedCardIndex), LogGroups.UI, "");

    ICardUI focusedCardUI = handUI.GetCardUI(focusedCardIndex);
    RoomState selectedRoom = GetSelectedRoom();

    // The focus animation is stopped before the card starts following the cursor, so the two do
    // not fight over its position.
    handUI.KillFocusedSequence();
    SetState(BehaviorState.Selected);
    handUI.RepositionCards(-1, true);
    // UpdatePossibleTargets picks the view-characters validator while that mode is on, so exiting
    // is requested before the targets are rebuilt.
    handUIMain.RequestExitViewCharactersMode();

    // Make sure we initialize the target highlight for new behavior states

    UpdatePossibleTargets(focusedCardState);
    
    // Force the targeting to be focused in the mouse or hand to start
    handUI.GetFocusedICardUI()?.EnableInteractivity(true);

    // Set after the target list is rebuilt, so the default index refers to the new list.
    keyboardSelectedTargetIndex = keyboardDefaultTargetIndex;

    CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(null);

    // With navigation, the tower is focused while aiming.
    if (InputManager.Inst.currentInputModeUsesNavigation) {
      FocusOnTower();
    }

    // handle the targeting ui
    SetupTargetingCursor(handUI.GetFocusedICardUI());
    // With the mouse, the card and spline jump to the pointer right away instead of waiting for
    // the next Update.
    if (!InputManager.Inst.currentInputModeUsesNavigation) {
      UpdateTargetingCursor(Input.mousePosition);
    }

    // handle the target highlight
    SetCardEffectVisualsForSelectedCard(true);

    // Placement previews are hidden and reset, then shown again for cards that place a character.
    // Spawner spell effects always use size 1.
    selectedRoom?.SetSpawnPlacementPreviewsVisible(false);
    ResetPlacementPreview(selectedRoom);
    // Spawners and teleports show previews sized to the character that will be placed or moved;
    // see GetCharacterSize.
    if (focusedCardState.IsSpawnerCard() || focusedCardState.IsTeleportCard()) {
      selectedRoom?.SetSpawnPlacementPreviewsVisible(true, GetCharacterSize(focusedCardState));
    }
    else if (focusedCardState.IsSpawnerSpellEffectForRoom(selectedRoom, allGameMangers.GetCoreManagers())) {
      selectedRoom?.SetSpawnPlacementPreviewsVisible(true, 1, true);
    }

    UpdateTargetPreviews(true);

    // Teleport cards work out the hovered spawn point under the mouse at once, so the shift
    // preview does not wait for mouse movement.
    if (focusedCardState.IsTeleportCard() && !InputManager.Inst.currentInputModeUsesNavigation) {
      RefreshHoveringEffects(Input.mousePosition);
    }

    // The second argument is true when the card has the exhaust or self-purge trait.
    handUI.ShowSelectedCardFX(focusedCardUI,
      focusedCardState.HasTrait(typeof(CardTraitExhaustState)) ||
      focusedCardState.HasTrait(typeof(CardTraitSelfPurge)));

    if (!reselect) {
      soundManager.PlaySfx("UI_PlayCardSelect");
      soundManager.PlayAllSfxByTag("cardselect");
    }
    // With the keyboard, the shift preview and the cursor go to the default target, or to
    // keyboardNoTarget when no target is selected.
    if (usingKeyboard) {
      SetSpineSelectionStyle();
      if (HasKeyboardSelectedTarget()) {
        TryCharacterShiftPreview(selectedRoom, possibleTargets[keyboardSelectedTargetIndex].GetParamSpawnPointUI());
      }

      Vector3 targetPos = (!HasKeyboardSelectedTarget()
                            ? keyboardNoTarget
                            : possibleTargets[keyboardSelectedTargetIndex]
                          ).GetTargetWorldPosition();
      // Point to target with keyboard
      UpdateTargetingCursor(TransformWorldPointToScreenPoint(targetPos));
    }
  }

  /// <summary>
  /// Prepares aiming for a newly selected card. Spline cards record their unshifted card and spline
  /// origin positions the first time; other cards have interactivity switched off. In both cases
  /// the smoothing is reset and the subclass hooks run.
  /// </summary>
  private void SetupTargetingCursor(ICardUI focusedCardUI) {
    handUI.HideFocusedCardTooltips();
    if (focusedCardUI.ShouldUseTargetingSpline()) {
      // The anchors are only captured when the spline is still off, so a reselect while aiming
      // keeps the original reference points.
      if (_targetingSpline.IsEnabled() == false) {
        SetAbilityCardPosition();
        handUI.GetUnshiftedFocusedCardPosition(out var worldPos, out var worldSplineOrigin);
        initialFocusedCardPosition = TransformWorldPointToScreenPoint(worldPos);
        initialSplineOriginPosition = TransformWorldPointToScreenPoint(worldSplineOrigin);
      }

      SetSpineSelectionStyle();
    }
    else {
      // Non-spline cards get no spline setup here. UpdateTargetingCursor moves the card itself.
      focusedCardUI.EnableInteractivity(false);
    }

    // A fresh drag must not carry SmoothDamp velocity from the previous one.
    currentTargetVelocity = Vector3.zero;
    SetupTargetingCursor_SetHasMovedTargetingCursorOutOfHand();
    SetupTargetingCursor_AbilityBhv_SetTargetingSplineActive();
  }

  /// <summary>
  /// Undoes SelectCardInternal: spline, previews, targets, effects and sounds are cleared. Outside
  /// play the card goes back to Focused. An invalid focused index is logged and the method returns
  /// with the state unchanged.
  /// </summary>
  protected void UnSelectCardInternal() {
    Log.Assert(behaviorState == BehaviorState.Selected || behaviorState == BehaviorState.Playing, LogGroups.UI,
               "UnSelectCardInternal called with behavior state not in Selected/Playing");

    if (IsValidCardIndex(focusedCardIndex) == false) {
      Log.Error(LogGroups.UI,
        $"Card index is invalid. {focusedCardIndex} from set of {handUI.GetCardUIsCount()}");

      return;
    }

    // NOTE: Unselecting a card to then play it could happen (lower odds).
    // In the case that it happens, we may want to move this condition to the outer scope.
    ICardUI focusedCardUI = handUI.GetCardUI(focusedCardIndex);
    RoomState selectedRoom = GetSelectedRoom();
    bool playingCard = behaviorState == BehaviorState.Playing;

    SetTargetingSplineActive(false);
    SetCardEffectVisualsForSelectedCard(false);

    selectedRoom?.SetSpawnPlacementPreviewsVisible(false);
    ResetPlacementPreview(selectedRoom);

    // Clears the combat preview in every room, not just the selected one, because room changes
    // while aiming may have left previews elsewhere.
    for (int i = 0; i < roomManager.GetNumRooms(); i++) {
      combatManager.PreviewCardPlay(false, null, roomManager.GetRoom(i), null, null, null, null);
    }

    ResetCorruptionPreview(selectedRoom);
    UpdatePossibleTargets(null);

    handUI.HideSelectedCardFX();

    handUI.UpdateCardUI(focusedCardUI, focusedCardState);

    soundManager.StopAllSfxByTag("cardselect");

    UnSelectCardInternal_AbilityBhv_ClearRoomHighlights();

    // During play the Playing state is kept.
    if (playingCard == false) {
      SetState(BehaviorState.Focused);
    }

    handUI.UpdateAllCardUIs();
  }

  /// <summary>
  /// Creates one validator of each kind, all sharing this behavior, and starts on Unselected.
  /// Called from NewProviderFullyInstalled.
  /// </summary>
  private void SetupTargetValidators() {
    validatorMap.Add(TargetHighlightType.Character,         new CharacterTargetValidator(this));
    validatorMap.Add(TargetHighlightType.MonsterSpawnArea,  new MonsterAreaTargetValidator(this));
    validatorMap.Add(TargetHighlightType.Room,              new RoomTargetValidator(this));
    validatorMap.Add(TargetHighlightType.Unselected,        new UnselectedTargetValidator(this));
    validatorMap.Add(TargetHighlightType.ViewCharacters,    new ViewCharactersTargetValidator(this));
    validatorMap.Add(TargetHighlightType.TeleportArea,      new TeleportAreaTargetValidator(this));

    // Setup default validator
    activeValidator = validatorMap[TargetHighlightType.Unselected];
    // Empties possibleTargets for the starting state.
    UpdatePossibleTargets(null);
  }

  /// <summary>
  /// Picks the validator for newState, or for view-characters mode, and fills possibleTargets from
  /// the selected room. It then prunes the list and resets the keyboard default and fallback
  /// targets. null means no card.
  /// </summary>
  protected void UpdatePossibleTargets(CardState newState) {
    // The outgoing validator forgets its card and ability caster before another validator takes
    // its place.
    activeValidator.SetActiveCard(null);
    activeValidator.SetCharacterCastingAbility(null);

    // View-characters mode always uses its own validator, whatever card is passed.
    if (handUIMain.IsInViewCharactersMode()) {
      activeValidator = validatorMap[TargetHighlightType.ViewCharacters];
    }
    else {
      // Highlighting spawners if we can't place them anywhere currently.
      bool noTargetHighlight = newState == null
                               || (newState.IsSpawnerCard() || newState.IsTeleportCard() ||
                                   newState.IsTrainRoomAttachmentCard()) && roomManager
                                 .GetRoomHasFurnace(roomManager.GetSelectedRoom());

      // With no card, or with a spawner, teleport or attachment card while the selected room has a
      // furnace, the Unselected validator is used. Otherwise the card's own highlight type
      // chooses.
      activeValidator = validatorMap[
        noTargetHighlight ? TargetHighlightType.Unselected : newState.GetTargetHighlightType()];
      activeValidator.SetActiveCard(newState);
      activeValidator.SetCharacterCastingAbility(GetCurrentAbilityCharacterState());
    }
    
    // Cleared even on the early return below, so a call with no card always leaves no targets.
    possibleTargets.Clear();

    RoomState selectedRoom = GetSelectedRoom();

    // Without a selected room, or without a card outside view-characters mode, the list stays
    // empty and the keyboard indices are not recomputed.
    if (selectedRoom == null || (newState == null && !handUIMain.IsInViewCharactersMode())) {
      return;
    }
    // The validator fills the list; subclass pruning runs first, then the shared pruning.
    activeValidator.GetTargetsFromRoom(possibleTargets,
      selectedRoom, combatManager, heroManager, monsterManager, roomTargetingUI);
    PrunePossibleTargetsSpecific(newState);
    PrunePossibleTargets(newState);
    
    // Both depend on the pruned list.
    keyboardDefaultTargetIndex = activeValidator.GetKeyboardDefaultTargetIndex(possibleTargets);
    keyboardNoTarget           = activeValidator.GetKeyboardNoTarget(roomTargetingUI);
  }

  protected virtual void PrunePossibleTargetsSpecific(CardState cardState) { }

  /// <summary>
  /// Drops characters that no tested card effect can act on, and characters only reachable through
  /// an attach-equipment effect. For spawners and teleports it empties the list when the room is
  /// full. Entries without a live character are kept.
  /// </summary>
  private void PrunePossibleTargets(CardState thisCard) {
    RoomState selectedRoom = GetSelectedRoom();
    if (selectedRoom == null || thisCard == null) {
      return;
    }
    CardEffectParams commonCEP = new CardEffectParams() {
      playedCard = thisCard,
      selectedRoom = selectedRoom.GetRoomIndex()
    };
    // Walks backwards so RemoveAt does not shift entries still to be visited.
    for (int i = possibleTargets.Count - 1; i >= 0; i--) {
      CharacterState posTarget = possibleTargets[i].GetParamCharacterState();
      // Non-character targets and dead or destroyed characters are skipped, and so remain in the
      // list.
      if (posTarget == null || posTarget.IsDestroyed || posTarget.IsDead) {
        continue;
      }
      bool hasValidEffect = false;
      commonCEP.selfTarget = posTarget;
      commonCEP.dropLocation = posTarget.GetSpawnPoint(false);
      commonCEP.characterThatActivatedAbility = GetCurrentAbilityCharacterState();
      commonCEP.roomThatActivatedAbility = GetCurrentAbilityRoomState();
      bool hasEquipEffect = false;
      // A target stays only if at least one tested effect passes both the health filter and the
      // effect test. A failed equipment effect marks it for removal even when another effect
      // passed.
      foreach (var cardEffect in thisCard.GetEffectStates()) {
        if (cardEffect.GetShouldTest()) {
          // We can have effects that are valid for both upgradeable and non-upgradeable targets
          if (TargetHelper.TargetPassesHealthFilter(commonCEP.selfTarget, cardEffect.GetTargetModeHealthFilter()) 
              && GameEffectHelper.TestEffect(cardEffect, commonCEP, allGameMangers.GetCoreManagers(), saveManager.PreviewMode)) {
            hasValidEffect = true;
          }
          else if (cardEffect.GetCardEffect() is CardEffectAttachEquipment) {
            hasEquipEffect = true;
          }
        }
      }

      if (!hasValidEffect || hasEquipEffect) {
        possibleTargets.RemoveAt(i);
      }
    }

    // A full room leaves spawners and teleports with no targets, which CanSelectCard reports as
    // InvalidTarget.
    if (thisCard.IsSpawnerCard() || thisCard.IsTeleportCard()) {
      if (!cardManager.CanPlayHandCard(GetFocusedOrSelectedCardState(), selectedRoom.GetRoomIndex(),
            null, GetCurrentAbilityCharacterState(), GetCurrentAbilityRoomState(),
            out var errorTooltip)) {
        if (errorTooltip == SelectionError.RoomFull) {
          possibleTargets.Clear();
        }
      }
    }
  }

  /// <summary>
  /// Removes the ghost character preview and restores the room's real spawn layout. Only the
  /// behavior that controls room visuals does this.
  /// </summary>
  private void ResetPlacementPreview(RoomState selectedRoom) {
    if (!handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    if (roomTargetingUI != null) {
      roomTargetingUI.CharacterPlacementPreview(null, (CharacterData)null, monsterManager);
      selectedRoom?.SetSpawnPlacementPreviewsCharacterVisible(false);
    }
    if (selectedRoom != null) {
      selectedRoom.ResetSpawnPlacementPreviewsExclusiveVisibleIndex();
      selectedRoom.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters);
    }
  }

  /// <summary>
  /// Only the behavior that controls room visuals resets the corruption preview.
  /// </summary>
  private void ResetCorruptionPreview(RoomState selectedRoom) {
    if (!handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    selectedRoom.ResetCorruptionPreview();
  }

  /// <summary>
  /// Clears highlights room by room, skipping null rooms.
  /// </summary>
  private void ClearAllRoomHighlights() {
    for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms(); roomIndex++) {
      RoomState room = roomManager.GetRoom(roomIndex);
      if (room != null) {
        ClearRoomHighlights(room);
      }
    }
  }

  /// <summary>
  /// Hides every targeting highlight, restores the view-characters room highlight when that mode is
  /// on, then switches off each spawn point outline and character highlight in the room.
  /// </summary>
  protected void ClearRoomHighlights(RoomState room) {
    if (!handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    if (roomTargetingUI != null) {
      roomTargetingUI.HideAllHighlights();
      roomTargetingUI.ShowRoomKeyboardViewingCharacterHighlight(handUIMain.IsInViewCharactersMode());
    }

    if (room != null) {
      List<SpawnPoint> spawnPoints;
      List<SpawnPointUI> spawnPointUIs;
      room.GetAllSpawnInformation(out spawnPoints, out spawnPointUIs);

      // spawnPoints and spawnPointUIs are filled together and indexed side by side.
      for (int i = 0; i < spawnPoints.Count; ++i) {
        spawnPointUIs[i].SetHighlightEnabled(false, colorSelectionDefault.OutlineColor);

        CharacterState characterState = spawnPoints[i].GetCharacterState();
        if (characterState != null && characterState.IsDestroyed == false) {
          GameObjectUtil.OrNull(characterState.GetCharacterUI())?.SetHighlightVisible(false, colorSelectionDefault);
        }
      }
    }
  }

  /// <summary>
  /// Shows where a placed or teleported monster would go, and shifts the other monsters to make
  /// room. It only runs for spawner, teleport and room spawner-spell cards in a non-pyre room. A
  /// null spawn point UI means the default slot is previewed.
  /// </summary>
  private void TryCharacterShiftPreview(RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI) {
    Log.Assert(handUIMain.HasControlOfRoomVisuals(this), LogGroups.UI, "");

    if (selectedRoom == null) {
      return;
    }

    // Placement previews are never shown in the pyre room.
    if (selectedRoom.GetIsPyreRoom()) {
      return;
    }

    if (activeValidator == null) {
      return;
    }

    CardState activeCard = activeValidator.GetActiveCard();
    var isSpellEffectClassSpawn = activeCard != null &&
                                  activeCard.IsSpawnerSpellEffectForRoom(selectedRoom, allGameMangers.GetCoreManagers());
    // Only cards that put a monster into the room get a shift preview.
    if (!activeValidator.IsSpawnerCard() && !activeValidator.IsTeleportCard() && !isSpellEffectClassSpawn) {
      return;
    }

    // The monster count, the outer train boss included, is the base for the +1 layout used below.
    int currentMonsterCount = selectedRoom.GetNumCharacters(Team.Type.Monsters, includeOuterTrainBoss: true);
    // Spawner spell effects always land on monster point 0 with size 1, whatever is hovered, so
    // they skip the hover logic below.
    if (isSpellEffectClassSpawn) {
      if (selectedRoom.IsAtMaxSpawnPointsInUse(Team.Type.Monsters)) {
        return;
      }

      var spellDropLocation = selectedRoom.GetMonsterPoint(0);
      selectedRoom.SetPreviewCharacterSpawningPoint(spellDropLocation, null, allGameData.GetBalanceData().GetAnimationTimingData());
      selectedRoom.SetSpawnPlacementPreviewsExclusiveVisibleIndex(0);

      var isTargetScreenCard = IsCardOutOfHand();
      // The character ghost is only shown at slot 0 once the card is out of the hand, or selected
      // in navigation mode. Otherwise -1 shows the preview without a chosen slot.
      if (isTargetScreenCard || (InputManager.Inst.currentInputModeUsesNavigation && IsCardSelected())) {
        roomTargetingUI.CharacterPlacementPreview(spellDropLocation, activeCard?.GetSpawnCharacterData(), monsterManager);
        selectedRoom.SetSpawnPlacementPreviewsCharacterVisible(true, 0, 1, ignoreCapacity: true);
      } else {
        selectedRoom.SetSpawnPlacementPreviewsCharacterVisible(true, -1, 1, ignoreCapacity: true);
      }
      
      // Example: two monsters present, so spawn points are laid out for three, leaving space for
      // the incoming one.
      selectedRoom.UpdateSpawnPointPositions(Team.Type.Monsters, currentMonsterCount + 1, true, false);
      selectedRoom.SetSpawnPlacementPreviewsVisible(true, 1, true);
      return;
    }

    // On teleport card (or spells like Rewind) Hovering should only activate the targeting UI and pentagram and to be when something
    // is hovered in the active room.
    int size = GetCharacterSize(activeCard);
    // The teleport path only applies when an ability character is doing the teleporting.
    bool isTeleportCard = activeValidator.IsTeleportCard() && GetCurrentAbilityCharacterState() != null;
    bool movingCharacterInActiveRoom = GetCurrentAbilityCharacterState() != null && GetCurrentAbilityCharacterState().GetCurrentRoomIndex() == selectedRoom.GetRoomIndex();
    // Skipped when a non-teleport character of this size would push the room over capacity. Also
    // skipped when every monster spawn point is in use and the mover is not already in this room:
    // a character moving within its own room frees its old point, so it is exempt.
    if ((!isTeleportCard && selectedRoom.WillBeAtCapacity(Team.Type.Monsters, size))
      || (!movingCharacterInActiveRoom && selectedRoom.IsAtMaxSpawnPointsInUse(Team.Type.Monsters))) {
      return;
    }

    // With nothing hovered, the layout is first reset to the real count, then replaced by the
    // count + 1 layout below.
    if (selectedSpawnPointUI == null) {
      // Reset to default positions
      selectedRoom.UpdateSpawnPointPositions(Team.Type.Monsters, currentMonsterCount);
    }
    selectedRoom.UpdateSpawnPointPositions(Team.Type.Monsters, currentMonsterCount + 1, true, false); // override
    selectedRoom.SetSpawnPlacementPreviewsVisible(true, size, isTeleportCard);

    // With nothing hovered, the ghost has no spawning point or slot, so -1 is passed.
    if (selectedSpawnPointUI == null) {
      selectedRoom.SetPreviewCharacterSpawningPoint(null, null, allGameData.GetBalanceData().GetAnimationTimingData());
      selectedRoom.SetSpawnPlacementPreviewsCharacterVisible(true, -1);
      selectedRoom.SetSpawnPlacementPreviewsVisible(true, size, isTeleportCard);
      return;
    }

    // The drop point follows the push-up rules from the hovered point, and falls back to the
    // first empty monster point.
    var newDropLocation = roomManager.GetNextDropLocation(selectedSpawnPointUI.GetParentSpawnPoint(),
                            roomManager.GetSelectedRoom(), allowShifts: true)
                          ?? roomManager.GetFirstEmptyMonsterPoint(roomManager.GetSelectedRoom());
    // A teleport animates from the caster's current spawn point; other placements have no source
    // point.
    var currentSpawnPoint = activeValidator.IsTeleportCard()
                              ? GameObjectUtil.OrNull(GetCurrentAbilityCharacterState())?.GetSpawnPoint(false)
                              : null;
    selectedRoom.SetPreviewCharacterSpawningPoint(newDropLocation, currentSpawnPoint, allGameData.GetBalanceData().GetAnimationTimingData());
    // A teleport previews the moving character itself; a spawner previews the character its card
    // creates.
    var newDropCharacterData = activeValidator.IsTeleportCard()
                                 ? GameObjectUtil.OrNull(GetCurrentAbilityCharacterState())?.GetSourceCharacterData()
                                 : activeCard?.GetSpawnCharacterData();
    roomTargetingUI.CharacterPlacementPreview(newDropLocation, newDropCharacterData, monsterManager);
    selectedRoom.SetSpawnPlacementPreviewsCharacterVisible(true, newDropLocation.GetIndexInRoom(), size, isTeleportCard);
  }

  /// <summary>
  /// Refreshes the placement preview for a selected card, or resets monster layout for an
  /// unselected one, then always refreshes the spline and highlight style.
  /// </summary>
  private void UpdateTargetPreviews(bool updateSpawnPointPositions = true) {
    if (handUIMain.HasControlOfRoomVisuals(this)) {
      RoomState selectedRoom = GetSelectedRoom();
      if (IsCardSelected()) {
        // A keyboard target only drives the preview when the mouse was not the last input. Mouse
        // hovering supplies its own spawn point through HighlightDropTarget.
        SpawnPointUI selectedSpawnPointUI =
          !isUsingMouse && HasKeyboardSelectedTarget()
            ? possibleTargets[keyboardSelectedTargetIndex]?.GetParamSpawnPointUI()
            : null;
        TryCharacterShiftPreview(selectedRoom, selectedSpawnPointUI);
      }
      else if (updateSpawnPointPositions) {
        // Monster spawn points return to their normal layout when the caller asks for it.
        selectedRoom.UpdateSpawnPointPositions(Team.Type.Monsters);
      }
    }

    // Runs even without control of room visuals, so edge effects and the spline style stay
    // current.
    SetSpineSelectionStyle();
  }

  /// <summary>
  /// Chooses the default, valid or invalid style for the spline, the target highlights and the
  /// card's edge effect from the card's current playability and the hover state. It also sets
  /// _canCastCard. Every room highlight is cleared first and then redrawn.
  /// </summary>
  private void SetSpineSelectionStyle() {
    RoomState selectedRoom = GetSelectedRoom();
    ClearAllRoomHighlights();
    _canCastCard = true;

    if (IsCardFocusedOrSelected()) {
      CardState newCardState = GetFocusedOrSelectedCardState();
      bool isKeyboard = InputManager.Inst.currentInputModeUsesNavigation;
      // Cards that are dropped onto a location (spawners, teleports, room-drop cards) count as
      // unplayed while they are selected.
      var isCardUnplayed = IsCardSelected() &&
                           (activeValidator.IsSpawnerCard() || activeValidator.IsTeleportCard() ||
                            TargetHelper.IsCardDropTargetRoom(newCardState, false));
      // && binds tighter than ||: a location counts as hovered when a room is hovered, when a
      // spawn point in the selected room is hovered, or whenever navigation input is in use.
      bool isLocationHovered = IsHoveringComponent<RoomState>(out _)
                               || IsHoveringComponent(out SpawnPointUI hoveredSpawnPointUI)
                               && hoveredSpawnPointUI.GetParentRoom() == selectedRoom || isKeyboard;
      // This call also prunes possibleTargets; see CanSelectCard.
      bool canPlayCard = CanSelectCard(out var selectionError);
      var isSpawnerCard = newCardState.IsSpawnerCard() || newCardState.IsTeleportCard();
      bool cardIsBeingDragged = IsCardOutOfHand() || (isKeyboard && IsCardSelected());

      // Draggable errors still set this false. Example: a selected spawner in a full room can be
      // dragged, but gets the invalid style and cannot show a valid drop highlight.
      _canCastCard = selectionError == SelectionError.None;

      // Default style with castable sparkles, unless a branch below overrides them.
      SelectionStyle style = colorSelectionDefault;
      CardUI.EdgeHighlight edgeSparkles = CardUI.EdgeHighlight.Castable;
      // Check if the card will be able to play given conditions outside the rooms, ie, status effects or room conditions
      if (newCardState != null && newCardState.IsRoomAbility() &&
          newCardState.TryGetCardEffect<CardEffectRoomAbilityBumpToCurrentRoom>(out var abilityBump) &&
          IsHoveringComponent(out SpawnPointUI spawnPointUI) &&
          !abilityBump.CanPlayCard(GetCurrentAbilityRoomState(),
            spawnPointUI.GetParentSpawnPoint(), out var errorTooltip)) {
        _canCastCard = false;
        style = colorSelectionInvalid;
        edgeSparkles = CardUI.EdgeHighlight.Invalid;
      }
      // The style is only evaluated when the card is out of the hand, a location card is over a
      // location, or the card is a spawner. This check runs after the room-ability check above and
      // can replace its style.
      if ((cardIsBeingDragged ||
           (isLocationHovered && isCardUnplayed))
          || isSpawnerCard) {
        if (selectionError != SelectionError.None) {
          // Specific Conditions dictate why a card can't play
          style = colorSelectionInvalid;
          edgeSparkles = CardUI.EdgeHighlight.Invalid;
        }
        else if (canPlayCard) {
          // Hovering over the right target, and can play the card
          style = isSpawnerCard || !isCardUnplayed ? colorSelectionDefault : colorSelectionValid;
          // On success spawners keep the default style and castable sparkles. Location cards get
          // the valid style, and the other cards keep the default style, both with selected
          // sparkles.
          edgeSparkles = isSpawnerCard ? CardUI.EdgeHighlight.Castable : CardUI.EdgeHighlight.Selected;
        }
      }
      // The edge effect is always applied for a focused or selected card, whether or not the style
      // check above ran.
      handUI.SetFocusedCardEdgeFx(edgeSparkles);

      // Subclasses can turn off highlighting the whole target set; the spline style still applies.
      if (IsHighlightPossibleTargetsEnabled()) {
        activeValidator.HighlightPossibleTargets(roomTargetingUI, style, possibleTargets, selectedRoom);
      }

      // Spline style is set last so it matches the final choice.
      _targetingSpline.SetSelectionStyle(style);
    }
  }

  /// <summary>
  /// Turns the combat preview on or off for the character or point under selectedSpawnPointUI.
  /// Targeted cards only preview on a possible target that is not the pyre heart. Placement and
  /// attachment cards preview on the spawn point itself. Does nothing without an active card or
  /// with a spawn point UI that has no parent.
  /// </summary>
  private void SetCardEffectVisualsForHoveredTarget(bool setEnabled, SpawnPointUI selectedSpawnPointUI, bool showPreview = true) {
    CardState activeCard = activeValidator.GetActiveCard();
    if (activeCard != null) {
      SpawnPoint spawnPoint = null;
      if (selectedSpawnPointUI == null) {
        Log.Debug(LogGroups.Gameplay, "Cannot set CardEffect visuals for NULL target.");
        return;
      }
      if (selectedSpawnPointUI.GetParentSpawnPoint() == null) {
        Log.Debug(LogGroups.Gameplay, $"Cannot set CardEffect visuals for NULL target. SpawnPointUI=[{selectedSpawnPointUI}]");
        return;
      }
      else if (!activeCard.IsSpawnerCard() 
               && !activeCard.IsTeleportCard() 
               && !activeCard.IsTrainRoomAttachmentCard()) {
        // You can't respawn at a tile that has a character, might as well not highlight the effect.
        CharacterState pointCharState = null;
        // A character only counts when it is one of this card's possible targets.
        CharacterState charState = selectedSpawnPointUI.GetParentSpawnPoint().GetCharacterState();
        if (charState != null && IsCharacterPossibleTarget(charState)) {
          pointCharState = charState;
        }
        // Targeted cards cannot enable a preview on an empty point or on the pyre heart.
        // Targetless cards keep setEnabled as passed.
        if (!activeCard.GetTargetless()) {
          setEnabled &= pointCharState != null && !pointCharState.IsPyreHeart(); 
        }
        // Null when no possible target stands here, so the preview runs without a spawn point.
        spawnPoint = pointCharState?.GetSpawnPoint(false);
      }
      else {
        // Placement and attachment cards preview on the spawn point whether or not it is occupied.
        spawnPoint = selectedSpawnPointUI?.GetParentSpawnPoint();
      }

      // false lets callers update highlights without touching the combat preview.
      if (showPreview) {
        PreviewCardPlay(setEnabled, spawnPoint);
      }
    }
  }

  /// <summary>
  /// Previews the card on the room as a whole, with no spawn point, when the active validator has a
  /// card.
  /// </summary>
  private void SetCardEffectVisualsForSelectedCard(bool setEnabled) {
    if (activeValidator.GetActiveCard() != null) {
      PreviewCardPlay(setEnabled, null);
    }
  }

  /// <summary>
  /// Single gate for combat previews. It does nothing unless this behavior controls room visuals, a
  /// combat manager exists, no card is being played and undo mode is off. overrideRoom and
  /// overrideCard replace the selected room and the active card; forceOff previews no card, which
  /// clears the preview.
  /// </summary>
  protected void PreviewCardPlay(bool setEnabled,
                                 SpawnPoint spawnPoint,
                                 RoomState overrideRoom = null,
                                 CardState overrideCard = null,
                                 bool forceOff = false) {
    if (handUIMain == null || !handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    if (combatManager == null) {
      // we do sometimes get here, but it doesn't seem to be a problem
      return;
    }

    // While a card plays, hovering must not change the preview.
    if (behaviorState == BehaviorState.Playing) {
      // do not allow hovering to change the effect preview while playing a card
      return;
    }

    if (saveManager.IsInUndoMode) {
      // do not allow hovering to change the effect preview while undoing card/move in room
      return;
    }

    // If we are trying to preview something on the same frame, and we aren't clearing it
    // then don't do anything.
    if (setEnabled) {
      // Only the first enable per frame goes through. Example: two hover handlers each enabling a
      // preview in one frame would otherwise flicker between them, so the second is dropped.
      // Disabling calls always go through.
      if (_framePreviewCardLastCalled == Time.frameCount) {
        // This prevents a preview toggling.
        return;
      }
      else {
        _framePreviewCardLastCalled = Time.frameCount;
      }
    }

    RoomState selectedRoom = overrideRoom ?? GetSelectedRoom();
    Log.Assert(cardManager != null, LogGroups.Gameplay,
      "Cannot run card previews if the cached card manager is null.");

    // forceOff wins, then overrideCard, then the validator's active card.
    CardState cardState = forceOff ? null : overrideCard ?? activeValidator.GetActiveCard();

    // The preview is only enabled when a room exists and CanPlayHandCard accepts the card at this
    // spawn point.
    setEnabled &= selectedRoom != null && cardManager.CanPlayHandCard(cardState, selectedRoom.GetRoomIndex(),
      spawnPoint, GetCurrentAbilityCharacterState(),
      GetCurrentAbilityRoomState(),
      out var errorTooltip);

    // The ability character is only passed as the acting character when there is a card.
    var characterState = cardState != null ? GetCurrentAbilityCharacterState() : null;

    combatManager.PreviewCardPlay(setEnabled, cardState, selectedRoom, characterState, spawnPoint, GetCurrentAbilityCharacterState(), GetCurrentAbilityRoomState());
  } // Keyboard/mouse based hovering over a target

  /// <summary>
  /// Applies hover feedback. For a selected card it highlights the drop target; for no selection it
  /// shows the hovered character's max stats. Targetless cards still in the hand get no drop
  /// feedback.
  /// </summary>
  protected void UpdateHoveringEffects(RoomState hoveredRoom, CardUI hoveredCardUI,
                                       SpawnPointUI hoveredSpawnPointUI, bool spawnPointHovered) {
    // Refreshes placement and spline style first, so the highlight below starts from current
    // state.
    UpdateTargetPreviews();

    // while a card is selected hovering can affect its targeted drop location
    if (IsCardSelected()) {

      // Cards that are Targetless don't use this logic.
      if (focusedCardState.GetTargetless() && !IsCardOutOfHand()) {
        // Targetless cards only react to hover once they leave the hand.
        return;
      }
      
      // Hovering will always set the hoveredRoom to that being targetted.
      if (IsCardOutOfHand()) {
        // Once out of the hand, the selected room is the target whatever is under the cursor.
        hoveredRoom = GetSelectedRoom();
      }
      
      // Spawners and teleports only preview when a spawn point is hovered. It is passed on as
      // showPreview.
      bool canBurn = true;
      if (activeValidator.IsSpawnerCard() || activeValidator.IsTeleportCard()) {
        if (!spawnPointHovered) {
          canBurn = false;
        }
      }

      HighlightDropTarget(GetSelectedRoom(), hoveredSpawnPointUI, hoveredRoom, canBurn);
    }
    else if (hoveredSpawnPointUI != null && handUIMain.HasControlOfRoomVisuals(this)) {
      // Unselected hover on a live, non-pyre character shows its max attack and max health and its
      // hover state.
      CharacterState character = hoveredSpawnPointUI.GetParentSpawnPoint().GetCharacterState();
      if (character != null && character.IsAlive && !character.IsPyreHeart()) {
        character.GetCharacterUI().SetShowMaxAttack(character, true);
        character.GetCharacterUI().GetHealthBarUI().SetShowMaxHp(true);
        character.GetCharacterUI().ToggleCharacterHover(true, character);
      }
    }
  }

  /// <summary>
  /// Finds the UI at a screen point and runs the hover feedback for it. Keyboard moves and teleport
  /// selection use it because no mouse event fires.
  /// </summary>
  private void RefreshHoveringEffects(Vector2 screenPos) {
    var uiComponentAtScreenPos = CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(screenPos, false);
    HandUI.TryGetTriggeredItems(uiComponentAtScreenPos, out var hoveredCardUI, out var hoveredRoom,
      out var hoveredSpawnPointUI, out var attachment);
    UpdateHoveringEffects(hoveredRoom, hoveredCardUI, hoveredSpawnPointUI, hoveredSpawnPointUI != null);
  }

  /// <summary>
  /// Highlights the hovered drop target as valid when the card can be cast there, otherwise falls
  /// back to the general style. It then turns on card effect previews for the targeted spawn
  /// points. Does nothing without control of room visuals.
  /// </summary>
  private void HighlightDropTarget(RoomState selectedRoom, SpawnPointUI hoveredSpawnPointUI, RoomState hoveredRoom, bool showPreview = true) {
    if (!handUIMain.HasControlOfRoomVisuals(this)) {
      return;
    }

    // A hovered room with no explicit spawn point takes one from the hover set.
    if (hoveredRoom != null) {
      if (hoveredSpawnPointUI == null && IsHoveringComponent(out SpawnPointUI spUI)) {
        hoveredSpawnPointUI = spUI;
      }
    }

    // at this point, we've got a card selected and will want to highlight its drop target
    if (IsCardFocusedOrSelected()) {
      // The validator is only asked when SetSpineSelectionStyle last found no selection error.
      if (_canCastCard &&
          activeValidator.IsValidTarget(combatManager, monsterManager, relicManager, selectedRoom, hoveredSpawnPointUI,
            selectedRoom == hoveredRoom, IsCharacterPossibleTarget)) {
        handUI.SetFocusedCardEdgeFx(CardUI.EdgeHighlight.Selected);

        activeValidator.HighlightDropTarget(roomTargetingUI, colorSelectionValid, hoveredSpawnPointUI, selectedRoom);
        _targetingSpline.SetSelectionStyle(colorSelectionValid);
        TryCharacterShiftPreview(selectedRoom, hoveredSpawnPointUI);

        // Ignore the highlight/spline position, don't try to target things we shouldn't (like the tunnel).
        // If you're hovering way onto the board we want the spline to point towards whatever your hovering
        // If we don't do this then it will force it onto the middle of whatever your hovering, even if it's a gap.
        if (InputManager.Inst.currentInputModeUsesNavigation && hoveredSpawnPointUI != null) {
          // In navigation mode the cursor snaps to the possible target whose character stands on
          // the hovered spawn point, instead of to the spawn point's UI.
          foreach (var possibleTarget in possibleTargets) {
            if (possibleTarget.GetParamCharacterState()?.GetSpawnPoint(false) == hoveredSpawnPointUI.GetParentSpawnPoint()) {
              var screenPosition = TransformWorldPointToScreenPoint( possibleTarget.GetTargetWorldPosition());
              UpdateTargetingCursor(screenPosition);
              break;
            }
          }
        }
      }
      else {
        // Not a valid drop: the general style is restored and the shift preview returns to its
        // default slot.
        SetSpineSelectionStyle();
        TryCharacterShiftPreview(selectedRoom, null);
      }
    }

    if (IsCardSelected()) {
      // Room-targeting cards preview on every character spawn point. The combat preview is only
      // shown for the hovered point, or the first point when the hovered one is not among them.
      if (hoveredRoom != null && activeValidator is RoomTargetValidator roomTargetValidator) {
        // Implementation of Castable check is handled above
        List<SpawnPointUI> spawnPoints = roomTargetValidator.GetCharacterSpawnPointUIs();
        // Null entries are removed so the containment test and the fallback only see real spawn
        // points.
        spawnPoints.RemoveAll(i => i == null);

        // If we're hovering a SpawnPoint
        SpawnPointUI spawnPointUI = spawnPoints.Contains(hoveredSpawnPointUI)
                                      ? hoveredSpawnPointUI
                                      : (spawnPoints.Count > 0 ? spawnPoints[0] : null);
        // Every spawn point gets its effect visuals; showPreview is limited to the chosen one.
        foreach (SpawnPointUI spawnPoint in spawnPoints) {
          SetCardEffectVisualsForHoveredTarget(true, spawnPoint, showPreview && spawnPoint == spawnPointUI);
        }
      }
      else {
        // This sets it for units on the board.
        if (hoveredSpawnPointUI != null) {
          SetCardEffectVisualsForHoveredTarget(true, hoveredSpawnPointUI, showPreview);
        }
      }
    }
  }

  /// <summary>
  /// The system cursor is hidden while the spline is shown and restored when it is hidden.
  /// </summary>
  protected void SetTargetingSplineActive(bool value) {
    _targetingSpline.SetEnabled(value);
    inputManager.SetCursorVisible(!value, InputManager.CursorChange.DragInput);
  }

  /// <summary>
  /// Moves the selected card and the aiming visuals toward the screen point posDrag. Spline cards
  /// lean toward the cursor while the spline curves to it. Other cards follow the point themselves
  /// and report crossing the hand barrier through synthetic pointer events. Does nothing unless a
  /// card is Selected.
  /// </summary>
  private void UpdateTargetingCursor(Vector2 posDrag) {
    if (IsCardSelected()) {
      var focusedCardUI = handUI.GetFocusedICardUI();
      if (focusedCardUI.ShouldUseTargetingSpline()) {
        // The spline stays off until the pointer leaves the focused card, or at once with
        // navigation input.
        if (hasMovedTargetingCursorOutOfHand == false) {
          var cardAtMouse = CoreInput.GetUIComponentAtScreenPos<CardUI>(Input.mousePosition, false);
          if (ReferenceEquals(cardAtMouse, focusedCardUI) == false || InputManager.Inst.currentInputModeUsesNavigation) {
            hasMovedTargetingCursorOutOfHand = true;
            SetTargetingSplineActive(true);
          }
        }

        if (_targetingSpline.IsEnabled()) {
          SetAbilityCardPosition();

          // The spline starts at the card's current origin, not at the tension-shifted card
          // position.
          var unshiftedOriginPos = TransformWorldPointToScreenPoint(focusedCardUI.GetTargetingSplineOriginPosition());

          var pullDirection = posDrag - initialSplineOriginPosition;

          // Each axis is capped at the radius and scaled to the tension. Example: radius 100 and
          // tension x 20, a pull of 150 gives 20 and a pull of 50 gives 10.
          pullDirection.x = Mathf.Min(maxPullTensionRadius, pullDirection.x) / maxPullTensionRadius * maxCardPullTension.x;
          pullDirection.y = Mathf.Min(maxPullTensionRadius, pullDirection.y) / maxPullTensionRadius * maxCardPullTension.y;

          // The offset is added to the card's starting screen position, not to where it is now, so
          // the lean does not build up from frame to frame.
          pullDirection = initialFocusedCardPosition + pullDirection;
          RectTransformUtility.ScreenPointToWorldPointInRectangle(_parentCanvas.transform as RectTransform, pullDirection,
            _parentCanvas.worldCamera, out var smoothCardPos);

          // With the large UI scale the card is switched back to its default layout while it is
          // aimed.
          var largeCard = focusedCardUI as CardUI;
          if (largeCard != null && PreferencesManager.Instance && PreferencesManager.Instance.UseLargeUIScale()) {
            var swapper = largeCard.GetComponentInChildren<UIScaleSwapper>(true);
            if (swapper != null) {
              swapper.SetUIScaleMode(PreferencesManager.UIScaleMode.Default);
            }
          }

          smoothCardPos.y += splineTargetingCardOffset;

          // SmoothDamp eases the card toward its target over cardTargetSmoothTime, carrying
          // velocity between frames.
          focusedCardUI.GetTransform().position = Vector3.SmoothDamp(focusedCardUI.GetTransform().position, smoothCardPos,
                                                                 ref currentTargetVelocity, cardTargetSmoothTime);

          // Update curve (spline start position should not be adjusted by tension)
          _targetingSpline.GenerateCurve(unshiftedOriginPos, posDrag);
          // The spline path ends here so the follow-the-cursor code below does not also run.
          return;
        }
      }
      else {
        // For non-spline cards, hasMovedTargetingCursorOutOfHand tracks whether the card is past
        // the hand barrier. PlayCard checks it, so such a card can only be played out of the hand.
        bool focusedCardIsOutOfHand = IsCardOutOfHand();
        // Only a crossing of the barrier is handled, not every frame.
        if (hasMovedTargetingCursorOutOfHand != focusedCardIsOutOfHand) {
          UpdateTargetPreviews();
          if (focusedCardIsOutOfHand) {
            // Synthetic enter and exit with no components let OnPointerEnter/Exit update previews
            // for the out-of-hand state. The exit is flagged as targetlessOutOfHand.
            OnPointerEnter(null, null, null, null);
          }
          else {
            OnPointerExit(null, null, null, null, true);
          }
          handUI.RepositionCards();
          // Recorded after the events so they ran against the old value.
          hasMovedTargetingCursorOutOfHand = focusedCardIsOutOfHand;
        }
        // The card follows the pointer directly, smoothed.
        RectTransformUtility.ScreenPointToWorldPointInRectangle(_parentCanvas.transform as RectTransform, posDrag,
          _parentCanvas.worldCamera, out Vector3 worldPos);
        focusedCardUI.GetTransform().position = Vector3.SmoothDamp(focusedCardUI.GetTransform().position, worldPos,
          ref currentTargetVelocity, cardTargetSmoothTime);
      }
    }
  }

  // PUBLIC API ACCESSIBLE BY OTHER CLASSES

  public GameUISelectableWithNavigation TowerSelectable => towerSelectable;

  /// <summary>
  /// True while aiming a selected card with the mouse.
  /// </summary>
  public bool IsSelectingTargetWithMouse() {
    return IsCardSelected() && isUsingMouse;
  }

  /// <summary>
  /// Caller sets this to stop the mouse from steering or focusing, for example while keyboard
  /// navigation runs with a mouse device attached.
  /// </summary>
  public void SetIgnoreMouseMode(bool value) {
    ignoreMouseMode = value;
  }

  // A Card is focused (even if it's off the screen onto the limbo bit) when we
  // confirm a TARGET and NOT a Card.
  // To handle this, we have this function that checks to see if it's an actionable input event
  // and the player wants to select a target
  public void FocusDefaultCard(bool cardRemoved = true) {
    // Restores focus to a card during the player action phase. Navigation mode picks a card near
    // the last focused index; the mouse picks the card under the pointer.
    if (!combatManager.IsPlayerActionPhase()) {
      return;
    }
    if (InputManager.Inst.currentInputModeUsesNavigation) {
      // Skipped while playing, while cards are being dealt into the hand, or when a card already
      // has focus.
      if (IsPlayingCard() || cardManager.isAddingCardsToHand || focusedCardIndex != -1) {
        return;
      }
      int searchBonus = cardRemoved ? -1 : 0;
      // Example: last focus at 3 with a card removed gives max(2, 0) = 2, clamped to at most count
      // - 1. With last focus -1 the index becomes 0.
      int restoreFocusCard = Mathf.Min(handUI.GetCardUIsCount() - 1, Mathf.Max(previouslyFocusedCardIndex + searchBonus, 0));
      restoreFocusCard = FindFirstInteractableCard(restoreFocusCard, cardRemoved == false);
      // Without a removed card the restored card may be non-interactable (forceHighlight) and does
      // not snap. After a removal it snaps into focus.
      FocusCard(restoreFocusCard, cardRemoved);
    }
    else if (isUsingMouse) {
      // In mouse mode focus goes to the card under the pointer.
      FocusCardUnderPointer();
    }
  }

  // When a card is played we need to know if a new one should be selected and focusted
  // If one is hovering, or we're using keyboard, it needs to be targeted. Otherwise
  // don't do anything. (This just checks the mouse, it doesn't do the Keyboard checking)
  public void FocusCardUnderPointer() {
    // Focuses whatever card is under the mouse during the player action phase. It does nothing
    // without a combat manager, or when the keyboard was the last input or ignoreMouseMode is set.
    if (combatManager == null) {
      return;
    }
    if (!combatManager.IsPlayerActionPhase())
      return;
    if (!isUsingMouse || ignoreMouseMode) {
      return;
    }

    HandUI.TryGetTriggeredItems(CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(Input.mousePosition, false),
      out var hoveredCardUI, out var hoveredRoom, out var hoverSpawnPoint, out var attachment);
    // A non-interactable card under the pointer leaves focus as it is.
    if (hoveredCardUI != null && hoveredCardUI.IsCardInteractable() == false)
      return;

    // With no card under the pointer null is passed, which FindCardIndex turns into -1.
    FocusCard(hoveredCardUI);

  }

  /// <summary>
  /// True only when the keyboard index is inside possibleTargets.
  /// </summary>
  public bool HasKeyboardSelectedTarget() {
    return keyboardSelectedTargetIndex >= 0 && keyboardSelectedTargetIndex < possibleTargets.Count;
  }

  public int GetKeyboardSelectedTarget() { return keyboardSelectedTargetIndex; }

  /// <summary>
  /// Aim point for keyboard targeting: the selected target when there is one, otherwise
  /// keyboardNoTarget. It is null while keyboardNoTarget is missing, even if a target is selected.
  /// </summary>
  public Vector3? GetKeyboardSelectedTargetWorldPos() {
    if (keyboardNoTarget == null) {
      return null;
    }
    // Falls back to the zero vector when the chosen wrapper yields no position.
    return (HasKeyboardSelectedTarget() ?
              possibleTargets[keyboardSelectedTargetIndex] :
              keyboardNoTarget
           )?.GetCurrentTargetWorldPosition() ?? Vector3.zero;
  }
  /// <summary>
  /// Screen-space version; null passes through unchanged.
  /// </summary>
  public Vector3? GetKeyboardSelectedTargetScreenPos() {
    Vector3? targetPos = GetKeyboardSelectedTargetWorldPos();
    return targetPos.HasValue ? TransformWorldPointToScreenPoint(targetPos.Value) : targetPos;
  }
  
  /// <summary>
  /// Steps the index by incr, clamped to the list. Example: four targets at index 3 with incr +1
  /// stays 3; index -1 with incr +1 becomes 0. Returns -1 for an empty list.
  /// </summary>
  public int GetNextKeyboardTarget (int incr) {
    if (possibleTargets.Count == 0) {
      return -1;
    }
    return CoreUtil.Clamp(keyboardSelectedTargetIndex + incr, 0, possibleTargets.Count - 1);
  }
  
  /// <summary>
  /// Gives the step from the current keyboard target to the target on spawnPointTarget. Example:
  /// current 1 and match at 4 gives incr 3. Returns false for null or no match.
  /// </summary>
  public bool TryGetIncrToTarget (SpawnPoint spawnPointTarget, out int incr) {
    incr = 0;
    if (spawnPointTarget == null) {
      return false;
    }
    for (int i = 0; i < possibleTargets.Count; i++) {
      if (possibleTargets[i].GetSpawnPoint() == spawnPointTarget) {
        incr = i - keyboardSelectedTargetIndex;
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// False when nothing is selected in navigation.
  /// </summary>
  public bool IsNavigatingTower() {
    return InputManager.Inst.GetSelectedGameUIComponent(false)?.IsGameUIComponent(towerSelectable) ?? false;
  }

  /// <summary>
  /// Asks the hand's HandNavigationGroup, if it has one, whether the current or last-frame
  /// selection is in its top row.
  /// </summary>
  public bool IsNavigatingHandTopRow(bool lastFrameSelection = false) {
    var currentUIComponent = lastFrameSelection ? InputManager.Inst.GetSelectedGameUIComponentLastFrame() : InputManager.Inst.GetSelectedGameUIComponent(false);
    return GameObjectUtil.OrNull(handUI?.GetMonoBehaviour().GetComponent<HandNavigationGroup>())?.IsInTopRow(currentUIComponent as IExplicitNavElement) ?? false;
  }
  
  /// <summary>
  /// Same lookup as the top-row check, but for anywhere in the hand.
  /// </summary>
  public bool IsNavigatingHand(bool lastFrameSelection = false) {
    var currentUIComponent = lastFrameSelection ? InputManager.Inst.GetSelectedGameUIComponentLastFrame() : InputManager.Inst.GetSelectedGameUIComponent(false);
    return GameObjectUtil.OrNull(handUI?.GetMonoBehaviour().GetComponent<HandNavigationGroup>())?.IsInHandUi(currentUIComponent as IExplicitNavElement) ?? false;
  }

  /// <summary>
  /// False when no tooltip target is assigned.
  /// </summary>
  public bool IsViewingRoomTooltips() {
    return roomTooltipTarget
             ? InputManager.Inst.GetSelectedGameUIComponent(false)?.IsGameUIComponent(roomTooltipTarget) ?? false
             : false;
  }

  /// <summary>
  /// False when no attachment target is assigned.
  /// </summary>
  public bool IsViewingTrainRoomAttachment() {
    return roomAttachmentTarget != null
            ? InputManager.Inst.GetSelectedGameUIComponent(false)?.IsGameUIComponent(roomAttachmentTarget) ?? false
            : false;
  }
  
  /// <summary>
  /// Needs both an assigned target and an active GameObject.
  /// </summary>
  public bool RoomAttachmentIsActive() {
    return roomAttachmentTarget != null && roomAttachmentTarget.gameObject.activeSelf;
  }

  /// <summary>
  /// Exposes the subclass focus hook under a public name.
  /// </summary>
  public void SelectTrainRoomAttachment() {
    FocusOnRoomAttachment();
  }
  
  /// <summary>
  /// Moves keyboard targeting by incr and points the cursor at the new target. In view-characters
  /// mode it can jump to room tooltips or the attachment at either end. Returns true only when a
  /// target was selected.
  /// </summary>
  public bool MoveTargetWithKeyboard(int incr) {
    // Right from the tooltips or left from the attachment returns to the tower.
    if((IsViewingRoomTooltips() && incr > 0) || (IsViewingTrainRoomAttachment() && incr < 0)) {
      FocusOnTower();
      return false;
    }
    
    // Needs a selected card, tower navigation, or mixing during play.
    if (!IsCardSelected() && !IsNavigatingTower() && !AllowFocusDuringCardPlay()) {
      return false;
    }

    // Stepping before the first character opens room tooltips, if the subclass allows them.
    if (handUIMain.IsInViewCharactersMode() && keyboardSelectedTargetIndex + incr < 0 && CanViewRoomTooltips()) {
      FocusOnRoomTooltips();
      return false;
    }
    
    // Stepping past the last character moves to the room attachment when it is active.
    if (handUIMain.IsInViewCharactersMode() && keyboardSelectedTargetIndex + incr >= possibleTargets.Count && RoomAttachmentIsActive()) {
      FocusOnRoomAttachment();
      return false;
    }

    // Room targets use fixed named positions; any positive step picks Right and any other step
    // picks Left.
    if (activeValidator is RoomTargetValidator) {
      RoomTargetPos newTargetPosition =
        incr > 0 ?
          RoomTargetPos.Right :
          RoomTargetPos.Left;
      keyboardSelectedTargetIndex = (int)newTargetPosition;
    }
    else {
      var lastTargetIndex = keyboardSelectedTargetIndex;
      var nextTargetIndex = GetNextKeyboardTarget(incr);
      // Nothing moves at either end of the list, so false tells the caller to handle the input
      // itself.
      if (nextTargetIndex < 0 || nextTargetIndex >= possibleTargets.Count || lastTargetIndex == nextTargetIndex) {
        return false;
      }
      keyboardSelectedTargetIndex = nextTargetIndex;
    }

    // Moves the cursor and re-runs hover feedback for the new target.
    MoveTargetingCursorToKeyboardSelectedTarget();
    return true;
  }

  /// <summary>
  /// Room-targeting only: selects the Center position.
  /// </summary>
  public bool MoveRoomTargetUpWithKeyboard() {
    if (!IsCardSelected() && !IsNavigatingTower() && !AllowFocusDuringCardPlay()) {
      return false;
    }
    if (!(activeValidator is RoomTargetValidator)) {
      return false;
    }
    keyboardSelectedTargetIndex = (int)RoomTargetPos.Center;
    MoveTargetingCursorToKeyboardSelectedTarget();
    return true;
  }

  /// <summary>
  /// Room-targeting only: selects the Low position.
  /// </summary>
  public bool MoveRoomTargetDownWithKeyboard() {
    if (!IsCardSelected() && !IsNavigatingTower() && !AllowFocusDuringCardPlay()) {
      return false;
    }
    if (!(activeValidator is RoomTargetValidator)) {
      return false;
    }
    keyboardSelectedTargetIndex = (int)RoomTargetPos.Low;
    MoveTargetingCursorToKeyboardSelectedTarget();
    return true;
  }
  
  /// <summary>
  /// Expects keyboardSelectedTargetIndex to index possibleTargets. The room callers rely on the
  /// RoomTargetPos values being valid indices.
  /// </summary>
  private void MoveTargetingCursorToKeyboardSelectedTarget() {
    Vector3 worldPosition = possibleTargets[keyboardSelectedTargetIndex].GetTargetWorldPosition();
    Vector2 screenPosition = TransformWorldPointToScreenPoint(worldPosition);

    UpdateTargetingCursor(screenPosition);
    RefreshHoveringEffects(screenPosition);
  }

  /// <summary>
  /// Confirm button. A selected card is played on the keyboard target, or on the hovered target
  /// when there is none. A focused card is selected first, and an ability subclass may then play it
  /// at once.
  /// </summary>
  public bool HandleSubmit() {
    if (IsCardSelected()) {
      // Same range check as HasKeyboardSelectedTarget.
      if (possibleTargets.Count > 0 && keyboardSelectedTargetIndex >= 0 &&
          keyboardSelectedTargetIndex < possibleTargets.Count) {
        //playing with keyboard selected target
        return PlayCardWithKeyboard();
      }
      else {
        //no keyboard target, playing on hovered target or target location in shifting/autoplaying cards
        return PlayCardOnHoveredTarget();
      }
    }
    else if (IsCardFocusedOrSelected()) {
      // The selection result is not returned; only the hook's result decides the return value.
      SelectCard(GetFocusedOrSelectedCardIndex(), true, true);
      if (HandleSubmit_AbilityBhv_PlayCard()) {
        return true;
      }
    }

    return false;
  }

  //This function could work for cards that go off the bar to the side too: eg the Willow
  public bool PlayCardWithKeyboard() {
    // Plays the selected card on the keyboard-selected target. Returns false without a selected
    // card or a valid index.
    if (!IsCardSelected()) {
      return false;
    }
    if (possibleTargets.Count == 0 || keyboardSelectedTargetIndex < 0 || keyboardSelectedTargetIndex >= possibleTargets.Count) {
      return false;
    }
    
    var selectedRoom = GetSelectedRoom();
    SpawnPointUI selectedTarget = null;

    // Spawners and teleports aim at the target's spawn point UI.
    if (activeValidator.IsSpawnerCard() || activeValidator.IsTeleportCard()) {
      selectedTarget = possibleTargets[keyboardSelectedTargetIndex].GetParamSpawnPointUI();
    }
    else {
      // Other cards aim at the spawn point of the target's character. A target without a character
      // leaves selectedTarget null.
      var selectedSpawnPoint = possibleTargets[keyboardSelectedTargetIndex].GetParamCharacterState()?.GetSpawnPoint(false);
      if (selectedSpawnPoint != null) {
        selectedTarget = selectedRoom?.GetSpawnPointUIFromSpawnPoint(selectedSpawnPoint);
      }
    }

    // PlayCard makes the final validity checks.
    return PlayCard(selectedTarget, selectedRoom);
  }

  /// <summary>
  /// Localizes the key for selectionError. None gives an empty message; a missing key also gives an
  /// empty message but logs a warning.
  /// </summary>
  public static string GetErrorMessage(SelectionError selectionError) {
    var message = string.Empty;

    string errorToken;
    if (SelectionErrorToMessageKey.TryGetValue(selectionError, out errorToken)) {
      message = errorToken.Localize();
    }
    else if (selectionError != SelectionError.None) {
      Log.Warning(LogGroups.UI,
        $"Missing localization for card selection error: {selectionError}");
    }

    return message;
  }

  // PRIVATE API NOT ACCESSIBLE BY CHILD CLASSES

  private Vector2 TransformWorldPointToScreenPoint(Vector3 worldPosition) {
    // Uses the parent canvas camera, so results are in that camera's screen space.
    return _parentCanvas.worldCamera.WorldToScreenPoint(worldPosition);
  }

  /// <summary>
  /// Room-targeting cards defer to the room validator's own list; everything else searches
  /// possibleTargets. Null is never a target.
  /// </summary>
  private bool IsCharacterPossibleTarget(CharacterState character) {
    if (character != null) {
      if (activeValidator is RoomTargetValidator roomTargetValidator) {
        return roomTargetValidator.IsCharacterPossibleTarget(character);
      }
      else {
        for (int i = 0; i < possibleTargets.Count; i++) {
          if (possibleTargets[i].GetParamCharacterState() == character) {
            return true;
          }
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Returns the first hovered entry of type T. HashSet order is not defined, so with several
  /// matches any one of them may be returned.
  /// </summary>
  protected bool IsHoveringComponent<T>(out T component) where T : class, IGameUISubComponent {
    if (hoveredUIComponents != null && hoveredUIComponents.Count > 0) {
      foreach (var hoveredItem in hoveredUIComponents) {
        if (hoveredItem is T hoveredComponent) {
          component = hoveredComponent;
          return true;
        }
      }
    }

    component = null;
    return false;
  }

  /// <summary>
  /// Null when there is no room manager, no room is selected (-1), or there are no rooms.
  /// </summary>
  protected RoomState GetSelectedRoom()
  {
    if(roomManager == null)
    {
      return null;
    }
    return roomManager.GetSelectedRoom() == -1 || roomManager.GetNumRooms() == 0
      ? null
      : roomManager.GetRoom(roomManager.GetSelectedRoom());
  }

  public Canvas GetParentCanvas() { return _parentCanvas; }

  /// <summary>
  /// A teleport uses the casting character's size, or 0 when there is no caster; other cards use
  /// their own size.
  /// </summary>
  private int GetCharacterSize(CardState cardState) {
    return cardState.IsTeleportCard() ? (GetCurrentAbilityCharacterState()?.GetSize() ?? 0) : cardState.GetSize(); 
  }
  
  // OVERRIDES
  protected virtual void OnPointerEnterSpecific(RoomState enteredRoom, CardUI enteredCardUI, SpawnPointUI enteredSpawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment) {}

  /// <summary>
  /// Called last in OnPointerExit, after the shared reset.
  /// </summary>
  protected virtual void OnPointerExitSpecific(RoomState room, CardUI cardUI, SpawnPointUI spawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment, bool targetlessOutOfHand) {}

  protected virtual void OnPlayingCardRemoveSpecific(int cardIndex) {}

  protected virtual void OnPlayingCardBeginSpecific(bool doesControlCard) {}

  protected virtual void OnPlayingCardEndSpecific(bool doesControlCard) {}

  protected virtual void OnRoomChangedSpecific() {}

  protected virtual void OnRoomMotionEnd_CardBhv_ShowCharacterTooltips(SpawnPointUI hoveredSpawnPointUI) {}

  protected virtual void HandleCombatPhaseSignal_CardBhv_ExitViewCharactersMode() {}

  protected virtual void OnInputModeChanged_CardBhv_ExitViewCharacters() {}

  protected virtual void PlayCard_CardBhv_DropCardBackDown() {}

  protected virtual void HandleBattleSelect_CardBhv_UnFocusCard() {}

  protected virtual void FocusCardInternal_CardBhv_NavSelect(int cardIndex) {}

  protected virtual void SetupTargetingCursor_AbilityBhv_SetTargetingSplineActive() {}

  protected virtual void UnSelectCardInternal_AbilityBhv_ClearRoomHighlights() {}

  /// <summary>
  /// Returns true when the ability subclass played the card during HandleSubmit.
  /// </summary>
  protected virtual bool HandleSubmit_AbilityBhv_PlayCard() {
    return false;
  }

  /// <summary>
  /// The base class has no unit ability, so every availability check in CanSelectCard and PlayCard
  /// passes.
  /// </summary>
  protected virtual CharacterState.UnitAbilityAvailability GetCurrentAbilityAvailability() {
    return CharacterState.UnitAbilityAvailability.NoAbility;
  }

  /// <summary>
  /// Base value null means no ability character, so placement uses the selected room and card data.
  /// </summary>
  protected virtual CharacterState GetCurrentAbilityCharacterState() {
    return null;
  }

  protected virtual RoomState GetCurrentAbilityRoomState() {
    return null;
  }

  /// <summary>
  /// Called before spline anchors are captured and each spline frame, so an ability card can be
  /// placed first.
  /// </summary>
  protected virtual void SetAbilityCardPosition() {}
  protected virtual bool CanViewRoomTooltips() { return false; }
  protected virtual void SelectTower() {}
  protected virtual void FocusOnTower() {}
  protected virtual void FocusOnRoomTooltips() {}
  protected virtual void FocusOnRoomAttachment() {}
  protected virtual void OnUnitAbilityChangedSpecific(CharacterState characterStateAbilityChanged) {}
  protected virtual void OnCharacterAddedSpecific(CharacterState character, CardState fromCard)   {}
  protected virtual void OnCharacterRemovedSpecific(CharacterState character)   {}
  protected virtual void OnCharacterSpawnPointChangedSpecific(CharacterState character, SpawnPoint prev, SpawnPoint current) {}
  /// <summary>
  /// Lets UnSelectCard unselect during a unit ability even when the state is not Selected.
  /// </summary>
  protected virtual bool IsPlayingUnitAbility() { return false; }
  
  /// <summary>
  /// Controls whether SetSpineSelectionStyle highlights the whole target set.
  /// </summary>
  protected virtual bool IsHighlightPossibleTargetsEnabled() { return true; }

  // ICharacterNotifications IMPLEMENTATION

  public IEnumerator CharacterAdded(CharacterState character, CardState fromCard) {
    // An iterator body runs only when the caller starts enumerating it, so OnCharacterAdded
    // happens on the first MoveNext, not at the call.
    OnCharacterAdded(character, fromCard);
    yield break;
  }

  /// <summary>
  /// Like CharacterAdded, the body runs on the first MoveNext. The used spawn point is not passed
  /// on.
  /// </summary>
  public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint) {
    OnCharacterRemoved(character);
    yield break;
  }

  /// <summary>
  /// No-op notification.
  /// </summary>
  public IEnumerator NoMoreHeroes() {
    yield break;
  }

  /// <summary>
  /// No-op notification.
  /// </summary>
  public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect) { }

  /// <summary>
  /// Reused by OnCharacterAdded, which clears it before each debug message.
  /// </summary>
  private readonly StringBuilder debugStringBuilder = new StringBuilder();
}
