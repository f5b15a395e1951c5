/*
 * Computes, from balance data, a ceiling per tracked value that keeps progress below each unlock
 * threshold by the FTUE cap fraction, and clamps values against it. Initialize fills the table and
 * should run before CapValue; tracked values without an entry pass through unchanged.
 */
using System.Collections.Generic;

public sealed class FtueUnlocksCapTable
{
    private Dictionary<MetagameSaveData.TrackedValue, int> cappedValues = new Dictionary<MetagameSaveData.TrackedValue, int>();

    public void Initialize(BalanceData balanceData)
    {
        float ftueCap = balanceData.GetFtueTrackedValueCap();
        // Non-crew class unlocks are added after the PyreHeart unlocks, and crew classes are
        // skipped.
        foreach (var character in balanceData.GetPyreHeartCharacterDatas())
        {
            AddUnlock(character.GetPyreHeartData().GetUnlockData(), ftueCap);
        }
        foreach (var characterClass in balanceData.GetClassDatas())
        {
            if (!characterClass.IsCrew())
            {
                AddUnlock(characterClass.GetUnlockCriteria(), ftueCap);
            }
        }
    }

    private void AddUnlock(UnlockCriteria unlockCriteria, float ftueTrackedValueCap)
    {
        MetagameSaveData.TrackedValue unlockConditionKey = unlockCriteria.GetUnlockCondition();
        // Tracked values that opt out of FTUE capping get no entry.
        if (!unlockConditionKey.ShouldFtueCapProgress())
        {
            return;
        }
        // E.g. threshold 10 with cap 0.8 gives floor(8.0) = 8.
        int cappedValue = (int)System.MathF.Floor(unlockCriteria.GetParamInt() * ftueTrackedValueCap);
        if (!cappedValues.TryGetValue(unlockConditionKey, out var existingCap))
        {
            cappedValues.Add(unlockConditionKey, cappedValue);
            existingCap = cappedValue;
        }
        // When several unlocks share one tracked value, the smallest cap wins: thresholds 10 and 5
        // at 0.8 give 8 and 4, and 4 is kept.
        cappedValues[unlockConditionKey] = System.Math.Min(existingCap, cappedValue);
    }

    public int CapValue(MetagameSaveData.TrackedValue trackedValueType, int value)
    {
        if (cappedValues.TryGetValue(trackedValueType, out var cap))
        {
            return System.Math.Min(value, cap);
        }
        return value;
    }
}
