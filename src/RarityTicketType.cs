/*
 * Flag values 1, 2 and 4 combine bitwise, so Card|Relic is 5 and None is 0.
 */
using System;

[Flags]
[Serializable]
public enum RarityTicketType
{
    None = 0,
    Card = 1,
    Enhancer = 1 << 1,
    Relic = 1 << 2,
}
