/// <summary>
/// The card frame art style of a clan.
/// </summary>
public enum ClassCardStyle
{
    None,
    Hellhorned,
    Awoken,
    Stygian,
    Umbra,
    Remnant,
    Wurmkin,
    Pyreborne,
    LunaCoven,
    Underlegion,
    LazarusLeague,
    Banished,
    Railforged
}
