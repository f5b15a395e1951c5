/// <summary>
/// What a card highlights while it is aimed; each has its own target validator.
/// </summary>
public enum TargetHighlightType
{
    Room,
    Character,
    MonsterSpawnArea,
    TeleportArea,
    Unselected,
    ViewCharacters
}
