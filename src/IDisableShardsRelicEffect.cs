/// <summary>
/// Disables shards while held.
/// </summary>
public interface IDisableShardsRelicEffect : IRelicEffect
{
}
