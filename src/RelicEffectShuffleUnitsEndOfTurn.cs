/*
 * At end of turn, randomly swaps the positions of movable characters within the room, monsters
 * first and then heroes. allTargets is a shared scratch list rebuilt by each call, and
 * shuffledUnits records characters already swapped. After the swaps, spawn-point positions are
 * refreshed for both teams and the movement time elapses. Each unit is then reported to the relic
 * manager as rearranged, and swapped units get ShiftCharacterTrigger from the hero manager.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

public sealed class RelicEffectShuffleUnitsEndOfTurn : RelicEffectBase, ITurnPhaseEndOfTurnRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
    }

    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        int numHeroTargets = 0;
        allTargets.Clear();
        relicEffectParams.roomState?.AddMovableCharactersToList(allTargets, Team.Type.Monsters);
        int numMonsterTargets = allTargets.Count;
        relicEffectParams.roomState?.AddMovableCharactersToList(allTargets, Team.Type.Heroes);
        numHeroTargets = allTargets.Count;
        return numMonsterTargets > 1 || numHeroTargets > 1;
    }

    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield return TryShuffleTeamInRoom(relicEffectParams.roomState, Team.Type.Monsters, coreGameManagers.GetRelicManager(), coreGameManagers.GetHeroManager(), coreGameManagers.GetRoomManager(), coreGameManagers.GetSaveManager().GetActiveTiming().MovementTime);
        yield return TryShuffleTeamInRoom(relicEffectParams.roomState, Team.Type.Heroes, coreGameManagers.GetRelicManager(), coreGameManagers.GetHeroManager(), coreGameManagers.GetRoomManager(), coreGameManagers.GetSaveManager().GetActiveTiming().MovementTime);
    }

    private IEnumerator TryShuffleTeamInRoom(RoomState roomState, Team.Type team, RelicManager relicManager, HeroManager heroManager, RoomManager roomManager, float movementTime)
    {
        allTargets.Clear();
        roomState.AddMovableCharactersToList(allTargets, team);
        // A lone character has no one to swap with, and ShuffleUnitsInRoom's partner loop needs at
        // least two units to end.
        if (allTargets.Count > 1)
        {
            yield return roomManager.GetRoomUI().SetSelectedRoom(roomState.GetRoomIndex());
            yield return ShuffleUnitsInRoom(allTargets, relicManager, heroManager, roomState, movementTime);
        }
    }

    private IEnumerator ShuffleUnitsInRoom(List<CharacterState> units, RelicManager relicManager, HeroManager heroManager, RoomState roomState, float movementTime)
    {
        shuffledUnits.Clear();
        for (int i = 0; i < units.Count; i++)
        {
            CharacterState charA = units[i];
            // A character already moved as an earlier character's partner is not picked as charA
            // again.
            if (!shuffledUnits.Contains(charA))
            {
                CharacterState charB = charA;
                // Rerolls until a different unit is picked; charB may itself already have been
                // swapped.
                while (charB == charA)
                {
                    charB = units[RandomManager.Range(0, units.Count, RngId.Battle)];
                }

                // The first spawn point is saved before it is overwritten so the two characters
                // trade slots.
                SpawnPoint charASpawnPoint = charA.GetSpawnPoint(false);
                charA.SetSpawnPoint(charB.GetSpawnPoint());
                charB.SetSpawnPoint(charASpawnPoint);
                shuffledUnits.Add(charA);
                shuffledUnits.Add(charB);
                NotifyRelicTriggered(relicManager, charA);
            }
        }

        // Both team flags are combined so every slot in the room is repositioned after the swaps.
        roomState.UpdateSpawnPointPositions(Team.Type.Monsters | Team.Type.Heroes);
        
        yield return CoreUtil.WaitForSecondsOrBreak(movementTime);
        
        foreach (var unit in units)
        {
            // Runs after the movement wait, once for each unit in the list.
            yield return relicManager.CharacterFloorRearranged(unit);
        }

        foreach (var unit in shuffledUnits)
        {
            yield return heroManager.ShiftCharacterTrigger(unit);
        }
    }

    /// <summary>
    /// Scratch lists reused across calls. TryShuffleTeamInRoom passes allTargets itself as units,
    /// so it must not be cleared while a shuffle is running.
    /// </summary>
    private List<CharacterState> allTargets = new List<CharacterState>();
    private List<CharacterState> shuffledUnits = new List<CharacterState>();
}
