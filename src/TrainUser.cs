/// <summary>
/// Train user's name and multiplayer highlight flag; ToString yields the name, or an empty string
/// when it is null.
/// </summary>
public struct TrainUser
{
    public string Name { get; set; }
    public bool ShowMultiplayerHighlight { get; set; }

    public override string ToString()
    {
        return Name ?? "";
    }
}
