/// <summary>
/// None is 0, then Local is 1 and Friend is 2, implicitly.
/// </summary>
public enum StatComparisonType
{
    None = 0,
    Local,
    Friend
}
