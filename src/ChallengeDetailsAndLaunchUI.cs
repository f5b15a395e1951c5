/*
 * Fills a side panel for one challenge node: name, icon, clans, pyre heart, mutators, covenant
 * level and a checklist of unmet unlock requirements. It also routes input to its child views and
 * to its start, resume and rewards buttons. Initialize must run first to supply the save manager,
 * and SetChallenge then refreshes every child view and records the node. Opening the rewards view
 * hides the show-rewards, start and resume buttons, and the rewards-closed signal restores them
 * with the same locked and in-progress checks as SetChallenge. Start and resume only dispatch
 * signals carrying the challenge data.
 */
using LansaLix;
using LansaLix.Logging;
using LansaLix.Networking;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeDetailsAndLaunchUI : NavigationGroup
{
    [SerializeField][AssertNotNull] private GameUISelectableButton showRewardProgressButton;

    [SerializeField][AssertNotNull] private ChallengeRewardsUI challengeRewardsUI;

    [SerializeField] [AssertNotNull] private Component lockedContainer;
    [SerializeField] [AssertNotNull] private TextMeshProUGUI lockedLabel;
    /// <summary>
    /// Once this clan is unlocked, the crew requirement counts as met for any challenge that uses a
    /// crew clan.
    /// </summary>
    [SerializeField] [AssertNotNull] private ClassData firstCrewClanData;

    [SerializeField][AssertNotNull] private TextMeshProUGUI challengeNameLabel;
    [SerializeField][AssertNotNull] private Image challengeIcon;
    [SerializeField][AssertNotNull] private TextMeshProUGUI challengeDescriptionLabel;

    [SerializeField][AssertNotNull] private ChallengeCovenantUI covenantUI;

    [SerializeField][AssertNotNull] private ClassLevelInfoUI mainClanUI;

    [SerializeField][AssertNotNull] private ClassLevelInfoUI alliedClanUI;

    [SerializeField][AssertNotNull] private PyreHeartInfoUI pyreHeartUI;

    [SerializeField][AssertNotNull] private Component mutatorsContainer;

    [SerializeField][AssertNotNull] private GameUISelectableButton startButton;

    [SerializeField][AssertNotNull] private GameUISelectableButton resumeButton;

    [SerializeField][LocalizedTextKey] private string noChallengeNameKey = string.Empty;
    [SerializeField][LocalizedTextKey] private string lockedChecklistItemKey = string.Empty;
    [SerializeField][LocalizedTextKey] private string lockedPreviousNodeRequirementKey = string.Empty;
    [SerializeField][LocalizedTextKey] private string lockedClanRequirementKey = string.Empty;
    [SerializeField][LocalizedTextKey] private string lockedCrewRequirementKey = string.Empty;
    /// <summary>
    /// These objects are shown only while the current node is not locked.
    /// </summary>
    [SerializeField] private List<GameObject> hideIfLockedObjects = new();

    /// <summary>
    /// DLCs are captured once in Initialize and passed to the covenant view on every SetChallenge.
    /// </summary>
    private readonly List<DLC> enabledDlcs = new();

    private SaveManager saveManager = null;
    /// <summary>
    /// Set at the end of SetChallenge and read by the button handlers, the rewards-closed handler
    /// and the in-progress check.
    /// </summary>
    private ChallengeNode currentChallengeNode = null;

    private AllGameData AllGameData => AllGameManagers.Instance.GetAllGameData();

    /// <summary>
    /// When the rewards view is open, its default wins whatever the flag says; otherwise the flag
    /// picks the main clan view or null.
    /// </summary>
    public IGameUIComponent GetDefaultGameUISelectable(bool getRewardsSelectable)
    {
        if (challengeRewardsUI.gameObject.activeSelf)
        {
            return challengeRewardsUI.GetDefaultGameUISelectable();
        }
        else if (getRewardsSelectable)
        {
            return mainClanUI.GetDefaultGameUISelectable();
        }
        return null;
    }

    public ChallengeRewardsUI GetChallengeRewardsUI()
    {
        return challengeRewardsUI;
    }

    public void Initialize(SaveManager setSaveManager, ScreenManager screenManager)
    {
        saveManager = setSaveManager;
        // The child views start empty, with null data and index 0, until SetChallenge gives them a
        // challenge.
        mainClanUI.Initialize(null, 0, false, saveManager, screenManager);
        alliedClanUI.Initialize(null, 0, false, saveManager, screenManager);
        pyreHeartUI.Initialize(null, false);
        challengeRewardsUI.Initialize(saveManager);

        enabledDlcs.Clear();
        enabledDlcs.AddRange(saveManager.GetInstalledAndMetagameEnabledDLCs());

        // This listener is paired with its removal in OnDestroy.
        challengeRewardsUI.ChallengeRewardsClosedSignal.AddListener(HandleChallengeRewardsClosedSignal);
    }

    private void OnDestroy()
    {
        challengeRewardsUI.ChallengeRewardsClosedSignal.RemoveListener(HandleChallengeRewardsClosedSignal);
    }

    private void HandleChallengeRewardsClosedSignal()
    {
        showRewardProgressButton.gameObject.SetActive(true);

        bool hasChallengeRunInProgress = HasCurrentChallengeNodeChallengeRunInProgress();
        // This is the same lock rule as SetChallenge: IsAlwaysUnlocked overrides IsLocked, and a
        // null node counts as unlocked.
        bool hasLockedChallenge = currentChallengeNode != null && !currentChallengeNode.IsAlwaysUnlocked && currentChallengeNode.IsLocked;

        // Start and resume are mutually exclusive, and both stay hidden while the node is locked.
        startButton.gameObject.SetActive(!hasChallengeRunInProgress && !hasLockedChallenge);
        resumeButton.gameObject.SetActive(hasChallengeRunInProgress && !hasLockedChallenge);
    }

    public void SetChallenge(ChallengeNode challengeNode)
    {
        // Without a save manager nothing is refreshed, and currentChallengeNode keeps its previous
        // value.
        if (saveManager == null)
        {
            Log.Error(LogGroups.Gameflow, "Save manager should not be null");
            return;
        }

        SpChallengeData challengeData = challengeNode != null ? challengeNode.Challenge : null;

        bool isLocked = challengeNode != null && !challengeNode.IsAlwaysUnlocked && challengeNode.IsLocked;
        lockedContainer.gameObject.SetActive(isLocked);

        // The checklist is rebuilt only for a locked node; otherwise lockedLabel keeps its old
        // text inside a hidden container.
        if(isLocked && challengeData != null && challengeNode != null)
        {
            using var stringBuilderPooledItem = GenericPools.GetStringBuilder(out StringBuilder stringBuilder);
            int listIndex = 1;
            bool foundUnlockedNode = false;
            // The previous-node requirement counts as met as soon as any node in
            // NodesUnlockedByThisNode is completed.
            foreach (ChallengeNode unlockNode in challengeNode.NodesUnlockedByThisNode)
            {
                if (unlockNode.IsCompleted)
                {
                    foundUnlockedNode = true;
                    break;
                }
            }

            ClassData mainClanData = challengeData.GetMainClan();
            ClassData alliedClanData = challengeData.GetAlliedClan();

            bool hasUnlockedMainClan = saveManager.IsClassUnlockedInMetagame(mainClanData);
            bool hasUnlockedAllyClan = saveManager.IsClassUnlockedInMetagame(alliedClanData);
            bool hasUnlockedFirstCrewClan = saveManager.IsClassUnlockedInMetagame(firstCrewClanData);
            bool anyCrew = (mainClanData.IsCrew() || alliedClanData.IsCrew());
            // Example: the main clan is crew and not unlocked, and the first crew clan is not
            // unlocked, so this is true. If the first crew clan were unlocked, it would be false
            // even with the main clan still locked.
            bool needsCrewUnlock = anyCrew && (!hasUnlockedMainClan || !hasUnlockedAllyClan) && !hasUnlockedFirstCrewClan;

            // See if we need to change the default bullet point header
            int listTotalCount = 0;
            // This count must match the number of lines appended below, so that numbering is used
            // only when more than one requirement shows. Example: previous node not done, main
            // clan locked, ally unlocked, no crew need gives 1+0+1+0 = 2, so the lines come out
            // numbered 1 and 2.
            listTotalCount += foundUnlockedNode ? 0 : 1;
            listTotalCount += needsCrewUnlock ? 1 : 0;
            listTotalCount += needsCrewUnlock || hasUnlockedMainClan ? 0 : 1;
            listTotalCount += needsCrewUnlock || hasUnlockedAllyClan ? 0 : 1;

            // Write the string for each condition need for this run
            {
                // Check for unlock requirements and format for plural requirements
                string GetFormattedString(string requirementText)
                {
                    // The local function captures listIndex, so each call uses the index as it
                    // stands, and each append is followed by an increment.
                    if (listTotalCount > 1)
                    {
                        // Puts the current index and the requirement text into the localized
                        // checklist pattern.
                        return string.Format(lockedChecklistItemKey.Localize(), listIndex, requirementText);
                    }
                    else
                    {
                        return requirementText;
                    }
                }

                // Check to see if we have unlocked the previous challenge node
                if (!foundUnlockedNode)
                {
                    stringBuilder.AppendLine(GetFormattedString(lockedPreviousNodeRequirementKey.Localize()));
                    listIndex += 1;
                }

                // If crew is needed, we don't need to check the main/ally clan
                if (needsCrewUnlock)
                {
                    // The crew line replaces both clan lines, which matches the counting rule
                    // above where needsCrewUnlock adds nothing for either clan.
                    stringBuilder.AppendLine(GetFormattedString(lockedCrewRequirementKey.Localize()));
                    listIndex += 1;
                }
                else
                {
                    // Only see main/ally clan are needed when crew is not needed
                    if (!hasUnlockedMainClan)
                    {
                        stringBuilder.AppendLine(GetFormattedString(string.Format(lockedClanRequirementKey.Localize(), mainClanData.GetTitle())));
                        listIndex += 1;
                    }
                    if (!hasUnlockedAllyClan)
                    {
                        stringBuilder.AppendLine(GetFormattedString(string.Format(lockedClanRequirementKey.Localize(), alliedClanData.GetTitle())));
                        listIndex += 1;
                    }
                }

                // If a locked node has every checked requirement met, the builder is empty and the
                // label is set to an empty string.
                TextMeshProHelper.SetTextSafe(lockedLabel, stringBuilder.ToString());
            }
        }

        // This also runs for a null node, and in that case the objects are shown.
        hideIfLockedObjects.ForEach((go) => go.SetActive(!isLocked));

        TextMeshProHelper.SetTextSafe(challengeNameLabel, challengeData != null ? challengeData.GetNameKey().Localize() : noChallengeNameKey.Localize());
        TextMeshProHelper.SetTextSafe(challengeDescriptionLabel, challengeData != null ? challengeData.GetDescriptionKey().Localize() : string.Empty);
        // A null sprite, from a missing challenge or missing icon, hides the icon object.
        challengeIcon.sprite = challengeData != null ? challengeData.GetIcon() : null;
        challengeIcon.gameObject.SetActive(challengeIcon.sprite != null);

        mainClanUI.SetClass(challengeData != null ? challengeData.GetMainClan() : null);
        // -1 is the champion index used when there is no challenge.
        mainClanUI.SetChampionIndex(challengeData != null ? challengeData.GetMainChampionIndex() : -1, true);

        alliedClanUI.SetClass(challengeData != null ? challengeData.GetAlliedClan() : null);
        alliedClanUI.SetChampionIndex(challengeData != null ? challengeData.GetAlliedChampionIndex() : -1, true);

        pyreHeartUI.Set(challengeData != null ? challengeData.GetPyreHeartCharacterData() : null, false);

        IReadOnlyList<MutatorData> mutatorDatas = challengeData != null ? challengeData.GetMutators() : System.Array.Empty<MutatorData>();
        List<MutatorState> mutatorStates = new();
        foreach (MutatorData mutatorData in mutatorDatas)
        {
            // Mutators are matched by ID against the game's own data, and unmatched IDs are logged
            // and dropped, so the list holds only mutators the game knows.
            MutatorData foundMatorData = AllGameData.FindMutatorData(mutatorData.GetID());
            if (foundMatorData == null)
            {
                Log.Error(LogGroups.Network, "Backend gave us mutator of ID " + mutatorData.GetID() + " but no mutator in game has this ID!");
            }
            else
            {
                mutatorStates.Add(new MutatorState(foundMatorData));
            }
        }

        // Every view returned for the mutator list gets the shared StatusEffectManager instance.
        GameObjectUtil.PopulateViewList<MutatorState, MutatorButtonUI>(mutatorsContainer, mutatorStates, true)
            .ForEach(ui => ui.SetStatusEffectManager(StatusEffectManager.Instance));

        // -1 is the covenant level used when there is no challenge.
        covenantUI.SetLevel(challengeData != null ? challengeData.GetCovenantLevel() : -1, enabledDlcs, true);

        // The node is stored before the in-progress check because that check reads
        // currentChallengeNode.
        currentChallengeNode = challengeNode;

        bool hasChallengeRunInProgress = HasCurrentChallengeNodeChallengeRunInProgress();
        startButton.gameObject.SetActive(!hasChallengeRunInProgress && !isLocked);
        resumeButton.gameObject.SetActive(hasChallengeRunInProgress && !isLocked);
    }

    private void ShowChallengeRewardsUI()
    {
        challengeRewardsUI.Open();
        showRewardProgressButton.gameObject.SetActive(false);

        startButton.gameObject.SetActive(false);
        resumeButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Child views get the input first, in a fixed order, and the first that consumes it stops the
    /// rest. AccessHud opens the rewards view without a press on showRewardProgressButton.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (mainClanUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            alliedClanUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            pyreHeartUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) ||
            challengeRewardsUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        if (showRewardProgressButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) ||
            triggeredMappingID == InputManager.Controls.AccessHud)
        {
            ShowChallengeRewardsUI();
            return true;
        }

        if(startButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            // The lock is checked again at trigger time, and the press is still consumed when the
            // check fails and nothing is dispatched.
            if(currentChallengeNode != null && (currentChallengeNode.IsAlwaysUnlocked || !currentChallengeNode.IsLocked) && currentChallengeNode.Challenge != null)
            {
                ChallengeStartedSignal.Dispatch(currentChallengeNode.Challenge);
            }

            return true;
        }

        if (resumeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            if (currentChallengeNode != null && (currentChallengeNode.IsAlwaysUnlocked || !currentChallengeNode.IsLocked) && currentChallengeNode.Challenge != null)
            {
                ChallengeResumedSignal.Dispatch(currentChallengeNode.Challenge);
            }

            return true;
        }

        return false;
    }

    private bool HasCurrentChallengeNodeChallengeRunInProgress()
    {
        // A run counts as in progress only when the save has a MalickaChallenge run, that run is
        // not at GameOver, and its challenge ID equals the current node's. A null save manager or
        // a null node gives false.
        SaveData malickaChalleneSaveData = (saveManager != null) ? saveManager.GetMalickaChallengeSaveData() : null;
        if ((saveManager?.HasRun(RunType.MalickaChallenge, "", false) ?? false)
            && malickaChalleneSaveData != null
            && malickaChalleneSaveData.GetGameSequence() != SaveData.GameSequence.GameOver
            && currentChallengeNode != null
            && currentChallengeNode.Challenge != null
            && malickaChalleneSaveData.GetSpChallengeId() == currentChallengeNode.Challenge.GetID())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Other code subscribes to these signals to actually start or resume the challenge.
    /// </summary>
    public Signal<SpChallengeData> ChallengeStartedSignal = new Signal<SpChallengeData>();
    public Signal<SpChallengeData> ChallengeResumedSignal = new Signal<SpChallengeData>();
}
