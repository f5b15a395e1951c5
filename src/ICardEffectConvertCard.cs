/// <summary>
/// A card effect that converts a card into another; names the result for tooltips.
/// </summary>
public interface ICardEffectConvertCard : ICardEffect
{
    CardData GetGeneratedCardDataForTooltip(ICardEffectDataOrState cardEffect);
    CardState GetGeneratedCardStateForTooltip(ICardEffectDataOrState cardEffect);
}
