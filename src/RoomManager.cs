/*
 * Holds the ordered list of room components that make up the tower, creates each room from its
 * data, and keeps each room's index equal to its list position. Other managers arrive through
 * DepInjector: Start registers this object as a provider, NewProviderAvailable and ProviderRemoved
 * map and unmap the managers it uses, and the combat manager's phase signal triggers a selection
 * refresh. Selection state is the currentSelectedRoom index plus the roomSelectionEnabled flag,
 * and RoomSelectionChanged records the index but applies visuals only while selection is enabled.
 * Enchantment and deathwish updates share one reusable character list filled from the monster and
 * hero managers. The coroutine methods step through the rooms one at a time with yield return,
 * finishing each room's work before starting the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public sealed class RoomManager : MonoBehaviour, IRoomSelectionNotifications, IProvider, IClient
{
    public const int NumRooms = 4;
    public const int DefaultSelectedRoom = -1;

    [SerializeField, IgnoreForUnitTest] private RoomUI roomUI;
    [SerializeField] private SpawnPointUI spawnPointUIPrefab;
    [SerializeField] private SpawnPointUI trainRoomAttachmentPointUIPrefab;
    [SerializeField] private GameObject placementPreviewUnselectedPrefab;
    [SerializeField] private GameObject placementPreviewSelectedPrefab;
    [SerializeField] private GameObject trainRoomAttachmentPlacementPreviewUnselectedPrefab;
    [SerializeField] private GameObject trainRoomAttachmentPlacementPreviewSelectedPrefab;
    /// <summary>
    /// Parent transform for the instantiated train object; OnDestroy destroys all of its children.
    /// </summary>
    [SerializeField] private Transform edifaceAnchor;
    [SerializeField] CardManager cardManager;
    [SerializeField] HeroManager heroManager;
    [SerializeField] MonsterManager monsterManager;
    [SerializeField] private RoomStateModifiersData roomStateModifiersData;
    [SerializeField] List<RimLight> rimLights;

    /// <summary>
    /// The order of this list defines room indices: AddRoom appends, and RemoveEmptyRoom renumbers
    /// the rooms that remain so each index matches its position.
    /// </summary>
    private List<RoomState> rooms = new List<RoomState>();
    private Dictionary<RoomState, RoomData> roomStateToRoomDataMap = new Dictionary<RoomState, RoomData>();

    private Ediface ediface;
    private AllGameManagers allGameManagers;
    private SaveManager saveManager;
    private SoundManager soundManager;
    private CombatManager combatManager;
    private PreferencesManager preferencesManager;
    private CardStatistics cardStatistics;
    /// <summary>
    /// Written by RoomSelectionChanged even while selection is disabled, so enabling selection
    /// later highlights the last room that was requested.
    /// </summary>
    private int currentSelectedRoom;
    /// <summary>
    /// When false, RefreshSelectedRoom marks no room as selected, and EnableRoomSelection refreshes
    /// only when this flag actually changes.
    /// </summary>
    private bool roomSelectionEnabled = false;

    // Store a list of the characters we are about to process so we don't clobber any updates.
    private List<CharacterState> toProcessCharacters = new List<CharacterState>();

    /// <summary>
    /// -1 means no room is marked; MarkRoomWillSpawnMonster sets it and MarkRoomSpawnComplete
    /// resets it.
    /// </summary>
    private int willSpawnMonsterRoomIndex = -1;

    /// <summary>
    /// Tracks whether the looping room-target sound is on, so ShowRoomRelentlessVfx starts or stops
    /// it only when that state changes.
    /// </summary>
    private bool roomTargetAudioPlaying;
    /// <summary>
    /// Reentrancy guard: a nested call made while a character's enchantments are updating returns
    /// at once instead of clearing toProcessCharacters while it is being iterated.
    /// </summary>
    private bool _updatingEnchantments = false;
    private bool _allowEnchantmentUpdates = true;

    /// <summary>
    /// Setting this to true runs UpdateEnchantments right away, so updates blocked while it was
    /// false are applied in one pass; setting it to false only blocks later calls.
    /// </summary>
    public bool AllowEnchantmentUpdates
    {
        get
        {
            return _allowEnchantmentUpdates;
        }
        set
        {
            _allowEnchantmentUpdates = value;
            if (_allowEnchantmentUpdates)
            {
                UpdateEnchantments();
            }

        }
    }

    public int CurrentSelectedRoom
    {
        get { return currentSelectedRoom; }
    }

    /// <summary>
    /// Valid indices run from 0 to rooms.Count - 1, so with no rooms every index is invalid.
    /// </summary>
    public bool IsValidRoomIndex(int roomIndex)
    {
        return roomIndex >= 0 && roomIndex < rooms.Count;
    }

    void Start()
    {
        DepInjector.AddProvider(this);
    }

    /// <summary>
    /// Unregisters, stops the looping target sound and unhooks the phase listener before destroying
    /// the room objects and the train anchor's children; the null-conditional calls cover managers
    /// that were never mapped.
    /// </summary>
    void OnDestroy()
    {
        DepInjector.Remove<RoomManager>(this);
        soundManager?.StopAllSfxByTag("RoomTargetLoop");
        combatManager?.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);
        if (rooms != null)
        {
            foreach (RoomState room in rooms)
            {
                if (room != null)
                {
                    GameObjectUtil.Destroy(room.gameObject);
                }
            }
        }
        var anchor = GameObjectUtil.OrNull(edifaceAnchor);
        if (anchor != null)
        {
            GameObjectUtil.DestroyAllChildren(anchor);
        }
        cardManager = null;
        heroManager = null;
        monsterManager = null;
    }

    /// <summary>
    /// When MapProvider reports that combatManager was mapped, this object subscribes to its phase
    /// signal so that every phase change refreshes the room selection visuals.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref allGameManagers);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref cardStatistics);
        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            Log.Info(LogGroups.Engine, "RoomManager.NewProviderAvailable: MapProvider combatManager");
            combatManager.combatPhaseSignal.AddListener(this.HandleCombatPhaseSignal);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    /// <summary>
    /// Mirrors NewProviderAvailable; the phase listener itself is removed in OnDestroy rather than
    /// here.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref allGameManagers);
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref preferencesManager);
        DepInjector.UnmapProvider(removeProvider, ref cardStatistics);

        if (DepInjector.UnmapProvider(removeProvider, ref combatManager))
        {
            Log.Info(LogGroups.Engine, "RoomManager.ProviderRemoved: combatManager");
        }
    }
    /// <summary>
    /// The train is instantiated under edifaceAnchor and its Ediface component is kept. AddRoom
    /// attaches rooms to it only when it is already set, so rooms added before the train are not
    /// attached.
    /// </summary>
    public void AddTrain(TrainData trainData)
    {
        GameObject trainObject = Instantiate(trainData.GetLoadedPrefab(), edifaceAnchor);
        ediface = trainObject.GetComponent<Ediface>();
        Log.Assert(ediface != null, LogGroups.Engine, "");
    }

    public Ediface GetEdiface()
    {
        return ediface;
    }

    /// <summary>
    /// Uses allGameManagers, saveManager, roomUI, heroManager and monsterManager without null
    /// checks, so these must be available before a room is added.
    /// </summary>
    public RoomState AddRoom(RoomData roomData)
    {
        GameObject roomObject = Instantiate(roomData.GetLoadedPrefab());
        RoomState room = roomObject.GetComponent<RoomState>();

        room.Setup(allGameManagers.GetCoreManagers(), preferencesManager, roomData, roomUI,
            spawnPointUIPrefab, trainRoomAttachmentPointUIPrefab, placementPreviewUnselectedPrefab,
            placementPreviewSelectedPrefab,
            trainRoomAttachmentPlacementPreviewUnselectedPrefab,
            trainRoomAttachmentPlacementPreviewSelectedPrefab);
        // The index is the list length before the add, so rooms get 0, 1, 2 in creation order.
        // RemoveEmptyRoom renumbers the remaining rooms and drops the room-data map entry.
        room.SetRoomIndex(rooms.Count);
        if (ediface != null)
        {
            ediface.AttachRoomToAnchor(room);
        }
        this.rooms.Add(room);
        roomStateToRoomDataMap[room] = roomData;
        // For example, with two rooms present the new room gets index 2, takes list position 2,
        // and the UI is told there are now 3 rooms.
        roomUI.SetRoomCount(this.rooms.Count);

        // These callbacks let each room drop ignored characters through the hero and monster
        // managers.
        room.FilterHeroesCallback += heroManager.FilterIgnoredCharacters;
        room.FilterMonstersCallback += monsterManager.FilterIgnoredCharacters;

        // When adding a room during combat, the `OnSpawnPointChanged` call of the new room's spawn point was triggering an
        // update while the room was not in the display list. This additional call was previously hindering the update of the
        // indicator in the second arrow of the movement preview. Because the spawn point is not removed from the old room's
        // display list during the preview step, the indicator arrow did not appear. We fixed this bug by updating the indicator
        // every time a new room is added outside of planning. We agreed that this is probably the desired behaviour and a
        // graphical bug that should be fixed.
        if (combatManager != null && combatManager.GetIsRunningCombat())
        {
            roomUI.OnRoomAdded();
        }

        // Corruption is switched on or off per room from the saved deck state at the moment the
        // room is created.
        room.SetCorruptionEnabled(saveManager.GetDeckHasChargedEchoCardEffect());
        return room;
    }

    // Sets the isRoomEnabled flag back to true for all rooms. This serves the side effect of
    // resetting rooms that were disabled for room selection
    public void ResetRooms()
    {
        for (int i = 0; i < rooms.Count; ++i)
        {
            RoomState room = rooms[i];
            room.SetRoomEnabled(true);
        }
    }

    /// <summary>
    /// Removes the room by reference and renumbers the rest; removing index 1 from rooms 0, 1, 2, 3
    /// leaves three rooms renumbered 0, 1, 2. The index is not range-checked, and nothing here
    /// moves characters out of the room.
    /// </summary>
    public void RemoveEmptyRoom(int roomIndex)
    {
        RoomState room = rooms[roomIndex];
        // Unity's Destroy takes effect at the end of the frame, so the room's object still exists
        // while the list is renumbered.
        Destroy(room.gameObject);
        rooms.Remove(room);
        roomStateToRoomDataMap.Remove(room);
        for (int i = 0; i < rooms.Count; ++i)
        {
            rooms[i].SetRoomIndex(i);
        }
        roomUI.SetRoomCount(rooms.Count);
    }

    /// <summary>
    /// The phase value is ignored; any phase change refreshes selection so the unselected effect
    /// follows IsPlayerActionPhase.
    /// </summary>
    void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        RefreshSelectedRoom();
    }

    public int IndexOfRoom(RoomState room)
    {
        return rooms.IndexOf(room);
    }

    /// <summary>
    /// GetFirstEmptyHeroPoint
    /// gets the next open spawn point in the room
    /// </summary>
    public SpawnPoint GetFirstEmptyHeroPoint(int selectedRoom)
    {
        return rooms[selectedRoom].GetFirstEmptyHeroPoint();
    }

    public List<RoomState> GetRoomsForSpecialCharacterSpawning()
    {
        List<RoomState> allowedRooms = new List<RoomState>();
        // In the early part of the game, the collector doesn't spawn in the room that the collector and crowd attack in.
        // Therefore, the player has a bit of time to prepare (e.g. to set up plans that kill the crowd).
        bool isCloseToHouseRule = saveManager.GetCurrentDistance() < saveManager.GetBalanceData().GetDistanceToBeginDifficultCollectorBehavior();

        for (int i = 0; i < rooms.Count; ++i)
        {
            RoomState room = rooms[i];
            // Pyre rooms are excluded in every case, and room 0 is also excluded while the
            // distance is below the threshold. Rooms with no free hero point are dropped too, so
            // the list can be empty.
            if (!room.GetIsPyreRoom() && (!isCloseToHouseRule || room.GetRoomIndex() != 0))
            {
                if (room.GetFirstEmptyHeroPoint() != null)
                {
                    allowedRooms.Add(room);
                }
            }
        }
        return allowedRooms;
    }

    /// <summary>
    /// Uses the combatManager that is passed in, not the field. The result is true only when that
    /// manager is set, the phase is not MonsterTurn, and the room holds at least one hero with the
    /// relentless status.
    /// </summary>
    public bool RoomIsInRelentlessPhase(RoomState room, CombatManager combatManager)
    {
        if (combatManager != null && combatManager.GetCombatPhase() != CombatManager.Phase.MonsterTurn)
        {
            room.GetCharactersWithStatus(Team.Type.Heroes, "relentless", out List<CharacterState> relentlessHeros);
            return relentlessHeros.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// GetFirstEmptyMonsterPoint
    /// gets the first open spawn point for a monster.  starts from the beginning of the room, AKA spawning in fromn the house
    /// </summary>
    public SpawnPoint GetFirstEmptyMonsterPoint(int selectedRoom)
    {
        return rooms[selectedRoom].GetFirstEmptyMonsterPoint();
    }

    /// <summary>
    /// GetFirstEmptyMonsterPoint
    /// gets the first open spawn point for a monster.  starts from the forward, AKA spawning in for the crusher, crowd, etc
    /// </summary>
    public SpawnPoint GetFirstEmptyMonsterPointFromBack(int selectedRoom)
    {
        return rooms[selectedRoom].GetFirstEmptyMonsterPointFromBack();
    }

    /// <summary>
    /// GetNextDropLocation
    /// takes a point, and gets where, given push up rules, that point should attempt to drop into
    /// </summary>
    public SpawnPoint GetNextDropLocation(SpawnPoint dropLocation, int selectedRoom, bool allowShifts = false)
    {
        // Without allowShifts the given point is returned unchanged. With shifts, an out-of-range
        // room or a null point gives null, a room with no monsters gives its first monster point,
        // an occupied point is returned as is, and an empty point in a room that has monsters
        // gives null.
        if (!allowShifts)
        {
            return dropLocation;
        }
        else
        {
            if (selectedRoom > rooms.Count - 1 || dropLocation == null)
            {
                return null;
            }

            RoomState room = rooms[selectedRoom];

            if (room.GetNumCharacters(Team.Type.Monsters) == 0)
            {
                return room.GetMonsterPoint(0);
            }

            if (dropLocation?.GetCharacterState() != null)
            {
                return dropLocation;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks in only the room that the character's own index names; a null character or an
    /// out-of-range index gives null.
    /// </summary>
    public SpawnPoint GetSpawnPointWithCharacter(CharacterState character)
    {
        if (character == null)
        {
            return null;
        }

        int roomNumber = character.GetCurrentRoomIndex();
        if (roomNumber < 0 || roomNumber >= rooms.Count)
        {
            return null;
        }
        return rooms[roomNumber].GetPointWithCharacter(character);
    }

    /// <summary>
    /// Reports the room's pyre flag; the index is not range-checked.
    /// </summary>
    public bool GetRoomHasFurnace(int roomIndex)
    {
        return rooms[roomIndex].GetIsPyreRoom();
    }

    public bool GetRoomEnabled(int roomIndex)
    {
        return rooms[roomIndex].IsRoomEnabled();
    }

    /// <summary>
    /// Reads the selection held by roomUI, not the currentSelectedRoom field.
    /// </summary>
    public int GetSelectedRoom()
    {
        return roomUI.GetSelectedRoom();
    }

    public RoomState GetRoom(int roomIndex)
    {
        if (roomIndex >= 0 && roomIndex < rooms.Count)
        {
            return rooms[roomIndex];
        }
        return null;
    }

    /// <summary>
    /// Scans from the last room down and returns the first room that is both flagged as pyre and a
    /// PyreRoomState; returns null when no room qualifies.
    /// </summary>
    public PyreRoomState GetPyreRoom()
    {
        int count = GetNumRooms();
        for (int roomIndex = count - 1; roomIndex >= 0; --roomIndex)
        {
            RoomState roomData = GetRoom(roomIndex);
            if (roomData.GetIsPyreRoom())
            {
                PyreRoomState pyreRoom = roomData as PyreRoomState;
                if (pyreRoom != null)
                {
                    return pyreRoom;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Damage passes through each room's modifiers in list order, each taking the previous result.
    /// If room 0 doubled damage and room 1 added 1, a damage of 10 would become 21, while the
    /// reverse order would give 22.
    /// </summary>
    public int ApplyTowerDamageDealtRoomModifierEffects(int damage)
    {
        foreach (RoomState room in rooms)
        {
            damage = room.ApplyTowerDamageDealtRoomModifierEffects(damage, allGameManagers.GetCoreManagers());
        }
        return damage;
    }

    /// <summary>
    /// Compares list position with the roomUI selection. A room not in the list has position -1,
    /// which matches only if the UI selection is also -1.
    /// </summary>
    public bool IsSelectedRoom(RoomState room)
    {
        return rooms.IndexOf(room) == roomUI.GetSelectedRoom();
    }

    public Vector3 GetFurnacePopupTextPosition()
    {
        return ediface.GetFurnacePopupTextPosition();
    }

    /// <summary>
    /// Returns false for indices at or past the room count and leaves roomPos unchanged in that
    /// case.
    /// </summary>
    public bool GetRoomPosition(int roomIndex, ref Vector3 roomPos)
    {
        if (roomIndex < rooms.Count)
        {
            roomPos = rooms[roomIndex].GetPosition();
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Same pattern as GetRoomPosition: on false, roomBounds keeps the value the caller passed in.
    /// </summary>
    public bool GetRoomBounds(int roomIndex, ref Bounds roomBounds)
    {
        if (roomIndex < rooms.Count)
        {
            roomBounds = rooms[roomIndex].GetBounds();
            return true;
        }
        else
        {
            return false;
        }
    }

    public int GetNumRooms()
    {
        return rooms.Count;
    }

    /// <summary>
    /// One fewer than the total room count, so four rooms give 3.
    /// </summary>
    public int GetNumUpgradableRooms()
    {
        return rooms.Count - 1;
    }
    public List<RimLight> GetRimLights() { return rimLights; }
    #region RoomSelectionInputHandler
    /// <summary>
    /// The new index is stored in every case. Only while selection is enabled are the room visuals
    /// refreshed and the stat displays of characters in the old and new rooms updated.
    /// </summary>
    public void RoomSelectionChanged(int prevRoom, int newRoom, RoomState.SelectionMode mode)
    {
        currentSelectedRoom = newRoom;
        if (roomSelectionEnabled)
        {
            RefreshSelectedRoom(mode);
            UpdateFloorCharactersUI(prevRoom, newRoom);
        }
    }

    /// <summary>
    /// Does nothing when the flag already has the requested value, so the mode is used only on an
    /// actual change.
    /// </summary>
    public void EnableRoomSelection(bool enable, RoomState.SelectionMode mode = RoomState.SelectionMode.Normal)
	{
		if (roomSelectionEnabled != enable)
		{
			roomSelectionEnabled = enable;
			RefreshSelectedRoom(mode);
		}
	}

	/// <summary>
	/// A room is selected only when it matches currentSelectedRoom and selection is enabled, and
	/// during the player action phase every other room shows the unselected effect. combatManager
	/// and rooms[currentSelectedRoom] are used without checks, so both must be valid.
	/// </summary>
	private void RefreshSelectedRoom(RoomState.SelectionMode mode = RoomState.SelectionMode.Normal)
	{
		for (int i = 0; i < rooms.Count; i++)
		{
			bool isSelectedAndActive = i == currentSelectedRoom && roomSelectionEnabled;
			rooms[i].SetSelected(isSelectedAndActive, mode);
			rooms[i].ToggleUnselectedEffect(combatManager.IsPlayerActionPhase() && !isSelectedAndActive);
		}
        GetRoomUI().UpdateTrainRoomAttachmentDisplay(rooms[currentSelectedRoom]);
    }

	/// <summary>
	/// If selection was off, enabling it refreshes using the stored index. The loop then forces
	/// room 0 to be selected instantly and tells the UI that room 0 is selected;
	/// currentSelectedRoom itself is not changed here.
	/// </summary>
	public void InitializeRoomSelection()
    {
        // Ensure the starting room is selected
        EnableRoomSelection(true, RoomState.SelectionMode.Instant);

        for (int i = 0; i < rooms.Count; i++)
        {
            rooms[i].SetSelected(i == 0, RoomState.SelectionMode.Instant);   
        }
        
        roomUI.InitializeSelectedRoom(0);
    }

    /// <summary>
    /// Only characters in either room have their stats visibility refreshed: a move from room 1 to
    /// room 2 touches characters in rooms 1 and 2 only. The outer train boss is refreshed whenever
    /// it exists and is alive.
    /// </summary>
    private void UpdateFloorCharactersUI(int prevRoom, int newRoom)
    {
        for (int i = 0; i < heroManager.GetNumCharacters(); ++i)
        {
            CharacterState characterState = heroManager.GetCharacter(i);
            int characterRoom = characterState.GetCurrentRoomIndex();
            if (characterRoom == prevRoom || characterRoom == newRoom)
            {
                characterState.RefreshStatsVisibility();
            }
        }

        for (int i = 0; i < monsterManager.GetNumCharacters(); ++i)
        {
            CharacterState characterState = monsterManager.GetCharacter(i);
            int characterRoom = characterState.GetCurrentRoomIndex();
            if (characterRoom == prevRoom || characterRoom == newRoom)
            {
                characterState.RefreshStatsVisibility();
            }
        }

        if (heroManager.GetOuterTrainBossCharacter() != null && heroManager.GetOuterTrainBossCharacter().IsAlive)
        {
            heroManager.GetOuterTrainBossCharacter().RefreshStatsVisibility();
        }

    }
    #endregion
    /// <summary>
    /// The room holding the previous point loses the character before the room holding the new
    /// point gains it. The character's own modifiers run next, then the destination room's
    /// attachment modifiers for the character's team; in preview mode only modifiers marked
    /// CanApplyInPreviewMode run.
    /// </summary>
    public void OnSpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint)
    {
        roomUI.OnSpawnPointChanged();
        // if something was removed
        RoomState room = GetRoom(prevPoint);
        if (room != null)
        {
            room.OnCharacterRemoved(characterState, cardManager);
        }

        // if something was added
        room = GetRoom(newPoint);
        if (room != null)
        {
            room.OnCharacterAdded(characterState, cardManager);
        }

        foreach (var modifier in characterState.GetRoomStateModifiers<IRoomStateSpawnPointsChangedModifier>())
        {
            if (modifier.CanApplyInPreviewMode || !saveManager.PreviewMode)
            {
                modifier.SpawnPointChanged(characterState, prevPoint, newPoint, allGameManagers.GetCoreManagers());
            }
        }

        // At this point room refers to the destination room, so attachments of the room being left
        // are not consulted.
        if (room != null)
        {
            foreach (var trainRoomAttachmentModifier in room.GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateSpawnPointsChangedModifier>(characterState.GetTeamType()))
            {
                if (trainRoomAttachmentModifier.CanApplyInPreviewMode || !saveManager.PreviewMode)
                {
                    trainRoomAttachmentModifier.SpawnPointChanged(characterState, prevPoint, newPoint, allGameManagers.GetCoreManagers());
                }
            }
        }
    }

    /// <summary>
    /// Sums the per-room counts of attachments that came from cards across all rooms.
    /// </summary>
    public int GetNumRoomAttachmentsAddedFromCards()
    {
        int roomAttachmentsAddedFromCards = 0;
        foreach (var room in rooms)
        {
            roomAttachmentsAddedFromCards += room.NumRoomAttachmentsAddedFromCard;
        }
        return roomAttachmentsAddedFromCards;
    }

    /// <summary>
    /// Linear search in room order that returns the first room containing the point, or null if no
    /// room does.
    /// </summary>
    public RoomState GetRoom(SpawnPoint spawnPoint)
    {
        for (int roomIndex = 0; roomIndex < GetNumRooms(); ++roomIndex)
        {
            RoomState roomState = GetRoom(roomIndex);
            if (roomState.ContainsSpawnPoint(spawnPoint))
            {
                return roomState;
            }
        }
        return null;
    }

    public RoomUI GetRoomUI()
    {
        return roomUI;
    }

    public List<RoomModifierData> GetRoomStateModifierData()
    {
        return roomStateModifiersData?.GetRoomStateModifierData();
    }

    /// <summary>
    /// Only card states get a room cost modifier here; any other ILocalizationEffectPower gives 0.
    /// </summary>
    public int GetRoomStateCardPlayedCostStatModifier(ILocalizationEffectPower cardDataOrState)
    {
        if (cardDataOrState is CardState cardState)
        {
            return GetRoomStateCardPlayedCostStatModifier(cardState);
        }
        return 0;
    }

    /// <summary>
    /// Uses the room selected in roomUI. An out-of-range selection makes GetRoom return null, which
    /// gives 0.
    /// </summary>
    public int GetRoomStateCardPlayedCostStatModifier(CardState cardState)
    {
        var selectedRoomIndex = GetSelectedRoom();
        RoomState room = GetRoom(selectedRoomIndex);
        if (room != null)
        {
            return room.GetRoomStateCardPlayedCostStatModifier(cardState, cardStatistics);
        }

        return 0;
    }
    
    public void MarkRoomWillSpawnMonster(int roomIndex)
    {
        willSpawnMonsterRoomIndex = roomIndex;
    }

    public void MarkRoomSpawnComplete()
    {
        willSpawnMonsterRoomIndex = -1;
    }

    public int GetRoomWithMonsterSpawn()
    {
        return willSpawnMonsterRoomIndex;
    }
    
    /// <summary>
    /// Only roomRelentless shows the effect, and passing null hides it in every room. The loop
    /// sound starts on the first non-null call and stops on the next null call, so repeated calls
    /// do not restart it.
    /// </summary>
    public void ShowRoomRelentlessVfx(RoomState roomRelentless)
    {
        foreach (RoomState room in rooms)
        {
            room.ShowRelentlessVfx(room == roomRelentless);
        }

        if (!roomTargetAudioPlaying && roomRelentless != null)
        {
            roomTargetAudioPlaying = true;
            soundManager.PlayAllSfxByTag("RoomTargetLoop");
        }
        else if (roomTargetAudioPlaying && roomRelentless == null)
        {
            roomTargetAudioPlaying = false;
            soundManager.StopAllSfxByTag("RoomTargetLoop");
        }
    }
    
    /// <summary>
    /// Hides the effect in every room but leaves the loop sound and roomTargetAudioPlaying
    /// unchanged.
    /// </summary>
    public void ClearRelentlessVFX()
    {
        foreach (RoomState room in rooms)
        {
            room.ShowRelentlessVfx(false);
        }
    }
    
    public void SetPreviewState(CharacterState.CombatPreviewState previewState)
    {
        rooms.ForEach(room => room.SetPreviewState(previewState));
    }

    public void ResetRoomCorruptionPreviews()
    {
        rooms.ForEach(room => room.ResetCorruptionPreview());
    }
    
    public void SetCorruptionUIPreviewsAllowed(bool setAllowed)
    {
        rooms.ForEach(room => room.SetCorruptionUIPreviewsAllowed(setAllowed));
    }

    /// <summary>
    /// Gathers every character in the tower, monsters first and then heroes, into the shared list
    /// and asks each one to try to update its enchantments. Returns at once when updates are
    /// disabled or an update is already running.
    /// </summary>
    public void UpdateEnchantments()
    {
        if (!AllowEnchantmentUpdates)
        {
            return;
        }
        if (_updatingEnchantments)
        {
            return;
        }
        _updatingEnchantments = true;
        toProcessCharacters.Clear();
        monsterManager.AddCharactersInTowerToList(toProcessCharacters);
        heroManager.AddCharactersInTowerToList(toProcessCharacters);

        foreach (CharacterState character in toProcessCharacters)
        {
            character.TryUpdateEnchantments();
        }

        _updatingEnchantments = false;
    }

    /// <summary>
    /// Uses the same collection step as UpdateEnchantments but has neither the reentrancy guard nor
    /// the allow flag.
    /// </summary>
    public void UpdateDeathwish()
    {
        toProcessCharacters.Clear();
        monsterManager.AddCharactersInTowerToList(toProcessCharacters);
        heroManager.AddCharactersInTowerToList(toProcessCharacters);

        foreach (CharacterState character in toProcessCharacters)
        {
            character.TryUpdateDeathwish();
        }
    }

    public void ClearCurrentlyPreviewedTrainRoomAttachments()
    {
        foreach (var room in rooms)
        {
            room.ClearCurrentlyPreviewedTrainRoomAttachments();
        }
    }

    public void ShowRoomUIDisplay()
    {
        foreach (var room in rooms)
        {
            room.ShowRoomUIDisplay();
        }
    }

    /// <summary>
    /// Each room's attachment update coroutine runs to completion before the next room starts.
    /// </summary>
    public IEnumerator UpdateTrainRoomAttachments(bool updateAttachmentVisual = true)
    {
        foreach (var room in rooms)
        {
            yield return room.UpdateTrainRoomAttachments();
        }
    }

    /// <summary>
    /// Steps run in a fixed order: attachments update first, then each room's unit-order modifiers,
    /// then the deathwish and enchantment refreshes over the resulting arrangement, and finally the
    /// combat trigger queue runs.
    /// </summary>
    public IEnumerator HandleRoomUnitOrderPossiblyChanged()
    {
        yield return UpdateTrainRoomAttachments(false);
        foreach (var room in rooms)
        {
            yield return room.ApplyUnitOrderPossiblyChangedStateModifiers(allGameManagers.GetCoreManagers());
        }
        UpdateDeathwish();
        UpdateEnchantments();
        yield return combatManager.RunTriggerQueue();
    }

    /// <summary>
    /// Does nothing in preview mode. In each room only the first attachment with a room ability has
    /// its cooldown reduced by 1, and then the attachment display is refreshed for
    /// rooms[currentSelectedRoom].
    /// </summary>
    public IEnumerator OnEndOfMonsterTurn()
    {
        if (saveManager.PreviewMode)
        {
            yield break;
        }
        foreach (var room in rooms)
        {
            // The pooled list is tied to the token's using block, so it is filled and searched
            // only inside that block.
            using (UsingGenericPoolObject<List<TrainRoomAttachmentState>> attachmentToken = GenericPools.GetList<TrainRoomAttachmentState>(out List<TrainRoomAttachmentState> allAttachments))
            {
                room.TryGetTrainRoomAttachments(room.Attachments, false, allAttachments);
                TrainRoomAttachmentState roomAbilityAttachment = allAttachments.Find(attachment => attachment.HasRoomAbility);

                if (roomAbilityAttachment != null)
                {
                    roomAbilityAttachment.ReduceAbilityCooldown(1);
                }
            }
        }
        GetRoomUI().RefreshTrainRoomAttachmentDisplay(rooms[currentSelectedRoom]);
    }
}
