/*
 * Shows the post-battle victory panel: a score breakdown or an endless-run win count, the battle's
 * rewards sorted by type, the pyre heart icon, and a collect or continue button. Show stores the
 * managers and callback that later methods use, so it must run before any input or Update. Collect
 * or close input opens the reward screen with the unclaimed rewards and checks again when that
 * screen completes, repeating until none remain. Finish then invokes the completion callback once
 * and hides the panel. Update also finishes once a non-empty reward list is fully claimed and the
 * reward screen is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VictoryUI : MonoBehaviour
{
	/// <summary>
	/// Pairs a class, set in the inspector, with the sprite shown on that class's draft reward.
	/// </summary>
	[Serializable]
	private class ClassIconMapping
	{
		public ClassData classData;
		public Sprite icon;
	}

	/// <summary>
	/// Orders rewards by the index of their exact runtime type in REWARD_TYPE_ORDER. Unlisted
	/// types, subclasses of listed types, and null data all sort last.
	/// </summary>
	private class RewardStateComparer : IComparer<RewardState>
	{
		private readonly List<Type> REWARD_TYPE_ORDER = new List<Type>
        {
            typeof(GoldRewardData),
	        typeof(RelicRewardData),
	        typeof(DraftRewardData),
	        typeof(RelicDraftRewardData),
        };

		public int Compare(RewardState x, RewardState y)
		{
			GrantableRewardData xData = x.RewardData;
            // Two draft rewards are ordered by x alone: a main-class x sorts first and a subclass
            // x sorts later. Any other class type falls through to the type order, where the two
            // tie.
            if (xData?.GetType() == typeof(DraftRewardData)
                && y.RewardData?.GetType() == typeof(DraftRewardData)
                && (xData as DraftRewardData).ClassType == RunState.ClassType.MainClass)
            {
                return -1;
            }

            if (xData?.GetType() == typeof(DraftRewardData)
                && y.RewardData?.GetType() == typeof(DraftRewardData)
                && (xData as DraftRewardData).ClassType == RunState.ClassType.SubClass)
            {
                return 1;
            }

            return GetRewardTypeOrder(x.RewardData).CompareTo(GetRewardTypeOrder(y.RewardData));
		}

		private int GetRewardTypeOrder(GrantableRewardData rewardData)
		{
            int index = REWARD_TYPE_ORDER.IndexOf(rewardData?.GetType());
			// A missing type maps to Int32.MaxValue, and CompareTo keeps that value from
			// overflowing as a subtraction would.
			return index != -1 ? index : Int32.MaxValue;
		}
	}

	[SerializeField]
    private TMP_Text scoreSectionHeaderLabel;

    [SerializeField]
    private TMP_Text totalScoreLabel;

    [SerializeField]
    private TMP_Text totalScoreAmountLabel;

    [SerializeField]
    private LayoutGroup scoreEntryContainer;

    [SerializeField]
    private GameObject scoreDivider;

    [SerializeField]
    private LayoutGroup rewardsContainer;

    [SerializeField]
    private GameUISelectableButton collectButton;

    [SerializeField]
    private TMP_Text collectButtonLabel;

    [SerializeField]
    private Image pyreHeartIcon;

    [Space]
    [SerializeField]
    private float secondsBeforeMusic;

    [SerializeField]
    private float musicFadeTime;

    [Space]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string collectButtonKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string continueButtonKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string scoreSectionHeaderStandardKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string scoreSectionHeaderEndlessKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string totalScoreHeaderStandardKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string totalScoreHeaderEndlessKey;

    [Space]
    [SerializeField]
    private List<ClassIconMapping> overrideClanDraftIcons;

    private ScreenManager screenManager;

    private GameStateManager gameStateManager;

    private SoundManager soundManager;

    private SaveManager saveManager;

    private Action onCompleteCallback;

    private List<RewardState> _rewards;

    private List<RewardItemUI> rewardUIs;

    private RewardStateComparer _rewardStateComparer = new RewardStateComparer();

    /// <summary>
    /// The completion callback runs once, even though both Update and the reward-screen callback
    /// can reach Finish. The flag is never reset, so an instance finishes only once.
    /// </summary>
    private volatile bool hasCalledFinish;

    /// <summary>
    /// This is null until Show has run. It is a lazy filter, so Claimed is read again on every
    /// enumeration.
    /// </summary>
    private IEnumerable<RewardState> UnclaimedRewards => _rewards?.Where(r => !r.Claimed);
    public SelectablesCollection SelectablesCollection { protected get; set; }

    public GameUISelectableButton GetCollectButton()
    {
        return collectButton;
    }

    public void PreloadAssets()
    {
        // force instantiate assets
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            gameObject.SetActive(false);
        }
    }

    public void Show(CompletedBattleRecord battleRecord, List<RewardState> rewards, ScoringData scoringData, ScreenManager screenManager, SoundManager soundManager, GameStateManager gameStateManager, SaveManager saveManager, Action onCompleteCallback = null)
    {
        Log.Info(LogGroups.Gameflow, "Entered Post-battle Rewards");

        gameObject.SetActive(true);

        this.screenManager = screenManager;
        this.soundManager = soundManager;
        this.gameStateManager = gameStateManager;
        this.saveManager = saveManager;
        this.onCompleteCallback = onCompleteCallback;

        SetUpScoreSection(battleRecord, scoringData);

        // A null or empty list hides the rewards container and labels the button with the continue
        // key instead of the collect key.
        rewardsContainer.gameObject.SetActive(!rewards.IsNullOrEmpty());
        collectButtonLabel.OrNull()?.SetLocKey(rewards.IsNullOrEmpty() ? continueButtonKey : collectButtonKey);
        if (!rewards.IsNullOrEmpty())
        {
            // The sort reorders the caller's list in place, and that same list is stored in
            // _rewards below.
            rewards.Sort(_rewardStateComparer);
            rewardUIs = GameObjectUtil.PopulateViewList<RewardState, RewardItemUI>(rewardsContainer, rewards, true, SelectablesCollection);

            // Find returns null when no mapping matches, and the ?. then passes a null icon to
            // each reward item.
            var mainClassIcon = overrideClanDraftIcons.Find(d => d.classData == saveManager.GetMainClass())?.icon;
            var subClassIcon = overrideClanDraftIcons.Find(d => d.classData == saveManager.GetSubClass())?.icon;
            // rewardUIs is assigned only inside this branch, so a Show with no rewards leaves it
            // as it was.
            rewardUIs.ForEach(ui => ui.TryOverrideDraftIcon(mainClassIcon, subClassIcon));
        }
        _rewards = rewards;

        var characterData = saveManager.GetActiveSavePyreCharacterData();
        // Without active pyre character data, the heart icon sprite is cleared to null.
        var heartIcon = characterData != null ? characterData.GetPyreHeartData().GetHudSprite() : null;
        pyreHeartIcon.sprite = heartIcon;

        ToggleCollectButton(true);
    }

	public void PlayStatBoom()
	{
		soundManager.PlaySfx("UI_StatBoom");
	}

    public bool HasReward<T>(bool checkOnlyUnclaimed = false) where T : RewardData
    {
        if (gameObject.activeSelf)
        {
            // With checkOnlyUnclaimed set, claimed rewards are ignored. An inactive panel always
            // reports false.
            IEnumerable<RewardState> rewardsToCheck = checkOnlyUnclaimed ? UnclaimedRewards : _rewards;
            if (rewardsToCheck == null)
            {
                return false;
            }

            foreach (RewardState reward in rewardsToCheck)
            {
                if (reward != null && reward.RewardData is T)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private void SetUpScoreSection(CompletedBattleRecord battleRecord, ScoringData scoringData)
	{
		bool isEndlessRun = saveManager.IsEndlessRun;
		// Endless runs hide the divider and the per-entry breakdown, and show battles won instead
		// of a score.
		scoreDivider.gameObject.SetActive(!isEndlessRun);

		scoreSectionHeaderLabel.OrNull()?.SetLocKey(isEndlessRun? scoreSectionHeaderEndlessKey : scoreSectionHeaderStandardKey);
		totalScoreLabel.OrNull()?.SetLocKey(isEndlessRun ? totalScoreHeaderEndlessKey : totalScoreHeaderStandardKey);

		if (!isEndlessRun)
		{
			float score = scoringData.CalculateBattleScore(battleRecord);
			List<ScoreEntryUI.Data> scoreEntries = scoringData.GetBattleScoreEntries(battleRecord);
			GameObjectUtil.PopulateViewList<ScoreEntryUI.Data, ScoreEntryUI>(scoreEntryContainer, scoreEntries, true, SelectablesCollection);
			// Mathf.RoundToInt rounds halves to even, so a score of 12.5 shows as 12 and 13.5 as
			// 14.
			TextMeshProHelper.SetTextSafe(totalScoreAmountLabel, LocalizationUtil.FormatNumber(Mathf.RoundToInt(score)));
		}
		else
		{
			scoreEntryContainer.gameObject.SetActive(false);
			TextMeshProHelper.SetTextSafe(totalScoreAmountLabel, LocalizationUtil.FormatNumber(saveManager.GetRunState().GetEndlessBattlesWon()));
		}
	}

    private void ToggleCollectButton(bool show)
    {
        collectButton.interactable = show;

        // When the field is unassigned, it falls back to the first TMP_Text under the button and
        // keeps that result.
        collectButtonLabel = collectButtonLabel ?? collectButton.GetComponentInChildren<TMP_Text>();
        if (collectButtonLabel)
        {
            collectButtonLabel.enabled = show;
        }

        // Focus moves to the button only in input modes that use navigation.
        if (show && InputManager.Inst.currentInputModeUsesNavigation)
        {
            InputManager.Inst.SelectGameUIComponent(collectButton);
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (!gameObject.activeSelf)
        {
            return false;
        }

        // A close input acts as collect but plays no button sound.
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            HandleCollectButton();
            return true;
        }
        else if (collectButton.TryTrigger(mapping, triggeredUI, triggeredMappingID) || InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse && InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            SoundManager.PlayButtonActivatedSfxSignal.Dispatch(collectButton);
            HandleCollectButton();
            return true;
        }
        // While the panel is active, every input is reported as consumed.
        return true;
    }

    private void HandleCollectButton()
    {
        ShowUnclaimedRewardsOrFinish();
    }

    private void ShowUnclaimedRewardsOrFinish()
    {
        // Does nothing outside active gameplay or while the main menu screen is shown.
        if (!saveManager.IsInActiveGameplay() || screenManager.GetScreenActive(ScreenName.MainMenu))
        {
            return;
        }

        if (!UnclaimedRewards.IsNullOrEmpty())
        {
            ShowUnclaimedRewards();
            return;
        }

        Finish();
    }

    private void ShowUnclaimedRewards()
    {
        if (rewardUIs != null)
        {
            // Each live reward item updates its floating reward position before the reward screen
            // opens.
            foreach (RewardItemUI ui in rewardUIs)
            {
                if (ui != null && ui.gameObject != null)
                {
                    ui.SetFloatingRewardPosition();
                }
            }
        }

        ToggleCollectButton(false);
        screenManager.ShowScreen(ScreenName.Reward, delegate (IScreen screen)
        {
            (screen as RewardScreen).Show(UnclaimedRewards.ToList(), GrantableRewardData.Source.Battle, HandleRewardGranted);
        });
        // When the reward screen completes, the check runs again. This loops between the reward
        // screen and this panel until nothing unclaimed remains or gameplay ends.
        screenManager.OnScreenCompleted(ScreenName.Reward, delegate
        {
            ShowUnclaimedRewardsOrFinish();
        });
    }

    private void HandleRewardGranted(GrantResult result)
    {
        foreach (RewardItemUI rewardUI in rewardUIs)
        {
            // Each grant refreshes the claimed state of every reward item, so the panel stays in
            // step with the rewards.
            rewardUI.RefreshClaimed();
        }
    }

    private void Finish()
    {
        if (hasCalledFinish)
        {
            return;
        }
        hasCalledFinish = true;
        if (onCompleteCallback != null)
        {
            onCompleteCallback();
        }
        // The callback runs first and may affect this object, so the object and its GameObject are
        // checked before hiding.
        if (this != null && gameObject != null && gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // An empty or null reward list never finishes here; it needs the collect button instead.
        if (!screenManager.GetScreenActive(ScreenName.Reward) && !_rewards.IsNullOrEmpty() && UnclaimedRewards.Count() == 0)
        {
            Finish();
        }
    }
}
