/// <summary>
/// The titan a boss draws its power from.
/// </summary>
public enum TitanAffinity
{
    Entropy,
    Savagery,
    Dominion,
    Lifemother
}
