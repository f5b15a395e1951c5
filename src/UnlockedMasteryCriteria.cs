/*
 * Defines mastery-unlock criteria that each cache a current count and a target count in
 * Unity-serialized fields and derive their unlocked state, instruction text and progress text from
 * those counts. The base class compares the two counts. Each subclass has an UpdateStatus method
 * that refreshes its cached counts from game or save data and returns true only when a cached
 * value changed, so callers can tell whether anything needs refreshing. The target shown to the
 * player can differ from the target used for the unlock check.
 */
using System;
using System.Linq;
using LansaLix;
using UnityEngine;

[Serializable]
public abstract class UnlockedMasteryCriteriaBase : IUnlockedMasteryCriteria
{
    public abstract int GetTargetUnlockCount();
    public abstract int GetCurrentCount();

    /// <summary>
    /// Null by default; each subclass here overrides it with its own instruction key.
    /// </summary>
    protected virtual string instructionsKey => null;

    public virtual int GetTargetUnlockCountToDisplay() { return GetTargetUnlockCount(); }

    /// <summary>
    /// Unlocked once the current count reaches the target, so 40 of 40 counts; with a target of 0,
    /// it is unlocked even at a count of 0.
    /// </summary>
    public bool IsUnlocked()
    {
        return GetCurrentCount() >= GetTargetUnlockCount();
    }

    public virtual string GetUnlockInstructions()
    {
        return LocalizationUtil.LocalizeWithNumberPlural(instructionsKey, GetTargetUnlockCountToDisplay());
    }

    /// <summary>
    /// Uses the display target rather than the real target, so with 12 mastered and 43 shown the
    /// localized divide format receives "12" and "43".
    /// </summary>
    public virtual string GetProgressString()
    {
        return string.Format("TextFormat_Divide".Localize(),
            LocalizationUtil.FormatNumber(GetCurrentCount()),
            LocalizationUtil.FormatNumber(GetTargetUnlockCountToDisplay()));
    }
}

[Serializable]
public sealed class MasterAllCardsUnlockedMasteryCriteria : UnlockedMasteryCriteriaBase
{
    [SerializeField]
    private int numCardsMastered;
    [SerializeField]
    private int numCards;
    [SerializeField]
    private int numCardsToDisplay;
    /// <summary>
    /// Not serialized, so it is false again after each load and the card total is recounted on the
    /// first UpdateStatus call.
    /// </summary>
    private bool isInitialized;

    // hardcode the crew card count so we don't change card count requirements when crew released unless update that prop
    private const int NumCrewCards = 257;

    protected override string instructionsKey => "MasteryFrameUnlockCriteria_MasterAllCards";

    public override int GetTargetUnlockCount() => numCards;
    public override int GetTargetUnlockCountToDisplay() => numCardsToDisplay;
    public override int GetCurrentCount() => numCardsMastered;


    /// <summary>
    /// The core-mastery card total is counted once per loaded instance; later calls only refresh
    /// the mastered count and the display target.
    /// </summary>
    public bool UpdateStatus(int setNumCardsMastered, bool isCrewUnlocked, AllGameData allGameData)
    {
        int prevNumCards = numCards;
        int prevNumCardsMastered = numCardsMastered;
        int prevNumCardsToDisplay = numCardsToDisplay;

        if (!isInitialized)
        {
            this.numCards = allGameData.GetAllCardData().Where(cardData => cardData.ShouldCountTowardsCoreMastery()).Count();
            isInitialized = true;
        }
        numCardsMastered = setNumCardsMastered;
        // Without crew unlocked, the shown target drops the fixed crew count, so 300 counted cards
        // show as 43. GetTargetUnlockCount still returns the full total, so the unlock check
        // always compares against every counted card.
        numCardsToDisplay = isCrewUnlocked ? numCards : numCards - NumCrewCards;

        // True if any of the three cached values differs from its value before this call.
        return prevNumCards != numCards || prevNumCardsMastered != numCardsMastered || prevNumCardsToDisplay != numCardsToDisplay;
    }
}

[Serializable]
public sealed class DefeatAllSeraphVariantsMasteryCriteria : UnlockedMasteryCriteriaBase
{
    [SerializeField]
    private int numSeraphVariants;
    [SerializeField]
    private int numDefeatedSeraphVariants;
    protected override string instructionsKey => "MasteryFrameUnlockCriteria_DefeatAllSeraphVariants";

