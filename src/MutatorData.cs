using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// A run modifier: a relic whose boon value is signed, so positive entries help the player and
/// negative ones hinder, and GetRandomMutators combines one of each with a third.
/// </summary>
public sealed class MutatorData : RelicData, IRewardGiver
{
    // The boon value for this modifier - used when calculating the total boons for a set of modifiers
    [SerializeField]
    private int boonValue = 0;

    /// <summary>
    /// Set true if this mutator is causing a problem in a daily challenge context.
    /// </summary>
    [SerializeField]
    private bool disableInDailyChallenges = false;

    /// <summary>
    /// Set true if this mutator is only meant to exist in Soul Savior
    /// </summary>
    [SerializeField]
    private bool isSoulSaviorModeOnly = false;

    /// <summary>
    /// If a DLC is required for this mutator.
    /// </summary>
    [SerializeField]
    private DLC requiredDLC;

    /// <summary>
    /// Tag field that can be used to find similar mutators
    /// </summary>
    [SerializeField]
    private List<string> tags;

    // Balance tuning for "total boon value" (for requested reference, 
    // total boon value is the sum of all boon values of the modifiers for a run)
    private const int BoonTotalRangeLow = -5;
    /// <summary>
    /// With both bounds negative, a rolled set always leans harder overall, e.g. +3 and -4 give -1,
    /// so the third must be between -4 and -1.
    /// </summary>
    private const int BoonTotalRangeHigh = -2;

    // Number of iterations we'll do to try and find an original, single, set of 3 mutators before we accept duplicates
    private const int RandomMutatorRetryMax = 1000;

    public int GetBoonValue()
    {
        return boonValue;
    }

    public bool GetDisableInDailyChallenges()
    {
        return disableInDailyChallenges;
    }

    public bool IsSoulSaviorModeOnly()
    {
        return isSoulSaviorModeOnly;
    }

    public List<string> GetTags()
    {
        return tags;
    }

    public override bool CanShowNotifications => false;

    public string GetRewardGiverID()
    {
        return GetID();
    }
    public override string RelicTypeKey => "RelicType_Mutator";

    public DLC GetRequiredDLC()
    {
        return requiredDLC;
    }

    // Evaluation logic for currently active mutators that rely on save data - this is stateless and doesn't make any modifications to the mutators list.
    public static List<MutatorState> GetRandomMutators(IReadOnlyList<MutatorData> mutatorDatas, SaveManager saveManager, bool excludeMutatorsDisabledInDailyChallenges = true)
    {
        List<MutatorState> randomMutators = new List<MutatorState>();

        if (saveManager != null)
        {
            //Filter out mutators whose DLC is not available based on chosen mods or what was in the save state if a day run.
            mutatorDatas = mutatorDatas.Where(m => saveManager.IsDlcAvailableWhenStartingRun(m.GetRequiredDLC())).ToList();
        }

        if (mutatorDatas != null)
        {
            if (excludeMutatorsDisabledInDailyChallenges)
            {
                mutatorDatas = mutatorDatas.Where(m => !m.GetDisableInDailyChallenges()).ToList();
            }

            // tags to help us differentiate across the 3 rolled mutators
            HashSet<string> tags = new HashSet<string>();
            // Each pass rebuilds the set from scratch; the loop only ends early by break once
            // three mutators are added.
            for (int i = 1; i <= RandomMutatorRetryMax; i++)
            {
                randomMutators.Clear();
                tags.Clear();

                // Pick a mutator with a positive boon value, use that as a component of filtering the negative side
                IEnumerable<MutatorData> mutatorsThatHaveValidPositiveSide = mutatorDatas.Where(m => m.GetBoonValue() > 0);
                
                
                // If no mutator has a positive boon value, every pass finds nothing and the method
                // returns an empty list after all retries.
                MutatorData positiveMutatorData = mutatorsThatHaveValidPositiveSide.RandomElement(RngId.NonDeterministic);
                if (positiveMutatorData != null)
                {
                    tags.UnionWith(positiveMutatorData.GetTags());

                    // Excluding any mutator that shares a tag with the positive pick keeps the two
                    // from overlapping in theme.
                    IEnumerable<MutatorData> mutatorsThatHaveValidNegativeSide = mutatorDatas.Where(m =>
                    {
                        // found a non-positive mutator
                        if (m.GetBoonValue() < 0)
                        {
                            // And it has no overlapping tags with the positive - this can be expanded later to any level we need, but I'd seen the boons themselves being overlapping, which is undesirable
                            return !m.GetTags().Any(t => tags.Contains(t));
                        }

                        return false;
                    });

                    MutatorData negativeMutatorData = mutatorsThatHaveValidNegativeSide.RandomElement(RngId.NonDeterministic);
                    if (negativeMutatorData != null)
                    {
                        tags.UnionWith(negativeMutatorData.GetTags());

                        int boonTotal = positiveMutatorData.GetBoonValue() + negativeMutatorData.GetBoonValue();

                        // The third must bring the summed boon value into the range
                        // BoonTotalRangeLow to BoonTotalRangeHigh inclusive, differ by asset key
                        // from the first two and share no tag with either.
                        IEnumerable<MutatorData> mutatorsThatHaveValidNeutralSide = mutatorDatas.Where(m =>
                        {
                            // This pushes us in the direction of selecting a third, neutral, that rounds out the new run in interesting ways (previewing a change, speeding up the battles, removing the gimmick soul forges)
                            if ((m.GetBoonValue() + boonTotal) >= BoonTotalRangeLow && (m.GetBoonValue() + boonTotal) <= BoonTotalRangeHigh)
                            {
                                if ((m.GetAssetKey() != positiveMutatorData.GetAssetKey()) && (m.GetAssetKey() != negativeMutatorData.GetAssetKey()))
                                {
                                    return (!m.GetTags().Any(t => tags.Contains(t)));
                                }
                            }
                            return false;
                        });

                        if (mutatorsThatHaveValidNeutralSide == null || mutatorsThatHaveValidNeutralSide.Count() == 0)
                        {
                            // Retrying rolls a new positive and negative pair, which may admit a
                            // fitting third.
                            if (i < RandomMutatorRetryMax)
                            {
                                // Couldn't find a complimentary third one, try again
                                continue;
                            }
                            Log.Warning(LogGroups.Gameplay, $"Random mutator selection was unable to find a third option, picking one at random to go along with these - positive mutator: {positiveMutatorData.GetAssetKey()}, negativeMutator: {negativeMutatorData.GetAssetKey()}");
                            // We don't have the low+tags, replace the query to abandon those params and just find something.
                            mutatorsThatHaveValidNeutralSide = mutatorDatas.Where(m => (m.GetAssetKey() != positiveMutatorData.GetAssetKey()) && (m.GetAssetKey() != negativeMutatorData.GetAssetKey()));
                        }
                        // If only the first two mutators exist, this pick comes up empty and the
                        // third state is built from it.
                        MutatorData neutralMutatorData = mutatorsThatHaveValidNeutralSide.RandomElement(RngId.NonDeterministic);

                        // The order is fixed: positive, negative, then the rounding-out pick.
                        randomMutators.Add(new MutatorState(positiveMutatorData, null));
                        randomMutators.Add(new MutatorState(negativeMutatorData, null));
                        randomMutators.Add(new MutatorState(neutralMutatorData, null));
                        break;
                    }
                }
            }
        }
        return randomMutators;
    }
}
