/*
 * When a monster is added, damages characters picked by the configured target mode and team,
 * starting from the added monster's room. Null characters, non-monsters and the pyre heart trigger
 * nothing. OnCharacterAdded collects targets into a pooled list and orders them by room, highest
 * room index first, then by spawn slot. The first time a room is reached, dead characters are
 * cleared, the room is selected in the UI, a room notification fires and a post-fire delay runs.
 * After that, each target waits the pre-fire delay, is notified and is damaged in turn.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectDamageOnMonsterSummoned : RelicEffectBase
{
    private int damageAmount;
    private Team.Type targetTeam;
    private TargetMode targetMode;
    public override bool CanApplyInPreviewMode => true;
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Damage") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam), new PropDescription("Team") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode), new PropDescription("Target Mode") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx), new PropDescription("Applied VFX") },
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        damageAmount = relicEffectData.GetParamInt();
        // None falls back to both teams, so an unset team param reaches heroes and monsters.
        targetTeam = relicEffectData.GetParamSourceTeam() == Team.Type.None ? Team.Type.Monsters | Team.Type.Heroes : relicEffectData.GetParamSourceTeam();
        targetMode = relicEffectData.GetTargetMode();
    }

    public override string GetActivatedDescription()
    {
        string key = _srcRelicData.GetRelicActivatedKey();
        if (key.HasTranslation() == false)
        {
            return string.Empty;
        }

        // Shows the magnitude only, e.g. -4 displays as 4.
        return string.Format(key.Localize(), Mathf.Abs(damageAmount));
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (character == null)
        {
            yield break;
        }

        // Only characters on the Monsters team trigger the damage.
        if (character.GetTeamType() != Team.Type.Monsters)
        {
            yield break;
        }

        if (character.IsPyreHeart())
        {
            yield break;
        }

        // The list is borrowed from a generic pool and handed back when the using block ends.
        using (LansaLix.UsingGenericPoolObject<List<CharacterState>> _ = LansaLix.GenericPools.GetList(out List<CharacterState> targets))
        {
            var targetsData = new TargetHelper.CollectTargetsData
            {
                targetMode = this.targetMode,
                targetModeHealthFilter = CardEffectData.HealthFilter.Both,
                targetTeamType = this.targetTeam,
                roomIndex = character.GetCurrentRoomIndex(),
                ignoreDead = true,
                inCombat = false,
                isTesting = coreGameManagers.GetSaveManager().PreviewMode,
                isCardEffectDamage = true,
            };
            TargetHelper.CollectTargets(targetsData, coreGameManagers, ref targets);
            // Sorts rooms in descending order and spawn slots in ascending order. For example,
            // targets in room 2 slot 1, room 0 slot 0 and room 2 slot 0 end up as room 2 slot 0,
            // room 2 slot 1, room 0 slot 0.
            targets.Sort((CharacterState a, CharacterState b) =>
            {
                int roomIndexA = a.GetCurrentRoomIndex();
                int roomIndexB = b.GetCurrentRoomIndex();
                if (roomIndexA == roomIndexB)
                {
                    // A missing spawn point makes the two compare equal; List.Sort is not stable,
                    // so such pairs may end up in either order.
                    if (a.GetSpawnPoint() == null || b.GetSpawnPoint() == null)
                    {
                        return 0;
                    }

                    int indexA = a.GetSpawnPoint().GetIndexInRoom();
                    int indexB = b.GetSpawnPoint().GetIndexInRoom();
                    return indexA.CompareTo(indexB);
                }

                // The arguments are swapped so that higher room indices sort first.
                return roomIndexB.CompareTo(roomIndexA);
            });

            SaveManager saveManager = coreGameManagers.GetSaveManager();
            var combatManager = coreGameManagers.GetCombatManager();
            RoomManager roomManager = coreGameManagers.GetRoomManager();
            var relicManager = coreGameManagers.GetRelicManager();

            // roomIndices records rooms already introduced, so the room setup and room
            // notification run once per room.
            using (LansaLix.UsingGenericPoolObject<List<int>> _2 = LansaLix.GenericPools.GetList(out List<int> roomIndices))
            {
                foreach (CharacterState target in targets)
                {
                    // Each target's state is checked again just before its hit, not only when the
                    // targets were collected.
                    if (target.IsDestroyed || target.IsDeadAndUnrevivable)
                    {
                        continue;
                    }

                    if (target.HasStatusEffect("untouchable"))
                    {
                        continue;
                    }

                    var roomIndex = target.GetCurrentRoomIndex();
                    // Targets whose room index the room manager rejects are skipped without a hit.
                    if (!roomManager.IsValidRoomIndex(roomIndex))
                    {
                        continue;
                    }

                    if (!roomIndices.Contains(roomIndex))
                    {
                        // Dead characters are removed before the UI switches to a newly reached
                        // room.
                        yield return combatManager.RemoveDeadCharacters(null, false);

                        yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex);
                        roomIndices.Add(roomIndex);

                        NotifyRelicTriggered(relicManager, roomManager.GetRoom(roomIndex));

                        yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire);
                    }

                    // Every target waits this delay, including the first in a room, which has
                    // already waited the post-fire delay.
                    yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPreFire);

                    NotifyRelicTriggered(relicManager, target);
                    yield return combatManager.ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
                    {
                        relicState = this._srcRelicState,
                        appliedVfx = _srcRelicEffectData.GetAppliedVfx()
                    });

                }
            }
        }
    }
}
