/*
 * Grants a temporary card upgrade to a monster that stands alone in its room, re-checking every
 * upgradable room at each turn-phase timing. Per-room state lives in trackedSoloCharacterPerFloor:
 * the start-of-battle test clears it, and ApplyEffectTurnPhaseTiming records the lone unit and
 * applies the shared cardUpgradeState through ManageUpgradeOnCharacter. When upgradeIsRemovable is
 * set, that method also strips the upgrade from a unit that is replaced or is no longer alone.
 * ManageUpgradeOnCharacter mirrors each change onto the unit's spawner card's temporary modifiers
 * when such a card exists.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RelicEffectAddTempSoloUnitUpgradeStartOfTurn : RelicEffectBase, ITurnPhaseStartOfBattleRelicEffect, IRelicEffect, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect
{
	/// <summary>
	/// ApplyEffectTurnPhaseTiming only checks this for the Monsters flag, and with this default the
	/// monster rooms are scanned.
	/// </summary>
	Team.Type sourceTeamType = Team.Type.Monsters;

	SubtypeData subtypeData = SubtypeData.None;

	bool upgradeIsRemovable;

	CardUpgradeData upgradeData;

	/// <summary>
	/// A single upgrade instance is shared by every add and remove, so a removal targets the same
	/// state that was applied. It is set up only when Initialize finds upgrade data.
	/// </summary>
	CardUpgradeState cardUpgradeState = new CardUpgradeState();

	/// <summary>
	/// One slot per room index, where null means no lone unit is tracked for that room.
	/// ApplyEffectTurnPhaseTiming indexes it by room number up to GetNumUpgradableRooms, so that
	/// count must not exceed four.
	/// </summary>
	List<CharacterState> trackedSoloCharacterPerFloor = new List<CharacterState>
	{
		null,
		null,
		null,
		null
	};

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam),
				new PropDescription("Source Team", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
				new PropDescription("Subtype", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardEffects),
				new PropDescription("Card Effects", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Temp Upgrade", "", null, false)
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Upgrade is Removable", "Manages upgraded units when team size increases:\n\nTRUE - Remove upgrade at start of turn.\nFALSE - Leave as-is", null, false)
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		this.subtypeData = relicEffectData.GetParamCharacterSubtype();
		this.upgradeIsRemovable = relicEffectData.GetParamBool();
		this.upgradeData = relicEffectData.GetParamCardUpgradeData();
		if (this.upgradeData != null)
		{
			this.cardUpgradeState.Setup(this.upgradeData, false, false);
		}
	}

	/// <summary>
	/// Returns false, so the start-of-battle apply step does nothing. The real work is clearing the
	/// tracking so that units from a previous battle are not treated as still holding the upgrade.
	/// </summary>
	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		for (int i = 0; i < roomManager.GetNumUpgradableRooms(); i++)
		{
			this.trackedSoloCharacterPerFloor[i] = null;
		}
		return false;
	}

	public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Always true, because the apply step decides room by room whether anything changes.
		return true;
	}

	public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		List<CharacterState> combatCharacters;
		using (GenericPools.GetList<CharacterState>(out combatCharacters))
		{
			int roomCount;
			for (roomCount = 0; roomCount < roomManager.GetNumUpgradableRooms(); roomCount++)
			{
				// The pooled list is reused across rooms, so it is emptied before each room's
				// monsters are gathered.
				combatCharacters.Clear();
				if (this.sourceTeamType.HasFlag(Team.Type.Monsters))
				{
					monsterManager.AddCharactersInRoomToList(combatCharacters, roomCount);
				}
				// Example: in room 1, monster A is alone and nothing is tracked, so A is recorded
				// and upgraded. If B is later alone there instead, A loses the upgrade (when
				// removable) and B is tracked and upgraded.
				if (combatCharacters.Count == 1)
				{
					CharacterState characterState = combatCharacters[0];
					if (this.trackedSoloCharacterPerFloor[roomCount] == null)
					{
						this.trackedSoloCharacterPerFloor[roomCount] = characterState;
					}
					else if (this.trackedSoloCharacterPerFloor[roomCount] != characterState)
					{
						if (this.upgradeIsRemovable)
						{
							yield return this.ManageUpgradeOnCharacter(this.trackedSoloCharacterPerFloor[roomCount], false);
						}
						this.trackedSoloCharacterPerFloor[roomCount] = characterState;
					}
					// ApplyCardUpgrade runs on every timing while the same unit stays alone, not
					// only when the unit is first tracked.
					if (this.trackedSoloCharacterPerFloor[roomCount] != null)
					{
						yield return this.ManageUpgradeOnCharacter(this.trackedSoloCharacterPerFloor[roomCount], true);
						base.NotifyRelicTriggered(relicManager, this.trackedSoloCharacterPerFloor[roomCount]);
					}
				}
				else if (this.trackedSoloCharacterPerFloor[roomCount] != null && this.upgradeIsRemovable)
				{
					yield return this.ManageUpgradeOnCharacter(this.trackedSoloCharacterPerFloor[roomCount], false);
					this.trackedSoloCharacterPerFloor[roomCount] = null;
				}
				else
				{
					this.trackedSoloCharacterPerFloor[roomCount] = null;
				}
			}
		}
		yield break;
	}

	private IEnumerator ManageUpgradeOnCharacter(CharacterState character, bool shouldAdd)
	{
		// Null, dead or destroyed units are skipped without touching any spawner card.
		if (character == null)
		{
			yield break;
		}
		if (character.IsDead || character.IsDestroyed)
		{
			yield break;
		}
		// With a spawner card, the card's temporary modifiers and the unit change together and the
		// card text is rebuilt so the card matches the unit. Without one, only the unit changes.
		CardState spawnerCard = character.GetSpawnerCard();
		if (spawnerCard != null)
		{
			CardStateModifiers temporaryCardStateModifiers = spawnerCard.GetTemporaryCardStateModifiers();
			if (shouldAdd)
			{
				temporaryCardStateModifiers.AddUpgrade(this.cardUpgradeState, null);
				yield return character.ApplyCardUpgrade(this.cardUpgradeState, false, this.cardUpgradeState.GetCardUpgradeDataId(), true, false, null, null, null, false);
			}
			else
			{
				temporaryCardStateModifiers.RemoveUpgrade(this.cardUpgradeState);
				yield return character.RemoveCardUpgrade(this.cardUpgradeState, this.cardUpgradeState.GetCardUpgradeDataId(), true, null);
			}
			spawnerCard.UpdateCardBodyText(null);
		}
		else if (shouldAdd)
		{
			yield return character.ApplyCardUpgrade(this.cardUpgradeState, false, this.cardUpgradeState.GetCardUpgradeDataId(), true, false, null, null, null, false);
		}
		else
		{
			yield return character.RemoveCardUpgrade(this.cardUpgradeState, this.cardUpgradeState.GetCardUpgradeDataId(), true, null);
		}
		yield break;
	}
}
