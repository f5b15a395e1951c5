/// <summary>
/// Upgrades drafted cards. ApplyToSingleRandomCard limits it to the randomly selected card.
/// </summary>
public interface IAddStartingUpgradeToCardDrafts : IRelicEffect
{
    bool ApplyToSingleRandomCard { get; }
    void UpgradeCard(CardDrawnRelicEffectParams relicEffectParams);
}
