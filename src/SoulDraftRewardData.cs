/*
 * Grants a soul chosen from a draft. GetFilteredSoulChoices takes candidates from the pool, drops
 * souls already selected or not allowed at the current distance, then swaps each survivor for a
 * higher unlocked tier. CanBeGranted reports whether anything remains. GrantReward shows the
 * survivors on the soul choice screen, capping the number of options by how many unique souls are
 * unlocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Assertions;
using static BalanceData;

public sealed class SoulDraftRewardData : GrantableRewardData
{
    [Header("Soul Draft Reward Data")]
    [SerializeField, AssertNotNull]
    private SoulPool draftPool;

    [SerializeField]
    private bool randomizeOrder = true;

    [SerializeField]
    private bool ignoreClassFilter;

    [SerializeField, Range(1, 3), Tooltip("Unlock settings override this")]
    private uint draftOptionsCount = 3;

    [SerializeField, EnumFlag]
    private RunState.ClassType classType;

    /// <summary>
    /// Shared empty list passed as the excluded ids, so no soul is excluded.
    /// </summary>
    private static List<string> emptyExclude = new List<string>();

    public override InteractionType interactionType => InteractionType.Draft;

    public override int GetGoldForSkipping(GoldForSkippingRewardsData data)
    {
        return GetGoldForSkippingOverride(data.blessingDraft);
    }

    public override bool CanBeSkipped => false;
    public override bool CanBeGranted(SaveManager saveManager)
    {
        using (GenericPools.GetList<SoulData>(out var allSoulDraftChoices))
        {
            this.GetFilteredSoulChoices(saveManager, allSoulDraftChoices, null);
            return allSoulDraftChoices.Count > 0;
        }
    }

    public override void GrantReward(GrantParams grantParams)
    {
        // Unlike in CanBeGranted, this list is not pooled. The setup lambda below captures it and
        // passes it to the screen.
        List<SoulData> allSoulDraftChoices = new List<SoulData>();
        this.GetFilteredSoulChoices(this.saveManager, allSoulDraftChoices, grantParams.pregenRewardId);

        // With no choices, the reward counts as skipped and the interaction ends at once.
        if (allSoulDraftChoices.Count == 0)
        {
            grantParams.rewardSkippedCallback?.Invoke();
            grantParams.interactionCompleteCallback?.Invoke();
            return;
        }
        
        var totalUniqueUnlockedSouls = SoulHelper.GetNumUniqueUnlockedSouls();
        var soulViabilityCutoff = saveManager.GetBalanceData().GetRegionRunSoulOptions().unlocksForRunStartSelectButton3;

        // Don't show entire pool as options
        var viableSoulCount = totalUniqueUnlockedSouls >= soulViabilityCutoff ? draftOptionsCount : 2u;
        // At most two options are shown until enough unique souls are unlocked.
        var draftCount = Mathf.Min(draftOptionsCount, viableSoulCount);

        // Example with draftOptionsCount 3: below the unlock cutoff the count is min(3, 2) = 2,
        // and at or above it the count is 3. A draftOptionsCount of 1 stays 1 either way.
        this.DoUIScreenConfirmationFlow(ScreenName.SoulChoice, grantParams,
            (screen, relicScreenSetupConfirmation) =>
            {
                if (screen is SoulDraftScreen draftScreen)
                {
                    string fromTitle = grantParams.correspondingReward?.FromRewardNode?.GetTooltipTitle() ?? this.RewardTitle;
                    bool canBeSkipped = grantParams.correspondingReward?.CanBeSkipped ?? false;
                    draftScreen.Setup(allSoulDraftChoices, (int)draftCount, fromTitle, canBeSkipped,
                        (soulData) =>
                        {
                            // The chosen soul's id and asset key become the grant result. A null
                            // soul gives null fields.
                            relicScreenSetupConfirmation.Invoke(new GrantResult(soulData?.GetID(), soulData?.GetAssetKey(), nameof(LogEvents.DataOrigins.Soul)));
                            draftScreen.GrantRelicAndClose();
                        });
                }
            }, RewardGrantedCallbackTiming.OnItemChosen);
    }

    private void GetFilteredSoulChoices(SaveManager saveManager, List<SoulData> outList, PregeneratedRewardID pregenId)
    {
        // Each class flag that is set maps to the matching pool class bit, and the bits are
        // combined.
        PoolRewardData.GrantableClass classFilter = (classType.HasFlag(RunState.ClassType.MainClass) ? PoolRewardData.GrantableClass.Main : 0) |
                                               (classType.HasFlag(RunState.ClassType.SubClass) ? PoolRewardData.GrantableClass.Sub : 0) |
                                               (classType.HasFlag(RunState.ClassType.NonClass) ? PoolRewardData.GrantableClass.Generic : 0);
        // All three rarities are allowed and weighted equally.
        var choiceData = new PoolRewardData.RandomChoiceData
        {
            saveManager = saveManager,
            ignoreClassFilter = this.ignoreClassFilter,
            classFilter = classFilter,
            allRaritiesEquallyLikely = true,
            rarityFilter = PoolRewardData.GrantableRarity.Common | PoolRewardData.GrantableRarity.Uncommon | PoolRewardData.GrantableRarity.Rare,
            excludedIds = emptyExclude
        };
        var allSoulDraftChoices = this.draftPool.GetFilteredChoices(choiceData);

        // filter down to waht the player can actually choose from
        if (allSoulDraftChoices.IsNullOrEmpty())
        {
            Log.Info(LogGroups.Gameplay, $"[SoulDraftRewardData] Insufficient available options for soul reward '{this.name}', no soul rewards provided.");
            return;
        }
        
        // Walks backwards so RemoveAt does not shift entries still to be checked.
        for (var i = allSoulDraftChoices.Count - 1; i >= 0; i--)
        {
            var soul = allSoulDraftChoices[i]; 
            // filter out soul rewards the player already selected
            if (saveManager.GetIsSoulSelected(soul))
            {
                allSoulDraftChoices.RemoveAt(i);
                continue;
            }

            // filter out soul reward based off of distance settings
            if (!soul.CanDraftAtRunDistance(saveManager.GetRunState().GetCurrentDistance()))
            {
                allSoulDraftChoices.RemoveAt(i);
                continue;
            }
        }

        // Check if any unlocked higher tiers
        for (int i = allSoulDraftChoices.Count - 1; i >= 0; i--)
        {
            // Each remaining soul is swapped for its higher unlocked tier where one exists, after
            // filtering; a higher tier already selected or already offered is dropped instead.
            if (allSoulDraftChoices[i].TryGetHigherUnlockedTier(saveManager, out var higherTier))
            {
                // Contains also sees entries already swapped, so when two souls share a higher
                // tier only one copy stays. With [A, B] both upgrading to C, B becomes C at i = 1,
                // then A is dropped at i = 0, leaving [C].
                if (saveManager.GetIsSoulSelected(higherTier) || allSoulDraftChoices.Contains(higherTier))
                {
                    allSoulDraftChoices.RemoveAt(i);
                    continue;
                }
                allSoulDraftChoices[i] = higherTier;
            }
        }

        // finally add valid choices to outList
        outList.AddRange(allSoulDraftChoices);
    }
}
