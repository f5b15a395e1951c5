/// <summary>
/// Base for filters that test card states or character data against a current setting.
/// </summary>
public abstract class Filter
{
    public abstract bool AppliesToUndiscoveredCards { get; }
    public abstract bool FilterCardState(CardState card, SaveManager saveManager);
    public abstract bool FilterCharacterData(CharacterData character, bool isDiscovered, SaveManager saveManager);
}
