/*
 * Runs the feeder rules on the effect's targets once combat is past turn zero. When any target is
 * food and the first target's room holds a feeder monster, that room is selected in the UI and
 * CombatFeederRules.RunFoodRules runs, with a feed count taken from the parent card's scaling
 * trait. RunFeederRules is public and static and takes the self-as-feeder flag as an argument;
 * ApplyEffect passes the effect's bool parameter.
 */
using System.Collections;
using LansaLix;

[SearchWindowPath("Misc")]
public sealed class CardEffectFeederRules : CardEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Force Feeder Unit To Be Self", "The feeder unit will be overriden to be the owner of this effect.")
		};
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		if (combatManager)
		{
			// Turn count zero makes the effect unplayable, and a missing combat manager also gives
			// false.
			return combatManager.GetTurnCount() != 0;
		}
		return false;
	}

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		// Same guard as TestEffect, so applying outside a started combat does nothing.
		if (!combatManager || combatManager.GetTurnCount() == 0)
		{
			yield break;
		}
		yield return RunFeederRules(cardEffectState, cardEffectParams, cardEffectState.GetParamBool(), coreGameManagers);
	}

	public static IEnumerator RunFeederRules(CardEffectState cardEffectState, CardEffectParams cardEffectParams, bool setSelfTargetAsFeeder, ICoreGameManagers coreGameManagers)
	{
		if (!CombatFeederRules.GetAnyFoodUnits(cardEffectParams.targets))
		{
			yield break;
		}
		// Defaults to 1. The first CardTraitScalingFeederRules on the parent card replaces it with
		// that trait's computed trigger count, and any later such traits are ignored.
		int additionalFeedCount = 1;
		CardState parentCardState = cardEffectState.GetParentCardState();
		if (parentCardState != null)
		{
			foreach (CardTraitState traitState in parentCardState.GetTraitStates())
			{
				if (traitState is CardTraitScalingFeederRules cardTraitScalingFeederRules)
				{
					additionalFeedCount = cardTraitScalingFeederRules.GetAdditionalTriggers(coreGameManagers.GetCardStatistics());
					break;
				}
			}
		}
		// The first target's room is used both for selecting the room and for gathering monsters
		// to find feeders.
		RoomState currentRoom = cardEffectParams.targets[0].GetCurrentRoom();
		using (GenericPools.GetList(out var foodTargets, cardEffectParams.targets))
		{
			using (GenericPools.GetList<CharacterState>(out var roomMonsters))
			{
				currentRoom.AddCharactersToList(roomMonsters, Team.Type.Monsters);
				if (CombatFeederRules.GetAnyFeederUnits(roomMonsters))
				{
					int roomIndex = cardEffectParams.targets[0].GetCurrentRoom().GetRoomIndex();
					yield return coreGameManagers.GetRoomManager().GetRoomUI()
						.SetSelectedRoom(roomIndex);
					// With the flag set, the effect's self target is passed as the forced feeder;
					// otherwise null is passed.
					CharacterState forcedFeeder = (setSelfTargetAsFeeder ? cardEffectParams.selfTarget : null);
					yield return CombatFeederRules.RunFoodRules(coreGameManagers.GetSaveManager(), coreGameManagers.GetCombatManager(), coreGameManagers.GetStatusEffectManager(), foodTargets, roomMonsters, additionalFeedCount, null, forcedFeeder);
				}
			}
		}
	}
}
