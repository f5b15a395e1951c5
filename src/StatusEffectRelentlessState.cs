/// <summary>
/// Makes the character immune to rooted whenever stacks of this effect are added.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectRelentlessState : StatusEffectState
{
    public const string StatusId = "relentless";

    public override void OnStacksAdded(CharacterState character, int numStacksAdded,
        CharacterState.AddStatusEffectParams addStatusEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        // Runs on every add, whatever the number of stacks, so repeated adds call AddImmunity
        // again.
        character.AddImmunity(StatusEffectRootedState.StatusId);
    }
}
