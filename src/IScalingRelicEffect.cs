/// <summary>
/// Relic effect hook called with a card state and the relic, save and card managers when any relic
/// is added.
/// </summary>
public interface IScalingRelicEffect
{
    void OnAnyRelicAdded(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager);
}
