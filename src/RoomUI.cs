/*
 * Keeps track of which train room is selected and updates the room UI around it. Selection changes
 * come from scroll controls, clicks, hovering (through a delay timer polled in Update), the scroll
 * wheel and coroutine callers, and all of them end in InnerSetSelectedRoom. That method notifies
 * listeners and relics, plays a throttled sound, moves any spawn-placement preview to the new room
 * and refreshes the scroll buttons. Service references arrive through DepInjector callbacks, and
 * most methods use them without null checks. Two camera flags, set by one-shot signal listeners,
 * gate both the SetSelectedRoom wait and the camera-motion-complete signal. A set of destroyed
 * room indices suppresses the per-room displays.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Registered as a provider in Start so other components can map it, and it maps its own services
/// as a client through NewProviderAvailable and ProviderRemoved.
/// </summary>
public sealed class RoomUI : MonoBehaviour, IProvider, IClient
{
    /// <summary>
    /// Expiry durations for the hover-selection timer, picked in SetDelayedSelectedRoom by its
    /// useFastExpiration flag.
    /// </summary>
    private const float SecRoomScrollDelayInitial = 1.0f;
    private const float SecRoomScrollDelayFast = 1.0f;
    private const float SecRoomScrollDelayTimeBetween = 0f;

    [SerializeField]
    private AllGameData allGameData;
    [SerializeField]
    private RoomTargetingUI currentRoomUI;
    [SerializeField]
    private RoomCapacityUI roomCapacityUI;
    [SerializeField]
    private RoomCorruptionUI roomCorruptionUI;
    [SerializeField]
    private GameObject spawnPointIndicator;
    [SerializeField]
    private CanvasGroup scrollUpButton;
    [SerializeField]
    private CanvasGroup scrollDownButton;
    [SerializeField]
    private BidirectionalButtonHint scrollButtonHint;

    [SerializeField]
    [Space]
    [VfxAtLoc(VfxAtLoc.LocAttr.Room, false, false)]
    private VfxAtLoc capicityChangedVFX;
    [SerializeField]
    private float capacityChangedDuration;
    [SerializeField, FormerlySerializedAs("capicityChangedPipsVFX")]
    private ParticleSystem capacityChangedPipsPositiveVFX;
    [SerializeField]
    private ParticleSystem capacityChangedPipsNegativeVFX;
    /// <summary>
    /// Settled-camera threshold: the scroll fraction toward a neighbouring room's camera anchor
    /// must exceed this (0.2 means 20% of the way) before the selection switches rooms.
    /// </summary>
    [SerializeField]
    private float scrollThresholdSectionPct = .2f; 
    /// <summary>
    /// Used twice in HandleScrollWheel: divided by 2.94 to scale raw wheel input, and as the base
    /// of the accumulated threshold while the camera is still moving.
    /// </summary>
    [SerializeField]
    private float scrollHigherThresholdSectionPct = .5f;
    /// <summary>
    /// Multiplies how far scroll sensitivity is below 1, widening the moving-camera threshold for
    /// low sensitivities.
    /// </summary>
    [SerializeField]
    private float scrollHigherThresholdFactor = 100f;
    [SerializeField]
    private RoomManager roomManager;
    [SerializeField]
    private CameraControls gameCamera;
    [SerializeField]
    private TooltipContainer tooltipContainer;
    /// <summary>
    /// Each entry's Result gets RoomSelectionChanged with the old index, the new index and the
    /// selection mode.
    /// </summary>
    [SerializeField]
    private IRoomSelectionNotificationsContainer[] roomSelectionNotifications;
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string bossTargetedRoomTooltipKey;
    /// <summary>
    /// Only the first entry is ever filled and shown; HideTrainRoomAttachmentDisplay deactivates
    /// every entry.
    /// </summary>
    [SerializeField]
    private List<TrainRoomAttachmentDisplay> trainRoomAttachmentDisplays;

    private SoundManager soundManager;
    private HandUI _handUI;
    private CombatManager combatManager;
    private PreferencesManager preferencesManager;
    private SaveManager saveManager;
    private GameVFXManager vfxManager;
    private Camera gameCameraComponent;
    /// <summary>
    /// Set from outside through SetRoomCount and used as the exclusive upper bound for scroll and
    /// click selection.
    /// </summary>
    private int roomCount;
    private int selectedRoom;
    /// <summary>
    /// The room that notifications were last sent for; InnerSetSelectedRoom only acts when
    /// selectedRoom differs from it.
    /// </summary>
    private int prevSelectedRoom;
    private const float TOOLTIP_DELAY = 0.6f;
    private Tween tooltipDelayTween;
    /// <summary>
    /// Pending hover target, or -1 for none; committed by Update once _selectionDelay expires.
    /// </summary>
    private int _roomDelayedSelection = -1;
    /// <summary>
    /// Room index under the pointer, or -1; PointerExit clears it, so the pending hover selection
    /// is cancelled instead of applied.
    /// </summary>
    private int _roomCurrentHovered = -1;
    /// <summary>
    /// Runs on real time, so the hover delay is not affected by time scaling.
    /// </summary>
    private ExpirationTimer _selectionDelay = new ExpirationTimer(useRealTime: true, 0);
    private Vector3 _currentRoomPos;
    private Bounds _currentRoomBounds;
    /// <summary>
    /// Indices of destroyed rooms; capacity, corruption and attachment displays are skipped for
    /// these.
    /// </summary>
    private HashSet<int> _destroyedRooms = new HashSet<int>();
    /// <summary>
    /// Phases in which CenterCharacters may run when it is called neither from the end of room
    /// combat nor as a forced recenter.
    /// </summary>
    private static readonly List<CombatManager.Phase> ValidPhasesForCenteringCharacters = new List<CombatManager.Phase> { CombatManager.Phase.MonsterTurn, CombatManager.Phase.MonsterTurnQueueClear };
    private bool corruptionEnabled;
    /// <summary>
    /// Wheel input gathered while the camera travels between rooms; OnSettlingOnRoom is the only
    /// place that clears it.
    /// </summary>
    private float _scrollAmountWhileMoving;
    private bool cameraLookingAtRoom;
    private bool scrollEnabled = true;
    /// <summary>
    /// Time.time before which the room-scroll sound stays silent.
    /// </summary>
    private float _lastRoomScrollSoundAllowedTime = float.MinValue;
    /// <summary>
    /// Set by SetSelectedRoom and cleared only through ResetSelectedRoomCalled, so callers can tell
    /// whether a selection was requested in between.
    /// </summary>
    public bool SetSelectedRoomCalled { get; private set; }
    /// <summary>
    /// Highest valid room index, e.g. 3 when roomCount is 4, and -1 before SetRoomCount is called.
    /// </summary>
    public int engineRoomIndex => roomCount - 1;

    private void Start()
    {
        DepInjector.AddProvider(this);
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
        currentRoomUI.HideAllHighlights();
        InitializeRoomUIDisplays();
        // combatManager may not be mapped yet; RefreshScrollButtons treats that as "not a player
        // action phase" and hides both buttons.
        RefreshScrollButtons();
        HideTrainRoomAttachmentDisplay();
    }

    private void Update()
    {
        // On expiry the hover target is committed only if the mouse is still targeting over a room
        // and navigation input is not active. After a commit the timer stays on, so the next frame
        // finds _roomDelayedSelection at -1, takes the else branch and turns the timer off.
        if (_selectionDelay.IsTimerOn() && _selectionDelay.IsTimerExpired())
        {
            if (_handUI.IsSelectingTargetWithMouse() && _roomCurrentHovered != -1 && _roomDelayedSelection != -1
                && !InputManager.Inst.currentInputModeUsesNavigation)
            {
                InnerSetSelectedRoom(_roomDelayedSelection, true);
                _roomDelayedSelection = -1;
            }
            else
            {
                CancelDelayedSelectedRoom();
            }
        }

        // Each frame, keeps the targeting UI at the selected room, 2.5 higher and 2.6 lower on z,
        // minus the shared room offset.
        if (currentRoomUI != null && currentRoomUI.gameObject.activeInHierarchy)
        {
            roomManager.GetRoomPosition(selectedRoom, ref _currentRoomPos);
            _currentRoomPos.y += 2.5f;
            _currentRoomPos.z += -2.6f;
            currentRoomUI.transform.position = _currentRoomPos - RoomState.ROOM_POSITION_OFFSET;
        }
    }

    /// <summary>
    /// Unregisters, detaches signal listeners and kills running tweens, so no callback reaches this
    /// component after destruction.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<RoomUI>(this);
        roomCapacityUI?.KillPipsTween();
        roomCorruptionUI?.KillPipsTween();

        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);

        scrollUpButton.DOKill();
        scrollDownButton.DOKill();
        tooltipDelayTween?.Kill();

        roomManager = null;
        roomSelectionNotifications = null;
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider<SoundManager>(newProvider, ref soundManager);
        DepInjector.MapProvider<HandUI>(newProvider, ref _handUI);
        DepInjector.MapProvider<PreferencesManager>(newProvider, ref preferencesManager);
        DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager);
        DepInjector.MapProvider<GameVFXManager>(newProvider, ref vfxManager);
        // The listener is removed before it is added, so announcing the same CombatManager again
        // does not register the handler twice.
        if (DepInjector.MapProvider<CombatManager>(newProvider, ref combatManager))
        {
            combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
            combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
        }
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {

    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider<PreferencesManager>(removeProvider, ref preferencesManager);
        DepInjector.UnmapProvider<GameVFXManager>(removeProvider, ref vfxManager);
        DepInjector.UnmapProvider<SoundManager>(removeProvider, ref soundManager);
        DepInjector.UnmapProvider<HandUI>(removeProvider, ref _handUI);
        DepInjector.UnmapProvider<SaveManager>(removeProvider, ref saveManager);
        DepInjector.UnmapProvider<CombatManager>(removeProvider, ref combatManager);
    }

    /// <summary>
    /// Runs on every combat phase change: room displays are shown only in player action phases and
    /// hidden otherwise, and the scroll buttons follow the same rule.
    /// </summary>
    private void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        if (combatManager.IsPlayerActionPhase())
        {
            TryShowRoomUIDisplay();
        }
        else
        {
            roomCapacityUI.Hide();
            roomCorruptionUI.Hide();
            HideTrainRoomAttachmentDisplay();
        }
        RefreshScrollButtons();
    }

    public CameraControls GameCamera => gameCamera;

    void HideTrainRoomAttachmentDisplay()
    {
        foreach (var display in trainRoomAttachmentDisplays)
        {
            display.gameObject.SetActive(false);
        }
    }

    TrainRoomAttachmentDisplay GetTrainRoomAttachmentDisplay()
    {
        return trainRoomAttachmentDisplays[0];
    }

    public void SetRoomCount(int setRoomCount)
    {
        roomCount = setRoomCount;
    }

    public int GetSelectedRoom()
    {
        return selectedRoom;
    }

    /// <summary>
    /// Resets both indices to room 0 without sending notifications or refreshing the UI.
    /// </summary>
    public void ClearSelectedRoom()
    {
        prevSelectedRoom = 0;
        selectedRoom = 0;
    }

    public RoomTargetingUI GetTargetingUI()
    {
        return currentRoomUI;
    }

    /// <summary>
    /// Resolves the room a UI element belongs to, either directly or through a spawn point's parent
    /// room; returns null when neither applies.
    /// </summary>
    private RoomState GetRoomStateFromGameUIComponent(IGameUIComponent triggeredUI)
    {
        RoomState roomState = null;
        if (triggeredUI != null)
        {
            roomState = triggeredUI.GetUISubComponent<RoomState>();
            if (roomState == null)
            {
                SpawnPointUI spawnPointUi = triggeredUI.GetUISubComponent<SpawnPointUI>();
                if (spawnPointUi != null)
                {
                    roomState = spawnPointUi.GetParentRoom();
                }
            }
        }
        
        return roomState;
    }

    /// <summary>
    /// Two switches run in turn: the first maps the triggered control to a neighbour index, the
    /// second handles wheel, hover and click input. Any resulting index is range-checked at the
    /// end, so ScrollDown on room 0 gives -1 and ScrollUp on the last room gives roomCount, and
    /// both are dropped.
    /// </summary>
    public void ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        int setSelectedRoom = -1;
        if (IsScrollingAllowed())
        {
            switch (triggeredMappingID)
            {
                case InputManager.Controls.ScrollUp:
                    setSelectedRoom = selectedRoom + 1;
                    break;
                case InputManager.Controls.ScrollDown:
                    setSelectedRoom = selectedRoom - 1;
                    break;
            }
        }

        switch (mapping.GetID())
        {
            case (uint)InputManager.Controls.ScrollWheel when IsScrollingAllowed():
                {
                    HandleScrollWheel(mapping.data.GetPos().y);
                    break;
                }
            case (uint)InputManager.Controls.PointerEnter:
                {
                    if (triggeredUI != null)
                    {
                        RoomState triggeredRoom = GetRoomStateFromGameUIComponent(triggeredUI);
                        if (triggeredRoom != null && _handUI.IsSelectingTargetWithMouse())
                        {
                            _roomCurrentHovered = roomManager.IndexOfRoom(triggeredRoom);
                            // Fast expiration is requested when the hovered index is above the
                            // RoomManager's current selection.
                            SetDelayedSelectedRoom(_roomCurrentHovered, (_roomCurrentHovered > roomManager.GetSelectedRoom()));
                        }
                    }
                    break;
                }
            case (uint)InputManager.Controls.PointerExit:
                {
                    if (triggeredUI != null)
                    {
                        RoomState triggeredRoom = GetRoomStateFromGameUIComponent(triggeredUI);
                        if (triggeredRoom != null)
                        {
                            _roomCurrentHovered = -1;
                        }
                    }
                    break;
                }
            case (uint)InputManager.Controls.Clicked:
                {
                    // Clicks are ignored while a card is focused or selected, so a targeting click
                    // does not also change rooms.
                    if (triggeredUI != null && !_handUI.GetSelectionBehaviour().IsCardFocusedOrSelected() && IsScrollingAllowed())
                    {
                        var roomState = triggeredUI.GetUISubComponent<RoomState>();
                        if (roomState == null)
                        {
                            var spawnPoint = triggeredUI.GetUISubComponent<SpawnPointUI>();
                            if (spawnPoint != null)
                            {
                                roomState = spawnPoint.GetParentRoom();
                            }
                        }

                        if (roomState != null)
                        {
                            setSelectedRoom = roomManager.IndexOfRoom(roomState);
                        }
                    }
                    break;
                }
        }

        if (setSelectedRoom > -1 && setSelectedRoom < roomCount)
        {
            InnerSetSelectedRoom(setSelectedRoom, true);
        }
    }

    public void DisableScrolling()
    {
        scrollEnabled = false;
    }

    public void EnableScrolling()
    {
        scrollEnabled = true;
    }

    private bool IsScrollingAllowed()
    {
        return scrollEnabled && !GameStateManager.IsFtueSequenceActive;
    }

    /// <summary>
    /// Moves one room in direction dir and ignores moves past either end; e.g. room 2 with dir +1
    /// and roomCount 3 does nothing.
    /// </summary>
    private void SetSelectedRoomInDir(int dir)
    {
        var newRoomIndex = selectedRoom + dir;
        if (newRoomIndex >= 0 && newRoomIndex < roomCount)
        {
            InnerSetSelectedRoom(newRoomIndex, true);
        }
    }

    /// <summary>
    /// Does nothing for a destroyed selected room or outside player action phases. Corruption is
    /// shown when it is enabled or the deck has a charged echo effect, unless the caller turns it
    /// off.
    /// </summary>
    public void TryShowRoomUIDisplay(bool animate = true, bool showRoomCorruption = true, bool showRoomClassSpecificUI = true)
    {
        if (_destroyedRooms.Contains(selectedRoom))
        {
            return;
        }
        
        if (combatManager.IsPlayerActionPhase())
        {
            roomCapacityUI.Show(roomManager.GetRoom(selectedRoom), animate);

            if ((corruptionEnabled || saveManager.GetDeckHasChargedEchoCardEffect()) && showRoomCorruption)
            {
                roomCorruptionUI.Show(roomManager.GetRoom(selectedRoom), animate);
            }

            if (showRoomClassSpecificUI)
            {
                UpdateTrainRoomAttachmentDisplay(roomManager.GetRoom(selectedRoom));
            }
        }
    }

    /// <summary>
    /// Shows only the first attachment found on the room, together with any previewed attachment;
    /// the display is activated only if that leaves an icon set. The pooled list is returned when
    /// the using block ends.
    /// </summary>
    public void UpdateTrainRoomAttachmentDisplay(RoomState selectedRoomState)
    {
        if (_destroyedRooms.Contains(selectedRoomState.GetRoomIndex()))
        {
            return;
        }
        
        var display = GetTrainRoomAttachmentDisplay();
        using (GenericPools.GetList<TrainRoomAttachmentState>(out var attachments))
        {
            selectedRoomState.TryGetTrainRoomAttachments(selectedRoomState.Attachments, false, attachments);
            var currentAttachment = attachments.Count > 0 ? attachments[0] : null;
            display.Set(currentAttachment, saveManager);
            var previewAttachment = selectedRoomState.CurrentlyPreviewedAttachment;
            display.SetPreview(previewAttachment);

            display.gameObject.SetActive(display.HasIconSet);
            
            RefreshTrainRoomAttachmentDisplay(selectedRoomState);
        }
    }

    public void RefreshTrainRoomAttachmentDisplay(RoomState selectedRoomState)
    {
        if (selectedRoomState == null)
        {
            return;
        }
        
        if (_destroyedRooms.Contains(selectedRoomState.GetRoomIndex()))
        {
            return;
        }
        
        var display = GetTrainRoomAttachmentDisplay();
        display.RefreshDisplay();
    }

    public void UpdateTrainRoomAttachmentVFX(RoomState roomState, CardUpgradeData upgradeData, bool add)
    {
        roomState.UpdateTrainRoomAttachmentVFX(vfxManager, upgradeData, add);
    }

    /// <summary>
    /// Skips destroyed rooms, preview mode and empty effects. Otherwise it selects the room and
    /// waits for the camera (through SetSelectedRoom), plays the effect, then waits the active
    /// timing's CharacterTriggerPreFire.
    /// </summary>
    public IEnumerator ShowRoomAttachmentTriggeredVFX(RoomState room, VfxAtLoc triggeredVfx)
    {
        if (_destroyedRooms.Contains(room.GetRoomIndex()))
        {
            yield break;
        }

        if (saveManager.PreviewMode)
        {
            yield break;
        }

        if (triggeredVfx == null || triggeredVfx.IsEmpty())
        {
            yield break;
        }

        yield return SetSelectedRoom(room.GetRoomIndex());
        room.ShowRoomAttachmentTriggeredVFX(vfxManager, triggeredVfx);

        yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().CharacterTriggerPreFire);
    }

    private void InitializeRoomUIDisplays()
    {
        roomCapacityUI.SetRoomUI(this, saveManager);
        roomCorruptionUI.SetRoomUI(this, saveManager);
    }

    /// <summary>
    /// showScrollUp means a lower index exists and showScrollDown a higher one, both only in player
    /// action phases. When the bidirectional hint can show the available directions, the separate
    /// buttons stay hidden.
    /// </summary>
    private void RefreshScrollButtons()
    {
        bool isPlayerActionPhase = combatManager != null && combatManager.IsPlayerActionPhase();
        bool showScrollUp = isPlayerActionPhase && selectedRoom > 0;
        bool showScrollDown = isPlayerActionPhase && selectedRoom < engineRoomIndex;
        scrollButtonHint.RefreshMappings();
        bool showBidirectionalHint = scrollButtonHint.EnableDirections(showScrollDown, showScrollUp);
        ToggleScrollButton(scrollDownButton, showScrollUp && !showBidirectionalHint);
        ToggleScrollButton(scrollUpButton, showScrollDown && !showBidirectionalHint);
    }

    /// <summary>
    /// Kills any running fade first so quick toggles don't stack tweens; showing fades in over 0.2
    /// s, hiding is instant, and interactable follows the flag.
    /// </summary>
    void ToggleScrollButton(CanvasGroup scrollButton, bool show)
    {
        scrollButton.DOKill();
        if (show)
        {
            scrollButton.DOFade(1.0f, 0.2f).SetEase(Ease.InQuad);
        }
        else
        {
            scrollButton.alpha = 0;
        }
        scrollButton.interactable = show;
    }

    public bool cameraReachedAtRoom { get; private set; }

    public void ResetSelectedRoomCalled()
    {
        SetSelectedRoomCalled = false;
    }

    /// <summary>
    /// Ignored in preview mode and for invalid indices. If the room changes, it waits until both
    /// camera flags are true; those flags are set by the one-shot listeners registered in
    /// OnSettlingOnRoom. SelectedRoomFromUserInput is cleared afterwards in every non-early-exit
    /// path.
    /// </summary>
    public IEnumerator SetSelectedRoom(int setSelectedRoom, bool fromPlayerInput = false)
    {
        if (saveManager.PreviewMode)
        {
            yield break;
        }

        if (!roomManager.IsValidRoomIndex(setSelectedRoom))
        {
            yield break;
        }
        
        selectedRoom = setSelectedRoom;
        SetSelectedRoomCalled = true;
        if (prevSelectedRoom != selectedRoom)
        {
            InnerSetSelectedRoom(setSelectedRoom, fromPlayerInput);

            yield return new WaitUntil(() => cameraReachedAtRoom && cameraLookingAtRoom == true);
        }

        saveManager.SelectedRoomFromUserInput = false;
    }

    /// <summary>
    /// Everything below happens only when the index differs from prevSelectedRoom. Notifications
    /// are sent before prevSelectedRoom is updated, so listeners receive the old index.
    /// </summary>
    private void InnerSetSelectedRoom(int setSelectedRoom, bool fromPlayerInput = false)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        selectedRoom = setSelectedRoom;
        if (prevSelectedRoom != selectedRoom)
        {
            saveManager.SelectedRoomFromUserInput = fromPlayerInput;
            SendSelectionNotifications(prevSelectedRoom, selectedRoom, fromPlayerInput ? RoomState.SelectionMode.Player : RoomState.SelectionMode.Normal);

            prevSelectedRoom = selectedRoom;
            if (fromPlayerInput)
            {
                // Throttles the sound to one every 0.1 s: a scroll at t=5.00 plays and blocks
                // until 5.10, one at 5.05 is silent, and one at 5.11 plays.
                if (Time.time > _lastRoomScrollSoundAllowedTime)
                {
                    soundManager.PlaySfx("UI_RoomScroll", AudioSfxPriority.Normal);
                    _lastRoomScrollSoundAllowedTime = Time.time + 0.1f;
                }
            }

            // Reset previewed spawn points if one was previewed
            bool spawnPointWasVisible = false;
            int characterSize = 0;
            // Hides spawn-placement previews on every room and reopens them on the new room. If
            // several rooms were previewing, the character size of the last one found is used.
            for (int i = 0; i < roomManager.GetNumRooms(); i++)
            {
                RoomState state = roomManager.GetRoom(i);
                if (state.GetSpawnPlacementPreviewsVisible())
                {
                    spawnPointWasVisible = true;
                    characterSize = state.GetPlacementPreviewsCharacterSize();
                    state.SetSpawnPlacementPreviewsCharacterVisible(false);
                    state.SetSpawnPlacementPreviewsVisible(false);
                    state.ResetSpawnPlacementPreviewsExclusiveVisibleIndex();
                }
            }

            if (spawnPointWasVisible)
            {
                roomManager.GetRoom(selectedRoom).SetSpawnPlacementPreviewsVisible(true, characterSize);
            }
            
            RefreshScrollButtons();
        }
    }

    /// <summary>
    /// Disabled when the RoomDragScroll preference is off, though a missing PreferencesManager lets
    /// it proceed. Re-hovering the same target changes nothing, and hovering the current room
    /// cancels. The duration is set only while the timer is off, so moving between rooms during a
    /// countdown just changes the target.
    /// </summary>
    public void SetDelayedSelectedRoom(int setSelectedRoom, bool useFastExpiration)
    {
        if (preferencesManager != null && !preferencesManager.RoomDragScroll)
        {
            return;
        }
        
        if (setSelectedRoom == _roomDelayedSelection)
        {
            return;
        }

        if (setSelectedRoom == selectedRoom)
        {
            CancelDelayedSelectedRoom();
            return;
        }

        if (!_selectionDelay.IsTimerOn())
        {
            _selectionDelay.SetExpireDuration(useFastExpiration ? SecRoomScrollDelayInitial : SecRoomScrollDelayFast);
        }

        _roomDelayedSelection = setSelectedRoom;
    }

    public void CancelDelayedSelectedRoom()
    {
        _selectionDelay.SetTimerOff();
        _roomDelayedSelection = -1;
    }

    /// <summary>
    /// Re-sends notifications for the current pair of indices in Normal mode; after
    /// InnerSetSelectedRoom these two indices are equal.
    /// </summary>
    public void ReselectedCurrentRoom()
    {
        SendSelectionNotifications(prevSelectedRoom, selectedRoom, RoomState.SelectionMode.Normal);
    }

    /// <summary>
    /// Sets both indices so the next InnerSetSelectedRoom call for this room sends no
    /// notifications.
    /// </summary>
    public void InitializeSelectedRoom(int setSelectedRoom)
    {
        prevSelectedRoom = setSelectedRoom;
        selectedRoom = setSelectedRoom;
    }

    /// <summary>
    /// Listeners are notified first, then the relic manager applies room-change effects with the
    /// same arguments.
    /// </summary>
    private void SendSelectionNotifications(int prevSelected, int newSelected, RoomState.SelectionMode mode)
    {
        RelicManager relicManager = AllGameManagers.Instance.GetRelicManager();
        
        for (int a = 0; a < roomSelectionNotifications.Length; a++)
        {
            roomSelectionNotifications[a].Result.RoomSelectionChanged(prevSelected, newSelected, mode);
        }

        relicManager.ApplyRoomChangedRelicEffects(prevSelected, newSelected, mode);
    }

    /// <summary>
    /// Called when we are moving to a new room.
    /// </summary>
    public void OnSettlingOnRoom(RoomState.SelectionMode mode, RoomState roomState)
    {
        // Fires the begin signal, re-shows room displays without animation and resets the wheel
        // accumulator and both camera flags. It then registers one-shot listeners, so the complete
        // signal fires once both camera events have arrived, in either order.
        _onCameraMotionBeginSignal.Dispatch();

        roomCapacityUI.Hide();
        roomCorruptionUI.Hide();
        HideTrainRoomAttachmentDisplay();
        TryShowRoomUIDisplay(animate: false);
        _scrollAmountWhileMoving = 0f;

        cameraReachedAtRoom = false;
        cameraLookingAtRoom = false;
        CoreSignals.CameraArrivedAtDestination.AddOnce(delegate {
            cameraReachedAtRoom = true;
            OnSettledOnRoom(mode);
        });
        CoreSignals.CameraLookingAtDestinationDirection.AddOnce(delegate
        {
            cameraLookingAtRoom = true;
            OnSettledOnRoom(mode);
        });
        UpdateTrainRoomAttachmentDisplay(roomState);
    }

    /// <summary>
    /// Called by both camera listeners; only the second call finds both flags set and dispatches
    /// completion.
    /// </summary>
    void OnSettledOnRoom(RoomState.SelectionMode mode)
    {
        if (cameraLookingAtRoom && cameraReachedAtRoom)
        {
            _onCameraMotionCompleteSignal.Dispatch();
        }
    }

    public void OnRoomAdded()
    {
        ReselectedCurrentRoom();
    }

    public void OnSpawnPointChanged()
    {
        TryShowRoomUIDisplay(animate: true, showRoomCorruption: false, showRoomClassSpecificUI: false);
    }

    public void OnCharacterSizeChanged()
    {
        OnSpawnPointChanged();
    }

    /// <summary>
    /// Plays the change effect on the selected room; pips play only when requested, by the sign of
    /// amount, and not at all for zero. Finishes within its first step.
    /// </summary>
    public IEnumerator OnRoomCapacityChanged(int amount, bool showPipsEffect)
    {
        roomManager.GetRoom(selectedRoom)?.ShowEffectVFX(vfxManager, capicityChangedVFX, Team.Type.None);

        if (showPipsEffect && amount != 0)
        {
            if (amount > 0)
            {
                capacityChangedPipsPositiveVFX.OrNull()?.Play();
            }
            else
            {
                capacityChangedPipsNegativeVFX.OrNull()?.Play();
            }
        }

        TryShowRoomUIDisplay();
        yield break;
    }

    public void SetCorruptionEnabled(bool setEnabled)
    {
        corruptionEnabled = setEnabled;
    }

    /// <summary>
    /// Refreshes room displays, then the icons of every monster in the given room.
    /// </summary>
    public void OnRoomCorruptionChanged(RoomState forRoomState)
    {
        TryShowRoomUIDisplay();
        List<CharacterState> tempChars = new List<CharacterState>();
        forRoomState.AddCharactersToList(tempChars, Team.Type.Monsters);
        foreach (var monster in tempChars)
        {
            monster.GetCharacterUI().RefreshIcons(monster);
        }
    }

    private void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        RefreshScrollButtons();
    }
    public void HideSpawnPointIndicator()
    {
        spawnPointIndicator.SetActive(false);
    }

    public void ShowSpawnPointIndicator(Vector3 position)
    {
        spawnPointIndicator.transform.position = position;
        spawnPointIndicator.SetActive(true);
    }

    public IEnumerator CenterCharactersAfterRoomCombatDone(RoomState room)
    {
        yield return CenterCharacters(room, skipDelay: true, fromEndOfRoomCombat: true);
    }

    /// <summary>
    /// In undo mode the delay is always skipped. Unless forceRecenter is set, it needs a running
    /// combat and either fromEndOfRoomCombat or a monster-turn phase. It then waits for each
    /// monster to finish moving or be gone, and runs the trigger queue.
    /// </summary>
    public IEnumerator CenterCharacters(RoomState room, bool skipDelay = false, bool fromEndOfRoomCombat = false, bool forceRecenter = false)
    {
        if (saveManager.IsInUndoMode)
        {
            skipDelay = true;
        }

        if (room == null)
        {
            yield break;
        }

        // If this is a deliberate recenter, allow it to resolve on any phase
        // Otherwise, centering should only occur at the end of the room combat turn.
        if (!forceRecenter)
        {
            if (!combatManager.GetIsRunningCombat())
            {
                yield break;
            }
            if (!fromEndOfRoomCombat && !ValidPhasesForCenteringCharacters.Contains(combatManager.GetCombatPhase()))
            {
                yield break;
            }
        }
        
        if (!skipDelay)
        {
            float delay = allGameData.GetBalanceData().GetAnimationTimingData().characterDeathShiftDelay;
            yield return CoreUtil.WaitForSecondsOrBreak(delay);
        }

        if (_handUI.GetSelectionBehaviour() != null)
        {
            _handUI.GetSelectionBehaviour().OnCharactersRemoved(room);
        }
        
        using (GenericPools.GetList<CharacterState>(out var allCharacters))
        {
            room.AddCharactersToList(allCharacters, Team.Type.Monsters);
            foreach (CharacterState movingUnit in allCharacters)
            {
                // Pawns might already be killed/moved somewhere else, let them resolve
                yield return new WaitUntil(() =>
                {
                    return movingUnit == null || movingUnit.IsDead || movingUnit.IsDestroyed || movingUnit.IsMovementDone;
                });
            }

            if (combatManager != null)
            {
                yield return combatManager.RunTriggerQueue();
            }
        }
    }

    /// <summary>
    /// Reused on every wheel event: entry 0 is the neighbour with the lower index, entry 1 the
    /// neighbour with the higher index.
    /// </summary>
    private ScrollPoint[] scrollPoints = { new ScrollPoint(), new ScrollPoint() };
    private ScrollPoint scrollPointCur = new ScrollPoint();

    public Signal _onCameraMotionBeginSignal = new Signal();
    public Signal _onCameraMotionCompleteSignal = new Signal();

    /// <summary>
    /// A camera target relative to the current anchor's start position: unit direction, distance,
    /// and how far the camera has moved toward it as a fraction.
    /// </summary>
    public class ScrollPoint
    {
        public int index = -1;
        public bool exists;
        public Vector3 pos;
        public Vector3 dirTo;
        public float distTo;
        public float pct;

        /// <summary>
        /// With a null room or anchor, exists is false and pos keeps its earlier value, so later
        /// methods check exists before using it.
        /// </summary>
        public void SetRoom(RoomState roomState, int index)
        {
            CameraAnchor anchor = roomState?.GetCameraAnchor();
            this.index = index;
            exists = anchor != null;
            if (exists)
            {
                SetPos(anchor.GetInitialPosition());
            }
        }

        public void SetPos(Vector3 position)
        {
            exists = true;
            pos = position;
        }

        /// <summary>
        /// Stores a unit direction and its length from posFrom to this point.
        /// </summary>
        public void SetDirFrom(Vector3 posFrom)
        {
            if (exists)
            {
                dirTo = pos - posFrom;
                distTo = dirTo.magnitude;
                dirTo /= distTo;
            }
        }

        /// <summary>
        /// Projects the current camera offset onto this point's direction as a fraction of its
        /// distance; with a neighbour 10 away and the camera moved 2 toward it, pct is 0.2. For
        /// index 0 the sign flips, so negative values mean movement toward the lower neighbour.
        /// </summary>
        public void SetPct(ScrollPoint scrollPointOn)
        {
            if (exists)
            {
                pct = Vector3.Dot(scrollPointOn.dirTo * scrollPointOn.distTo, dirTo) / distTo;
                if (index == 0)
                {
                    pct *= -1;
                }
            }
        }
    }

    /// <summary>
    /// Two modes. While the camera travels, input is accumulated against a wider threshold. Once it
    /// has arrived, the camera anchor is nudged toward a neighbour and the room switches when the
    /// nudge passes scrollThresholdSectionPct.
    /// </summary>
    private void HandleScrollWheel(float scrollDeltaInput)
    {
        float scrollThresholdDeltaPct = scrollHigherThresholdSectionPct / 2.94f;
        float scrollDelta = scrollDeltaInput * scrollThresholdDeltaPct * InputManager.ScrollSensitivity;

        if (!cameraReachedAtRoom)
        {
            _scrollAmountWhileMoving += scrollDelta;

            // The threshold widens for sensitivity below 1: with the defaults, sensitivity 1 gives
            // 0.5 and sensitivity 0.9 gives 0.5 × (1 + 0.1 × 100) = 5.5.
            float scrollExtraLeniancyFactor = 1.0f + Mathf.Max(0, 1f - InputManager.ScrollSensitivity) * scrollHigherThresholdFactor;
            float scrollHigherThreshold = scrollHigherThresholdSectionPct * scrollExtraLeniancyFactor;

            if (Mathf.Abs(_scrollAmountWhileMoving) > scrollHigherThreshold)
            {
                SetSelectedRoomInDir(_scrollAmountWhileMoving > 0f ? 1 : -1);
            }
            return;
        }
        
        CameraAnchor ca = roomManager.GetRoom(selectedRoom).GetCameraAnchor();
        scrollPoints[0].SetRoom(selectedRoom - 1 >= 0 ? roomManager.GetRoom(selectedRoom - 1) : null, 0);
        scrollPoints[1].SetRoom(selectedRoom + 1 < roomCount ? roomManager.GetRoom(selectedRoom + 1) : null, 1);

        Vector3 posStart = ca.GetInitialPosition();

        scrollPointCur.SetPos(ca.transform.position);
        scrollPointCur.SetDirFrom(posStart);
        scrollPoints[0].SetDirFrom(posStart);
        scrollPoints[1].SetDirFrom(posStart);
        scrollPoints[0].SetPct(scrollPointCur);
        scrollPoints[1].SetPct(scrollPointCur);

        // Picks the neighbour the camera is already displaced toward. If there is none, it starts
        // from zero toward the higher neighbour, else the lower one. A lone room has no neighbour,
        // so the method logs and returns.
        int indexUse = -1;
        if (scrollPoints[0].exists && scrollPoints[0].pct < 0f)
        {
            indexUse = 0;
        }
        else if (scrollPoints[1].exists && scrollPoints[1].pct > 0f)
        {
            indexUse = 1;
        } else if (scrollPoints[1].exists)
        {
            indexUse = 1;
            scrollPoints[1].pct = 0f;
        }
        else if (scrollPoints[0].exists)
        {
            indexUse = 0;
            scrollPoints[0].pct = 0f;
        }
        else
        {
            Log.Error(LogGroups.Engine, "RoomUI.HandleScrollWheel: Failed to find a valid scroll point.");
            return;
        }

        // A scroll toward a side with no neighbour is clamped to zero, so the camera can't drift
        // past the first or last room.
        float pctThisScroll = scrollPoints[indexUse].pct + scrollDelta;

        if (pctThisScroll > 0f && !scrollPoints[1].exists)
        {
            pctThisScroll = 0f;
        }
        if (pctThisScroll < 0f && !scrollPoints[0].exists)
        {
            pctThisScroll = 0f;
        }

        // E.g. threshold 0.2: current 0.1 plus delta 0.15 gives 0.25 and selects the next room,
        // while 0.05 only moves the anchor 5% of the way toward it.
        if (Mathf.Abs(pctThisScroll) > scrollThresholdSectionPct)
        {
            SetSelectedRoomInDir(pctThisScroll > 0f ? 1 : -1);
        }
        else
        {
            // Lower-neighbour fractions are negative, so they are negated back to a positive
            // distance along that neighbour's direction.
            indexUse = pctThisScroll < 0f || !scrollPoints[1].exists ? 0 : 1;
            if (indexUse == 0)
            {
                pctThisScroll *= -1;
            }
            ca.transform.position = posStart + scrollPoints[indexUse].dirTo * scrollPoints[indexUse].distTo * pctThisScroll;
        }
    }

    public RoomCapacityUI GetRoomCapacityUI()
    {
        return roomCapacityUI;
    }

    public RoomCorruptionUI GetRoomCorruptionUI()
    {
        return roomCorruptionUI;
    }

    /// <summary>
    /// The set makes repeated marks harmless. Only when the changed room is the selected one is the
    /// attachment display hidden or rebuilt.
    /// </summary>
    public void SetRoomIsDestroyed(bool setIsDestroyed, RoomState roomState)
    {
        var roomIndex = roomState.GetRoomIndex();
        if (setIsDestroyed)
        {
            _destroyedRooms.Add(roomIndex);
        }
        else
        {
            _destroyedRooms.Remove(roomIndex);
        }

        if (roomIndex == selectedRoom)
        {
            if (_destroyedRooms.Contains(roomIndex))
            {
                HideTrainRoomAttachmentDisplay();
            }
            else
            {
                UpdateTrainRoomAttachmentDisplay(roomState);
            }
        }
    }

    public void ForceHideUnitLimitTextElement()
    {
        roomCapacityUI.ForceHideUnitLimitTextElement();
    }
}
