/*
 * After the hero group spawns, and with a percent chance, swaps the spawn points of the first and
 * last movable heroes in room 0. It shows the optional applied VFX on both heroes, refreshes
 * positions, notifies and waits for the movement time. The test requires at least two movable
 * heroes. The apply step rebuilds the same list and depends on that check, since it indexes the
 * first and last entries directly.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectChanceBackToFrontOnTrigger : RelicEffectBase, IPostHeroGroupSpawnRelicEffect
{
    private int percentChance;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Percent Chance", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx), new PropDescription("Applied VFX", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        percentChance = relicEffectData.GetParamInt();
    }

    public bool TestPostHeroGroupSpawnEffect(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The roll is drawn on every test, even when fewer than two heroes are present, so the
        // Battle RNG stream always advances here.
        int result = RandomManager.Range(0, 100, RngId.Battle);
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(0);
        List<CharacterState> heroCharacterStates = new List<CharacterState>();
        room.AddMovableCharactersToList(heroCharacterStates, Team.Type.Heroes);
        return result < percentChance && heroCharacterStates.Count > 1;
    }

    public IEnumerator ApplyPostHeroGroupSpawnEffect(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomState room = coreGameManagers.GetRoomManager().GetRoom(0);
        List<CharacterState> heroCharacterStates = new List<CharacterState>();
        room.AddMovableCharactersToList(heroCharacterStates, Team.Type.Heroes);
        CharacterState firstHero = heroCharacterStates[0];
        CharacterState lastHero = heroCharacterStates[heroCharacterStates.Count - 1];
        // The first hero's spawn point is saved before it is overwritten, so the two heroes can
        // trade places.
        SpawnPoint spawnPoint = firstHero.GetSpawnPoint();
        firstHero.SetSpawnPoint(lastHero.GetSpawnPoint(), true, true, null);
        lastHero.SetSpawnPoint(spawnPoint, true, true, null);
        VfxAtLoc appliedVfx = this._srcRelicEffectData.GetAppliedVfx();
        if (appliedVfx != null)
        {
            firstHero.GetCharacterUI().ShowEffectVFX(firstHero, appliedVfx, 0);
            lastHero.GetCharacterUI().ShowEffectVFX(lastHero, appliedVfx, 0);
        }
        // Positions are refreshed for both teams after the swap.
        room.UpdateSpawnPointPositions(Team.Type.Heroes | Team.Type.Monsters, -1, false, true);
        this.NotifyRelicTriggered(relicEffectParams.relicManager, lastHero);
        // Holds the coroutine for the active movement time so the swap animation can finish before
        // later effects run.
        yield return new UnityEngine.WaitForSeconds(relicEffectParams.saveManager.GetActiveTiming().MovementTime);
    }
}
