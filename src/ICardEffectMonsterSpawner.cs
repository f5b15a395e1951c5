/// <summary>
/// A card effect that spawns a monster.
/// </summary>
public interface ICardEffectMonsterSpawner : ICardEffect
{
    bool CanSpawnMonster(CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers);
    int GetCardRallyTriggerCount(CardEffectState cardEffectState);
    /// <summary>
    /// The first monster that the last application spawned, or null.
    /// </summary>
    CharacterState GetSpawnedMonster();
}
