/// <summary>
/// One effect of a CombatManager.ApplyEffects call; its two methods are what firing the effect
/// reports back, on success and on a failed test.
/// </summary>
public sealed class ApplyEffectsStepState
{
    public ApplyEffectsSharedState sharedState;
    public CardEffectState effectState;

    /// <summary>
    /// The effect fired: the post-effects callback will run, and a monster that it spawned becomes
    /// the summoned character that later steps and the callback receive.
    /// </summary>
    public void AddTargetToCompleteList()
    {
        sharedState.willFirePostEffects = true;
        if (effectState.GetCardEffect() is ICardEffectMonsterSpawner monsterSpawner)
        {
            CharacterState spawnedMonster = monsterSpawner.GetSpawnedMonster();
            if (spawnedMonster != null)
            {
                sharedState.characterSummoned = spawnedMonster;
            }
        }
    }

    /// <summary>
    /// The effect's test failed: the effects after it are cancelled when its data says so.
    /// </summary>
    public void OnCannotFireDueToStrategizedState()
    {
        if (effectState.GetSourceCardEffectData().GetShouldCancelSubsequentEffectsIfTestFails())
        {
            sharedState.shouldCancelProcessingEffects = true;
        }
    }
}
