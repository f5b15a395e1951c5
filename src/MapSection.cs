/*
 * Runs one section of the run map. It fills its left, right and shared node slots from the run
 * state, then keeps their frozen look, branch highlight, track highlight and node states in step
 * with the current game sequence. Awake wires the child obstacle sorter and the page turn zones.
 * Initialize must run next, because it stores the managers that almost every other method reads
 * and subscribes to the branch choice UI and pyre HP signals. Input arrives through
 * ApplyInputAsActiveSection for the section's own nodes and branch choice, or
 * ApplyInputAsNextSection for the previous battle node. The highlightedBranch field is the shared
 * state: hovering, page turn zones and the branch choice UI change it, and RefreshNodes, the track
 * highlight and the darkener fade in Update read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using PathCreation;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;
using static SaveData;

public sealed class MapSection : MonoBehaviour, INavigationLayer
{
    /// <summary>
    /// Alpha 1 shows the section as frozen. SetFrozen sets it at once, and AnimateUnfreezeSection
    /// fades it to 0; only this overlay's fade fires the unfreeze callback.
    /// </summary>
    [SerializeField]
    private CanvasGroup snowOverlay;

    /// <summary>
    /// Second frozen layer that is optional; each use checks it first, and its fade runs alongside
    /// the snow overlay without a callback.
    /// </summary>
    [SerializeField]
    private CanvasGroup snowVfxOverlay;

    [SerializeField]
    private RunResultsMarker runResultsMarker;

    [SerializeField]
    private TrackHighlightFX trackHighlight;

    /// <summary>
    /// Indexed by the branch's integer value: RefreshTrackHighlight uses (int)highlightedBranch,
    /// and GetTrainPath clamps out-of-range indexes.
    /// </summary>
    [SerializeField]
    private List<PathCreator> trainPaths;

    /// <summary>
    /// Pointer-style branch choice. Their pageTurnSignal is connected to HandleBranchChoice in
    /// Awake and disconnected in OnDestroy, and they are disabled while the navigation-mode branch
    /// choice UI is shown.
    /// </summary>
    [SerializeField]
    private List<PageTurnZone> branchChoiceZones;

    [SerializeField]
    private BranchChoiceUI branchChoiceUI;

    /// <summary>
    /// In Awake each child here is either moved under its node's OverridePlacement or handed to the
    /// obstacle sorter as an extra obstacle.
    /// </summary>
    [SerializeField]
    private Transform additionalObstaclesRoot;

    [SerializeField]
    private MapBattleNodeUI previousBattleNode;

    /// <summary>
    /// When assigned, NextBattleNode returns this and ignores any value stored through its setter.
    /// </summary>
    [SerializeField]
    private MapBattleNodeUI nextBattleNodeOverride;

    /// <summary>
    /// Fixed pools of node slots. SetUpNodesOnBranch fills each pool in order and clears every slot
    /// past the number of data entries.
    /// </summary>
    [SerializeField]
    private List<MapNodeUI> leftMapNodes;

    [SerializeField]
    private List<MapNodeUI> rightMapNodes;

    [SerializeField]
    private List<MapNodeUI> sharedMapNodes;

    [SerializeField]
    private List<MapNodeUI> pactMapNodes;

    /// <summary>
    /// Activated by WakeUpAllUnfrozenVisuals, either in Initialize for sections already reached or
    /// when the section thaws.
    /// </summary>
    [SerializeField]
    private List<GameObject> particleSystemObjectsToWakeOnUnfreeze;

    [SerializeField]
    private RectTransform sectionLabel;

    /// <summary>
    /// Enabled only while this section is focused; see SetFocused.
    /// </summary>
    [SerializeField]
    private TooltipProviderComponent sectionLabelTooltipProvider;

    /// <summary>
    /// Faded in Update. The left darkener rises when the right branch is highlighted, and the right
    /// darkener rises when the left branch is highlighted.
    /// </summary>
    [SerializeField]
    private CanvasGroup selectionDarkenerLeft;

    [SerializeField]
    private CanvasGroup selectionDarkenerRight;

    /// <summary>
    /// Alpha change per second for both darkeners; at 5, a fade across the whole 0 to 1 range takes
    /// 0.2 seconds.
    /// </summary>
    [SerializeField]
    private float selectionFadeSpeed = 5f;

    /// <summary>
    /// UpdateBranchSelectionIndicators sets whether this is active, and Update reads that active
    /// flag to decide whether the darkeners should show.
    /// </summary>
    [SerializeField]
    private CanvasGroup selectionIndicator;

    /// <summary>
    /// Read from the RectTransform once in Awake, so later size changes are not picked up.
    /// </summary>
    public float Height { get; private set; }

    public float ScrollPosition { get; set; }

    /// <summary>
    /// Set by the caller. While true, RefreshNodes tells nodes that the branch choice UI is not
    /// showing.
    /// </summary>
    public bool Scrolling { get; set; }

    public MapBattleNodeUI NextBattleNode
    {
        get
        {
            // In some cases we might want to overide the next battle node with another map battle node in a section.
            // For example, the Merchant Prince Boss battle.
            if (nextBattleNodeOverride != null)
                return nextBattleNodeOverride;

            return nextBattleNode;
        }
        // Writes the field even when an override is assigned, so the stored value is only returned
        // while nextBattleNodeOverride is null.
        set
        {
            nextBattleNode = value;
        }
    }

    public MapBattleNodeUI PreviousBattleNode
    {
        get
        {
            return previousBattleNode;
        }
    }

    // There are some cases where the Previous Battle Node isn't the only node to show the scenario on.
    // Currently it's only used in P7 for the Merchant Prince boss battle node.
    public MapBattleNodeUI PreviousBattleNodeAlternate { get; set; }

    public MapBattleNodeUI NextBattleNodeOverride
    {
        get
        {
            return nextBattleNodeOverride;
        }
    }

    /// <summary>
    /// Inside this class it is only cleared, after a node is triggered through Submit.
    /// </summary>
    public IGameUIComponent PreviouslySelectedUI { get; set; }

    /// <summary>
    /// Dispatched by ChooseBranch with a real branch only, because NoBranch returns early.
    /// </summary>
    public Signal<MapScreen.BranchSelection> BranchChosenSignal { get; } = new();
    /// <summary>
    /// Handed to TryTriggerNode as a callback, so the triggered node decides when to dispatch it.
    /// </summary>
    public Signal NodeVisitedSignal { get; } = new();
    /// <summary>
    /// Runs before Initialize, so it uses only serialized references and child components and never
    /// saveManager.
    /// </summary>
    private void Awake()
    {
        Height = GetComponent<RectTransform>().rect.height;
        runResultsMarker.Clear();
        obstacleSorter = GetComponentInChildren<MapObstacleSorter>();

        if (obstacleSorter != null)
        {
            List<Transform> additionalChildren = new List<Transform>();
            // ToList takes a snapshot first, because SetParent removes a child from
            // additionalObstaclesRoot while the loop is still walking its children.
            foreach (Transform child in additionalObstaclesRoot.Cast<Transform>().ToList())
            {
                // A child carrying a MapNodeUI with an OverridePlacement is moved there and kept
                // out of the sorter; every other child is sorted as an extra obstacle.
                Transform desiredRoot = child.GetComponent<MapNodeUI>()?.OverridePlacement;
                if (desiredRoot != null)
                    child.SetParent(desiredRoot);
                else
                    additionalChildren.Add(child);
            }
            obstacleSorter.Initialize(additionalChildren);
        }

        foreach (PageTurnZone zone in branchChoiceZones)
        {
            zone.pageTurnSignal.AddListener(HandleBranchChoice);
        }
    }

    private void OnDestroy()
    {
        // Stops running fades so DOTween does not keep animating overlays of a destroyed section.
        snowOverlay.DOKill();
        snowVfxOverlay?.DOKill();

        foreach (PageTurnZone zone in branchChoiceZones)
        {
            zone.pageTurnSignal.RemoveListener(HandleBranchChoice);
        }

        // saveManager stays null if Initialize never ran, and then no pyre listener was ever
        // added.
        if (saveManager != null)
        {
            saveManager.pyreHPChangedSignal.RemoveListener(OnPyreHeartHpChanged);
        }
    }

    /// <summary>
    /// Holds only the slots that received data, keyed by branch; shared and pact slots both go
    /// under NoBranch. It stays empty when SetUpNodes is skipped in Initialize.
    /// </summary>
    private readonly Dictionary<MapScreen.BranchSelection, List<MapNodeUI>> mapNodesByBranch =
        new Dictionary<MapScreen.BranchSelection, List<MapNodeUI>>();

    private const int MaxRewardsPerBranch = 4;

    private Camera mapCamera;

    private SaveManager saveManager;
    private ScreenManager screenManager;
    private AllGameManagers allGameManagers;

    /// <summary>
    /// Invoked by ActivateBattleNode after the battle node is activated and its replay entry is
    /// recorded.
    /// </summary>
    private Action triggerBattleCallback;
    private MapBattleNodeUI nextBattleNode;

    /// <summary>
    /// Starts at NoBranch and changes only through HighlightBranch.
    /// </summary>
    private MapScreen.BranchSelection highlightedBranch = MapScreen.BranchSelection.NoBranch;

    /// <summary>
    /// The distance this section represents. It is compared with the current distance throughout to
    /// decide whether this section is the active one.
    /// </summary>
    private int mapDistance;

    private MapObstacleSorter obstacleSorter;
    /// <summary>
    /// Consumed by TryTriggerPendingNode, which clears it after a successful trigger; SetUpNodes
    /// also resets it.
    /// </summary>
    private MapNodeUI pendingTriggeredNode;
    /// <summary>
    /// Starts true, so the first ToggleBranchChoiceUI(false) counts as a change and refreshes the
    /// UI.
    /// </summary>
    private bool branchChoiceEnabled = true;
    /// <summary>
    /// Stored by RefreshPreviousBattleNode. When false, submitting the previous battle node asks
    /// for confirmation before the battle starts.
    /// </summary>
    private bool hasVisitedAllNodesInPreviousSection;
    private bool isFocusedSection;

    /// <summary>
    /// Must be called once before any method that reads saveManager or screenManager. The
    /// nextMapSection argument links this section's obstacle sorter to the next section's sorter.
    /// </summary>
    public void Initialize(
        int mapDistance, Camera camera, AllGameManagers allGameManagers, Action triggerBattleCallback, MapSection nextMapSection)
    {
        this.mapDistance = mapDistance;
        this.mapCamera = camera;
        this.allGameManagers = allGameManagers;
        saveManager = allGameManagers.GetSaveManager();
        screenManager = allGameManagers.GetScreenManager();
        this.triggerBattleCallback = triggerBattleCallback;

        // Nodes are built only for distances inside the run, excluding the true final boss. For
        // example, with a length of 8, distances 0 to 7 get nodes and a section at distance 8
        // keeps an empty node map.
        if (saveManager.GetRunLengthWithoutTrueFinalBoss() > mapDistance)
        {
            SetUpNodes();
        }

        // Sections already reached start with their particle objects on; later sections wait for
        // AnimateUnfreezeSection.
        if (mapDistance <= saveManager.GetCurrentDistance())
        {
            WakeUpAllUnfrozenVisuals();
        }

        if (branchChoiceUI)
        {
            branchChoiceUI.BranchHighlightedSignal.AddListener(HighlightBranch);
            branchChoiceUI.BranchChosenSignal.AddListener(ChooseBranch);
        }

        if (nextMapSection != null && obstacleSorter != null)
        {
            obstacleSorter.InitNextSectionSorter(nextMapSection.obstacleSorter);
        }

        // Any pyre HP change re-runs RefreshNodes with the current distance, not with this
        // section's own distance.
        saveManager.pyreHPChangedSignal.AddListener(OnPyreHeartHpChanged);

        // The section label is hidden for region runs.
        sectionLabel.gameObject.SetActive(saveManager.GetRunType() != RunType.RegionRun);
        UpdateBranchSelectionIndicators();
    }

    /// <summary>
    /// Switching between pointer and navigation input swaps between the branch choice UI and the
    /// page turn zones, but only while branch choice is enabled.
    /// </summary>
    public void OnInputModeChanged(InputDeviceType newDeviceID, InputDeviceType previousDeviceID)
    {
        if (branchChoiceEnabled)
        {
            RefreshBranchChoiceUI();
        }
    }

    /// <summary>
    /// Acts only on a real change, so calling it again with the same value skips the refresh.
    /// </summary>
    public void ToggleBranchChoiceUI(bool enable)
    {
        if (branchChoiceEnabled != enable)
        {
            branchChoiceEnabled = enable;
            RefreshBranchChoiceUI();
            UpdateBranchSelectionIndicators();
        }
    }

    /// <summary>
    /// The branch choice UI and the page turn zones never run together. In navigation mode the UI
    /// shows and the zones are disabled; otherwise the UI hides and the zones follow
    /// branchChoiceEnabled.
    /// </summary>
    private void RefreshBranchChoiceUI()
    {
        bool inNavMode = branchChoiceEnabled && branchChoiceUI && InputManager.Inst.currentInputModeUsesNavigation;
        if (inNavMode)
        {
            // Branch choice animations play only while the map or the soul savior map screen is
            // navigatable.
            bool enableBranchChoiceAnimations = screenManager.GetScreenNavigatable(ScreenName.Map) || screenManager.GetScreenNavigatable(ScreenName.SoulSaviorMap);
            branchChoiceUI.Show(highlightedBranch, enableBranchChoiceAnimations);
        }
        else
        {
            branchChoiceUI.Hide();
        }

        foreach (PageTurnZone zone in branchChoiceZones)
        {
            zone.SetEnabled(branchChoiceEnabled && !inNavMode);
        }
    }

    /// <summary>
    /// The track highlight also depends on focus, so it is refreshed here as well.
    /// </summary>
    public void SetFocused(bool focused)
    {
        isFocusedSection = focused;
        RefreshTrackHighlight();

        // Keep tooltip updated with section focus so the previous region (which shouldn't be focused, no matter the state) doesn't show when you hover over the current region label
        sectionLabelTooltipProvider.enabled = focused;
    }

    /// <summary>
    /// Applies the same scenario to the previous battle node and, when one is set, to its
    /// alternate.
    /// </summary>
    public void SetScenario(ScenarioData scenario, bool complete = false)
    {
        previousBattleNode.SetScenario(scenario, complete);
        PreviousBattleNodeAlternate?.SetScenario(scenario, complete);
    }

    public void SetRunResults(ChallengeResultsData.BattleEndNames battleEndNames, int battleParticipantCount, bool isVictory)
    {
        // Participants without a named entry count as anonymous. With 4 participants and 3 named
        // players, anonymousCount is 1; Mathf.Max keeps it at 0 if there are more names than
        // participants.
        int anonymousCount = battleEndNames?.GetPlayers() != null ? Mathf.Max(battleParticipantCount - battleEndNames.GetPlayers().Count, 0) : 0;
        List<string> names = new List<string>();
        if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.RequireMultiplayerPlatformIndicator))
        {
            // Hide participant names when the platform requires a multiplayer indicator.
            anonymousCount = battleParticipantCount;
        }
        else if (battleEndNames?.GetPlayers().Count > 0)
        {
            // Names are only collected when the platform needs no multiplayer indicator; otherwise
            // the list stays empty and every participant is anonymous.
            foreach (ChallengeResultsData.BattleEndPlayer player in battleEndNames.GetPlayers())
            {
                names.Add(player.platformUserDisplayName);
            }
        }

        PreferencesManager preferencesManager = saveManager.GetPreferencesManager();
        // Streamer mode keeps the number of names but replaces each one with the same localized
        // placeholder, so the marker still shows one entry per named player.
        if (preferencesManager.StreamerModeEnabled)
        {
            string anonymousLocKey = "CharacterData_nameKey-9b70e1682adc70f9-820a10d9be65c1642a386039657dc7f6-v2".Localize();
            int namesCount = names.Count;
            names.Clear();
            for (int i = 0; i < namesCount; ++i)
            {
                names.Add(anonymousLocKey);
            }
        }

        runResultsMarker.SetNames(names, anonymousCount, isVictory);
    }

    /// <summary>
    /// Instant freeze or thaw: the overlays jump to full or zero alpha, and the nodes get a
    /// zero-length transition.
    /// </summary>
    public void SetFrozen(bool frozen)
    {
        if (snowOverlay)
        {
            snowOverlay.alpha = frozen ? 1 : 0;
        }

        if (snowVfxOverlay)
        {
            snowVfxOverlay.alpha = frozen ? 1 : 0;
        }

        foreach (List<MapNodeUI> nodes in mapNodesByBranch.Values)
        {
            foreach (MapNodeUI node in nodes)
            {
                node.SetFrozen(frozen, 0f);
            }
        }
    }

    /// <summary>
    /// The callback is attached to the snow overlay's fade, so it only runs when snowOverlay is
    /// assigned.
    /// </summary>
    public void AnimateUnfreezeSection(Action callback = null)
    {
        if (snowOverlay)
        {
            snowOverlay.alpha = 1f;
            float animationDuration = saveManager.GetBalanceData().GetAnimationTimingData().mapSectionIceFadeDuration;
            // The thaw sound is skipped for the last distance of the run. For example, with a run
            // length of 8 it plays for sections 0 to 6 but not for section 7.
            if (mapDistance < saveManager.GetRunLength() - 1)
                SoundManager.PlaySfxSignal.Dispatch("UI_WorldThaw");

            snowOverlay.DOFade(0, animationDuration).OnComplete(() => callback?.Invoke());
            WakeUpAllUnfrozenVisuals();
            // Nodes thaw over the same duration as the overlay fade, so both finish together.
            foreach (List<MapNodeUI> nodes in mapNodesByBranch.Values)
            {
                foreach (MapNodeUI node in nodes)
                {
                    node.SetFrozen(false, animationDuration);
                }
            }
        }

        if (snowVfxOverlay)
        {
            snowVfxOverlay.alpha = 1f;
            float animationDuration = saveManager.GetBalanceData().GetAnimationTimingData().mapSectionIceFadeDuration;
            snowVfxOverlay.DOFade(0, animationDuration);
        }
    }

    /// <summary>
    /// Both train methods do nothing when the section has no MapObstacleSorter child.
    /// </summary>
    public void AddTrain(MapTrain train)
    {
        obstacleSorter?.AddTrain(train.transform);
    }

    public void RemoveTrain(MapTrain train)
    {
        obstacleSorter?.RemoveTrain(train.transform);
    }

    /// <summary>
    /// Rebuilds mapNodesByBranch from the run state. Shared entries must be extracted before the
    /// branches are laid out, because extraction removes them from both branch lists.
    /// </summary>
    private void SetUpNodes()
    {
        RunState runState = saveManager.GetRunState();
        pendingTriggeredNode = null;
        mapNodesByBranch.Clear();

        var leftNodeData = GetMapNodeDataForBranch(mapDistance, MapScreen.BranchSelection.LeftBranch, saveManager);
        var rightNodeData = GetMapNodeDataForBranch(mapDistance, MapScreen.BranchSelection.RightBranch, saveManager);

        // For example, if the left branch holds merchant M and reward R and the right branch holds
        // event E and the same R, then R becomes shared, left keeps M and right keeps E.
        var sharedNodeData = ExtractSharedMapNodeData(leftNodeData, rightNodeData, sharedMapNodes.Count);

        var pactNodeData = ExtractPactMapNodeData(pactMapNodes.Count, leftNodeData, rightNodeData, sharedNodeData);

        SetUpNodesOnBranch(leftMapNodes, leftNodeData, MapScreen.BranchSelection.LeftBranch);
        SetUpNodesOnBranch(rightMapNodes, rightNodeData, MapScreen.BranchSelection.RightBranch);
        SetUpNodesOnBranch(sharedMapNodes, sharedNodeData, MapScreen.BranchSelection.NoBranch);
        // Pact slots register under NoBranch after the shared slots and are appended to the same
        // list.
        SetUpNodesOnBranch(pactMapNodes, pactNodeData, MapScreen.BranchSelection.NoBranch);
    }

    /// <summary>
    /// Static, so callers can query any distance without a section. It returns an empty list when
    /// the distance has no more branches than the branch's integer value.
    /// </summary>
    public static List<NodeDataAtLocation> GetMapNodeDataForBranch(int mapDistance, MapScreen.BranchSelection branchSelection, SaveManager saveManager)
    {
        RunState runState = saveManager.GetRunState();
        var nodeData = new List<NodeDataAtLocation>();

        if ((int)branchSelection < runState.GetNumBranchesAtDistance(mapDistance))
        {
            // Kinds are added in this order: merchants, events, then rewards. Each location index
            // restarts at 0 for each kind, so a merchant and an event can carry the same location.
            AddNodeDatasWithLocation(nodeData, runState.MerchantsAtDistance(mapDistance, (int)branchSelection), mapDistance, (int)branchSelection);
            AddNodeDatasWithLocation(nodeData, runState.EventsAtDistance(mapDistance, (int)branchSelection), mapDistance, (int)branchSelection);

            List<RewardNodeData> rewardNodes = runState.RewardsAtDistance(mapDistance, (int)branchSelection);
            // Reward data gets the save manager before it is wrapped with its location.
            foreach (RewardNodeData data in rewardNodes)
                data.SetSaveManager(saveManager);

            AddNodeDatasWithLocation(nodeData, rewardNodes, mapDistance, (int)branchSelection);
        }

        return nodeData;
    }

    /// <summary>
    /// The location index is the position within mapNodeDatas, not within intoList.
    /// </summary>
    private static void AddNodeDatasWithLocation<T>(List<NodeDataAtLocation> intoList, List<T> mapNodeDatas, int distance, int branch) where T : MapNodeData
    {
        for (int i = 0; i < mapNodeDatas.Count; ++i)
        {
            intoList.Add(new NodeDataAtLocation
            {
                data = mapNodeDatas[i],
                location = new RewardState.Location(distance, branch, i),
            });
        }
    }

    /// <summary>
    /// Finds data objects that appear on both branches, compared by reference. It moves them out of
    /// both input lists and returns them with the left entry's location, stopping once
    /// numSharedNodes matches are found.
    /// </summary>
    public static List<NodeDataAtLocation> ExtractSharedMapNodeData(List<NodeDataAtLocation> leftNodeData, List<NodeDataAtLocation> rightNodeData, int numSharedNodes)
    {
        List<NodeDataAtLocation> intersection = new List<NodeDataAtLocation>(numSharedNodes);
        int nodesAdded = 0;
        // Both lists are walked from the end, so RemoveAt does not shift entries that are still to
        // be visited. For example, left [A,B,C] and right [D,B] with one shared slot give [B],
        // leaving left [A,C] and right [D].
        for (int leftIndex = leftNodeData.Count - 1; leftIndex >= 0; leftIndex--)
        {
            NodeDataAtLocation leftData = leftNodeData[leftIndex];
            for (int rightIndex = rightNodeData.Count - 1; rightIndex >= 0; rightIndex--)
            {
                NodeDataAtLocation rightData = rightNodeData[rightIndex];
                if (leftData.data == rightData.data)
                {
                    intersection.Add(leftData);
                    leftNodeData.RemoveAt(leftIndex);
                    rightNodeData.RemoveAt(rightIndex);
                    nodesAdded++;

                    if (nodesAdded >= numSharedNodes)
                        return intersection;
                }
            }
        }
        return intersection;
    }

    public static List<NodeDataAtLocation> ExtractPactMapNodeData(int numPactNodes, params List<NodeDataAtLocation>[] listOfNodes)
    {
        List<NodeDataAtLocation> pactNodes = new List<NodeDataAtLocation>(numPactNodes);
        
        return pactNodes;
    }

    /// <summary>
    /// Does nothing before Initialize, while saveManager is still null.
    /// </summary>
    public void RefreshNodes(int currentActiveDistance)
    {
        if (saveManager == null)
            return;

        GameSequence gameSequence = saveManager.GetGameSequence();

        bool isActiveDistance = currentActiveDistance == mapDistance;
        // A section is active only at the current distance, and only while the player has arrived
        // or is leaving a battle.
        bool isActiveSection = isActiveDistance && (gameSequence == GameSequence.DestinationReached || gameSequence == GameSequence.LeavingBattle);

        // Branch choice stays on only at the active distance while leaving battle. Every other
        // case turns it off; nothing here turns it back on.
        if (!isActiveDistance || gameSequence != GameSequence.LeavingBattle)
            ToggleBranchChoiceUI(false);

        MapScreen.BranchSelection playerBranch = (MapScreen.BranchSelection)saveManager.GetCurrentBranch();

        foreach (MapScreen.BranchSelection branch in mapNodesByBranch.Keys)
        {
            MapNodeUI.BranchState branchState = MapNodeUI.BranchState.NONE;
            // At the active distance while leaving battle with the left branch highlighted, left
            // nodes become Highlighted, right nodes Unhighlighted and NoBranch nodes Shared. Nodes
            // at any other distance get NONE.
            if (isActiveDistance)
            {
                if (branch == MapScreen.BranchSelection.NoBranch)
                {
                    branchState = MapNodeUI.BranchState.Shared;
                }
                else if (gameSequence == GameSequence.DestinationReached)
                {
                    // After arriving, only the branch the player is on can be used, and the other
                    // branch is unchosen.
                    branchState = playerBranch == branch ? MapNodeUI.BranchState.Available : MapNodeUI.BranchState.Unchosen;
                }
                else if (highlightedBranch != MapScreen.BranchSelection.NoBranch)
                {
                    branchState = highlightedBranch == branch ? MapNodeUI.BranchState.Highlighted : MapNodeUI.BranchState.Unhighlighted;
                }
                else
                {
                    branchState = MapNodeUI.BranchState.Available;
                }
            }

            foreach (MapNodeUI node in mapNodesByBranch[branch])
            {
                node.RefreshState(new MapNodeUI.RefreshStateData
                {
                    saveManager = saveManager,
                    inActiveSection = isActiveSection,
                    inFocusedSection = isFocusedSection,
                    highlightedBranch = highlightedBranch,
                    branchState = branchState,
                    showingBranchChoiceUI = !Scrolling && highlightedBranch != MapScreen.BranchSelection.NoBranch && ShouldBranchSelectionIndicatorsShow()
                }, saveManager);
            }
        }

        RefreshTrackHighlight();
    }

    /// <summary>
    /// Highlights the highlighted branch's train path only while leaving battle at the current
    /// distance on the focused section; HasIndex rejects branch values that have no path.
    /// </summary>
    private void RefreshTrackHighlight()
    {
        bool isSelectingNextBranch = saveManager.GetGameSequence() == GameSequence.LeavingBattle;
        bool isActiveDistance = saveManager.GetCurrentDistance() == mapDistance;

        int showingTrackIndex = (int)highlightedBranch;

        if (isSelectingNextBranch && isActiveDistance && isFocusedSection && trainPaths.HasIndex(showingTrackIndex))
            trackHighlight.HighlightPath(trainPaths[showingTrackIndex]);
        else
            trackHighlight.UnhighlightPath();
    }

    public void RefreshPreviousBattleNode(int currentActiveDistance, bool hasVisitedAllNodesInPreviousSection)
    {
        this.hasVisitedAllNodesInPreviousSection = hasVisitedAllNodesInPreviousSection;
        // True when the current distance is the one just below this section and the player has
        // arrived there.
        bool justBeatBossBattle = currentActiveDistance == (mapDistance - 1) && saveManager.GetGameSequence() == GameSequence.DestinationReached;
        bool isNextBattleMarkerAbove = currentActiveDistance < mapDistance;

        // Example: for a section at distance 3 with current distance 2 after arrival, the first
        // flag is true only if every node in the previous section was visited, and the second is
        // true because 2 is below 3.
        previousBattleNode.SetState(justBeatBossBattle && hasVisitedAllNodesInPreviousSection, isNextBattleMarkerAbove);
        PreviousBattleNodeAlternate?.SetState(justBeatBossBattle && hasVisitedAllNodesInPreviousSection, isNextBattleMarkerAbove);
    }

    public void DisableNodeInteraction()
    {
        foreach (List<MapNodeUI> nodes in mapNodesByBranch.Values)
        {
            foreach (MapNodeUI node in nodes)
            {
                node.DisableInteractionWithoutChangingState();
            }
        }
    }

    public void DisablePreviousBattleNodeInteraction()
    {
        previousBattleNode.DisableInteractionWithoutChangingState();
        PreviousBattleNodeAlternate?.DisableInteractionWithoutChangingState();
    }

    /// <summary>
    /// Out-of-range indexes are logged and clamped. With 2 paths, index 5 returns path 1 and index
    /// -1 returns path 0.
    /// </summary>
    public PathCreator GetTrainPath(int index)
    {
        if (!CoreUtil.INRANGE(index, 0, trainPaths.Count - 1))
        {
            Log.Error(LogGroups.Engine, $"{this} has no train path defined for index {index}");
            index = Mathf.Clamp(index, 0, trainPaths.Count - 1);
        }

        return trainPaths[index];
    }
    /// <summary>
    /// Reports the chosen branch name together with the sorted node names on both branches.
    /// </summary>
    public void AnalyticsTrackMapChoice(MapScreen.BranchSelection branch)
    {
        Analytics.Track(new AnalyticsEvent.MapChoiceEvent(saveManager.GetCommonAnalyticsRunProperties())
        {
            // the branch we took this map choice to go to
            string1 = GetBranchNameFromIndex(branch),
            // map choice 1, push in ascending order
            stringArray1 = GetBranchMapChoices(MapScreen.BranchSelection.LeftBranch).ToArray(),
            // map choice 2, push in ascending order
            stringArray2 = GetBranchMapChoices(MapScreen.BranchSelection.RightBranch).ToArray(),
        });
    }
    /// <summary>
    /// Returns an empty list unless the dictionary has more entries than the branch's integer
    /// value. Sorting makes the result independent of slot order.
    /// </summary>
    private List<string> GetBranchMapChoices(MapScreen.BranchSelection branch)
    {
        List<string> branchMapChoices = new List<string>();
        if (mapNodesByBranch.Count > (int)branch)
        {
            for (int i = 0; i < mapNodesByBranch[branch].Count; ++i)
            {
                branchMapChoices.Add(mapNodesByBranch[branch][i].GetMapNodeDataName());
            }
        }
        branchMapChoices.Sort(); // push in ascending order
        return branchMapChoices;
    }
    /// <summary>
    /// NoBranch and any other value map to None.
    /// </summary>
    private string GetBranchNameFromIndex(MapScreen.BranchSelection branch)
    {
        switch (branch)
        {
            case MapScreen.BranchSelection.LeftBranch: return "Left";
            case MapScreen.BranchSelection.RightBranch: return "Right";
        }
        return "None";
    }

    /// <summary>
    /// Pairs slots with data by position. With 4 slots and 2 data entries, slots 0 and 1 are set
    /// and registered, and slots 2 and 3 are cleared; data beyond the slot count is dropped.
    /// </summary>
    private void SetUpNodesOnBranch(List<MapNodeUI> availableNodes, List<NodeDataAtLocation> datas, MapScreen.BranchSelection branch)
    {
        List<MapNodeUI> nodesUI;
        // An existing list for the branch is reused, which is how pact slots append after shared
        // slots under NoBranch.
        if (!mapNodesByBranch.TryGetValue(branch, out nodesUI))
        {
            nodesUI = new List<MapNodeUI>();
            mapNodesByBranch.Add(branch, nodesUI);
        }

        for (int i = 0; i < availableNodes.Count; ++i)
        {
            if (i < datas.Count)
            {
                availableNodes[i].Set(datas[i].data, datas[i].location, mapCamera, saveManager);
                nodesUI.Add(availableNodes[i]);
            }
            else
                availableNodes[i].Clear();
        }
    }

    /// <summary>
    /// Only the player's current branch and the shared list are checked, and an empty section
    /// returns true.
    /// </summary>
    public bool HasTouchedAllNodesOnBranch()
    {
        bool fullHealth = saveManager.GetTowerHP() == saveManager.GetMaxTowerHP();
        bool hasChampion = HasChampion(saveManager);

        foreach (var item in mapNodesByBranch)
        {
            if ((int)item.Key == saveManager.GetCurrentBranch() || item.Key == MapScreen.BranchSelection.NoBranch)
            {
                foreach (var node in item.Value)
                {
                    //NOTE: once we have additional skip conditions we'll need something better than an else if chain to handle them. (we can have a skip if either it's already visited and also full health)
                    MapNodeData.SkipCheckSettings skipCheck = node.GetData().GetSkipCheckSettings();
                    if (!skipCheck.HasFlag(MapNodeData.SkipCheckSettings.Always))
                    {
                        if (!fullHealth || !skipCheck.HasFlag(MapNodeData.SkipCheckSettings.IfFullHealth))
                        {
                            if (hasChampion || !skipCheck.HasFlag(MapNodeData.SkipCheckSettings.IfNoChampion))
                            {
                                if (node.ActiveAndUnvisited)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Handles input aimed at the previous battle node or its alternate after arrival. Only Submit
    /// returns true, so hover events still fall through to other handlers.
    /// </summary>
    public bool ApplyInputAsNextSection(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (saveManager.GetGameSequence() == GameSequence.DestinationReached && triggeredUI != null && mapping.IsNotHeld())
        {
            MapBattleNodeUI battleNode = triggeredUI.component.GetComponent<MapBattleNodeUI>();
            if (battleNode == previousBattleNode || (PreviousBattleNodeAlternate != null && battleNode == PreviousBattleNodeAlternate))
            {
                if (mapping.IsNotHeld())
                {
                    switch (triggeredMappingID)
                    {
                        case InputManager.Controls.PointerEnter:
                            battleNode.SetHovered(true);
                            break;
                        case InputManager.Controls.PointerExit:
                            battleNode.SetHovered(false);
                            break;
                        case InputManager.Controls.Submit:
                            Log.Info(LogGroups.Gameflow, "Triggered Map Battle Node");
                            // If some nodes of the previous section are unvisited, Submit opens a
                            // confirmation dialog. Only its first button starts the battle, and
                            // the second button is the default.
                            if (!hasVisitedAllNodesInPreviousSection)
                            {
                                SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                                screenManager.ShowDialog(new Dialog.Data
                                {
                                    content = "MapSection_FTUE_WarningBattle".Localize(),
                                    button1Text = "DialogConfirmation_Button1".Localize(),
                                    button2Text = "DialogConfirmation_Button2".Localize(),
                                    button2ControlMapping = InputManager.Controls.Close,
                                    hideButtonHints = true,
                                    callback1 = () =>
                                    {
                                        ActivateBattleNode(battleNode);
                                    },
                                    // Cancelling battle node dialogs often involves going back up through menus so we should start back at our destination
                                    defaultIsButton1 = false
                                });
                            }
                            else
                            {
                                ActivateBattleNode(battleNode);
                            }
                            
                            return true;
                    }
                }
            }
        }
        
        return false;
    }

    /// <summary>
    /// Order matters: the node is activated, a replay entry records this distance, then the battle
    /// callback runs.
    /// </summary>
    private void ActivateBattleNode(MapBattleNodeUI battleNode)
    {
        battleNode.Activate();
        allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryClickBattleNode(mapDistance));
        triggerBattleCallback?.Invoke();
    }
        
    /// <summary>
    /// Input is tried in this order: the branch choice UI when focused, then map nodes, then page
    /// turn zones. With no nodes set up, it returns false at once.
    /// </summary>
    public bool ApplyInputAsActiveSection(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, bool allowPathSelection)
    {
        if (mapNodesByBranch.Count == 0)
        {
            return false;
        }

        GameSequence gameSequence = saveManager.GetGameSequence();

        if (isFocusedSection && branchChoiceUI != null && branchChoiceUI.ApplyInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (triggeredUI != null && isFocusedSection)
        {
            MapNodeUI mapNodeUI = triggeredUI.component.GetComponent<MapNodeUI>();
            // Hover is updated for any triggered UI, so moving onto something that is not a map
            // node clears node hover.
            UpdateHoverNode(mapNodeUI, triggeredMappingID);

            if (mapNodeUI != null && mapping.IsNotHeld())
            {
                // A NoBranch entry exists whenever nodes were set up, because the shared and pact
                // pools register it even without data.
                bool isSharedNode = mapNodesByBranch[MapScreen.BranchSelection.NoBranch].Contains(mapNodeUI);
                switch (triggeredMappingID)
                {
                    case InputManager.Controls.PointerEnter:
                        // Hovering an activatable branch node highlights that branch. Hovering a
                        // shared node reapplies the current highlight, which still refreshes nodes
                        // while leaving battle.
                        if (mapNodeUI.CanActivate)
                        {
                            if (!isSharedNode && mapNodeUI.GetBranch() != MapScreen.BranchSelection.NoBranch)
                            {
                                HighlightBranch(mapNodeUI.GetBranch());
                            }
                            else
                            {
                                HighlightBranch(highlightedBranch);
                            }
                        }

                        break;
                    case InputManager.Controls.Submit:
                        // After arrival, Submit tries to trigger the node. Data that updates its
                        // icon immediately gets a temporary state instead of being marked visited.
                        if (gameSequence == GameSequence.DestinationReached && mapNodeUI.TryTriggerNode(this, saveManager, screenManager, allGameManagers.GetReplayManager(), NodeVisitedSignal.Dispatch))
                        {
                            var data = mapNodeUI.GetData();
                            if (data != null && data.GetUpdateMapIconImmediatelyOnClick())
                            {
                                mapNodeUI.SetTemporaryState(false, true);
                            }
                            else
                            {
                                mapNodeUI.SetVisited();
                            }

                            PreviouslySelectedUI = null;
                            return true;
                        }
                        else if (gameSequence == GameSequence.LeavingBattle && highlightedBranch != MapScreen.BranchSelection.NoBranch && allowPathSelection)
                        {
                            if (!isSharedNode && mapNodeUI.GetBranch() != MapScreen.BranchSelection.NoBranch && mapNodeUI.GetBranch() != highlightedBranch)
                            {
                                HighlightBranch(mapNodeUI.GetBranch());
                            }

                            ChooseBranch(highlightedBranch);

                            return true;
                        }

                        break;
                }
            }
        }

        if (branchChoiceEnabled && triggeredUI != null)
        {
            foreach (PageTurnZone zone in branchChoiceZones)
            {
                if (triggeredUI.IsGameUIComponent(zone))
                {
                    // Hovering a zone highlights its branch whether or not the zone then consumes
                    // the input.
                    if (triggeredMappingID == InputManager.Controls.PointerEnter)
                    {
                        MapScreen.BranchSelection branchSelection = MapScreen.BranchSelection.NoBranch;

                        switch (zone.direction)
                        {
                            case PageTurnZone.TurnDir.Left:
                                branchSelection = MapScreen.BranchSelection.LeftBranch;
                                break;
                            case PageTurnZone.TurnDir.Right:
                                branchSelection = MapScreen.BranchSelection.RightBranch;
                                break;
                        }

                        HighlightBranch(branchSelection);
                    }

                    if (zone.HandleInputMappingID(mapping, triggeredMappingID))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    private void UpdateHoverNode(MapNodeUI mapNodeUI, InputManager.Controls triggeredMappingID)
    {
        if (mapNodeUI == null)
        {
            HoverNode(null);
            return;
        }

        if (triggeredMappingID == InputManager.Controls.PointerEnter)
        {
            HoverNode(mapNodeUI);
        }
        else if (triggeredMappingID == InputManager.Controls.PointerExit)
        {
            HoverNode(null);
        }
    }

    /// <summary>
    /// Null clears hover on every node; otherwise only the given node is hovered.
    /// </summary>
    private void HoverNode(MapNodeUI mapNodeUI)
    {
        foreach (List<MapNodeUI> nodes in mapNodesByBranch.Values)
        {
            foreach (MapNodeUI node in nodes)
            {
                node.SetHovered(node == mapNodeUI);
            }
        }
    }

    /// <summary>
    /// Nodes are refreshed only while leaving battle, and the refresh uses the current distance
    /// rather than this section's own distance.
    /// </summary>
    private void HighlightBranch(MapScreen.BranchSelection branchIndex)
    {
        highlightedBranch = branchIndex;

        if (saveManager.GetGameSequence() == GameSequence.LeavingBattle)
            RefreshNodes(saveManager.GetCurrentDistance());

        UpdateBranchSelectionIndicators();
    }

    /// <summary>
    /// A page turn commits a branch straight away instead of only highlighting it.
    /// </summary>
    private void HandleBranchChoice(PageTurnZone.TurnDir dir)
    {
        switch (dir)
        {
            case PageTurnZone.TurnDir.Left:
                ChooseBranch(MapScreen.BranchSelection.LeftBranch);
                break;
            case PageTurnZone.TurnDir.Right:
                ChooseBranch(MapScreen.BranchSelection.RightBranch);
                break;
        }
    }

    private void ChooseBranch(MapScreen.BranchSelection branch)
    {
        // Ignore selecting No Branch
        if (branch == MapScreen.BranchSelection.NoBranch)
            return;

        BranchChosenSignal.Dispatch(branch);
        UpdateBranchSelectionIndicators();
    }

    /// <summary>
    /// Mirrors the Submit path in ApplyInputAsActiveSection, then clears the pending node so it
    /// cannot trigger twice.
    /// </summary>
    public bool TryTriggerPendingNode()
    {
        if (pendingTriggeredNode != null && pendingTriggeredNode.TryTriggerNode(this, saveManager, screenManager, allGameManagers.GetReplayManager(), NodeVisitedSignal.Dispatch))
        {
            var data = pendingTriggeredNode.GetData();
            if (data != null && data.GetUpdateMapIconImmediatelyOnClick())
            {
                pendingTriggeredNode.SetTemporaryState(false, true);
            }
            else
            {
                pendingTriggeredNode.SetVisited();
            }
            pendingTriggeredNode = null;
            return true;
        }
        return false;
    }

    /// <summary>
    /// True only for a pending node whose data cannot be collected directly from the map.
    /// </summary>
    public bool CanTriggerPendingNodeEarly()
    {
        return pendingTriggeredNode?.GetData() != null && !pendingTriggeredNode.GetData().CanCollectDirectlyFromMap();
    }

    private void WakeUpAllUnfrozenVisuals()
    {
        foreach (GameObject particleSystemObject in particleSystemObjectsToWakeOnUnfreeze)
        {
            particleSystemObject.SetActive(true);
        }
    }

    /// <summary>
    /// Enabling navigation also turns it off for the previous battle nodes and on for the next one;
    /// disabling only affects selectables under this transform.
    /// </summary>
    public void SetLayerNavigatable(bool navigatable)
    {
        InputManager.ToggleSelectableNavigation(transform, navigatable);

        if (navigatable)
        {
            PreviousBattleNode?.ToggleNavigation(false);
            PreviousBattleNodeAlternate?.ToggleNavigation(false);
            NextBattleNode?.ToggleNavigation(true);
        }
    }

    /// <summary>
    /// Fallback order: the player's branch, then the shared nodes, then an activatable merchant on
    /// the branch, then the next battle node. Off the active section the left branch is searched
    /// and visited nodes are allowed.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable()
    {
        if (branchChoiceUI.Active)
        {
            return branchChoiceUI.GetDefaultGameUISelectable();
        }

        bool activeSection = saveManager.GetCurrentDistance() == mapDistance;
        MapScreen.BranchSelection branch = MapScreen.BranchSelection.LeftBranch;
        if (activeSection)
        {
            branch = (MapScreen.BranchSelection)saveManager.GetCurrentBranch();
        }

        // * First prioritize the branch we're currently on
        // * Second prioritize the shared node on the current distance, it should be the most direct path forward (note: there is some deeper nuance picking the right no branch node, and what happens if the first shared is locked)
        // HACK - we use the fallback node to ensure the slot machine prize image will be selected if you landed on it.
        GameUISelectableButton candidate = 
            (GetNextAvailableNode(branch, activeSection)
         ?? GetNextAvailableNode(MapScreen.BranchSelection.NoBranch, activeSection)
         ?? GetActiveMerchantNode(branch))?.button
         ?? NextBattleNode?.button;

        return candidate;
    }
    /// <summary>
    /// Picks the candidate with the lowest world y position. With unvisitedOnly, inactive or
    /// visited nodes are skipped first.
    /// </summary>
    private MapNodeUI GetNextAvailableNode(MapScreen.BranchSelection branch, bool unvisitedOnly)
    {
        IEnumerable<MapNodeUI> candidates = mapNodesByBranch.GetValueOrDefault(branch);
        if (candidates == null || candidates.IsNullOrEmpty()) return null;

        if (unvisitedOnly) candidates = candidates.Where(n => n.ActiveAndUnvisited);
        candidates = candidates.OrderBy(n => n.transform.position.y);

        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// Returns the first activatable merchant in list order, whether or not it has been visited.
    /// </summary>
    private MapNodeUI GetActiveMerchantNode(MapScreen.BranchSelection branch)
    {
        IEnumerable<MapNodeUI> candidates = mapNodesByBranch.GetValueOrDefault(branch);
        if (candidates == null) return null;

        candidates = candidates.Where(n => n.CanActivate && n.IsMerchantNode());

        return candidates.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds a location from where the node sits in mapNodesByBranch, so the index is the slot
    /// list position, not the data location index. A node that is not found asserts and yields
    /// NoBranch with index -1.
    /// </summary>
    public RewardState.Location GetMapNodeUILocation(MapNodeUI mapNodeUI)
    {
        var branch = MapScreen.BranchSelection.NoBranch;
        int index = -1;
        foreach (var item in mapNodesByBranch)
        {
            index = mapNodesByBranch[item.Key].IndexOf(mapNodeUI);
            if (index >= 0)
            {
                branch = item.Key;
                break;
            }
        }

        Log.Assert(index >= 0);
        return new RewardState.Location(mapNodeUI.GetLocation().Distance, (int)branch, index);
    }

    /// <summary>
    /// Reverse of GetMapNodeUILocation: looks up by branch key and list index, returning null for
    /// an unknown branch or an out-of-range index.
    /// </summary>
    public MapNodeUI FindMapNodeUI(RewardState.Location location)
    {
        List<MapNodeUI> nodes;
        if (mapNodesByBranch.TryGetValue((MapScreen.BranchSelection)location.Branch, out nodes) && nodes.HasIndex(location.Index))
            return nodes[location.Index];

        return null;
    }

    private void OnPyreHeartHpChanged(SaveManager.PyreHPChangedSignalData signal)
    {
        RefreshNodes(saveManager.GetCurrentDistance());
    }

    private bool ShouldBranchSelectionIndicatorsShow()
    {
        GameSequence gameSequence = saveManager.GetGameSequence();
        // Path selection means leaving battle at the current distance with branch choice still
        // enabled.
        bool selectingPath = saveManager.GetCurrentDistance() == mapDistance && branchChoiceEnabled && gameSequence == GameSequence.LeavingBattle;
        return isFocusedSection && selectingPath;
    }

    private void UpdateBranchSelectionIndicators()
    {
        selectionIndicator.gameObject.SetActive(ShouldBranchSelectionIndicatorsShow());
    }

    /// <summary>
    /// Scans the whole deck and stops at the first champion card.
    /// </summary>
    private bool HasChampion(SaveManager saveManager)
    {
        foreach (var card in saveManager.GetDeckState())
        {
            if (card.IsChampionCard())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves each darkener's alpha toward its target at selectionFadeSpeed per second and
    /// deactivates it at or below 0.01. At 60 fps with speed 5, each frame moves alpha by about
    /// 0.083, so a full fade takes 12 frames.
    /// </summary>
    private void Update()
    {
        bool shouldShow =  selectionIndicator.gameObject.activeSelf && isFocusedSection;
        bool darkenerLeftTarget = shouldShow && highlightedBranch == MapScreen.BranchSelection.RightBranch;
        bool darkenerRightTarget = shouldShow && highlightedBranch == MapScreen.BranchSelection.LeftBranch;
        float delta = Time.deltaTime * selectionFadeSpeed;
        const float visibilityThreshold = 0.01f;

        selectionDarkenerLeft.alpha += (darkenerLeftTarget ? 1 : -1) * delta;
        selectionDarkenerRight.alpha += (darkenerRightTarget ? 1 : -1) * delta;

        selectionDarkenerLeft.gameObject.SetActive(selectionDarkenerLeft.alpha > visibilityThreshold);
        selectionDarkenerRight.gameObject.SetActive(selectionDarkenerRight.alpha > visibilityThreshold);
    }

    private delegate void MapButtonClickCallback(int index);

    /// <summary>
    /// Pairs node data with the location it was read from in the run state.
    /// </summary>
    public struct NodeDataAtLocation
    {
        public MapNodeData data;
        public RewardState.Location location;
    }
}
