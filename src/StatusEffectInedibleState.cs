/*
 * Declares the identifier for this status and adds no behaviour of its own.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Clan")]
public sealed class StatusEffectInedibleState : StatusEffectState
{
    public const string StatusId = "inedible";
}
