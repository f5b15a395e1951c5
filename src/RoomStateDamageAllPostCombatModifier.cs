/*
 * Post-combat room effect that first plays the triggered visual, then deals the integer parameter
 * as damage to each monster in the room and afterwards to each hero. One pooled list is filled
 * with monsters, emptied and refilled with heroes, and the local iterator waits on each
 * ApplyDamage before moving to the next character.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using TriggerEnum = CharacterTriggerData.Trigger;

/// <summary>
/// PostCombat room modifier that applies damage equal to the parameter value
/// to all monsters and heroes in the room.
/// </summary>
public class RoomStateDamageAllPostCombatModifier : RoomStateModifierBase, IRoomStatePostCombatModifier
{
    public IEnumerator PostCombat(RoomState room, ICoreGameManagers coreGameManagers)
    {
        yield return ShowTriggeredVFX(room, coreGameManagers);

        using (GenericPools.GetList<CharacterState>(out List<CharacterState> charactersToProcess))
        {
            room.AddCharactersToList(charactersToProcess, Team.Type.Monsters);

            yield return DamageCharactersInList(charactersToProcess);

            // Emptied so the hero pass does not hit the monsters gathered above a second time.
            charactersToProcess.Clear();

            room.AddCharactersToList(charactersToProcess, Team.Type.Heroes);

            yield return DamageCharactersInList(charactersToProcess);
        }

        IEnumerator DamageCharactersInList(List<CharacterState> charactersToProcess)
        {
            // The parameter is read once per pass, so both teams take the same amount.
            int damageToDeal = GetParamInt();

            foreach (var charState in charactersToProcess)
            {
                yield return charState.ApplyDamage(
                    damageToDeal,
                    default,
                    coreGameManagers.GetPlayerManager(),
                    coreGameManagers.GetCardStatistics());
            }
        }
    }
}
