/// <summary>
/// A card effect that targets other cards; says how many.
/// </summary>
public interface ICardTargetingCardEffect : ICardEffect
{
    int GetNumCardTargets(CardState cardState, CardEffectState cardEffectState, CardStatistics cardStatistics);
}
