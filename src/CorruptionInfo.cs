/// <summary>
/// The corruption of a room as its indicator shows it: current, previewed, permanent and maximum.
/// </summary>
public struct CorruptionInfo
{
    public int currentCorruption;
    public int currentPreviewCorruption;
    public int maxCorruption;
    public int currentPermanentCorruption;
}
