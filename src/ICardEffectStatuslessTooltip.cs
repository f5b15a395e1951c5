/// <summary>
/// A card effect with a keyword tooltip of its own, filled in with its dynamic strength.
/// </summary>
public interface ICardEffectStatuslessTooltip : ICardEffect
{
    string GetTooltipBaseKey(CardEffectState cardEffectState);
    int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager);
}
