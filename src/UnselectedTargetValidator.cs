/*
 * A target validator that accepts nothing: it empties the target list, draws no highlights, and
 * reports every candidate as invalid.
 */
using System.Collections.Generic;

public sealed class UnselectedTargetValidator : TargetValidator
{
    public UnselectedTargetValidator(CommonSelectionBehavior selectionBehaviour) : base(selectionBehaviour) { }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room,
        CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
        // The list is cleared rather than left untouched, so targets from an earlier query never
        // reach the caller.
        targets.Clear();
    }

    public override void HighlightDropTarget(RoomTargetingUI targetingUI, SelectionStyle highlightColor, SpawnPointUI spawnPointUITarget, RoomState selectedRoom)
    {
    }

    public override void HighlightPossibleTargets(RoomTargetingUI targetingUI, SelectionStyle highlightColor, List<TargetWrapper> spawnPointTargets, RoomState selectedRoom)
    {
    }

    public override bool IsValidTarget(CombatManager combatManager, MonsterManager monsterManager, RelicManager relicManager,
        RoomState selectedRoom, SpawnPointUI selectedSpawnPointUI, bool roomInFocus, System.Func<CharacterState, bool> characterValidator = null)
    {
        // False regardless of the inputs; the optional characterValidator is never called.
        return false;
    }
}
