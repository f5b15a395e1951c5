/*
 * Declares a hook that gets a character's previous and new spawn points, plus a flag that says
 * whether it may run in preview mode.
 */
using UnityEngine;

public interface IRoomStateSpawnPointsChangedModifier
{
    bool CanApplyInPreviewMode { get; }

    void SpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint, ICoreGameManagers coreGameManagers);
}
