using System.Collections.Generic;

/// <summary>
/// Validator for viewing characters with the keyboard or a gamepad: every character in the room
/// (the pyre heart too, whose ability is used from there) can be stepped through, left to right,
/// and none is a target to play a card on.
/// </summary>
public sealed class ViewCharactersTargetValidator : TargetValidator
{
    private readonly List<CharacterState> characters = new List<CharacterState>();

    public ViewCharactersTargetValidator(CommonSelectionBehavior selectionBehaviour) : base(selectionBehaviour)
    {
    }

    public override void GetTargetsFromRoom(List<TargetWrapper> targets, RoomState room,
        CombatManager combatManager, HeroManager heroManager, MonsterManager monsterManager, RoomTargetingUI targetingUI)
    {
        targets.Clear();
        if (room == null)
        {
            return;
        }

        characters.Clear();
        room.AddCharactersToList(characters, Team.Type.Heroes | Team.Type.Monsters);
        foreach (CharacterState character in characters)
        {
            TargetWrapper wrapper = new TargetWrapper();
            wrapper.SetParamCharacterState(character);
            targets.Add(wrapper);
        }

        // sort by horizontal position
        targets.Sort((targetA, targetB) => targetA.GetTargetWorldPosition().x.CompareTo(targetB.GetTargetWorldPosition().x));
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
        // Viewing plays nothing, so nothing is a valid target.
        return false;
    }
}
