/*
 * Declares the identifier for this status and adds no behaviour of its own.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Core")]
public sealed class StatusEffectImmuneState : StatusEffectState
{
  public const string StatusId = "immune";
}
