/// <summary>
/// A card modifier whose changes can be reverted.
/// </summary>
public interface ICardModifierUndoableRelicEffect : ICardModifierRelicEffect
{
    bool UndoCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager);
    void ResetCardStateModifierTrackingData(CardState cardState);
}
