/// <summary>
/// Adds a bonus card to drafted cards. ApplyToSingleRandomCard limits it to the randomly
/// selected card.
/// </summary>
public interface IAddBonusCardToCardDrafts : IRelicEffect
{
    bool ApplyToSingleRandomCard { get; }
    void OnDraftCardChosen(CardDrawnRelicEffectParams cardDrawnRelicEffectParams, CardManager cardManager);
    CardState ApplyRelicDraftModification(CardDrawnRelicEffectParams relicEffectParams);
}
