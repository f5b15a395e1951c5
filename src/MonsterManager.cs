/*
 * Owns the monster team's living units: it creates, clones, tracks and removes them, and runs the
 * turn and combat-phase hooks for them. CreateMonsterState does the spawning: it picks a spawn
 * point, builds a character from a prefab, adds it to activeMonsters, then applies queued status
 * effects, spawn triggers and room-attachment modifiers before running the combat manager's
 * trigger queue. Removal goes through RemoveCharacter; outside preview mode the units removed are
 * gathered in removeMonsters and only destroyed when ProcessRemovals runs. In preview mode, dead
 * units are kept in previewIgnoreMonsters instead, and FilterIgnoredCharacters hides them from
 * callers' lists. Other managers are filled in through dependency-injection callbacks, so most
 * methods expect NewProviderAvailable to have run first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class MonsterManager : MonoBehaviour, ICharacterManager, IProvider, IClient
{
	[SerializeField]
	private RoomManager roomManager;

	[SerializeField]
	private CombatManager combatManager;

	[SerializeField]
	private CardManager cardManager;

	[SerializeField]
	private HeroManager heroManager;

	[SerializeField]
	private SceneVFXManager sceneVfxManager;

	[SerializeField]
	private CameraControls gameCamera;

	[SerializeField]
	private RoomUI roomUI;

	[SerializeField]
	private GameObject defaultCharacterPrefab;

	[SerializeField]
	private GameObject spawnVFXPrefab;

	[SerializeField]
	private List<CharacterDeathVFX> deathVFXPrefabs;

	[SerializeField]
	private GameObject energyGainEffectPrefab;

	[SerializeField]
	private GameObject displayIconPrefab;

	[SerializeField]
	private List<ICharacterNotificationsContainer> charactersNotifications;

	/// <summary>
	/// Counter that hands out cheat ids to non-preview spawns. It is static, so all instances share
	/// it, and Start resets it to zero.
	/// </summary>
	private static int MonsterCheatId;

	/// <summary>
	/// When true, GetCanSpawnMonster skips the room-capacity test even if the caller did not ask
	/// for that.
	/// </summary>
	private bool overrideIgnoreCapacity;

	private GameVFXManager vfxManager;

	private SoundManager soundManager;

	private StatusEffectManager statusEffectManager;

	private AssetLoadingManager assetLoadingManager;

	private RelicManager relicManager;

	private PopupNotificationManager popupNotificationManager;

	private SaveManager saveManager;

	private PlayerManager playerManager;

	private AllGameManagers allGameManagers;

	/// <summary>
	/// Live roster of monsters in spawn order. Most per-unit loops in this class walk this list,
	/// and removal paths take entries out of it.
	/// </summary>
	private List<CharacterState> activeMonsters = new List<CharacterState>();

	/// <summary>
	/// Characters that died during a preview simulation. They stay in the scene, and
	/// FilterIgnoredCharacters strips them from query results while preview mode is on.
	/// </summary>
	private List<CharacterState> previewIgnoreMonsters = new List<CharacterState>();

	/// <summary>
	/// Pending destruction list. HideUnit and CharacterState.RemoveCharacter are handed this list,
	/// and ProcessRemovals destroys every GameObject it holds and then empties it.
	/// </summary>
	private List<CharacterState> removeMonsters = new List<CharacterState>();

	/// <summary>
	/// Set only for the outermost food-unit spawn while its OnFoodSpawn triggers run, and null
	/// again once they finish.
	/// </summary>
	private CharacterState lastSpawnedMorsel;

	/// <summary>
	/// Most recent living spawn. HandleCombatPhaseSignal clears it when the monster turn begins.
	/// </summary>
	private CharacterState lastSpawnedCharacterThisTurn;

	/// <summary>
	/// Shared scratch buffer for the room-phase methods. Each of them clears it and refills it
	/// before iterating.
	/// </summary>
	private List<CharacterState> toProcessCharacters = new List<CharacterState>();

	private List<CharacterState> toProcessCharactersCMS = new List<CharacterState>();

	/// <summary>
	/// Nesting depth of CreateMonsterState calls. Spawns started from inside another spawn's
	/// triggers raise it above 1, and this is how the food-spawn logic recognises the outermost
	/// spawn.
	/// </summary>
	private int creatingMonsterState;

	/// <summary>
	/// Status id and stack count pairs queued by AddSpawningStatusEffect. The next monster that
	/// finishes setup in CreateMonsterState consumes them all; EndTurn discards any that are
	/// unused.
	/// </summary>
	private List<LansaLix.Core.Tuple<string, int>> spawningStatusEffects = new List<LansaLix.Core.Tuple<string, int>>();

	private List<CharacterState> toProcessSubtypeCharacters = new List<CharacterState>();

	private void Start()
	{
		// Only heroManager is asserted, and the remaining serialized references are used without a
		// check.
		Log.Assert(heroManager != null, LogGroups.Engine, "Invalid prefab params", LogOptions.None, "Start");
		// Registering as a provider makes this manager available to others, and its own
		// NewProviderAvailable mappings come in through the same injector.
		DepInjector.AddProvider(this);
		combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);
		// Cheat ids restart from zero each time a manager starts.
		MonsterCheatId = 0;
	}

	public void AddCharactersNotification(ICharacterNotifications listener)
	{
		// A null listener is ignored. The same listener can be added twice, and it will then be
		// notified twice.
		if (listener != null)
		{
			charactersNotifications.Add(new ICharacterNotificationsContainer
			{
				Result = listener
			});
		}
	}

	public void RemoveCharactersNotification(ICharacterNotifications listener)
	{
		// Removes every container that wraps this listener, including duplicates.
		charactersNotifications.RemoveAll((ICharacterNotificationsContainer c) => c.Result == listener);
	}

	public void SetVFXManager(GameVFXManager setVfxManager)
	{
		vfxManager = setVfxManager;
		// Pools the spawn effect first, then one pool per configured death effect, so later
		// SpawnVfx calls can draw from pools.
		vfxManager.SetupVfxPool(spawnVFXPrefab, null, 2u, 2u);
		SetupDeathVfx();
	}

	public void SetSoundManager(SoundManager setSoundManager)
	{
		soundManager = setSoundManager;
	}

	public void SetOverrideIgnoreCapacity(bool setOverrideIgnoreCapacity)
	{
		overrideIgnoreCapacity = setOverrideIgnoreCapacity;
	}

	private void OnDestroy()
	{
		// Unregisters first, then destroys any characters still waiting in removeMonsters, and
		// only then unhooks the phase signal and drops references.
		DepInjector.Remove<MonsterManager>(this);
		ProcessRemovals();
		combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
		cardManager = null;
		combatManager = null;
		heroManager = null;
		charactersNotifications.Clear();
	}

	public void NewProviderAvailable(IProvider provider)
	{
		// Each call fills in whichever of these fields matches the provider that just became
		// available. Fields stay null until their provider appears.
		DepInjector.MapProvider(provider, ref statusEffectManager);
		DepInjector.MapProvider(provider, ref assetLoadingManager);
		DepInjector.MapProvider(provider, ref relicManager);
		DepInjector.MapProvider(provider, ref popupNotificationManager);
		DepInjector.MapProvider(provider, ref saveManager);
		DepInjector.MapProvider(provider, ref playerManager);
		DepInjector.MapProvider(provider, ref allGameManagers);
	}

	public void NewProviderFullyInstalled(IProvider newProvider)
	{
	}

	public void ProviderRemoved(IProvider provider)
	{
		// Mirrors NewProviderAvailable, releasing the matching reference when its provider goes
		// away.
		DepInjector.UnmapProvider(provider, ref statusEffectManager);
		DepInjector.UnmapProvider(provider, ref assetLoadingManager);
		DepInjector.UnmapProvider(provider, ref relicManager);
		DepInjector.UnmapProvider(provider, ref popupNotificationManager);
		DepInjector.UnmapProvider(provider, ref saveManager);
		DepInjector.UnmapProvider(provider, ref playerManager);
		DepInjector.UnmapProvider(provider, ref allGameManagers);
	}

	public int GetNumCharacters()
	{
		return activeMonsters.Count;
	}

	/// <summary>
	/// Applies a preview state to every active monster and removes units created only for the
	/// preview. Off and On both remove preview spawns; Calculating only turns previews on. The loop
	/// runs from the end so RemoveAt does not shift entries that are still to be visited.
	/// </summary>
	public void SetCharacterPreviewState(CharacterState.CombatPreviewState previewState)
	{
		// Starts from an empty ignore list, so characters that died in the previous preview are
		// visible again.
		ClearPreviewList();
		bool anyRemoved = false;
		for (int num = activeMonsters.Count - 1; num >= 0; num--)
		{
			bool removeCharacter = false;
			CharacterState characterState = activeMonsters[num];
			if (previewState == CharacterState.CombatPreviewState.Off)
			{
				characterState.DisableCombatPreviews();
				removeCharacter = characterState.SpawnedInPreviewMode;
			}
			else if (previewState == CharacterState.CombatPreviewState.Calculating)
			{
				characterState.EnableCombatPreviews();
			}
			else if (previewState == CharacterState.CombatPreviewState.On)
			{
				characterState.ShowCombatPreviewResults();
				removeCharacter = characterState.SpawnedInPreviewMode;
			}
			if (removeCharacter)
			{
				activeMonsters.RemoveAt(num);
				characterState.SetAdditionalInformationHidden(setHidden: true);
				characterState.RemoveFromSpawnPoint();
				// HideUnit receives removeMonsters, and ProcessRemovals below destroys whatever
				// that list then holds.
				characterState.HideUnit(removeMonsters);
				anyRemoved = true;
			}
		}
		// ProcessRemovals is called only when at least one unit was taken out, so a pass with
		// nothing to remove leaves removeMonsters untouched.
		if (anyRemoved)
		{
			ProcessRemovals();
		}
	}

	/// <summary>
	/// Same removal as the Off and On branches of SetCharacterPreviewState, but it leaves the
	/// preview flags of the remaining units unchanged.
	/// </summary>
	public void ClearPreviewCharacterStates()
	{
		ClearPreviewList();
		bool anyRemoved = false;
		for (int num = activeMonsters.Count - 1; num >= 0; num--)
		{
			CharacterState characterState = activeMonsters[num];
			if (characterState.SpawnedInPreviewMode)
			{
				activeMonsters.RemoveAt(num);
				characterState.SetAdditionalInformationHidden(setHidden: true);
				characterState.RemoveFromSpawnPoint();
				characterState.HideUnit(removeMonsters);
				anyRemoved = true;
			}
		}
		if (anyRemoved)
		{
			ProcessRemovals();
		}
	}

	public void ClearCharacterWasDamagedByLastAction()
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			activeMonster.SetWasDamagedByLastAction(value: false);
		}
	}

	public CharacterState GetCharacter(int atIndex)
	{
		// No bounds check: an index outside 0 to GetNumCharacters() - 1 throws.
		return activeMonsters[atIndex];
	}

	public GameObject GetDefaultCharacterPrefab()
	{
		return defaultCharacterPrefab;
	}

	public CharacterState Cheat_GetCharacterById(int id)
	{
		// Linear search that returns the first match or null. Preview spawns get zero or negative
		// ids, so they can share an id with a real unit.
		for (int i = 0; i < GetNumCharacters(); i++)
		{
			CharacterState character = GetCharacter(i);
			if (character?.CheatId == id)
			{
				return character;
			}
		}
		return null;
	}

	/// <summary>
	/// Appends to the caller's list and never clears it first.
	/// </summary>
	public void AddCharactersToList(List<CharacterState> outCharacters)
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			outCharacters.Add(activeMonster);
		}
	}

	public IReadOnlyList<CharacterState> GetCharactersReadOnly()
	{
		// Returns the live list rather than a copy, so its contents change as monsters spawn or
		// are removed.
		return activeMonsters;
	}

	/// <summary>
	/// Unlike AddCharactersToList, this gathers monsters from every room through the room manager
	/// instead of from activeMonsters.
	/// </summary>
	public void AddCharactersInTowerToList(List<CharacterState> outCharacters)
	{
		if (outCharacters == null)
		{
			Log.Error(LogGroups.Gameplay, "AddCharactersInTowerToList expects a non-NULL list parameter!", LogOptions.None, "AddCharactersInTowerToList");
			return;
		}
		int numRooms = roomManager.GetNumRooms();
		for (int i = 0; i < numRooms; i++)
		{
			roomManager.GetRoom(i).AddCharactersToList(outCharacters, Team.Type.Monsters);
		}
	}

	public void AddCharactersInRoomToList(List<CharacterState> outCharacters, int roomIndex)
	{
		if (outCharacters == null)
		{
			Log.Error(LogGroups.Gameplay, "AddCharactersInRoomToList expects a non-NULL list parameter!", LogOptions.None, "AddCharactersInRoomToList");
			return;
		}
		RoomState room = roomManager.GetRoom(roomIndex);
		if (room != null)
		{
			room.AddCharactersToList(outCharacters, Team.Type.Monsters);
		}
	}

	/// <summary>
	/// Sums stacks across all active monsters. For example, monsters with 3 and 1 stacks of the
	/// same status give 4.
	/// </summary>
	public int GetStacksOfStatusEffect(string statusId)
	{
		int num = 0;
		foreach (CharacterState activeMonster in activeMonsters)
		{
			num += activeMonster.GetStatusEffectStacks(statusId);
		}
		return num;
	}

	/// <summary>
	/// Data-level subtype check that needs no live character. A null or None subtype always passes.
	/// The all-subtypes relic effect passes any subtype it accepts. Otherwise one of the
	/// character's subtype keys must equal the requested key. Pyre hearts are not treated specially
	/// here.
	/// </summary>
	public static bool DoesCharacterPassSubtypeCheck(CharacterData character, SubtypeData subtypeData, RelicManager relicManager)
	{
		if (subtypeData == null || subtypeData.IsNone)
		{
			return true;
		}
		if (relicManager != null)
		{
			if (relicManager.TryGetRelicEffect<RelicEffectMonstersAreAllSubtypes>(out var foundRelicEffect) && foundRelicEffect.IsValidSubtype(subtypeData))
			{
				return true;
			}
		}
		List<SubtypeData> list = character.GetSubtypes();
		if (list != null)
		{
			string key = subtypeData.Key;
			foreach (SubtypeData item in list)
			{
				if (item.Key == key)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Subtype check for a live or dead character. A null or None subtype passes every character
	/// except a pyre heart. A living character passes only if AddCharactersWithSubtypeToList picks
	/// it from activeMonsters, so a living character not on the roster fails. A dead one is tested
	/// directly with the same rules.
	/// </summary>
	public bool DoesCharacterPassSubtypeCheck(CharacterState character, SubtypeData subtype)
	{
		// toProcessSubtypeCharacters is a reused buffer, so it is emptied before every check.
		toProcessSubtypeCharacters.Clear();
		if (subtype == null || subtype.IsNone)
		{
			return !character.IsPyreHeart();
		}
		if (character.IsAlive)
		{
			AddCharactersWithSubtypeToList(toProcessSubtypeCharacters, subtype);
			return toProcessSubtypeCharacters.Contains(character);
		}
		bool flag = false;
		if (relicManager != null && relicManager.TryGetRelicEffect<RelicEffectMonstersAreAllSubtypes>(out var foundRelicEffect) && foundRelicEffect.IsValidSubtype(subtype))
		{
			flag = true;
		}
		// Pyre subtypes match only pyre hearts that carry the subtype. The all-subtypes relic
		// cannot make a normal unit count as pyre.
		if (subtype.IsPyre)
		{
			return character.GetHasSubtype(subtype) && character.IsPyreHeart();
		}
		// For other subtypes a unit matches if it really has the subtype, or if the relic accepts
		// this subtype and the unit is not a pyre heart.
		return character.GetHasSubtype(subtype) || (flag && !character.IsPyreHeart());
	}

	/// <summary>
	/// Appends matching active monsters in roster order, using the same pyre and relic rules as the
	/// dead-character branch above. The subtype must not be null, because IsPyre is read without a
	/// check.
	/// </summary>
	public void AddCharactersWithSubtypeToList(List<CharacterState> outCharacters, SubtypeData subtype)
	{
		bool flag = false;
		if (relicManager != null && relicManager.TryGetRelicEffect<RelicEffectMonstersAreAllSubtypes>(out var foundRelicEffect) && foundRelicEffect.IsValidSubtype(subtype))
		{
			flag = true;
		}
		bool isPyre = subtype.IsPyre;
		foreach (CharacterState activeMonster in activeMonsters)
		{
			if (isPyre)
			{
				if (activeMonster.GetHasSubtype(subtype) && activeMonster.IsPyreHeart())
				{
					outCharacters.Add(activeMonster);
				}
			}
			else if (activeMonster.GetHasSubtype(subtype) || (flag && !activeMonster.IsPyreHeart()))
			{
				outCharacters.Add(activeMonster);
			}
		}
	}

	public CharacterState GetLastSpawnedMorsel()
	{
		return lastSpawnedMorsel;
	}

	public CharacterState GetLastSpawnedCharacterThisTurn()
	{
		return lastSpawnedCharacterThisTurn;
	}

	/// <summary>
	/// Removes every monster from the end of the roster backwards, as non-death removals without
	/// vanishing, one coroutine at a time.
	/// </summary>
	public IEnumerator RemoveAllCharactersAtScenarioEnd()
	{
		for (int i = activeMonsters.Count - 1; i >= 0; i--)
		{
			CharacterState character = activeMonsters[i];
			Log.Info(LogGroups.Gameplay, $"Removing character {character} - IsDead: {character.IsDead}", LogOptions.None);
			yield return RemoveCharacter(character, death: false, vanishUnit: false);
		}
	}

	/// <summary>
	/// Compares card references, so only units spawned by this exact CardState instance are added.
	/// </summary>
	public void AddCharactersSpawnedByCardToList(List<CharacterState> outCharacters, CardState cardState)
	{
		for (int i = 0; i < activeMonsters.Count; i++)
		{
			if (activeMonsters[i].GetSpawnerCard() == cardState)
			{
				outCharacters.Add(activeMonsters[i]);
			}
		}
	}

	public void ClearPreviewList()
	{
		previewIgnoreMonsters.Clear();
	}

	/// <summary>
	/// Removes a character, or in preview mode simulates its death. In preview mode the character
	/// stays in activeMonsters and goes into previewIgnoreMonsters through InnerCharacterDeath, and
	/// no removal notifications are sent.
	/// </summary>
	public IEnumerator RemoveCharacter(CharacterState removeCharacter, bool death, bool vanishUnit, bool isLastDeathInSet = false, bool ignoreTriggers = false, bool doNotFullyRemove = false, bool fireRemovedSignal = false)
	{
		if (saveManager.PreviewMode)
		{
			yield return removeCharacter.InnerCharacterDeath(death, previewIgnoreMonsters, ignoreTriggers);
			if (removeCharacter.IsPyreHeart())
			{
				// A pyre heart dying in a preview ends the running battle preview early.
				combatManager.StopRunningBattlePreviewCoroutine();
			}
			yield break;
		}
		// The character handles its own removal, given the roster and the pending-destroy list.
		yield return removeCharacter.RemoveCharacter(death, vanishUnit, activeMonsters, removeMonsters, roomUI, isLastDeathInSet, ignoreTriggers, doNotFullyRemove, fireRemovedSignal);
		// Destroyed-object access is opened only while listeners read the character in
		// CharacterRemoved, and closed again straight after.
		removeCharacter.SetAllowDestroyedAccess(allow: true);
		yield return SendRemovedNotifications(removeCharacter, removeCharacter.GetSpawnPoint());
		removeCharacter.SetAllowDestroyedAccess(allow: false);
	}

	/// <summary>
	/// Outside preview mode this does nothing. Inside it, entries are removed from the end of the
	/// list backwards so that the remaining indices stay valid.
	/// </summary>
	public void FilterIgnoredCharacters(List<CharacterState> otherList)
	{
		if (!saveManager.PreviewMode)
		{
			return;
		}
		for (int num = otherList.Count - 1; num >= 0; num--)
		{
			if (previewIgnoreMonsters.Contains(otherList[num]))
			{
				otherList.RemoveAt(num);
			}
		}
	}

	public void SpawnVfxAtPosition(CharacterState characterState, Vector3 deathVFXPos)
	{
		// Death effects are never shown for preview deaths. Inside this branch PreviewMode is
		// therefore false when it is passed on, and a death type with no configured prefab yields
		// a null prefab.
		if (!saveManager.PreviewMode)
		{
			GameObject deathVFXPrefab = GetDeathVFXPrefab(characterState.GetDeathType());
			vfxManager.SpawnVfx(deathVFXPrefab, deathVFXPos, saveManager.PreviewMode);
		}
	}

	/// <summary>
	/// Notifies each listener in registration order and waits for each one's coroutine before
	/// moving to the next.
	/// </summary>
	public IEnumerator SendAddedNotifications(CharacterState addedCharacter, CardState fromCard)
	{
		foreach (ICharacterNotificationsContainer item in charactersNotifications)
		{
			yield return item.Result.CharacterAdded(addedCharacter, fromCard);
		}
	}

	private IEnumerator SendRemovedNotifications(CharacterState removedCharacter, SpawnPoint usedPoint)
	{
		foreach (ICharacterNotificationsContainer item in charactersNotifications)
		{
			yield return item.Result.CharacterRemoved(removedCharacter, usedPoint);
		}
	}

	private void SendSpawnPointChangedNotifications(CharacterState character, SpawnPoint prev, SpawnPoint current)
	{
		foreach (ICharacterNotificationsContainer item in charactersNotifications)
		{
			item.Result.CharacterSpawnPointChanged(character, prev, current);
		}
	}

	public void SendStatusEffectAppliedNotifications(CharacterState characterState, StatusEffectState statusEffectState, bool spawnEffect = false)
	{
		foreach (ICharacterNotificationsContainer item in charactersNotifications)
		{
			item.Result.CharacterStatusEffectApplied(characterState, statusEffectState, spawnEffect);
		}
	}

	public Ediface GetEdiface()
	{
		return roomManager.GetEdiface();
	}

	/// <summary>
	/// Only the status id and count are kept, and they are queued for the next spawn.
	/// </summary>
	public void AddSpawningStatusEffect(StatusEffectStackData statusEffectStack, int statusEffectStackCount)
	{
		spawningStatusEffects.Add(new LansaLix.Core.Tuple<string, int>(statusEffectStack.statusId, statusEffectStackCount));
	}

	/// <summary>
	/// When a target point and a valid room are given, the result is true only if the point is a
	/// monster point and neither the capacity test nor the max-spawn-points test blocks it. For
	/// example, ignoreCapacity false with a room that would go over capacity for characterSize
	/// returns false. With no target, or a room index that does not resolve, it falls back to
	/// whether the room has any empty monster point.
	/// </summary>
	public bool GetCanSpawnMonster(int selectedRoom, SpawnPoint targetSpawnLocation, int characterSize, bool ignoreCapacity = false, bool ignoreMaxSpawnPoints = false)
	{
		if (targetSpawnLocation != null)
		{
			RoomState room = roomManager.GetRoom(selectedRoom);
			if (room != null)
			{
				bool wasSpawnPoint = room.IsMonsterPoint(targetSpawnLocation);
				bool flag = ((!ignoreCapacity && !overrideIgnoreCapacity && room.WillBeAtCapacity(Team.Type.Monsters, characterSize)) || (!ignoreMaxSpawnPoints && room.IsAtMaxSpawnPointsInUse(Team.Type.Monsters)));
				return wasSpawnPoint && !flag;
			}
		}
		return roomManager.GetFirstEmptyMonsterPoint(selectedRoom) != null;
	}

	/// <summary>
	/// Spawns one monster. The order is: pick a spawn point, instantiate and set up the character,
	/// add it to the roster, apply status effects, then fire spawn hooks and triggers. Every early
	/// exit that follows an increment of creatingMonsterState decrements it again, except the
	/// missing-component exit.
	/// </summary>
	public IEnumerator CreateMonsterState(CharacterData monsterData, CardState spawnerCard, int selectedRoom, Action<CharacterState> afterCharacterCreated, SpawnMode spawnMode = SpawnMode.FrontSlot, SpawnPoint spawnLocation = null, Action<CharacterState> onCharacterStateCreated = null, bool recruitedUnit = false, CharacterData originalCharacterData = null, List<string> startingStatusEffects = null, CharacterState.AddStatusEffectParams startingStatusEffectParams = null, bool isCardless = false, Action<CharacterState> afterCharacterSetup = null, bool expectToFindSpawnPoint = true, CardState fromPlayedCard = null)
	{
		if (monsterData == null)
		{
			Log.Warning(LogGroups.Gameplay, "[MonsterManager] CreateMonsterState() requires a valid monsterData param, cannot spawn monster");
			yield break;
		}
		creatingMonsterState++;
		RoomState _roomState = roomManager.GetRoom(selectedRoom);
		// A missing room, or no monster spawn points left, ends the spawn. The warning is logged
		// only when the caller expected a spawn point.
		if (_roomState == null || _roomState.GetRemainingSpawnPointCount(Team.Type.Monsters) == 0)
		{
			if (expectToFindSpawnPoint)
			{
				Log.Warning(LogGroups.Gameplay, $"No remaining spawn points. Cannot spawn {monsterData.GetName()}, spawn mode {spawnMode}, preview mode {saveManager.PreviewMode}");
			}
			creatingMonsterState--;
			yield break;
		}
		else
		{
			SpawnPoint spawnPoint = null;
			// FrontSlot and BackSlot take the first free monster point from either end of the
			// room. SelectedSlot asks the room manager for the drop location relative to
			// spawnLocation.
			switch (spawnMode)
			{
			case SpawnMode.FrontSlot:
				spawnPoint = roomManager.GetFirstEmptyMonsterPoint(selectedRoom);
				break;
			case SpawnMode.BackSlot:
				spawnPoint = roomManager.GetFirstEmptyMonsterPointFromBack(selectedRoom);
				break;
			case SpawnMode.SelectedSlot:
				spawnPoint = roomManager.GetNextDropLocation(spawnLocation, selectedRoom);
				break;
			}
			if (spawnPoint == null && expectToFindSpawnPoint)
			{
				Log.Warning(LogGroups.Gameplay, $"Cannot find free spawn point for {monsterData.GetName()}, spawn mode {spawnMode}, preview mode {saveManager.PreviewMode}");
			}
			// A point with no owning room is treated the same as having no point.
			if (spawnPoint == null || spawnPoint.GetRoomOwner() == null)
			{
				creatingMonsterState--;
				yield break;
			}
			GameObject gameObject = InstantiateCharacter(monsterData);
			if (gameObject == null)
			{
				creatingMonsterState--;
				yield break;
			}
			CharacterState createCharacter = gameObject.GetComponent<CharacterState>();
			if (createCharacter == null)
			{
				Log.Error(LogGroups.Gameplay, string.Format("No {0} component found while attempting to create {1} instance, spawn mode {2}, preview mode {3}", "CharacterState", monsterData.GetName(), spawnMode, saveManager.PreviewMode), LogOptions.None, "CreateMonsterState");
				yield break;
			}
			else
			{
				// Recruited units are mirrored horizontally by negating the UI's x scale and x
				// position. For example, a scale of 1 and x of 0.4 become -1 and -0.4.
				if (recruitedUnit)
				{
					Vector3 localScale = createCharacter.GetCharacterUI().transform.localScale;
					localScale.x *= -1f;
					createCharacter.GetCharacterUI().transform.localScale = localScale;
					Vector3 localPosition = createCharacter.GetCharacterUI().transform.localPosition;
					localPosition.x *= -1f;
					createCharacter.GetCharacterUI().transform.localPosition = localPosition;
				}
				onCharacterStateCreated?.Invoke(createCharacter);
				CharacterState.CharacterStateSetup characterStateSetup = new CharacterState.CharacterStateSetup
				{
					cheatId = (saveManager.PreviewMode ? (-MonsterCheatId) : (MonsterCheatId++)),
					characterData = monsterData,
					originalCharacterData = originalCharacterData,
					spawnerCard = spawnerCard,
					characterTeam = Team.Type.Monsters,
					displayIconPrefab = displayIconPrefab,
					characterSprite = CharacterData.GetSpriteFromCharacterPrefab(gameObject),
					isRecruitedUnit = recruitedUnit,
					characterManager = this,
					allGameManagers = allGameManagers
				};
				RoomState ownerRoom = spawnPoint.GetRoomOwner();
				if (!saveManager.PreviewMode)
				{
					// Real spawns clear the room's preview spawn marker, and preview spawns stay
					// invisible instead.
					ownerRoom.UnsetPreviewCharacterSpawningPoint();
				}
				else
				{
					createCharacter.SetVisible(setVisible: false);
				}
				// Spawn points are shifted before Setup runs on the chosen point.
				ownerRoom.ShiftSpawnPointsAfterMonsterSpawn(spawnMode, spawnPoint);
				yield return createCharacter.Setup(characterStateSetup, spawnPoint, new CharacterState.SetupVfxData(spawnVFXPrefab, saveManager.PreviewMode), saveManager.PreviewMode);
				// The character joins the roster only after Setup completes, and it stays flagged
				// as spawning until the trigger queue at the end has run.
				activeMonsters.Add(createCharacter);
				createCharacter.SetIsSpawning(setValue: true);
				afterCharacterSetup?.Invoke(createCharacter);
				if (isCardless)
				{
					createCharacter.AddStatusEffect("cardless");
				}
				createCharacter.GetCharacterUI().DisplayCheatIds(combatManager.CheatUnitInfoEnabled);
				if (!saveManager.PreviewMode)
				{
					gameCamera?.Shake(saveManager.GetCameraShakeEnabled(), new ScreenManager.CameraShakeParams());
					if (!createCharacter.IsPyreHeart())
					{
						saveManager.IncrementRunStat(RunStat.StatType.UnitsSummoned);
					}
				}
				// Queued spawning status effects go to this unit, which consumes them. The queue
				// is then emptied so later spawns do not receive them.
				for (int i = 0; i < spawningStatusEffects.Count; i++)
				{
					createCharacter.AddStatusEffect(spawningStatusEffects[i].Item1, spawningStatusEffects[i].Item2);
				}
				spawningStatusEffects.Clear();
				if (startingStatusEffects != null)
				{
					foreach (string item in startingStatusEffects)
					{
						// Each starting status is added with one stack when params are supplied,
						// and otherwise with the default call.
						if (startingStatusEffectParams != null)
						{
							createCharacter.AddStatusEffect(item, 1, startingStatusEffectParams);
						}
						else
						{
							createCharacter.AddStatusEffect(item);
						}
					}
				}
				CardStatistics cardStatistics = allGameManagers.GetCardStatistics();
				cardStatistics.OnCharacterAdded(createCharacter);
				// The statistics tracker hears about the unit now and also about its death later,
				// through the death signal.
				createCharacter.AddDeathSignal(cardStatistics.OnCharacterDeath);
				yield return createCharacter.OnSpawnCovenantEffects(spawnerCard);
				yield return playerManager.OnCharacterSpawned(createCharacter);
				yield return roomManager.UpdateTrainRoomAttachments();
				yield return createCharacter.OnSpawn(spawnerCard);
				afterCharacterCreated?.Invoke(createCharacter);
				// A unit that died during its own spawn hooks does not become
				// lastSpawnedCharacterThisTurn and does not trigger other monsters'
				// OnOtherCharacterSpawned.
				if (createCharacter.IsAlive)
				{
					lastSpawnedCharacterThisTurn = createCharacter;
					yield return createCharacter.OnThisCharacterSpawned(allGameManagers.GetCoreManagers());
					using UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = LansaLix.GenericPools.GetList<CharacterState>(out var result, activeMonsters);
					// Walks the pooled list that was obtained with activeMonsters, skipping the
					// new unit and any dead monster.
					foreach (CharacterState monster in result)
					{
						if (monster != createCharacter && monster.IsAlive)
						{
							yield return monster.OnOtherCharacterSpawned(createCharacter, allGameManagers.GetCoreManagers());
						}
					}
				}
				// Room modifiers run in two passes around graft setup: first those that are not
				// duplicate-unit modifiers, then after the graft only the duplicate-unit ones.
				yield return TriggerTrainRoomAttachmentRoomStateSpawnModifiers(createCharacter, unitDuplication: false);
				yield return SetupGraftForMonsterState(createCharacter, spawnerCard);
				yield return TriggerTrainRoomAttachmentRoomStateSpawnModifiers(createCharacter, unitDuplication: true);
				// Only the outermost spawn in progress counts, because creatingMonsterState is 1
				// there. A food unit spawned from inside another spawn's triggers does not fire
				// OnFoodSpawn or set lastSpawnedMorsel.
				if (creatingMonsterState == 1 && createCharacter.IsAlive && CombatFeederRules.GetIsFoodUnit(createCharacter))
				{
					lastSpawnedMorsel = createCharacter;
					using (LansaLix.GenericPools.GetList<CharacterState>(out var roomCharacters))
					{
						AddCharactersInRoomToList(roomCharacters, createCharacter.GetCurrentRoomIndex());
						foreach (CharacterState characterInRoom in roomCharacters)
						{
							// Each room monster's OnFoodSpawn trigger is queued and run
							// immediately, while lastSpawnedMorsel points at this unit.
							yield return combatManager.QueueAndRunTrigger(characterInRoom, CharacterTriggerData.Trigger.OnFoodSpawn);
						}
					}
					lastSpawnedMorsel = null;
				}
				// Every monster in the spawn room gets an AfterSpawnEnchant trigger queued,
				// including the new one. These run later, together with any cardless triggers, in
				// the single RunTriggerQueue below.
				toProcessCharactersCMS.Clear();
				ownerRoom.AddCharactersToList(toProcessCharactersCMS, Team.Type.Monsters);
				foreach (CharacterState monster in toProcessCharactersCMS)
				{
					combatManager.QueueTrigger(monster, CharacterTriggerData.Trigger.AfterSpawnEnchant, null, canAttackOrHeal: true);
				}
				roomManager.UpdateDeathwish();
				if (isCardless)
				{
					using UsingGenericPoolObject<List<CharacterState>> usingGenericPoolObject = LansaLix.GenericPools.GetList<CharacterState>(out var roomCharacters);
					AddCharactersInRoomToList(roomCharacters, createCharacter.GetCurrentRoomIndex());
					foreach (CharacterState characterInRoom in roomCharacters)
					{
						// Other monsters in the room, but not the new unit, get
						// OnExhaustedUnitSpawned with the new unit as their last-spawned
						// character.
						if (characterInRoom != createCharacter)
						{
							combatManager.QueueTrigger(characterInRoom, CharacterTriggerData.Trigger.OnExhaustedUnitSpawned, null, canAttackOrHeal: true, canFireTriggers: true, new CharacterState.FireTriggersData
							{
								overrideLastSpawnedCharacter = createCharacter
							});
						}
					}
				}
				yield return combatManager.RunTriggerQueue();
				createCharacter.SetIsSpawning(setValue: false);
				toProcessCharactersCMS.Clear();
				// The unlock counter rises only when a played card was passed in.
				if (fromPlayedCard != null)
				{
					saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsSummoned, 1, afterCrewUnlocked: false);
				}
				createCharacter = null;
				ownerRoom = null;
			}
		}
		creatingMonsterState--;
	}

	/// <summary>
	/// Spawns a copy of an existing monster through CreateMonsterState, then copies its stats and
	/// ability onto the new unit. A source carrying horde is handed to StatusEffectHordeState and
	/// nothing is spawned.
	/// </summary>
	public IEnumerator CloneMonsterState(CharacterState copyFromCharacter, int selectedRoom, Action<CharacterState> afterCharacterCreated, ICoreGameManagers coreGameManagers, SpawnMode spawnMode = SpawnMode.FrontSlot, SpawnPoint spawnLocation = null, Action<CharacterState> onCharacterStateCreated = null, bool recruitedUnit = false, CharacterData originalCharacterData = null, List<string> startingStatusEffects = null, CharacterState.AddStatusEffectParams startingStatusEffectParams = null, bool isCardless = false, Action<CharacterState> afterCharacterSetup = null, CardState playedCard = null)
	{
		if (copyFromCharacter == null)
		{
			yield break;
		}
		if (copyFromCharacter.HasStatusEffect("horde"))
		{
			StatusEffectHordeState.OnCharacterCloned(copyFromCharacter);
			yield break;
		}
		RoomState room = roomManager.GetRoom(selectedRoom);
		if (room == null)
		{
			yield break;
		}
		SpawnPoint spawnPoint = null;
		// Cloning into the source's own selected slot targets the next monster point. For example,
		// a source at index 2 asks for point 3, and if that point does not exist nothing is
		// spawned.
		if (spawnMode == SpawnMode.SelectedSlot && spawnLocation != null && spawnLocation == copyFromCharacter.GetSpawnPoint())
		{
			int num = spawnLocation.GetIndexInRoom() + 1;
			spawnPoint = room.GetMonsterPoint(num);
			if (spawnPoint == null)
			{
				yield break;
			}
		}
		CardState spawnCard = null;
		// The clone gets its own copy of the spawner card rather than sharing the source's card
		// state.
		if (copyFromCharacter.GetSpawnerCard() != null)
		{
			spawnCard = CardManager.CopyCardState(copyFromCharacter.GetSpawnerCard(), coreGameManagers.GetSaveManager(), coreGameManagers.GetAllGameData(), coreGameManagers.GetCardStatistics());
		}
		CharacterState newMonster = null;
		// The after-setup callback records the new unit so the stat copy below can find it. The
		// clone is flagged before the caller's own afterCharacterSetup runs. Spawn-point warnings
		// are turned off because a failed clone is expected.
		yield return CreateMonsterState(copyFromCharacter.GetSourceCharacterData(), spawnCard, selectedRoom, afterCharacterCreated, spawnMode, spawnPoint, onCharacterStateCreated, recruitedUnit, originalCharacterData, startingStatusEffects, startingStatusEffectParams, isCardless, delegate(CharacterState newCharacter)
		{
			if (newCharacter != null)
			{
				newMonster = newCharacter;
				newCharacter.SetIsClone();
				afterCharacterSetup?.Invoke(newCharacter);
			}
		}, expectToFindSpawnPoint: false, playedCard);
		// If no unit was created, newMonster stays null and no stats are copied.
		if (newMonster != null)
		{
			CharacterHelper.CopyCharacterStats(newMonster, copyFromCharacter);
			yield return CharacterHelper.CopyCharacterAbility(newMonster, copyFromCharacter);
		}
	}

	private IEnumerator SetupGraftForMonsterState(CharacterState newMonsterState, CardState spawnerCard)
	{
		// Grafted equipment comes from the unit's own spawner card. Dead units and units without a
		// card are skipped.
		if (newMonsterState.IsAlive && newMonsterState.GetSpawnerCard() != null)
		{
			yield return newMonsterState.SetupGraftedEquipment(newMonsterState.GetSpawnerCard());
		}
	}

	/// <summary>
	/// Runs the current room's train-attachment spawn modifiers for this unit's team.
	/// unitDuplication chooses either only IRoomStateDuplicateUnitModifier instances or only the
	/// others, so two calls cover each modifier exactly once.
	/// </summary>
	public IEnumerator TriggerTrainRoomAttachmentRoomStateSpawnModifiers(CharacterState newMonsterState, bool unitDuplication)
	{
		if (!newMonsterState.IsAlive)
		{
			yield break;
		}
		RoomState currentRoom = newMonsterState.GetCurrentRoom();
		if (currentRoom == null)
		{
			yield break;
		}
		foreach (IRoomStateSpawnModifier roomStateModifiersFromTrainRoomAttachment in currentRoom.GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateSpawnModifier>(newMonsterState.GetTeamType()))
		{
			if ((unitDuplication && roomStateModifiersFromTrainRoomAttachment is IRoomStateDuplicateUnitModifier) || (!unitDuplication && !(roomStateModifiersFromTrainRoomAttachment is IRoomStateDuplicateUnitModifier)))
			{
				yield return roomStateModifiersFromTrainRoomAttachment.OnOtherCharacterSpawned(newMonsterState, allGameManagers.GetCoreManagers());
			}
		}
	}

	private GameObject InstantiateCharacter(CharacterData characterData)
	{
		GameObject gameObject;
		// When the data has no prefab variant, the default prefab is used and the missing art is
		// logged instead of failing.
		if (characterData.HasCharacterPrefabVariant())
		{
			gameObject = characterData.GetCharacterPrefabVariant();
		}
		else
		{
			gameObject = defaultCharacterPrefab;
			characterData.LogCharacterArtMissingError();
		}
		return assetLoadingManager.Instantiate(gameObject);
	}

	/// <summary>
	/// The three room-phase methods share one pattern: take a fresh list of the room's monsters in
	/// the shared buffer, then run that phase on each living one in turn.
	/// </summary>
	public IEnumerator PostRoomCombat(int roomIndex, BalanceData.TimingData timingData)
	{
		Log.Info(LogGroups.Gameplay, $"Entering monster PostRoomCombat phase for room {roomIndex}");
		toProcessCharacters.Clear();
		// The room index must resolve, because GetRoom's result is used without a null check here.
		roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessCharacters, Team.Type.Monsters);
		foreach (CharacterState toProcessCharacter in toProcessCharacters)
		{
			if (toProcessCharacter.IsAlive)
			{
				yield return toProcessCharacter.PostCombat(timingData, roomUI);
			}
		}
	}

	public IEnumerator RoomCombatAlmostComplete(int roomIndex, BalanceData.TimingData timingData)
	{
		Log.Info(LogGroups.Gameplay, $"Entering monster RoomCombatAlmostComplete phase for room {roomIndex}");
		toProcessCharacters.Clear();
		roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessCharacters, Team.Type.Monsters);
		foreach (CharacterState toProcessCharacter in toProcessCharacters)
		{
			if (toProcessCharacter.IsAlive)
			{
				yield return toProcessCharacter.AlmostPostRoomCombat(timingData);
			}
		}
	}

	public IEnumerator RoomCombatComplete(int roomIndex, BalanceData.TimingData timingData)
	{
		Log.Info(LogGroups.Gameplay, $"Entering monster RoomCombatComplete phase for room {roomIndex}");
		toProcessCharacters.Clear();
		roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessCharacters, Team.Type.Monsters);
		foreach (CharacterState toProcessCharacter in toProcessCharacters)
		{
			if (toProcessCharacter.IsAlive)
			{
				yield return toProcessCharacter.PostRoomCombat(timingData);
			}
		}
	}

	/// <summary>
	/// Queues PreCombat for every active monster as not replayable, then runs the queue once, so
	/// all triggers fire after queuing is complete.
	/// </summary>
	public IEnumerator PreCombat(BalanceData.TimingData timingData)
	{
		Log.Info(LogGroups.Gameplay, "Entering monster PreCombat phase");
		foreach (CharacterState activeMonster in activeMonsters)
		{
			combatManager.QueueTrigger(activeMonster, CharacterTriggerData.Trigger.PreCombat, null, canAttackOrHeal: true, canFireTriggers: true, new CharacterState.FireTriggersData
			{
				isReplayable = false
			});
		}
		yield return combatManager.RunTriggerQueue();
	}

	public IEnumerator EndTurnPreHandDiscard(BalanceData.TimingData timingData)
	{
		Log.Info(LogGroups.Gameplay, "Entering monster EndTurnPreHandDiscard phase");
		foreach (CharacterState activeMonster in activeMonsters)
		{
			combatManager.QueueTrigger(activeMonster, CharacterTriggerData.Trigger.EndTurnPreHandDiscard, null, canAttackOrHeal: true);
		}
		yield return combatManager.RunTriggerQueue();
	}

	/// <summary>
	/// Gives every active monster its end-of-turn step, then discards any spawning status effects
	/// that no spawn used.
	/// </summary>
	public void EndTurn()
	{
		for (int i = 0; i < activeMonsters.Count; i++)
		{
			activeMonsters[i].EndTurn();
		}
		spawningStatusEffects.Clear();
	}

	/// <summary>
	/// Works from the given room's monsters rather than from the whole roster.
	/// </summary>
	public IEnumerator DoOnTeamTurnBeginEffects(RoomState room)
	{
		toProcessCharacters.Clear();
		room.AddCharactersToList(toProcessCharacters, Team.Type.Monsters);
		foreach (CharacterState toProcessCharacter in toProcessCharacters)
		{
			combatManager.QueueTrigger(toProcessCharacter, CharacterTriggerData.Trigger.OnTeamTurnBegin, null, canAttackOrHeal: true);
		}
		yield return combatManager.RunTriggerQueue();
	}

	public IEnumerator DoEncounterCompleteEffects()
	{
		Log.Info(LogGroups.Gameplay, "Encounter complete effects");
		foreach (CharacterState activeMonster in activeMonsters)
		{
			combatManager.QueueTrigger(activeMonster, CharacterTriggerData.Trigger.OnEncounterComplete, null, canAttackOrHeal: true);
		}
		yield return combatManager.RunTriggerQueue();
	}

	public Team.Type GetTeamType()
	{
		return Team.Type.Monsters;
	}

	/// <summary>
	/// The room manager's bookkeeping is updated before listeners are told about the move.
	/// </summary>
	public void OnSpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint)
	{
		roomManager.OnSpawnPointChanged(characterState, prevPoint, newPoint);
		SendSpawnPointChangedNotifications(characterState, prevPoint, newPoint);
	}

	/// <summary>
	/// Destroys each pending character whose component and GameObject still exist, using Unity's
	/// overloaded null check. Each one is marked Destroyed before Object.Destroy so it reports its
	/// state correctly until Unity removes it. The list is always emptied.
	/// </summary>
	public void ProcessRemovals()
	{
		for (int i = 0; i < removeMonsters.Count; i++)
		{
			if (removeMonsters[i] && removeMonsters[i].gameObject)
			{
				Log.Info(LogGroups.Gameplay, $"Destroying character: {removeMonsters[i]}");
				removeMonsters[i].SetDestroyedState(CharacterState.DestroyedState.Destroyed);
				UnityEngine.Object.Destroy(removeMonsters[i].gameObject);
			}
		}
		removeMonsters.Clear();
	}

	public void UnhoverCharacterStats()
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			// OrNull lets the loop skip entries whose Unity object has already been destroyed.
			activeMonster.OrNull()?.GetCharacterUI().UnhoverCharacterStats();
		}
	}

	public void SetCharacterStatsInteractable(bool interactable)
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			activeMonster.OrNull()?.GetCharacterUI().SetInteractable(interactable);
		}
	}

	/// <summary>
	/// Returns the first prefab configured for this death type, or null if none is configured.
	/// </summary>
	private GameObject GetDeathVFXPrefab(CharacterDeathVFX.Type type)
	{
		foreach (CharacterDeathVFX deathVFXPrefab in deathVFXPrefabs)
		{
			if (deathVFXPrefab.type == type)
			{
				return deathVFXPrefab.deathVfxPrefab;
			}
		}
		return null;
	}

	private void SetupDeathVfx()
	{
		foreach (CharacterDeathVFX deathVFXPrefab in deathVFXPrefabs)
		{
			vfxManager.SetupVfxPool(deathVFXPrefab.deathVfxPrefab, null, 2u, 2u);
		}
	}

	public IEnumerator OnDragonsHoardChanged()
	{
		CardStatistics cardStats = allGameManagers.GetCardStatistics();
		// Every roster entry is reported, dead ones included, with its spawner card as the source.
		for (int i = 0; i < activeMonsters.Count; i++)
		{
			yield return cardStats.OnPlayerResourceChanged(activeMonsters[i].GetSpawnerCard(), activeMonsters[i], CardStatistics.TrackedValueType.DragonsHoardAmount);
		}
	}

	public IEnumerator UpdateMoonPhasePlayerResource()
	{
		CardStatistics cardStats = allGameManagers.GetCardStatistics();
		for (int i = 0; i < activeMonsters.Count; i++)
		{
			// Dead monsters are skipped. After the updates, the trigger queue runs once.
			if (activeMonsters[i].IsDead)
			{
				continue;
			}
			yield return cardStats.OnPlayerResourceChanged(activeMonsters[i].GetSpawnerCard(), activeMonsters[i], CardStatistics.TrackedValueType.MoonPhase);
		}
		yield return combatManager.RunTriggerQueue();
	}

	/// <summary>
	/// For each living monster this refreshes its moon-phase state and queues OnMoonPhaseShift. It
	/// also adds to a run stat for equipment matching the Luna Cyclestaff card id. All queued
	/// triggers run together at the end.
	/// </summary>
	public IEnumerator OnMoonPhaseChanged(PlayerManager.MoonPhase newPhase)
	{
		for (int i = 0; i < activeMonsters.Count; i++)
		{
			CharacterState activeMonster = activeMonsters[i];
			if (!activeMonster.IsDead)
			{
				yield return activeMonster.UpdateMoonPhaseUnderstanding();
				combatManager.QueueTrigger(activeMonster, CharacterTriggerData.Trigger.OnMoonPhaseShift, null, canAttackOrHeal: true);
				if (activeMonster.GetHasEquipment())
				{
					CardData lunaCyclestaffEquipment = allGameManagers.GetAllGameData().GetRunStatsData().GetLunaCyclestaffEquipment();
					foreach (CardState item in activeMonster.GetEquipment())
					{
						// Only equipment whose card id matches the staff counts, and it is found
						// by walking its upgrade's OnMoonPhaseShift trigger effects.
						if (item.GetCardDataID() != lunaCyclestaffEquipment.GetID())
						{
							continue;
						}
						foreach (CardEffectData effect in item.GetEffects())
						{
							CardUpgradeData cardUpgradeData = effect.GetParamCardUpgradeData();
							if (cardUpgradeData == null)
							{
								continue;
							}
							foreach (CharacterTriggerData characterTriggerUpgrade in cardUpgradeData.GetCharacterTriggerUpgrades())
							{
								if (characterTriggerUpgrade.GetTrigger() != CharacterTriggerData.Trigger.OnMoonPhaseShift)
								{
									continue;
								}
								foreach (CardEffectData triggerEffect in characterTriggerUpgrade.GetEffects())
								{
									CardUpgradeData paramCardUpgradeData = triggerEffect.GetParamCardUpgradeData();
									if (paramCardUpgradeData != null)
									{
										// Each matching trigger effect adds its upgrade's bonus
										// damage. For example, one effect with bonus 2 adds 2 per
										// living equipped monster each time the phase changes.
										saveManager.IncrementRunStat(RunStat.StatType.LunaCyclestaffAttackGain, paramCardUpgradeData.GetBonusDamage());
									}
								}
							}
						}
					}
				}
			}
		}
		yield return combatManager.RunTriggerQueue();
	}

	public CharacterState GetCharacterWithAvailableAbility()
	{
		// Returns the first living monster in roster order whose unit ability can activate, or
		// null.
		foreach (CharacterState activeMonster in activeMonsters)
		{
			if (activeMonster.IsAlive && activeMonster.CanActivateUnitAbility())
			{
				return activeMonster;
			}
		}
		return null;
	}

	public void CollectCharactersWithAvailableAbility(List<CharacterState> charactersFound, bool includePreviewCharacters = false, bool includePyres = false)
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			// Preview-mode units and pyre hearts are excluded unless the matching flag is set, and
			// only living units that can activate their ability are added.
			if (activeMonster.IsAlive && (includePreviewCharacters || !activeMonster.PreviewMode) && (includePyres || !activeMonster.IsPyreHeart()) && activeMonster.CanActivateUnitAbility())
			{
				charactersFound.Add(activeMonster);
			}
		}
	}

	public int GetNumCharactersWithAvailableAbility(bool includePreviewCharacters = false, bool includePyres = false)
	{
		// Counts through a pooled list, which is returned to the pool when the using block ends.
		using (LansaLix.GenericPools.GetList<CharacterState>(out var result))
		{
			CollectCharactersWithAvailableAbility(result, includePreviewCharacters, includePyres);
			return result.Count;
		}
	}

	public void RefreshCharacterIcons()
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			activeMonster.GetCharacterUI().RefreshIcons(activeMonster);
		}
	}

	public void RefreshCharacterAbilityUI()
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			// Units already marked destroyed are skipped, as they are in RefreshEquipmentUI.
			if (!activeMonster.IsDestroyed)
			{
				activeMonster.GetCharacterUI().RefreshUnitAbilityUI(activeMonster);
			}
		}
	}

	public void RefreshEquipmentUI()
	{
		foreach (CharacterState activeMonster in activeMonsters)
		{
			if (!activeMonster.IsDestroyed)
			{
				activeMonster.GetCharacterUI().UpdateEquipmentIcons(activeMonster);
			}
		}
	}

	private void HandleCombatPhaseSignal(CombatManager.Phase phase)
	{
		// When the monster turn starts, ability UI is refreshed and the per-turn last-spawn marker
		// is reset.
		if (phase == CombatManager.Phase.MonsterTurn)
		{
			RefreshCharacterAbilityUI();
			lastSpawnedCharacterThisTurn = null;
		}
	}
}
