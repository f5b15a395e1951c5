/// <summary>
/// Discard effects marked with this fire without checking the relic's conditions.
/// </summary>
public interface IOnDiscardNoConditionsRelicEffect : IRelicEffect
{
}
