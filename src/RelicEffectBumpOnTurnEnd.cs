/*
 * At the end of combat, bumps the configured team's units one room at a time, skipping bosses.
 * ApplyEffectEndOfCombat walks the rooms in order. For each room with eligible units, it selects
 * that room in the UI, shows the relic icon over each unit, and runs CardEffectBump.Bump on them
 * with the configured bump amount. The list of units is a single field reused for every room.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

///////////////////////////////////////////////////////////////////////////////
// class RelicEffect_BumpOnTurnEnd
///////////////////////////////////////////////////////////////////////////////
// RelicEffect that bumps units from the end of turn / combat
///////////////////////////////////////////////////////////////////////////////
public sealed class RelicEffectBumpOnTurnEnd : RelicEffectBase, ITurnPhaseEndOfCombatRelicEffect
{

	private int bumpAmount;
	private Team.Type impactedTeam;
    private List<CharacterState> toProcessCharacters = new List<CharacterState>();

    public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Bump Direction", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Afflicted Team", "", null, false)
		};
	}

	public override void Initialize
	(
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize
		(
			relicState,
			relicData,
			relicEffectData
		);

		bumpAmount = relicEffectData.GetParamInt();
		impactedTeam = relicEffectData.GetParamSourceTeam();
	}

	//////////////////////////////////////////
	public bool TestEffectEndOfCombat
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		return true;
	}

	//////////////////////////////////////////
	public IEnumerator ApplyEffectEndOfCombat
	(
		EndOfTurnRelicEffectParams relicEffectParams,
		ICoreGameManagers coreGameManagers
	)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();

		int bottomRoom = (int)GameUtil.BattleLane.Bottom;
		int topRoom = roomManager.GetNumRooms() - 1;

		// A bump amount of -1 walks upward from the bottom room, and 1 walks downward from the top
		// room, because each step subtracts the bump amount.
		bool goingDown = bumpAmount == -1;
		int roomIndex = goingDown ? bottomRoom : topRoom;

		while (roomIndex >= bottomRoom && roomIndex <= topRoom)
		{
			// bottom/top loop-through hack
			if (goingDown && roomIndex == bottomRoom || !goingDown && roomIndex == topRoom)
			{
				// The starting edge room is skipped. For example, if the bottom room is 0 and
				// there are four rooms, -1 visits 1, 2, 3 and 1 visits 2, 1, 0.
				roomIndex -= bumpAmount;
				continue;
			}

			toProcessCharacters.Clear();
			roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessCharacters, impactedTeam, false, true);

			// exclude bosses (minimbosses, outer train, heart)
			for (int i = toProcessCharacters.Count - 1; i >= 0; i--)
			{
				CharacterState character = toProcessCharacters[i];
				if (character.IsMiniboss() || character.IsOuterTrainBoss() || character.IsPyreHeart())
				{
					// Walking the list backward keeps RemoveAt from shifting unchecked entries
					// past the index.
					toProcessCharacters.RemoveAt(i);
				}		
			}

			if (toProcessCharacters.Count > 0)
			{
				// The room is selected before the icons and the bump. A room left empty after
				// filtering is neither selected nor bumped.
				yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex);

				foreach (CharacterState character in toProcessCharacters)
				{
					character.ShowNotification(string.Empty, PopupNotificationUI.Source.IconOnly, _srcRelicState);
                }

				yield return CardEffectBump.Bump
				(
					null,
					new CardEffectParams()
					{
						targets = toProcessCharacters,
						sourceRelic = _srcRelicState
					},
					coreGameManagers,
					bumpAmount
				);
            }

			// actually loop
			roomIndex -= bumpAmount;
		}
	}
}
