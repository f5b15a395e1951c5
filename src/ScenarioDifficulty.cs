/// <summary>
/// Implicit values: Normal 0, Hard 1, Boss 2.
/// </summary>
public enum ScenarioDifficulty
{
    Normal,
    Hard,
    Boss
}
