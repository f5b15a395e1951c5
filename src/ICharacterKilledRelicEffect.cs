using System.Collections;

/// <summary>
/// Runs when a character is killed.
/// </summary>
public interface ICharacterKilledRelicEffect : IRelicEffect
{
    IEnumerator OnCharacterKilled(CharacterState character, ICoreGameManagers coreGameManagers);
}
