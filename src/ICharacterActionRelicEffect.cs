using System.Collections;

/// <summary>
/// Runs when a character trigger fires. Test is called before Apply, which runs only if Test
/// passed.
/// </summary>
public interface ICharacterActionRelicEffect : IRelicEffect
{
    bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