    public override int GetTargetUnlockCount() => numSeraphVariants;
    public override int GetCurrentCount() => numDefeatedSeraphVariants;

    public bool UpdateStatus(MetagameSaveData metagameSaveData, System.Collections.Generic.Dictionary<MetagameSaveData.TrackedValue, int> trackedValueTargets)
    {
        int prevNumSeraphVariants = numSeraphVariants;
        int prevNumDefeatedSeraphVariants = numDefeatedSeraphVariants;

        const int defaultNumSeraphVariants = 3;
        // Takes the target from the supplied dictionary when it has this tracked value, otherwise
        // falls back to 3.
        numSeraphVariants = trackedValueTargets.ContainsKey(MetagameSaveData.TrackedValue.DefeatedAllSeraphVariants) ? trackedValueTargets[MetagameSaveData.TrackedValue.DefeatedAllSeraphVariants] : defaultNumSeraphVariants;

        // Progress comes from the same tracked value in the save data, defaulting to 0 if it is
        // absent.
        numDefeatedSeraphVariants = metagameSaveData.GetTrackedValue(MetagameSaveData.TrackedValue.DefeatedAllSeraphVariants, 0);

        return prevNumSeraphVariants != numSeraphVariants || prevNumDefeatedSeraphVariants != numDefeatedSeraphVariants;
    }
}

[Serializable]
public sealed class WonAllChallengesMasteryCriteria : UnlockedMasteryCriteriaBase
{
    [SerializeField]
    private int numChallengesWon;

    /// <summary>
    /// The target is this fixed constant; UpdateStatus never changes it and refreshes only the won
    /// count.
    /// </summary>
    private const int NumChallengesAtLaunch = 21;

    protected override string instructionsKey => "MasteryFrameUnlockCriteria_WonAllChallenges";

    public override int GetTargetUnlockCount() => NumChallengesAtLaunch;
    public override int GetCurrentCount() => numChallengesWon;

    public bool UpdateStatus(MetagameSaveData metagameSaveData)
    {
        int prevNumChallengesWon = numChallengesWon;
        numChallengesWon = metagameSaveData.GetTrackedValue(MetagameSaveData.TrackedValue.NumChallengesWon, 0);

        return prevNumChallengesWon != numChallengesWon;
    }
}

[Serializable]
public sealed class WinWithAllClanCombosAtMaxCovenantMasteryCriteria : UnlockedMasteryCriteriaBase
{
    [SerializeField]
    private int numClassCombos;
    [SerializeField]
    private int numWinningClassCombos;
    protected override string instructionsKey => "MasteryFrameUnlockCriteria_WinWithAllClassCombosAtMaxCovenant";

    public override int GetTargetUnlockCount() => numClassCombos;
    /// <summary>
    /// Same as the base default, so the shown target always equals the real one.
    /// </summary>
    public override int GetTargetUnlockCountToDisplay() => numClassCombos;
    public override int GetCurrentCount() => numWinningClassCombos;

    public bool UpdateStatus(MetagameSaveData metagameSaveData, System.Collections.Generic.Dictionary<MetagameSaveData.TrackedValue, int> trackedValueTargets)
    {
        int prevNumClassCombos = numClassCombos;
        int prevNumWinningClassCombos = numWinningClassCombos;

        const int defaultNumClassCombos = 40;
        // Target comes from the dictionary entry when present, otherwise 40.
        numClassCombos = trackedValueTargets.ContainsKey(MetagameSaveData.TrackedValue.WinWithAllClassCombosAtMaxCovenant) ? trackedValueTargets[MetagameSaveData.TrackedValue.WinWithAllClassCombosAtMaxCovenant] : defaultNumClassCombos;
        
        // The same tracked value key serves both as the target lookup and as the progress counter.
        numWinningClassCombos = metagameSaveData.GetTrackedValue(MetagameSaveData.TrackedValue.WinWithAllClassCombosAtMaxCovenant, 0);

        return prevNumClassCombos != numClassCombos || prevNumWinningClassCombos != numWinningClassCombos;
    }
}
