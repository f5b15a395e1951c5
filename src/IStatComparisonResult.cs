/// <summary>
/// Describes one stat compared with a local or friend value: both values raw and localised, the
/// comparison and result types, which direction counts as better, the variation percent and the
/// name.
/// </summary>
public interface IStatComparisonResult
{
    StatComparisonType GetComparisonType();
    StatResultType GetResultType();

    bool HighValuesAreBetter();

    int GetCurrentValue();
    int GetCompareValue();

    string GetCurrentValueLocalized();
    string GetCompareValueLocalized();

    string GetCompareFriend();

    float GetVariationPercent();

    string GetStatName();
}
