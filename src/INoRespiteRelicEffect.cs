/// <summary>
/// Hero waves come with no respite between them.
/// </summary>
public interface INoRespiteRelicEffect : IRelicEffect
{
}
