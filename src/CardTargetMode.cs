using System;

/// <summary>
/// How a card as a whole is aimed. Flags, so that a filter can accept several modes.
/// </summary>
[Flags]
public enum CardTargetMode
{
    None = 0,
    SingleTarget = 1 << 0,
    Targetless = 1 << 1,
    Other = 1 << 2,
    All = SingleTarget | Targetless | Other
}
