/// <summary>
/// Changes cards; ApplyCardStateModifiers returns whether the card was changed.
/// </summary>
public interface ICardModifierRelicEffect : IRelicEffect
{
    bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager);
    bool GetTooltip(out string title, out string body);
}
