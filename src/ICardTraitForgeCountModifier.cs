/// <summary>
/// A trait that adds to the number of forges its card makes.
/// </summary>
public interface ICardTraitForgeCountModifier
{
    int GetAdditionalForgeCount(CardStatistics cardStatistics, bool forPreviewText = false);
}
