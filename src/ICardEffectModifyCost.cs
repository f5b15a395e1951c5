/// <summary>
/// A card effect that changes the cost of its card.
/// </summary>
public interface ICardEffectModifyCost : ICardEffect
{
    int GetModifiedCost(int originalCost, int costAfterOtherModifications);
}
