/*
 * Removes a randomly chosen status effect from characters as they are added, subject to a chain of
 * filters set at Initialize. OnCharacterAdded exits at the first filter the character fails: card
 * origin, team, immunity, purification, excluded subtypes and room. A character that passes them
 * all loses stacks of one listed effect. The removal is wrapped in pre-fire and post-fire timing
 * yields, with a relic-triggered notification between them. ImpactsPyre and GetStatusEffects
 * expose the configuration to other code.
 */
using System;
using System.Collections;
using LansaLix;
using LansaLix.Logging;

public sealed class RelicEffectRemoveStatusEffectOnSpawn : RelicEffectBase, IStatusEffectRelicEffect
{
	public override bool CanShowNotifications => false;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Team", "The status effect is only added to characters that are in this team.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamStatusEffects),
				new PropDescription("Status Effects", "Chooses one of these status effects at random.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Character Subtype", "If specified, the status effect is only added to characters of this subtype.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamExcludeCharacterSubtypes),
				new PropDescription("Exclude Character Subtypes", "The status effect isn't added to characters with any of these subtypes.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Ristrict To Room", "The status effect is only added to characters that are in the Restricted Room Index room.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Ristricted Room Index", "Room Index 0 is the bottom floor.")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamString),
				new PropDescription("NoCard / OnlyFromCard", "NoCard = The status effect is only removed from characters that aren't summoned from a card. OnlyFromCard = The status effect is only removed from characters that are summoned from a card.")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		this.targetTeam = relicEffectData.GetParamSourceTeam();
		this.statusEffects = relicEffectData.GetParamStatusEffects();
		this.characterSubtype = relicEffectData.GetParamCharacterSubtype();
		this.excludeCharacterSubtypes = relicEffectData.GetParamExcludeCharacterSubtypes();
		this.restrictToRoom = relicEffectData.GetParamBool();
		this.restrictedRoomIndex = relicEffectData.GetParamInt();
		// Any string other than "NoCard" allows card-spawned characters, and only "OnlyFromCard"
		// excludes the others. An empty string therefore allows both.
		this.allowFromCard = (relicEffectData.GetParamString() != "NoCard");
		this.onlyAllowedFromCard = (relicEffectData.GetParamString() == "OnlyFromCard");
	}

	public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
	{
		bool isItAPyre = this.characterSubtype.IsPyre;
		// A character counts as card-spawned only when the card's spawn character data matches the
		// character's source data. A character added alongside a card that spawns something else
		// counts as not from that card.
		bool spawnedFromCard = fromCard != null && fromCard.GetSpawnCharacterData() == character.GetSourceCharacterData();
		if (spawnedFromCard && !this.allowFromCard)
		{
			yield break;
		}
		if (!spawnedFromCard && this.onlyAllowedFromCard)
		{
			yield break;
		}
		// The team must match exactly rather than as a flag. Immune characters are skipped unless
		// the configured subtype is pyre, and purified characters are always skipped.
		if (character.GetTeamType() != this.targetTeam || (!isItAPyre && character.HasStatusEffect("immune")) || character.IsPurified())
		{
			yield break;
		}
		foreach (SubtypeData subtypeData in this.excludeCharacterSubtypes)
		{
			if (character.GetHasSubtype(subtypeData))
			{
				yield break;
			}
		}
		// With the room restriction on, the character must have a current room, since its index is
		// read here. Index 0 is the bottom floor.
		if (this.restrictToRoom && this.restrictedRoomIndex != character.GetCurrentRoom(false).GetRoomIndex())
		{
			yield break;
		}
		// An empty effect list logs an error and removes nothing.
		if (this.statusEffects.Length == 0)
		{
			Log.Error(LogGroups.Gameplay, string.Format("Cannot run {0} to {1} because no status effect is set in data.", "RelicEffectRemoveStatusEffectOnSpawn", character), LogOptions.None, "OnCharacterAdded", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Relics\\RelicEffectRemoveStatusEffectOnSpawn.cs", 95);
			yield break;
		}
		int index = RandomManager.Range(0, this.statusEffects.Length, RngId.Battle, false);
		// One entry is picked at random from the Battle stream. A count of zero or less removes
		// one stack; for example, a count of 3 removes three.
		int stacks = (this.statusEffects[index].count > 0) ? this.statusEffects[index].count : 1;
		CharacterState.RemoveStatusEffectParams removeStatusEffectParams = new CharacterState.RemoveStatusEffectParams
		{
			sourceRelicState = this._srcRelicState,
			sourceCardState = fromCard
		};
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		// With no subtype configured, every remaining character qualifies. Otherwise the character
		// manager's subtype check decides, and a character that fails it gets neither the removal
		// nor the notification.
		if (this.characterSubtype.IsNone)
		{
			yield return base.TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PreFire, saveManager);
			character.RemoveStatusEffect(this.statusEffects[index].statusId, stacks, removeStatusEffectParams, true);
			base.NotifyRelicTriggered(relicManager, character);
			yield return base.TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PostFire, saveManager);
		}
		else if (character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, this.characterSubtype))
		{
			yield return base.TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PreFire, saveManager);
			character.RemoveStatusEffect(this.statusEffects[index].statusId, stacks, removeStatusEffectParams, true);
			base.NotifyRelicTriggered(relicManager, character);
			yield return base.TimingYieldIfNonCovenant(RelicEffectBase.TimingContext.PostFire, saveManager);
		}
		yield break;
	}

	public bool ImpactsPyre()
	{
		// Returns true only for a pyre subtype that targets monsters.
		return this.characterSubtype.IsPyre && this.targetTeam == Team.Type.Monsters;
	}

	public StatusEffectStackData[] GetStatusEffects()
	{
		return this.statusEffects;
	}

	private Team.Type targetTeam;

	private bool restrictToRoom;

	private int restrictedRoomIndex;

	private bool allowFromCard;

	private bool onlyAllowedFromCard;

	private StatusEffectStackData[] statusEffects = Array.Empty<StatusEffectStackData>();

	private SubtypeData characterSubtype = SubtypeData.None;

	private SubtypeData[] excludeCharacterSubtypes = Array.Empty<SubtypeData>();
}
