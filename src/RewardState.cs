/*
 * Saved per-reward state for a run: which reward it refers to, where on the map it is active, and
 * whether it was seen, claimed or locked. Only the reward id is serialized, so after loading,
 * LoadRewardData must resolve RewardData again before most members are used. GrantReward reseeds
 * the rewards RNG, hands off to the reward data and claims itself from the grant and skip
 * callbacks. Whether it is claimed depends on remaining uses, and subclasses may extend that rule.
 * Location is a map position with value equality, a string form and parsing back from that form.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Assertions;

[Serializable]
public class RewardState : IMapStateClaimable, IRewardDisplayable
{
    // To conform to an impoverished serialization specification, this must be used as an id value for a RewardState in the rewards working data
    public const int ALL_REWARDS = -1;
    public const int POST_BATTLE_REWARD_INDEX = -2;

    [Serializable]
    public sealed class Location
    {
        public const int ALL_INDICES = -1;

        [SerializeField]
        private int distance;
        public int Distance => distance;

        [SerializeField]
        private int branch;
        public int Branch => branch;

        [SerializeField]
        private int index;
        public int Index => index;

        [NonSerialized] 
        public Vector3 CurrentViewportPoint = new Vector3();

        public Location(int distance, int branch, int index)
        {
            this.distance = distance;
            this.branch = branch;
            this.index = index;
        }

        /// <summary>
        /// The single identifier fills both branch and index.
        /// </summary>
        public Location(int distance, int identifier)
        {
            this.distance = distance;
            this.branch = identifier;
            this.index = identifier;
        }

        public Location Copy()
        {
            return new Location(this.distance, this.branch, this.index);
        }
        
        public override bool Equals(object obj)
        {
            if (obj is Location objAsLocation)
            {
                return this.distance == objAsLocation.distance && this.branch == objAsLocation.branch && this.index == objAsLocation.index;
            }
            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiply-and-add hash over the three fields; unchecked lets the products wrap
                // instead of throwing.
                int hashCode = 1417857594;
                hashCode = hashCode * -1521134295 + distance.GetHashCode();
                hashCode = hashCode * -1521134295 + branch.GetHashCode();
                hashCode = hashCode * -1521134295 + index.GetHashCode();
                return hashCode;
            }
        }
        
        public override string ToString()
        {
            return $"{distance}.{branch}.{index}";
        }

        public static bool TryCreateFromString(string text, out Location locationResult)
        {
            locationResult = new Location(0, 0, 0);
            // The match is not anchored, so the first triple found anywhere in the text is used.
            // "3.-1.2" gives distance 3, branch -1, index 2.
            var match = Regex.Match(text, @"(-?\d+).(-?\d+).(-?\d+)");
            if (!match.Success)
            {
                return false;
            }
            else
            {
                // A digit group too large for int fails TryParse, and the method returns false
                // with the (0, 0, 0) result.
                if (!int.TryParse(match.Groups[1].Value, out var distance) ||
                    !int.TryParse(match.Groups[2].Value, out var branch) ||
                    !int.TryParse(match.Groups[3].Value, out var index))
                {
                    return false;
                }

                locationResult.distance = distance;
                locationResult.branch = branch;
                locationResult.index = index;
                return true;
            }
        }
    }


    [SerializeField]
    protected string rewardId;

    [SerializeField]
    protected bool unlocked = true;

    [SerializeField]
    private List<Location> activeForNodeLocations = new List<Location>();

    [SerializeField]
    protected bool claimed;

    [SerializeField]
    protected bool seen;

    [SerializeField]
    private string fromTrialID;

    [SerializeField]
    private bool fromTitanTrial;

    [SerializeField]
    private string relicIdToNotify;

    public RewardNodeData FromRewardNode { get; set; }

    public PregeneratedRewardID PregenRewardId { get; set; }

    /// <summary>
    /// Not serialized. Set by SetFloatingRewardScreenPos and copied into the data from
    /// GetFloatingReward.
    /// </summary>
    private Vector3 floatingRewardScreenPos;

    public GrantableRewardData RewardData { get; private set; }
    public bool Claimed => claimed;
    public bool Seen => seen;
    public bool CanBeSkipped => RewardData?.CanBeSkipped ?? false;
    public bool CanBeSkippedOverride => RewardData?.CanBeSkippedOverride ?? false;
    public bool RewardRequiresPlayerInput => RewardData?.RequiresPlayerInput ?? false;
    public bool UnobtainableAfterShown => RewardData?.UnobtainableAfterShown ?? false;
    public bool Unlocked => unlocked;
    public bool FromTrial => !string.IsNullOrEmpty(fromTrialID) || fromTitanTrial;
    public string ReplayDataId => RewardData?.GetReplayDataID() ?? string.Empty;
    public string RelicIdToNotify => relicIdToNotify;

    [SerializeField]
    private List<string> relicIds = new List<string>();

    [SerializeField]
    private int totalUses = 1;
    public int TotalUses => totalUses;

    [SerializeField]
    private int remainingUses = 1;
    /// <summary>
    /// Service merchant rewards always report one use left. The getter needs RewardData loaded.
    /// </summary>
    public int RemainingUses { get => this.RewardData.IsSerivceMerchantReward ? 1 : remainingUses; set => remainingUses = value; }
    public RewardState LateRefreshUses(int numUses)
    {
        // Sets both counts and returns this, so it can be chained right after the constructor.
        this.totalUses = numUses;
        this.remainingUses = numUses;
        return this;
    }

    public string CollectButtonLabelKey => unlocked ? "ScreenReward_Collect" : "CardLocked_TooltipTitle";

    public string CollectButtonLabelOverride => null;

    public string SkipButtonLabelKeyOverride => null;

    public string CollectSFXCueName => RewardData?.CollectSFXCueName;

    public RewardState(GrantableRewardData rewardData, SaveManager saveManager)
    {
        RewardData = rewardData;
        rewardData.SetSaveManager(saveManager);
        this.rewardId = rewardData.GetID();
        this.totalUses = rewardData.NumUses;
        this.remainingUses = rewardData.NumUses;
    }

    public bool LoadRewardData(SaveManager saveManager)
    {
        // Skips the lookup when the loaded data already has the saved id.
        if(RewardData != null && RewardData.GetID() == rewardId)
        {
            return true;
        }

        RewardData = saveManager.GetAllGameData().FindRewardData(rewardId);
        if(RewardData == null)
        {
            Log.Error(LogGroups.Gameplay, $"Couldn't find any RewardData with id {rewardId}");
            return false;
        }
        
        RewardData.SetSaveManager(saveManager);
        return true;
    }

    public void MarkNonInteractable()
    {
        unlocked = false;
    }

    public void MarkAsSeen()
    {
        seen = true;
    }

    public void SetRelicIdToNotify(string setRelidIdToNotify)
    {
        relicIdToNotify = setRelidIdToNotify;
    }

    public virtual void GrantReward(SaveManager saveManager, PlayerManager playerManager, ScreenManager screenManager, AllGameManagers allGameManagers, Action<GrantResult> rewardGrantedCallback = null, 
        Action interactionCompleteCallback = null, GrantableRewardData.Source source = GrantableRewardData.Source.Map, int cost = 0, bool prepaid = false, bool allowCancelOverride = true)
    {
        if (RewardData == null)
        {
            Log.Error(LogGroups.Gameplay, $"Cannot grant reward from RewardState {rewardId} because its RewardData is missing or hasn't been loaded!");
            return;
        }

        // Marked seen before granting, so HasBeenVisited holds even if the reward is then skipped.
        seen = true;

        // Reseeding right before the grant makes its rolls depend only on the reseed value, not on
        // earlier RNG use.
        ResetRNGBeforeGrantingReward(source);
        RewardData.GrantReward(new GrantableRewardData.GrantParams{
            systemManagers = allGameManagers.GetSystemManagers(),
            coreGameManagers = allGameManagers.GetGameRunManagers(),
            source = source, allowCancelOverride = allowCancelOverride, 
            displayedCost = cost,
            interactionCompleteCallback = interactionCompleteCallback,
            correspondingReward = this,
            pregenRewardId = PregenRewardId,
            rewardGrantedCallback = (grantResult) =>
                {
                    // Claims both before and after the caller's callback. The second call
                    // recomputes claimed after any change the callback made, and it passes false
                    // so a merchant good's purchase count is not raised again.
                    this.ClaimReward();
                    rewardGrantedCallback?.Invoke(grantResult);
                    this.ClaimReward(false);
                },
            rewardSkippedCallback = () =>
                {
                    // A merchant reward skipped without being paid for stays unclaimed. Any other
                    // skipped reward is claimed without incrementing.
                    if (prepaid || source != (GrantableRewardData.Source.Merchant))
                    {
                        this.ClaimReward(increment:false);
                    }

                    if (source == GrantableRewardData.Source.Merchant)
                    {
                        var merchantScreen = screenManager.GetScreen(ScreenName.Merchant) as MerchantScreen;
                        merchantScreen.RefreshGoods();
                    }

                }
        });

    }

    public virtual void ClaimReward(bool increment = true)
    {
        // Claimed is recomputed on each call rather than kept once set. It becomes true only when
        // remainingUses is zero or less, and this method never lowers remainingUses itself.
        claimed = remainingUses <= 0;
    }

    public virtual void UnclaimReward()
    {
        claimed = false;
        seen = false;
        // Restores all uses so the reward can be claimed again from the start.
        remainingUses = totalUses;
    }

    public bool IsActive(Location location)
    {
        return location != null && this.IsActive(location.Distance, location.Branch, location.Index);
    }

    /// <summary>
    /// ALL_INDICES in any query argument matches every stored value, so IsActive(3, -1, -1) is true
    /// for any location at distance 3. An empty location list gives false.
    /// </summary>
    public bool IsActive(int distance, int branch, int index)
    {
        foreach (var active in activeForNodeLocations)
        {
            if (active.Distance == distance || distance == Location.ALL_INDICES)
            {
                if (active.Branch == branch || branch == Location.ALL_INDICES)
                {
                    if (active.Index == index || index == Location.ALL_INDICES)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    public void SetActive(int distance, int branch, int index)
    {
        // Prevents duplicate entries, including positions a wildcard query already covers.
        if (!IsActive(distance, branch, index))
        {
            activeForNodeLocations.Add(new Location(distance, branch, index));
        }
    }

    public void RemoveFromLocation(Location removeLocation)
    {
        // Removes only the last exactly equal entry. Wildcards are not applied here.
        for (int i = activeForNodeLocations.Count - 1; i >= 0; --i)
        {
            if (activeForNodeLocations[i].Equals(removeLocation))
            {
                activeForNodeLocations.RemoveAt(i);
                break;
            }
        }
    }

    public void SetUpDisplay(RewardDetailsUI rewardDetailsUI, SaveManager saveManager)
    {
        rewardDetailsUI.Set(RewardData);
    }

    public bool CanGrantWithoutRewardSequence(SaveManager saveManager, GrantableRewardData.Source source)
    {
        // Missing or locked content always needs the full reward sequence.
        if (RewardData == null || !RewardData.IsContentUnlocked(saveManager))
        {
            return false;
        }

        if (RewardData.RequiresPlayerInput && (source == GrantableRewardData.Source.Map || source == GrantableRewardData.Source.Battle))
        {
            return true;
        }
        else if(!RewardData.CanBeSkipped && source == GrantableRewardData.Source.Battle)
        {
            // This is due to a balancing issue with shades in the end of encounter staircase rewards
            return true;
        }

        return false;
    }

    public void RefreshStateWhenDisplayed(SaveManager saveManager)
    {
        // Recomputed on each display, so a reward locked earlier can become interactive again.
        unlocked = RewardData != null && RewardData.IsContentUnlocked(saveManager, true);
        if (!unlocked)
        {
            MarkNonInteractable();
            return;
        }

        // Only unlocked rewards are marked discovered.
        RewardData?.MarkDiscoveredWhenVisible(saveManager.GetMetagameSave());
    }
    
    public int GetGoldForSkipping(BalanceData balanceData)
    {
        return RewardData?.GetGoldForSkipping(balanceData.GetGoldForSkippingRewards()) ?? 0;
    }

    public FloatingRewardUI.Data GetFloatingReward()
    {
        var data = RewardData?.GetFloatingReward();
        if (data != null)
        {
            data.startPos = floatingRewardScreenPos;
        }
        return data;
    }

    public void SetTrialID(string trialID)
    {
        fromTrialID = trialID;
    }
    
    public void SetTitanTrial()
    {
        fromTitanTrial = true;
    }

    public void SetFloatingRewardScreenPos(Vector3 pos)
    {
        floatingRewardScreenPos = pos;
    }

    protected virtual void ResetRNGBeforeGrantingReward(GrantableRewardData.Source source)
    {
        // The seed hashes the determinism id, "reward" and the source name, so the same reward
        // granted from the same source gets the same random sequence.
        RandomManager.ResetRng(RngId.Rewards, RandomManager.GetMurmurHash(RewardData.GetRngDeterminismID() + "reward" + source.ToString()));
    }
}
