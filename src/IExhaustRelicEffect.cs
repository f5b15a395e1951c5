/// <summary>
/// Changes how exhausting cards works; its tooltip explains exhaust.
/// </summary>
public interface IExhaustRelicEffect : IRelicEffect
{
}
