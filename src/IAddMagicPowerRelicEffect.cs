/// <summary>
/// Adds to the magic power of cards.
/// </summary>
public interface IAddMagicPowerRelicEffect : IRelicEffect
{
    int GetAdditionalMagicPowerModifier();
}
