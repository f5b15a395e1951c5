/// <summary>
/// What the steps of one CombatManager.ApplyEffects call share: whether the post-effects callback
/// runs, the character a step summoned, and whether the remaining effects are cancelled.
/// </summary>
public sealed class ApplyEffectsSharedState
{
    public bool willFirePostEffects;
    public CharacterState characterSummoned;
    public bool shouldCancelProcessingEffects;
}
