/*
 * When stacks are first added, builds a hivemind room modifier owned by the character and attaches
 * it to that character. Every trigger runs the base behaviour first and then forwards to the
 * modifier. Removing stacks leaves the modifier in place.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Core")]
public class StatusEffectHivemindState : StatusEffectState
{
	public const string StatusId = "hivemind";

	/// <summary>
	/// Null until the first OnStacksAdded.
	/// </summary>
	private RoomStateHivemindModifier hivemindModifier;

	public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
	{
		var saveManager = coreGameManagers.GetSaveManager();

		if (hivemindModifier == null)
		{
			var data = new RoomModifierData();
			hivemindModifier = new RoomStateHivemindModifier();
			hivemindModifier.Initialize(data, saveManager);
			hivemindModifier.SetOwner(character);
			character.AddNewCharacterRoomModifierState(hivemindModifier);
		}
	}

	public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
	{

	}

	protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers )
	{
		yield return base.OnTriggered(inputTriggerParams, outputTriggerParams, coreGameManagers);
		
		// The null-conditional means a trigger that comes before any stack is added only runs the
		// base behaviour.
		yield return hivemindModifier?.OnTriggered(inputTriggerParams, outputTriggerParams, coreGameManagers);
	}
}
