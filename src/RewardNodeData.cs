/*
 * Supplies a map node's reward list and turns it into reward states and tooltips. The list is the
 * authored rewards unless an owned relic has a substitution entry. That choice is cached per node
 * asset in a static dictionary until ClearCaches runs, so relics gained before then are not seen.
 * GetGrantableRewards expands the filtered list into grantable rewards tagged with node, distance,
 * branch and list index. TriggerNode later reloads the unclaimed saved states for a location and
 * shows them on the reward screen.
 */
using System;
using LansaLix;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LansaLix.Logging;

[Serializable]
[CreateAssetMenu(fileName = "RewardNodeData", menuName = "Hades/Rewards/RewardNodeData", order = 2104)]
public sealed class RewardNodeData : MapNodeData, IRewardGiver
{
    [Space, Header("Reward Node Data")]
    [SerializeField, Tooltip("Override the title, with the title from the first reward.")]
    private bool OverrideTooltipTitleBody;

    [SerializeField, Tooltip("Override the title with values from the first reward.")]
    private bool UseFormattedOverrideTooltipTitle; 

    [SerializeField, Tooltip("Only specify if we will use the filter. None is the same as everything.")]
    private ClassData requiredClass;
    
    [SerializeField]
    private bool grantImmediately;

    [SerializeField] 
    private List<RewardData> rewards;

    [Serializable]
    public class RelicRewardsSubstitution
    {
        [SerializeField]
        private RelicData relicData;
        public RelicData RelicData => relicData;

        [SerializeField]
        private List<RewardData> replacementRewards;
        public IReadOnlyList<RewardData> ReplacementRewards => replacementRewards;
    }

    [SerializeField, Tooltip("When populated, will replace the reward list with the specified one, when the corresponding relic is active. Last active relic wins - no merging happens")]
    private List<RelicRewardsSubstitution> relicRewardsSubstitutions = new List<RelicRewardsSubstitution>();

    /// <summary>
    /// Static and shared by all node assets, with one entry per node, filled on first read.
    /// </summary>
    private static Dictionary<RewardNodeData, IReadOnlyList<RewardData>> _cachedRewardsPerNode = new Dictionary<RewardNodeData, IReadOnlyList<RewardData>>();

    public ClassData RequiredClass => requiredClass;

    public IReadOnlyList<RewardData> GetRewards() => _cachedRewards;

    /// <summary>
    /// Substitutions are checked in list order, and each active one overwrites the previous pick,
    /// so the last owned relic wins. With no run managers, the authored list is cached as is.
    /// </summary>
    private IReadOnlyList<RewardData> _cachedRewards 
    { 
        get {
            if (!_cachedRewardsPerNode.TryGetValue(this, out var cachedRewards))
            {
                cachedRewards = rewards;
                var managers = AllGameManagers.Instance.GetGameRunManagers();
                if (managers != null)
                {
                    var relicManager = managers.GetRelicManager();
                    foreach (var substitution in relicRewardsSubstitutions)
                    {
                        if (relicManager.HasRelicState(substitution.RelicData.GetID()))
                        {
                            cachedRewards = substitution.ReplacementRewards;
                        }
                    }
                }
                _cachedRewardsPerNode[this] = cachedRewards;
            }
            return cachedRewards;
        }
    }

    public static void ClearCaches()
    {
        _cachedRewardsPerNode.Clear();
    }

    public string GetRewardGiverID()
    {
        return GetID();
    }

    public void SetSaveManager(SaveManager saveManager)
    {
        // Both the authored list and every substitution list are covered, since any of them may
        // become the cached one.
        foreach (var reward in rewards)
        {
            if (reward is GrantableRewardData grantableRewardData)
            {
                grantableRewardData.SetSaveManager(saveManager);
            }
        }

        foreach (var relicRewardsSubstitution in this.relicRewardsSubstitutions)
        {
            foreach (var reward in relicRewardsSubstitution.ReplacementRewards)
            {
                if (reward is GrantableRewardData grantableRewardData)
                {
                    grantableRewardData.SetSaveManager(saveManager);
                }
            }
        }
    }
    /// <summary>
    /// Order of precedence: the pyre heart tooltip, then the first reward's title, then the
    /// localized body formatted with the first reward's value, then the base body. An empty list
    /// with the title override logs an error and falls back to the base body.
    /// </summary>
    public override string GetTooltipBody()
    {
        if (usePyreHeartHpTooltipKey)
        {
            return GetPyreheartRewardData();
        }
        
        if (OverrideTooltipTitleBody)
        {
            if (_cachedRewards.Count > 0)
            {
                return _cachedRewards[0].RewardTitle;
            }
            else
            {
                Log.Error(LogGroups.Gameplay, $"Reward node '{name}' doesn't have rewards associated with it for overriding tooltip body.");
            }
        }
        else if (UseFormattedOverrideTooltipTitle && _cachedRewards.Count > 0)
        {
            return string.Format(this.tooltipBodyKey.Localize(), _cachedRewards[0].RewardValue);
        }

        return base.GetTooltipBody();
    }

