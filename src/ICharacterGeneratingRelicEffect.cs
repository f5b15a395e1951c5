/// <summary>
/// Generates a character; names it for its tooltip.
/// </summary>
public interface ICharacterGeneratingRelicEffect : IRelicEffect
{
    CharacterData GetGeneratedCharacterDataForTooltip();
}
