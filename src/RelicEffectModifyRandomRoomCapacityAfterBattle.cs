/*
 * Each battle's end stores a capacity bonus for a random room in the relic persistent state, and
 * the next battle's opening turn applies the stored bonuses room by room. Applying them is gated
 * by AcquirePermissionToAddAdditionalCapacityAtBeginningOfBattle on that state. The pending change
 * therefore lives in the saved state, not in this instance.
 */
using System.Collections;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectModifyRandomRoomCapacityAfterBattle : RelicEffectBase,
	ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseEndOfBattleRelicEffect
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

	// ITurnPhaseTimingRelicEffect + ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Limits the apply step to turn 0, the opening turn.
		return coreGameManagers.GetCombatManager().GetTurnCount() == 0;
	}
	
	// ITurnPhaseTimingRelicEffect + ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
	// Adds capacity to the rooms at the beginning of battle
	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomUI roomUI = coreGameManagers.GetRoomManager().GetRoomUI();

		// Check if we have a pending capacity adjust to apply at the beginning of battle
		RelicPersistentState relicPersistentState = coreGameManagers.GetSaveManager().GetRelicPersistentState();

		RoomManager roomManager = coreGameManagers.GetRoomManager();

		SaveManager saveManager = coreGameManagers.GetSaveManager();

		// If permission is refused, the coroutine ends before scrolling is disabled, so nothing
		// has to be re-enabled.
		if (!relicPersistentState.AcquirePermissionToAddAdditionalCapacityAtBeginningOfBattle())
		{
			yield break;
		}

		roomUI.DisableScrolling();
		
		// Iterate backwards so we grow the first room at the end
		for (int i = roomManager.GetNumRooms() - 1; i >= 0; i--)
		{
			// A room with no stored bonus is skipped without being selected or waited on.
			int additionalCapacity = relicPersistentState.GetAdditionalCapacity(i);
			if (additionalCapacity != 0)
			{
				yield return roomUI.SetSelectedRoom(i);
				yield return roomManager.GetRoom(i).AdjustCapacity(Team.Type.Monsters, additionalCapacity, true);

				NotifyRoomRelicTriggered(coreGameManagers);

				yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().CharacterTriggerPostFire);
			}
		}

		roomUI.EnableScrolling();
	}

	// ITurnPhaseEndOfBattleRelicEffect
	public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Only the room index is chosen now; its bonus is applied on the next battle's opening
		// turn.
		int randomRoom = RandomManager.Range(0, coreGameManagers.GetRoomManager().GetNumRooms() - 1, RngId.Battle);

		coreGameManagers.GetSaveManager().GetRelicPersistentState().AddAdditionalCapacityAfterBattle(randomRoom, adjustAmount);
	}
}
