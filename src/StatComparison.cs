/*
 * Describes one comparison between a value from the current run and a reference value, either the
 * player's own earlier value or a friend's. StatComparisonResult stores the two numbers and
 * derives the outcome and the relative gap. Subclasses supply the direction of improvement, the
 * stat name, the friend name and the comparison type. RunStatComparisonResult is the Local kind
 * backed by a RunStat, and PlayerStatComparisonResult is the Friend kind backed by a friend's
 * PlayerStats and a focus.
 */
using UnityEngine;

public interface IStatComparisonResult
{
    public StatResultType GetResultType();
    public int GetCompareValue();
    public int GetCurrentValue();
    string GetCompareValueLocalized();
    string GetCurrentValueLocalized();
    float GetVariationPercent();
    public StatComparisonType GetComparisonType();
    string GetCompareFriend();
    public abstract bool HighValuesAreBetter();
    string GetStatName();
}

public abstract class StatComparisonResult : IStatComparisonResult
{
    private int currentValue;
    private int compareValue;
    
    public abstract string GetCompareFriend();

    public abstract StatComparisonType GetComparisonType();
    
    public abstract bool HighValuesAreBetter();

    public abstract string GetStatName();
    
    public StatComparisonResult(int currentValue, int compareValue)
    {
        this.currentValue = currentValue;
        this.compareValue = compareValue;
    }
    
    /// <summary>
    /// Direction comes from HighValuesAreBetter: for a stat where lower is better, a current 5
    /// against 8 is Better, and equal values are Same either way.
    /// </summary>
    public StatResultType GetResultType()
    {
        if (GetCurrentValue() > GetCompareValue())
        {
            return HighValuesAreBetter() ? StatResultType.Better : StatResultType.Worse;
        }
        if (GetCurrentValue() < GetCompareValue())
        {
            return HighValuesAreBetter() ? StatResultType.Worse : StatResultType.Better;
        }
        return StatResultType.Same;            
    }

    public int GetCompareValue()
    {
        return compareValue;
    }
    
    public int GetCurrentValue()
    {
        return currentValue;
    }

    public string GetCompareValueLocalized()
    {
        return LocalizeValue(GetCompareValue());
    }
    
    public string GetCurrentValueLocalized()
    {
        return LocalizeValue(GetCurrentValue());
    }

    /// <summary>
    /// Formatting hook; RunStatComparisonResult hands it to its RunStat.
    /// </summary>
    protected virtual string LocalizeValue(int value)
    {
        return LocalizationUtil.FormatNumber(value);
    }
    
    /// <summary>
    /// Gap as a fraction of the larger value: 90 against 100 gives 10 / 100 = 0.1. When the larger
    /// value is 0 the result is 0, which avoids dividing by zero.
    /// </summary>
    public float GetVariationPercent()
    {
        float maxValue = Mathf.Max(compareValue, currentValue);

        
        return maxValue != 0 ? Mathf.Abs(compareValue - currentValue) / maxValue : 0;
    }
}

public class RunStatComparisonResult : StatComparisonResult
{
    private RunStat runStat;

    /// <summary>
    /// The current value is copied from the RunStat at construction, so later changes to the
    /// RunStat's value do not alter this result.
    /// </summary>
    public RunStatComparisonResult(RunStat runStat, int compareValue) : base(runStat.GetValue(), compareValue)
    {
        this.runStat = runStat;
    }

    public override string GetCompareFriend()
    {
        return string.Empty;
    }

    public override StatComparisonType GetComparisonType()
    {
        return StatComparisonType.Local;
    }
    
    public override bool HighValuesAreBetter()
    {
        return runStat.HighValuesAreBetter();
    }

    public override string GetStatName()
    {
        return runStat.GetLocalizedStatType();
    }

    protected override string LocalizeValue(int value)
    {
        return runStat.LocalizeValue(value);
    }
}

public class PlayerStatComparisonResult : StatComparisonResult
{
    private PlayerStatFocus statFocus;
    private PlayerStats comparePlayerStats;

    /// <summary>
    /// The compare value is the friend's value for the focus, read once when the result is built.
    /// </summary>
    public PlayerStatComparisonResult(int currentValue, PlayerStats comparePlayerStats, PlayerStatFocus statFocus) : base(currentValue, comparePlayerStats.GetPlayerStatFocusValue(statFocus))
    {
        this.statFocus = statFocus;
        this.comparePlayerStats = comparePlayerStats;
    }

    public override string GetCompareFriend()
    {
        return comparePlayerStats.PlayerFriendlyName;
    }

    public override StatComparisonType GetComparisonType()
    {
        return StatComparisonType.Friend;
    }

    /// <summary>
    /// returns default comparison of high better
    /// </summary>
    public override bool HighValuesAreBetter()
    {
        return true;
    }

    public override string GetStatName()
    {
        return statFocus.GetLocalizedStatType();
    }
}
