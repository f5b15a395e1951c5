/// <summary>
/// A trait that adds to the number of cards its card draws.
/// </summary>
public interface ICardTraitCardDrawCountModifier
{
    int GetAdditionalCards(CardStatistics cardStatistics, bool forPreviewText = false);
}
