/*
 * When another character spawns, clones it into the same room and slot, then queues the
 * monster-played trigger on the characters already there. A spawn that is itself a clone is
 * skipped, so a spawned clone is not cloned in turn. A subtype from the modifier data, when set,
 * limits which spawns are copied. The triggers fire only if the clone callback received a non-null
 * character. The owner's own spawn does nothing.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RoomStateSpawnUnitOnUnitSpawnModifier : RoomStateModifierBase, IRoomStateSpawnModifier, IRoomStateDuplicateUnitModifier
{
    public override void Initialize(RoomModifierData roomModifierData, SaveManager saveManager)
    {
        base.Initialize(roomModifierData, saveManager);
    }

    public IEnumerator OnThisCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public IEnumerator OnOtherCharacterSpawned(CharacterState spawnedChar, ICoreGameManagers coreGameManagers)
    {
        if (spawnedChar.GetIsClone())
        {
            yield break;
        }
        var srcSubtype = GetParamSubtype();
        if (srcSubtype != null && !srcSubtype.IsNone)
        {
            var charManager = spawnedChar.GetCharacterManager();
            if (!charManager.DoesCharacterPassSubtypeCheck(spawnedChar, srcSubtype))
            {
                yield break;
            }
        }

        var cloneSuccess = new CloneHelper();
        var monsterManager = coreGameManagers.GetMonsterManager();
        var combatManager = coreGameManagers.GetCombatManager();
        
        // Characters of both teams are listed before cloning, so the new clone is not in the list
        // and gets no trigger.
        using var pooled = LansaLix.GenericPools.GetList<CharacterState>(out var monstersInRoom);
        var room = spawnedChar.GetCurrentRoom();
        if (room != null)
        {
            room.AddCharactersToList(monstersInRoom, Team.Type.Heroes | Team.Type.Monsters);
        }

        var spawnPoint = spawnedChar.GetSpawnPoint();
        
        // Stays false unless CloneMonsterState hands the callback a real character.
        cloneSuccess.success = false;
        yield return monsterManager.CloneMonsterState(spawnedChar, spawnedChar.GetCurrentRoomIndex(), cloneSuccess.OnNewCharacterSpawned, coreGameManagers, SpawnMode.SelectedSlot, spawnPoint);
        
        if (cloneSuccess.success)
        {
            // trigger every monster's OnMonsterPlayed, excluding the source unit
            foreach (var currentMonster in monstersInRoom)
            {
                if (currentMonster == spawnedChar)
                {
                    continue;
                }
                combatManager.QueueTrigger(currentMonster, CharacterTriggerData.Trigger.CardMonsterPlayed);
            }
        }
    }

    private sealed class CloneHelper
    {
        public bool success;

        public void OnNewCharacterSpawned(CharacterState newCharacter)
        {
            if (newCharacter != null)
            {
                success = true;
            }
        }
    }
}
