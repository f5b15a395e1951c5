/*
 * When a card of the configured type is played, changes the monster capacity of the room the room
 * manager currently has selected.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectModifyRoomCapacityOnCardPlay : RelicEffectBase,
	ICardPlayedRelicEffect
{
	private int adjustAmount;
	private CardType cardType;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions toReturn = new PropDescriptions();
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription(name: "Capacity Amount", description: "");
		toReturn[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription(name: "Played Card Type Filter", description: "");
		return toReturn;
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		adjustAmount = relicEffectData.GetParamInt();
		cardType = relicEffectData.GetParamCardType();
	}

	// ICardPlayedRelicEffect
	public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Exact card type match only; there is no wildcard type.
		return relicEffectParams.cardState.GetCardType() == cardType;
	}

	// ICardPlayedRelicEffect
	public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		// Uses the selected room, not a room tied to the played card.
		RoomState playerRoomOnScreen = roomManager.GetRoom(roomManager.GetSelectedRoom());
		// If no room is returned for the selected index, nothing happens and the relic is not
		// shown as triggered.
		if (playerRoomOnScreen != null)
		{
			// The notification comes before the capacity change is awaited.
			NotifyRelicTriggered(coreGameManagers.GetRelicManager());
			yield return playerRoomOnScreen.AdjustCapacity(Team.Type.Monsters, adjustAmount, true);
		}
	}
}
