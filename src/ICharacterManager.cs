/*
 * Contract for a manager that holds one team's characters. It offers indexed access, lookups, and
 * ways to gather characters by tower, room, subtype or spawning card into lists. It also covers
 * removal and notification steps, several of which return IEnumerator so callers step them as
 * coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public interface ICharacterManager
{
	int GetNumCharacters();

	CharacterState GetCharacter(int atIndex);

	CharacterState Cheat_GetCharacterById(int id);

	/// <summary>
	/// Each gathering method writes into a list the caller passes in rather than returning a new
	/// one, so the caller owns that list and decides when to clear it.
	/// </summary>
	void AddCharactersInTowerToList(List<CharacterState> outCharacters);

	void AddCharactersInRoomToList(List<CharacterState> outCharacters, int roomIndex);

	bool DoesCharacterPassSubtypeCheck(CharacterState character, SubtypeData subtype);

	void AddCharactersWithSubtypeToList(List<CharacterState> outCharacters, SubtypeData subtype);

	void AddCharactersSpawnedByCardToList(List<CharacterState> outCharacters, CardState cardState);

	void SetCharacterPreviewState(CharacterState.CombatPreviewState previewState);

	void ClearPreviewList();

	IEnumerator SendAddedNotifications(CharacterState character, CardState fromCard);

	/// <summary>
	/// Only the first three arguments are required; callers that omit the four trailing flags pass
	/// false for each.
	/// </summary>
	IEnumerator RemoveCharacter(CharacterState removeCharacter, bool death, bool vanishUnit, bool isLastDeathInSet = false, bool ignoreTriggers = false, bool doNotFullyRemove = false, bool fireRemovedSignal = false);

	void FilterIgnoredCharacters(List<CharacterState> otherList);

	Team.Type GetTeamType();

	void OnSpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint);

	void SendStatusEffectAppliedNotifications(CharacterState characterState, StatusEffectState statusEffectState, bool spawnEffect = false);

	Ediface GetEdiface();

	void SpawnVfxAtPosition(CharacterState characterState, Vector3 deathVFXPos);

	void ProcessRemovals();
}
