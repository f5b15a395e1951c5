/// <summary>
/// None is -1, so the implicit values run from Daily 0 to RegionRun 6.
/// </summary>
public enum RunType
{
    None = -1,
    Daily,
    Class,
    Share,
    Custom,
    EditorSaveGame,
    MalickaChallenge,
    RegionRun,
}
