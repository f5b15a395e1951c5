/*
 * On the first player turn of a battle, before the draw, picks a random room and scrolls the room
 * view to it. It then changes that room's monster capacity by a fixed amount, notifies, and waits
 * before scrolling is allowed again.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyRandomRoomCapacity : RelicEffectBase,
	ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
{
	private int adjustAmount;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Capacity Amount", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		adjustAmount = relicEffectData.GetParamInt();
	}

	public override string GetActivatedDescription()
	{
		// The activated description is used as a format string, with the amount as argument {0}.
		return string.Format(base.GetActivatedDescription(), adjustAmount);
	}
	
	// ITurnPhaseTimingRelicEffect + ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Turn count 0 limits the effect to the opening turn of the battle.
		return coreGameManagers.GetCombatManager().GetTurnCount() == 0;
	}
	
	// ITurnPhaseTimingRelicEffect + ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		int randomRoom = RandomManager.Range(0, coreGameManagers.GetRoomManager().GetNumRooms() - 1, RngId.Battle);

		RoomUI roomUI = coreGameManagers.GetRoomManager().GetRoomUI();
		// Scrolling stays off from moving the view to the chosen room until after the post-fire
		// wait.
		roomUI.DisableScrolling();
		yield return roomUI.SetSelectedRoom(randomRoom);
		yield return coreGameManagers.GetRoomManager().GetRoom(randomRoom).AdjustCapacity(Team.Type.Monsters, adjustAmount, true);

		NotifyRoomRelicTriggered(coreGameManagers);
		// The wait length comes from the active timing settings on the save manager.
		yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);
		roomUI.EnableScrolling();
	}
}
