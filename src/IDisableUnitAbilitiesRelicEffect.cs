/// <summary>
/// Disables the abilities of every unit while held.
/// </summary>
public interface IDisableUnitAbilitiesRelicEffect : IRelicEffect
{
}
