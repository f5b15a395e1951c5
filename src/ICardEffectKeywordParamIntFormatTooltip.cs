/// <summary>
/// A card effect whose keyword tooltip is filled in with its int param.
/// </summary>
public interface ICardEffectKeywordParamIntFormatTooltip : ICardEffect
{
    string GetTooltipBaseKey(CardEffectState cardEffectState);
}
