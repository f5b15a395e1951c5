/*
 * When a character is added, gives every character of its team in its room one randomly chosen
 * configured status, provided the added character passes the filters. Initialize reads the team,
 * status list, required and excluded subtypes, an optional room restriction and a string mode for
 * card summons. OnCharacterAdded checks summon source, team flags, immunity, purification,
 * untouchable status, excluded subtypes and room before choosing the status. A Pyre required
 * subtype lets the status override immunity, and ImpactsPyre reports that case for monster
 * targets.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectAddStatusEffectToTeamOnSpawn : RelicEffectBase, IStatusEffectRelicEffect
{
	private Team.Type targetTeam;

	private StatusEffectStackData[] statusEffects = System.Array.Empty<StatusEffectStackData>();

	private SubtypeData characterSubtype = SubtypeData.None;

	private SubtypeData[] excludeCharacterSubtypes = System.Array.Empty<SubtypeData>();

	private bool restrictToRoom;

	private int restrictedRoomIndex;

	private bool allowFromCard;

	private bool onlyAllowedFromCard;

	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Target Team"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Restrict to Room Index"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Restrict to Room?"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamString)] = new PropDescription("NoCard / OnlyFromCard", "NoCard = The status effect is only added to characters that aren't summoned from a card. OnlyFromCard = The status effect is only added to characters that are summoned from a card."),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Required Subtype"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes)] = new PropDescription("Excluded Subtypes"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effects")
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		targetTeam = relicEffectData.GetParamSourceTeam();
		statusEffects = relicEffectData.GetParamStatusEffects();
		characterSubtype = relicEffectData.GetParamCharacterSubtype();
		excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
		restrictToRoom = relicEffectData.GetParamBool();
		restrictedRoomIndex = relicEffectData.GetParamInt();
		// Mode examples: "NoCard" gives allow false and only false; "OnlyFromCard" gives true and
		// true; any other string gives true and false.
		allowFromCard = relicEffectData.GetParamString() != "NoCard";
		onlyAllowedFromCard = relicEffectData.GetParamString() == "OnlyFromCard";
	}

	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		// True only when the required subtype is Pyre; it then lets characters with "immune"
		// through and sets overrideImmunity below.
		bool immune = characterSubtype.IsPyre;
		// A character counts as summoned from the card only when the card's spawn data is the
		// character's source data.
		bool summonFromCard = fromCard != null && fromCard.GetSpawnCharacterData() == character.GetSourceCharacterData();
		// The "cardless" status makes any character count as not summoned from a card.
		if (character.HasStatusEffect("cardless"))
		{
			summonFromCard = false;
		}
		// targetTeam is tested as a flag set, so one value can match several teams; purified and
		// "untouchable" characters are rejected even when immune is set.
		if ((summonFromCard && !allowFromCard) || (!summonFromCard && onlyAllowedFromCard) || !targetTeam.HasFlag(character.GetTeamType()) || ((!immune && character.HasStatusEffect("immune")) || character.IsPurified()) || character.HasStatusEffect("untouchable"))
		{
			yield break;
		}
		SubtypeData[] array = excludeCharacterSubtypes;
		foreach (SubtypeData subtype in array)
		{
			if (character.GetHasSubtype(subtype))
			{
				yield break;
			}
		}
		// The fixed index is compared with the room the character is in now.
		if (restrictToRoom && restrictedRoomIndex != character.GetCurrentRoom().GetRoomIndex())
		{
			yield break;
		}
		// Checked after the filters, so the error is logged only for characters that would
		// otherwise receive a status.
		if (statusEffects.Length == 0)
		{
			Log.Error(LogGroups.Gameplay, $"Cannot run {"RelicEffectAddStatusEffectOnSpawn"} to {character} because no status effect is set in data.", LogOptions.None, "OnCharacterAdded", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectAddStatusEffectToTeamOnSpawn.cs", 110);
			yield break;
		}
		// Chosen once, so every roommate gets the same status and stack count; counts of zero or
		// less become 1.
		int num = RandomManager.Range(0, statusEffects.Length, RngId.Battle);
		int stacks = ((statusEffects[num].count <= 0) ? 1 : statusEffects[num].count);
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// A failed subtype check ends the effect silently, with no waits or notification.
		if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, characterSubtype))
		{
			yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PreFire, saveManager);
			CharacterState.AddStatusEffectParams addStatusEffectParams = new CharacterState.AddStatusEffectParams
			{
				overrideImmunity = immune,
				sourceRelicState = _srcRelicState
			};
			RoomState currentRoom = character.GetCurrentRoom();
			// The pooled list is handed back when the using block ends.
			using (GenericPools.GetList<CharacterState>(out var charactersInRoomList))
			{
				// Collects characters of the added character's team in its room; the filters above
				// were applied only to the added character, and this loop applies none to the
				// others.
				currentRoom.AddCharactersToList(charactersInRoomList, character.GetTeamType(), false, true);
				foreach (CharacterState item in charactersInRoomList)
				{
					item.AddStatusEffect(statusEffects[num].statusId, stacks, addStatusEffectParams, null, true, false, true, false, false);
				}
			}
			// The notification is attributed to the added character, not to each one that received
			// the status.
			NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);
			yield return TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PostFire, saveManager);
		}
	}

	/// <summary>
	/// True only when the required subtype is Pyre and the target team is exactly Monsters.
	/// </summary>
	public bool ImpactsPyre()
	{
		return characterSubtype.IsPyre && targetTeam == Team.Type.Monsters;
	}

	public StatusEffectStackData[] GetStatusEffects()
	{
		return statusEffects;
	}
}
