/// <summary>
/// Relic data type that adds no members to RelicData.
/// </summary>
public sealed class TfbUnlockRelicData : RelicData
{
    
}
