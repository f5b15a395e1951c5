/*
 * Abstract base for all rewards. It holds the serialized display data, each piece falling back to
 * a virtual hook when left unset. `DoesPassFilter` and `IsValidGivenRelics` decide eligibility
 * from the filter flags and the required relic. Subclasses implement the two gather methods to
 * produce the grantable rewards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public abstract class RewardData : GameData {
    [Header("Reward Data")]
    [SerializeField] protected Sprite _rewardSprite;
    /// <summary>
    /// `RewardTitle` uses this key only when it has a translation, otherwise
    /// `GetFallbackRewardTitle`.
    /// </summary>
    [SerializeField, LocalizedTextKey(true)] protected string _rewardTitleKey;
    [SerializeField, LocalizedTextKey(true)] protected string _rewardDescriptionKey;
    [SerializeField] protected string _collectSFXCueName;
    [SerializeField] protected int[] costs;
    [SerializeField] protected bool _showRewardFlowInEvent;
    [SerializeField] public bool ShowRewardAnimationInEvent = false;
    [SerializeField] protected bool _showCancelOverride = false;
    [SerializeField] protected Filter _filter;
    /// <summary>
    /// Keeps values that were serialized under the old field name.
    /// </summary>
    [FormerlySerializedAs("_requiresMutator")]
    [SerializeField] protected RelicData _requiresRelic = null;
    [SerializeField] protected bool isUniqueInEndlessMode = false;

    /// <summary>
    /// A bit-flag enum, so flags combine. Setting both `NotInEndless` and `OnlyInEndless` excludes
    /// every run.
    /// </summary>
    [Flags]
    public enum Filter {
        None = 0,
        NotInEndless = 1 << 0,
        OnlyInEndless = 1 << 1,
        OnlyIfHasAlliedChampion = 1 << 2,
    }

    /// <summary>
    /// Implementations add their grantable rewards into `rewardsList`.
    /// </summary>
    public abstract void GatherGrantableRewards(ICollection<GrantableRewardData> rewardsList, SaveManager saveManager,
        PregeneratedRewardID pregenId = default, ICollection<GrantableRewardData> excludeList = null, bool fromReroll = false);
    public abstract void GatherAllPossibleRewards(ICollection<GrantableRewardData> rewardsList);

    public virtual int RewardValue => 0;

    public bool IsUniqueInEndlessMode => isUniqueInEndlessMode;

    public virtual string RewardTitle => _rewardTitleKey.HasTranslation() ? _rewardTitleKey.Localize() : GetFallbackRewardTitle();
    public virtual string RewardDescription => RewardDescriptionKey?.Localize();
    /// <summary>
    /// Returns a key rather than text, so both `RewardDescription` and `GetDescriptionText`
    /// localize the same choice.
    /// </summary>
    public string RewardDescriptionKey => _rewardDescriptionKey.HasTranslation() ? _rewardDescriptionKey : GetFallbackRewardDescriptionKey();
    public virtual string RewardDetail => null;
    public string CollectSFXCueName => _collectSFXCueName;
    /// <summary>
    /// Unity's `!=` on objects also treats a destroyed or missing sprite as null, which leads to
    /// the fallback.
    /// </summary>
    public Sprite RewardSprite => _rewardSprite != null ? _rewardSprite : GetFallbackRewardSprite();
    public virtual int[] Costs => costs;
    public bool ShowRewardFlowInEvent => _showRewardFlowInEvent;
    public string GetAssetKey() => name;

    /// <summary>
    /// Each flag vetoes on its own. For example, an endless run with `NotInEndless` set fails,
    /// while no flags set passes every run.
    /// </summary>
    public bool DoesPassFilter(bool isEndlessRun, bool hasAlliedChampion) {
        if (isEndlessRun && _filter.HasFlag(Filter.NotInEndless)) return false;
        if (!isEndlessRun && _filter.HasFlag(Filter.OnlyInEndless)) return false;
        if (!hasAlliedChampion && _filter.HasFlag(Filter.OnlyIfHasAlliedChampion)) return false;

        return true;
    }

    /// <summary>
    /// With no required relic, any relic list passes, including an empty one. Otherwise an active
    /// relic's ID must equal the required relic's ID.
    /// </summary>
    public bool IsValidGivenRelics(IReadOnlyList<RelicState> activeRelics) {
        bool validGivenRelics = true;
        if (_requiresRelic != null) {
            validGivenRelics = false;
            foreach (RelicState activeRelicState in activeRelics) {
                var otherIdAlt = activeRelicState.GetRelicDataID();
                if (_requiresRelic.GetID() == otherIdAlt) {
                    validGivenRelics = true;
                    break;
                }
            }
        }

        return validGivenRelics;
    }

    public virtual void PregenerateRelicRewards(IRewardGiver giver, RewardState.Location location, SaveManager saveManager, bool fromReroll = false) {}

    public virtual string GetFallbackRewardTitle() { return null; }
    public virtual Sprite GetFallbackRewardSprite() { return null; }
    public virtual string GetFallbackRewardDescriptionKey() { return null; }

    public virtual string GetDescriptionText(SaveManager saveManager) {
        return RewardDescriptionKey.Localize();
    }
}
