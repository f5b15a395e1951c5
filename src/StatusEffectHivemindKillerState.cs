/*
 * On the first stack added, builds a hivemind-killer room modifier and attaches it to the
 * character. Later additions do nothing, and removing stacks leaves the modifier attached.
 */
using UnityEngine;

[SearchWindowPath("Core")]
public class StatusEffectHivemindKillerState : StatusEffectState
{
	public const string StatusId = "hivemindkiller";

	private RoomStateHivemindKillerModifier hivemindKillerModifier;

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
		var saveManager = coreGameManagers.GetSaveManager();

		// The modifier is cached on this instance, so later OnStacksAdded calls skip creating it.
		if (hivemindKillerModifier == null)
        {
			var data = new RoomModifierData();
			data.SetRoomStateModifierClassName("RoomStateHivemindKillerModifier");
			hivemindKillerModifier = new RoomStateHivemindKillerModifier();
			hivemindKillerModifier.Initialize(data, saveManager);
			character.AddNewCharacterRoomModifierState(hivemindKillerModifier);
		}
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
    {

    }
}
