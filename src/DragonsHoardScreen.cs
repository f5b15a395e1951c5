/*
 * Runs the hoard screen, which shows the rewards for the player's current hoard amount and lets
 * the player collect them, open the loot-level info dialog, or close. Initialize runs only after a
 * save manager has been injected, then builds the sorted reward list and wires up the dialog's
 * signals. Collecting starts a loop that opens the reward screen for unclaimed rewards and checks
 * again when that screen completes. The loop closes the screen when nothing is left or after five
 * attempts, and stops quietly once gameplay has ended. Input goes to the dialog first, then to
 * this screen's buttons.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class DragonsHoardScreen : UIScreen
{
    [SerializeField][AssertNotNull] private TextMeshProUGUI     currentDragonsHoardLootLabel;
    [Space]
    [SerializeField][AssertNotNull] private List<RewardNodeData> dragonsHoardRewardsNodeList = new ();
    [Space]
    [SerializeField][AssertNotNull] private LayoutGroup         rewardsContainer;
    [SerializeField][AssertNotNull] private CanvasGroup redeemRewardsCanvasGroup;
    [Space]
    [SerializeField][AssertNotNull] private GameUISelectableButton confirmButton;
    [SerializeField][AssertNotNull] private GameUISelectableButton cancelButton;
    [SerializeField][AssertNotNull] private GameUISelectableButton lootLevelsButton;
    [Space]
    [SerializeField][AssertNotNull] private DragonsHoardInfoDialog dragonsHoardInfoDialog;
    [Space]
    [SerializeField][AssertNotNull] private List<ClassIconMapping> overrideClanDraftIcons;
    
    [Space]
    [SerializeField][LocalizedTextKey] private string dragonsHoardTextKey;

    [SerializeField] [AssertNotNull] private RectTransform tutorialCutoutRect;
    [SerializeField] [AssertNotNull] private GameObject lootButtonSheen;
    
    private List<RewardItemUI> rewardUIs;
    /// <summary>
    /// Set while the collection loop runs. It keeps InitializeDisplay from rebuilding the reward
    /// states, which would lose their claimed flags.
    /// </summary>
    private bool isRewardCollectionInProgress;
    private const int MAX_REWARDS_COLLECTION_RETRY_COUNT = 5;
    /// <summary>
    /// Counts the reward screens shown during the current collection; it is reset at each collect
    /// and in ResetCollectionParams.
    /// </summary>
    private int rewardCollectionRetryCount = 0;
    private List<GrantableRewardData> _tempGrantableRewards       = new List<GrantableRewardData>();
    private List<RewardState>         _dragonsHoardRewardStates   = new List<RewardState>();
    /// <summary>
    /// The button to reselect when the info dialog closes.
    /// </summary>
    private GameUISelectableButton selectedButton;
    private SaveManager saveManager;
    private RewardStateComparer _rewardStateComparer = new();
    private SelectablesCollection _selectablesCollection;

    public RectTransform TutorialCutoutRect => tutorialCutoutRect;
    /// <summary>
    /// Recomputed on every access, so it reflects claims made since the last check.
    /// </summary>
    private IEnumerable<RewardState> UnclaimedRewards =>
        _dragonsHoardRewardStates.Where(r => !r.Claimed);

    public SelectablesCollection SelectablesCollection
    {
        // Built lazily on the first read and rooted at this transform; a value set from outside
        // replaces it.
        private get {
            if (_selectablesCollection == null)
            {
                _selectablesCollection = new SelectablesCollection(transform);
                _selectablesCollection.SetDebugRootTransform(transform);
            }
            return _selectablesCollection;
        }
        set => _selectablesCollection = value;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        // Mirrors the subscriptions made in InitializeDisplay.
        dragonsHoardInfoDialog.InfoDialogClosedSignal.RemoveListener(HandleCloseDragonsHoardInfoDialog);
        dragonsHoardInfoDialog.CloseButton.StateChangedSignal.RemoveListener(HandleCloseButtonStateChanged);
    }

    public override ScreenName GetScreenName()
    {
        return ScreenName.DragonsHoard;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Normal;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return cancelButton;
    }

    public override void NewProviderAvailable(IProvider provider)
    {
        // Keeps saveManager in step with the providers; CanInitialize holds initialization back
        // until it is set.
        DepInjector.MapProvider(provider, ref saveManager);
        base.NewProviderAvailable(provider);
    }

    public override void ProviderRemoved(IProvider provider)
    {
        DepInjector.UnmapProvider(provider, ref saveManager);
        base.ProviderRemoved(provider);
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize() &&
               saveManager          != null;
    }

    protected override void Initialize()
    {
        base.Initialize();
        
        // The info dialog starts hidden until the loot levels button opens it.
        dragonsHoardInfoDialog.gameObject.SetActive(false);
        
        InitializeDisplay();
    }

    private void InitializeDisplay()
    {
        int currentDragonsHoardAmount = saveManager.GetDragonsHoardAmount(); 
        int dragonsHoardCap = saveManager.GetDragonsHoardCap();
        // Amount 7 with cap 5 displays as 5 of 5 and enables collecting; amount 0 disables
        // collecting and hides the sheen.
        currentDragonsHoardAmount = Mathf.Clamp(currentDragonsHoardAmount, 0, dragonsHoardCap);
        TextMeshProHelper.SetTextSafe(currentDragonsHoardLootLabel, dragonsHoardTextKey.Localize(), 
            currentDragonsHoardAmount, dragonsHoardCap, false);
        confirmButton.interactable = currentDragonsHoardAmount > 0;
        lootButtonSheen.SetActive(currentDragonsHoardAmount > 0);
        lootLevelsButton.interactable = true;
        cancelButton.interactable = true;
        rewardsContainer.gameObject.SetActive(true);
        redeemRewardsCanvasGroup.interactable = true;

        if (isRewardCollectionInProgress == false)
        {
            InitializeRewardStatesList();

            foreach (RewardState rewardState in _dragonsHoardRewardStates)
            {
                // Each state loads its reward data before the container and views read it.
                rewardState.LoadRewardData(saveManager);
            }
            
            // The reward area shows only with a positive amount and at least one reward state.
            rewardsContainer.gameObject.SetActive(currentDragonsHoardAmount > 0 &&
                                                  _dragonsHoardRewardStates.IsNullOrEmpty() == false);
            if(_dragonsHoardRewardStates.IsNullOrEmpty() == false)
            {
                // Sorted with RewardStateComparer before the views are built, so the display
                // follows that order.
                _dragonsHoardRewardStates.Sort(_rewardStateComparer);
                rewardUIs = GameObjectUtil.PopulateViewList<RewardState, RewardItemUI>(rewardsContainer, _dragonsHoardRewardStates, canCreate: true);
                // Draft icons for the player's main class and sub class come from
                // overrideClanDraftIcons; a class with no mapping yields null, which is passed on
                // to each view.
                Sprite mainClassIcon = overrideClanDraftIcons.Find(d => d.classData == saveManager.GetMainClass())?.icon;
                Sprite subClassIcon = overrideClanDraftIcons.Find(d => d.classData == saveManager.GetSubClass())?.icon;
                rewardUIs.ForEach(ui => { ui.TryOverrideDraftIcon(mainClassIcon,subClassIcon); });
            }
        }

        // These subscriptions are removed only in OnDestroy.
        dragonsHoardInfoDialog.InfoDialogClosedSignal.AddListener(HandleCloseDragonsHoardInfoDialog);
        dragonsHoardInfoDialog.CloseButton.StateChangedSignal.AddListener(HandleCloseButtonStateChanged);
        // Reset to cancel; opening the dialog replaces it with the loot levels button.
        selectedButton = cancelButton;
    }

    private void HandleOpenDragonsHoardInfoDialog()
    {
        selectedButton = lootLevelsButton;
        // The screen's own controls stay disabled while the dialog is open;
        // HandleCloseDragonsHoardInfoDialog re-enables them.
        lootLevelsButton.interactable = false;
        redeemRewardsCanvasGroup.interactable = false;
        
        dragonsHoardInfoDialog.gameObject.SetActive(true);
        dragonsHoardInfoDialog.Open(dragonsHoardRewardsNodeList, saveManager);
    }

    private void HandleCloseDragonsHoardInfoDialog()
    {
        redeemRewardsCanvasGroup.interactable = true;
        if (selectedButton != null)
        {
            selectedButton.interactable = true;
            // Mouse users get no automatic focus; other devices get the remembered button back
            // after two frames.
            if (InputManager.Inst.currentInputDeviceMode != InputDeviceType.Mouse)
            {
                StartCoroutine(SelectLastSelectedButton(selectedButton));
            }
        }
    }

    private void HandleCloseButtonStateChanged()
    {
        // When the dialog's close button gains focus, the dialog's panel goes back to the player's
        // current level.
        if (dragonsHoardInfoDialog.CloseButton.IsCurrentlySelected() || dragonsHoardInfoDialog.CloseButton.IsCurrentlyHighlighted())
        {
            dragonsHoardInfoDialog.SetToCurrentDragonsHoardIndex();
        }
    }

    private IEnumerator SelectLastSelectedButton(GameUISelectableButton selectedButton)
    {
        yield return null;
        yield return null;
        InputManager.Inst.SelectGameUIComponent(selectedButton);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping,
        IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // The dialog consumes all input while active and none while hidden, so the buttons below
        // respond only when it is closed.
        if (dragonsHoardInfoDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (confirmButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // Collection starts while the hoard amount still holds its earlier value; the run stat
            // then adds that value before the amount is reset.
            HandleCollectButton();
            saveManager.IncrementRunStat(RunStat.StatType.DragonHoard, saveManager.GetDragonsHoardAmount());
            saveManager.ResetDragonsHoardAmount();
            // The label is rewritten with the reset amount alone.
            TextMeshProHelper.SetTextSafe(currentDragonsHoardLootLabel, saveManager.GetDragonsHoardAmount().ToString());
            lootButtonSheen.SetActive(false);
        }
        // Cancel Button
        else if (cancelButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            ReplayRecordCancelButton();
            Close();
        }

        else if (lootLevelsButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleOpenDragonsHoardInfoDialog();
        }
        else if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            soundManager.PlaySfx("UI_Cancel");
            Close();
        }

        // Always returns true, so input stops here whether or not a button matched.
        return true;
    }

    private void HandleCollectButton()
    {
        soundManager.PlaySfx("UI_Purchase");
        
        // The confirm is recorded for replay, then the loop starts with a fresh retry count.
        allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryDragonsHoardConfirm());
        
        isRewardCollectionInProgress = true;
        rewardCollectionRetryCount = 0;

        ShowUnclaimedRewardsOrFinish();
    }

    private void ShowUnclaimedRewardsOrFinish()
    {
        // Leaving gameplay or reaching the main menu ends the loop by resetting state without
        // closing the screen.
        if (saveManager.IsInActiveGameplay() == false ||
            screenManager.GetScreenActive(ScreenName.MainMenu))
        {
            ResetCollectionParams();
            return;
        }

        // With a limit of 5, a sixth pass finds the count at 5, logs a warning and closes even if
        // rewards remain.
        if (rewardCollectionRetryCount >= MAX_REWARDS_COLLECTION_RETRY_COUNT)
        {
            Log.Warning(LogGroups.Gameplay, $"Auto exiting screen {ScreenName.DragonsHoard}, too many attempts made to grant unclaimed rewards");
            Close();
            return;
        }

        // Each pass with unclaimed rewards uses one attempt; when none are left, the screen
        // closes.
        if (UnclaimedRewards.IsNullOrEmpty() == false)
        {
            rewardCollectionRetryCount++;
            Log.Info(LogGroups.Gameplay, $"Looting Dragons Hoard [{saveManager.GetDragonsHoardAmount()}] Rewards: attempt [{rewardCollectionRetryCount}]");

            ShowUnclaimedRewards();
        }
        else
        {
            Close();
        }
    }

    private void ShowUnclaimedRewards()
    {
        if (rewardUIs != null)
        {
            foreach (RewardItemUI rewardItemUI in rewardUIs)
            {
                // Each view gets its floating reward position set before the reward screen takes
                // over.
                rewardItemUI.SetFloatingRewardPosition();
            }
        }

        // The reward screen receives a snapshot of the states unclaimed at this moment and calls
        // HandleRewardGranted after grants; grantImmediately is false.
        screenManager.ShowScreen(ScreenName.Reward,
            screen =>
            {
                ((RewardScreen)screen).Show(
                    UnclaimedRewards.ToList(),
                    GrantableRewardData.Source.Battle,
                    HandleRewardGranted,
                    grantImmediately: false);
            });

        // When the reward screen completes, the loop checks again, so rewards left unclaimed there
        // get another pass.
        screenManager.OnScreenCompleted(ScreenName.Reward,
            _ =>
            {
                ShowUnclaimedRewardsOrFinish();
            });
    }

    private void HandleRewardGranted(GrantResult result)
    {
        // Refreshes each view's claimed display after the reward screen grants.
        foreach (RewardItemUI rewardItemUI in rewardUIs)
        {
            rewardItemUI.RefreshClaimed();
        }
    }

    private void ResetCollectionParams()
    {
        isRewardCollectionInProgress = false;
        rewardCollectionRetryCount = 0;

        // With the states cleared, the next InitializeDisplay gathers them again from the save
        // data.
        _dragonsHoardRewardStates.Clear();
    }

    public override void Close()
    {
        // Every close, including the loop's automatic ones, clears the collection state first.
        ResetCollectionParams();
        base.Close();
    }

    private void InitializeRewardStatesList()
    {
        // A zero amount returns at once and leaves the list untouched.
        if (saveManager.GetDragonsHoardAmount() == 0)
        {
            return;
        }

        _dragonsHoardRewardStates.Clear();
        int amount = saveManager.GetDragonsHoardAmount();
        int cap = saveManager.GetDragonsHoardCap();
        var currentAmount = Mathf.Clamp(amount, 0, cap);
        // Amount 3 with cap 5 selects node 2, and amount 7 clamps to 5 and selects node 4. The
        // node list is indexed directly, so it must have an entry at that index.
        var currentIndex = Mathf.Clamp(currentAmount -1, 0, cap);
        
        RewardNodeData nodeData = dragonsHoardRewardsNodeList[currentIndex];

        GatherRewardStates(nodeData, _dragonsHoardRewardStates);
    }

    /// <summary>
    /// Uses the same expansion as the selection item: each reward becomes one RewardState per
    /// grantable reward.
    /// </summary>
    private void GatherRewardStates(RewardNodeData nodeData, List<RewardState> toList)
    {
        toList.Clear();
        foreach (RewardData rewardData in nodeData.GetRewards())
        {
            _tempGrantableRewards.Clear();

            rewardData.GatherGrantableRewards (
                _tempGrantableRewards,
                saveManager,    
                new PregeneratedRewardID ( nodeData, 0, 0, -1 )
            );

            foreach (GrantableRewardData grantableRewardData in _tempGrantableRewards)
            {
                toList.Add( new RewardState (
                    grantableRewardData,
                    saveManager) );
            }
        }
    }

    private void ReplayRecordCancelButton()
    {
        // Only a cancel made during the post-combat reward sequence is recorded for replay.
        if (allGameManagers.GetSaveManager().GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards)
        {
            allGameManagers.GetReplayManager().RecordEntry(new ReplayEntryDragonsHoardCancel());
        }
    }

    public GameUISelectableButton GetConfirmButton()
    {
        return confirmButton;
    }

    public GameUISelectableButton GetCancelButton()
    {
        return cancelButton;
    }

    [Serializable]
    private class ClassIconMapping
    {
        public ClassData classData;
        public Sprite icon;
    }
    
    private class RewardStateComparer : IComparer<RewardState>
    {
        /// <summary>
        /// A type's position in this list is its sort key; types not listed get int.MaxValue and
        /// sort last.
        /// </summary>
        private readonly List<Type> REWARD_TYPE_ORDER = new List<Type> { typeof(GoldRewardData), typeof(RelicRewardData), typeof(DraftRewardData), typeof(RelicDraftRewardData) };
            
        public int Compare(RewardState x, RewardState y)
        {
            // A state without reward data compares as equal to anything.
            if (x.RewardData == null || y.RewardData == null)
                return 0;

            // Between two drafts, a main class draft goes first and a sub class draft after,
            // decided by x's class type alone; other cases fall through to the type order.
            if (x.RewardData.GetType() == typeof(DraftRewardData) && y.RewardData.GetType() == typeof(DraftRewardData))
            {
                if (((DraftRewardData)x.RewardData).ClassType == RunState.ClassType.MainClass)
                {
                    return -1; 
                }
                if (((DraftRewardData)x.RewardData).ClassType == RunState.ClassType.SubClass)
                {
                    return 1; 
                }
            }

            // Gold (0) against a relic draft (3) gives a negative result, so gold comes first.
            return GetRewardTypeOrder(x.RewardData).CompareTo(GetRewardTypeOrder(y.RewardData));
        }
        
        private int GetRewardTypeOrder(GrantableRewardData rewardData)
        {
            int index = REWARD_TYPE_ORDER.IndexOf(rewardData.GetType());
            return index != -1 ? index : int.MaxValue;
        }
    }
}
