/// <summary>
/// Rarity of cards and relics, lowest first: drafts compare and step through rarities by their
/// int values. Unset marks an unset override.
/// </summary>
public enum CollectableRarity
{
    Starter,
    Common,
    Uncommon,
    Rare,
    Champion,
    Unset
}
