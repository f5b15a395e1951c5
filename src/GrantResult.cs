/// <summary>
/// Carries the analytics ID, name and type of a granted item; a result whose name is null or empty
/// counts as empty.
/// </summary>
public struct GrantResult
{
    public string itemAnalyticsId;
    public string itemAnalyticsName;
    public string typeAnalyticsName;

    public GrantResult(string itemAnalyticsId, string itemAnalyticsName, string typeAnalyticsName)
    {
        this.itemAnalyticsId   = itemAnalyticsId;
        this.itemAnalyticsName = itemAnalyticsName;
        this.typeAnalyticsName = typeAnalyticsName;
    }

    public bool IsEmpty => string.IsNullOrEmpty(itemAnalyticsName);
}
