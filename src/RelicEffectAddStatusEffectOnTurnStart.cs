/*
 * At the start of one configured turn number, adds every configured status to each character of
 * the target team that passes the subtype check, walking rooms from the highest index down to 0.
 * Initialize copies the parameters, and TestEffectStartOfTurn always passes, so the turn check
 * lives inside ApplyEffectStartOfTurn. Unless camera animation is disabled, each affected
 * character's room is selected first, and a relic notification and a post-fire wait follow that
 * character. A list field is reused to hold each room's characters.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectAddStatusEffectOnTurnStart : RelicEffectBase, IStatusEffectRelicEffect, ITurnPhaseStartOfTurnRelicEffect, IRelicEffect
{
	private Team.Type targetTeam;

	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	private SubtypeData characterSubtype = SubtypeData.None;

	private int turnCount;

	private bool doNotAnimateCamera;

	/// <summary>
	/// Shared across calls and cleared before each room is collected into it.
	/// </summary>
	private List<CharacterState> toProcessCharacters = new List<CharacterState>();

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Turn Count"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Do Not Animate?")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		targetTeam = relicEffectData.GetParamSourceTeam();
		statusEffects = relicEffectData.GetParamStatusEffects();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
		turnCount = relicEffectData.GetParamInt();
		doNotAnimateCamera = relicEffectData.GetParamBool();
	}

	public bool TestEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	public IEnumerator ApplyEffectStartOfTurn(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// Exact equality, so the effect fires on one turn only: with turnCount 2 it runs only when
		// GetTurnCount returns 2.
		if (combatManager.GetTurnCount() != turnCount)
		{
			yield break;
		}
		for (int roomIndex = roomManager.GetNumRooms() - 1; roomIndex >= 0; roomIndex--)
		{
			toProcessCharacters.Clear();
			combatManager.GetAllCharactersInRoom(toProcessCharacters, roomManager.GetRoom(roomIndex));
			foreach (CharacterState character in toProcessCharacters)
			{
				// The team must equal targetTeam exactly; characters failing either check are
				// skipped without selecting their room.
				if (character.GetTeamType() != targetTeam || !character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
				{
					continue;
				}
				if (!doNotAnimateCamera)
				{
					// The room is reselected for every matching character, not once per room.
					yield return roomManager.GetRoomUI().SetSelectedRoom(roomIndex);
				}
				StatusEffectStackData[] array = statusEffects;
				for (int i = 0; i < array.Length; i++)
				{
					StatusEffectStackData data = array[i];
					// All configured entries are added, each with its own count.
					character.AddStatusEffect(data.statusId, data.count);
				}
				// When doNotAnimateCamera is set, there is no notification and no wait, so all
				// characters are processed in one frame.
				if (!doNotAnimateCamera)
				{
					NotifyRelicTriggered(relicManager, character);
					// The wait length comes from the active timing's RelicEffectPostFire value.
					yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetActiveTiming().RelicEffectPostFire, "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectAddStatusEffectOnTurnStart.cs", 74);
				}
			}
		}
	}

	public StatusEffectStackData[] GetStatusEffects()
	{
		return statusEffects;
	}
}
