/// <summary>
/// Declares the "shard_upgrade" status id; the class adds no overrides.
/// </summary>
[SearchWindowPath("Other")]
public sealed class StatusEffectShardUpgradeState : StatusEffectState
{
    public const string StatusId = "shard_upgrade";
}