    public List<GrantableRewardData> GetGrantableRewards(SaveManager saveManager, bool isEndlessRun, bool hasAlliedChampion)
    {
        var grantableRewards = new List<GrantableRewardData>();
        // The pooled relic list goes back to the pool when the using block ends. The returned list
        // is not pooled.
        using (GenericPools.GetList<RelicState>(out var relicStates))
        {
            saveManager.GetAllRelics(relicStates);
            for (int i = 0; i < _cachedRewards.Count; ++i)
            {
                var rewardData = _cachedRewards[i];
                if (rewardData.DoesPassFilter(isEndlessRun, hasAlliedChampion) && rewardData.IsValidGivenRelics(relicStates))
                {
                    // i is the position in the full cached list, so skipping filtered rewards does
                    // not shift the ids of later ones.
                    var pregenId = new PregeneratedRewardID(this, saveManager.GetCurrentDistance(), saveManager.GetCurrentBranch(), i);
                    rewardData.GatherGrantableRewards(grantableRewards, saveManager, pregenId, null);
                }
            }
            return grantableRewards;
        }
    }

    public override bool CanBeTriggered(RewardState.Location location, SaveManager saveManager)
    {
        // True only when some unclaimed reward remains at the location.
        var rewards = saveManager.GetRewardsAtDistance(location, true);
        return !rewards.IsNullOrEmpty();
    }

    public override bool HasBeenVisited(RewardState.Location location, SaveManager saveManager)
    {
        var rewards = saveManager.GetRewardsAtDistance(location);
        // A claimed reward still counts if it was seen.
        return rewards.Exists(r => r.Seen);
    }

    public override void TriggerNode(RewardState.Location location, SaveManager saveManager, ScreenManager screenManager, Action callback = null)
    {
        base.TriggerNode(location, saveManager, screenManager, callback);

        Log.Info(LogGroups.Gameplay, $"Triggering map reward at {location}");

        var rewards = saveManager.GetRewardsAtDistance(location, unclaimedOnly:true);
        if (rewards.Count > 0)
        {
            rewards.ForEach((reward) =>
            {
                reward.LoadRewardData(saveManager);
                reward.FromRewardNode = this;
                // The index is the reward's position in this unclaimed list.
                reward.PregenRewardId = new PregeneratedRewardID(this, saveManager.GetCurrentDistance(), saveManager.GetCurrentBranch(), rewards.IndexOf(reward));
            });

            screenManager.ShowScreen(ScreenName.Reward, (screen) =>
            {
                (screen as RewardScreen).Show(rewards, GrantableRewardData.Source.Map, null, grantImmediately, location);
            });

            // The caller's callback runs when the reward screen is about to complete. With nothing
            // unclaimed it runs at once.
            screenManager.OnBeforeScreenCompleted(ScreenName.Reward, (_) =>
            {
                callback?.Invoke();
            });
        }
        else
        {
            callback?.Invoke();
        }
    }

    public override bool CanCollectDirectlyFromMap() => grantImmediately;

	public override void CollectAllPossibleRewardDatas(HashSet<GrantableRewardData> intoSet)
	{
		foreach (var rewardData in _cachedRewards)
		{
			rewardData.GatherAllPossibleRewards(intoSet);
		}
	}

    private string GetPyreheartRewardData()
    {
        var tooltipString = this.tooltipBodyKey?.Localize();
        if (tooltipString == null)
        {
            Log.Error(LogGroups.Gameplay, $"Reward node '{name}' doesn't have a tooltip body key associated with it.");
            return string.Empty;
        }
        else
        {
            // Any -1 left here appears in the text when no matching reward or effect was found.
            // The heal amount defaults to 0.
            var healAmount = 0;
            var maxHp = -1;
            var attack = -1;
            var maxHpUpgrade = -1;

            foreach (var rewardData in _cachedRewards)
            {
                // With several health rewards, the last one sets both values.
                if (rewardData is HealthRewardData hpReward)
                {
                    maxHp = hpReward.RewardValue;
                    healAmount = hpReward.GetPossibleHealAmount();
                }
                else if (rewardData is MutatorRewardData mutatorReward)
                {
                    foreach (var effect in mutatorReward.GetRelicData().GetEffects())
                    {
                        // Effects are matched by their class name string, and the second integer
                        // parameter selects the upgrade amount.
                        if (effect.GetEffectClassName() == "RelicEffectIncreasePyreHealth")
                        {
                            maxHpUpgrade = AllGameManagers.Instance.GetSaveManager().GetPyreUpgradeHealthAmount(effect.GetParamInt2());
                        }
                        else if (effect.GetEffectClassName() == "RelicEffectIncreasePyreAttack")
                        {
                            attack = AllGameManagers.Instance.GetSaveManager().GetPyreUpgradeAttackAmount(effect.GetParamInt2());
                        }
                    }
                }
            }
            // The four-argument format is used only when a positive max HP upgrade was found.
            // Otherwise only heal and max HP are passed.
            return maxHpUpgrade > 0 ? $"{string.Format(tooltipString, healAmount, maxHp, attack, maxHpUpgrade)}" : $"{string.Format(tooltipString, healAmount, maxHp)}";
            
        }
    }
}
