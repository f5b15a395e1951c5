/*
 * Holds one room's runtime state: its hero and monster spawn point groups, the outer train boss
 * anchors, corruption counters, train room attachments, monster placement previews, and the lights
 * and VFX that react to selection. Setup must run first, because it caches the save manager,
 * builds the boss anchor spawn points and then the two SpawnPointGroups that nearly every query
 * reads. Gameplay queries gather characters through AddCharactersToList or
 * TargetHelper.CollectTargets, then add up the room state modifiers from those characters and from
 * active attachments. Most state exists twice, a real copy and a preview copy, and the save
 * manager's preview mode picks which one is used. Selection only sets a move target and an
 * effect-scale target; Update turns target changes into restarted tweens.
 */
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine.Pool;

/// <summary>
/// Each instance is one room, identified by roomIndex, which SetRoomIndex assigns and ToString
/// reports. As a popup notification source it supplies a world-space position, the centre of its
/// mesh bounds.
/// </summary>
public class RoomState : MonoBehaviour, IGameUISubComponent, IPopupNotificationSource {
    public const int ALL_OCCUPYING_CHARACTERS = -1;
    /// <summary>
    /// Upper bound on compaction passes in ShiftSpawnPoints. Each pass moves any occupant at most
    /// one slot toward index 0, so twelve passes can close a gap of up to twelve slots. The loop
    /// then stops even if the last pass still moved someone.
    /// </summary>
    public const int MAX_PREVIEW_SHIFT_LOOPS = 12;
    public override string ToString() { return string.Format("Room {0}", roomIndex); }

    /// <summary>
    /// Serialized placement tuning handed unchanged to every SpawnPoint that SetupSpawnPoints
    /// creates, for both teams. It holds per-team x ranges plus three extended fields, and separate
    /// unit-count and capacity triggers for each extended field. The class only stores values; the
    /// SpawnPoint constructor that receives it reads them.
    /// </summary>
    [System.Serializable]
    public class SpawnPlacement
    {
        [SerializeField]
        int extendedUnitTrigger1;
        [SerializeField]
        int extendedUnitTrigger2;
        [SerializeField]
        int extendedUnitTrigger3;
        [SerializeField]
        int extendedCapacityTrigger1;
        [SerializeField]
        int extendedCapacityTrigger2;
        [SerializeField]
        int extendedCapacityTrigger3;
        [SerializeField]
        TeamPlacementFields heroPlacementFields;
        [SerializeField]
        TeamPlacementFields monsterPlacementFields;

        public TeamPlacementFields HeroPlacementFields => heroPlacementFields;
        public Vector2 DefaultHeroXRange => heroPlacementFields.DefaultXRange;
        public Vector2 HeroExtendedPlacementField1 => heroPlacementFields.ExtendedPlacementField1;
        public Vector2 HeroExtendedPlacementField2 => heroPlacementFields.ExtendedPlacementField2;
        public Vector2 HeroExtendedPlacementField3 => heroPlacementFields.ExtendedPlacementField3;

        public TeamPlacementFields MonsterPlacementFields => monsterPlacementFields;
        public Vector2 DefaultMonsterXRange => monsterPlacementFields.DefaultXRange;
        public Vector2 MonsterExtendedPlacementField1 => monsterPlacementFields.ExtendedPlacementField1;
        public Vector2 MonsterExtendedPlacementField2 => monsterPlacementFields.ExtendedPlacementField2;
        public Vector2 MonsterExtendedPlacementField3 => monsterPlacementFields.ExtendedPlacementField3;

        public int ExtendedUnitTrigger1 => extendedUnitTrigger1;
        public int ExtendedUnitTrigger2 => extendedUnitTrigger2;
        public int ExtendedUnitTrigger3 => extendedUnitTrigger3;
        public int ExtendedCapacityTrigger1 => extendedCapacityTrigger1;
        public int ExtendedCapacityTrigger2 => extendedCapacityTrigger2;
        public int ExtendedCapacityTrigger3 => extendedCapacityTrigger3;

        /// <summary>
        /// Shared default instance built by plain construction, so all six triggers are 0 and its
        /// two TeamPlacementFields references are not assigned.
        /// </summary>
        public static readonly SpawnPlacement None = new SpawnPlacement();
    }

    /// <summary>
    /// One team's x ranges for placement: a default range and three extended fields. They are
    /// exposed through read-only properties, so runtime code reads inspector data but cannot change
    /// it through this class.
    /// </summary>
    [System.Serializable]
    public class TeamPlacementFields
    {
        [SerializeField]
        Vector2 defaultXRange;
        [SerializeField]
        Vector2 extendedPlacementField1;
        [SerializeField]
        Vector2 extendedPlacementField2;
        [SerializeField]
        Vector2 extendedPlacementField3;

        public Vector2 DefaultXRange => defaultXRange;
        public Vector2 ExtendedPlacementField1 => extendedPlacementField1;
        public Vector2 ExtendedPlacementField2 => extendedPlacementField2;
        public Vector2 ExtendedPlacementField3 => extendedPlacementField3;
    }

    /// <summary>
    /// Camera framing for one boss type. GetBossCameraInfo looks the entry up and passes it to
    /// BossAnchor.SetCameraOffsets. The default offset sits 2 units up and 10 units back from the
    /// anchor.
    /// </summary>
    [System.Serializable]
    public class BossCameraInfo
    {
        public SpawnPatternData.BossType bossType;
        public Vector3 eulerAngles;
        public Vector3 fixedOffsetPosition = new Vector3(0f, 2f, -10f);
    }

    /// <summary>
    /// Cached from RoomData.GetID in Setup and returned by GetRoomDataID. It is serialized but
    /// hidden from the inspector.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    string roomDataID;

    [Header("Placement Fields")]
    [SerializeField]
    [HideInInspector]
    Vector2 heroSpawnXRange;
    [SerializeField]
    [HideInInspector]
    Vector2 monsterSpawnXRange;
    /// <summary>
    /// Local height and depth given to every SpawnPoint built in SetupSpawnPoints. roomSpawnPointZ
    /// is also the depth used by GetCharClipSpawnPt.
    /// </summary>
    [SerializeField]
    float roomSpawnPointY = 1.3f;
    [SerializeField]
    float roomSpawnPointZ = -.5f;
    /// <summary>
    /// Local height and depth of the character clip edge, which GetCharClipEdgePt converts to world
    /// space. The Y value is shared with GetCharClipSpawnPt.
    /// </summary>
    [SerializeField]
    float roomCharClipEdgeY = .734f;
    [SerializeField]
    float roomCharClipEdgeZ = -1.145f;
    [SerializeField]
    SpawnPlacement spawnPlacement;
    /// <summary>
    /// Single anchor for all room-centre VFX. GetCastCardVfxAnchor, ShowEffectVFX and the
    /// persistent attachment VFX all resolve to it, and ShowEffectVFX refuses to spawn anything
    /// when it is unset.
    /// </summary>
    [SerializeField]
    Transform castCardVfxAnchor;
    [SerializeField]
    Transform monsterTrainRoomAttachmentVfxAnchor;
    [SerializeField]
    Transform heroTrainRoomAttachmentVfxAnchor;

    [Header("Visual Fields")]
    [SerializeField]
    Light[] roomLights = null;
    [SerializeField]
    ParticleSystem[] roomVfx = null;
    [SerializeField]
    SpriteRenderer roomUnselectedUI;
    [SerializeField]
    Transform roomRelentlessVfxAnchor;
    [SerializeField]
    Transform roomDestroyedVfxAnchor;

    [Header("Boss Fields")]
    [SerializeField]
    List<BossCameraInfo> _bossCameraInfo = new List<BossCameraInfo>();

    [SerializeField]
    BossAnchor[] _bossAnchors;

    /// <summary>
    /// The room's position on the floor, used in logs, target collection and relic lookups. It
    /// stays 0 until SetRoomIndex runs.
    /// </summary>
    int roomIndex = 0;

    /// <summary>
    /// Changed only through SetSelected, which ignores repeated values. AddTrainRoomAttachment
    /// requires it for non-hidden attachments unless targeting is skipped.
    /// </summary>
    protected bool selected = false;

    /// <summary>
    /// These three flags are copied from RoomData in Setup. roomEnabled then starts true, and only
    /// SetRoomEnabled changes it afterwards.
    /// </summary>
    bool isPyreRoom = false;
    bool roomEnabled = false;
    bool combatAllowed = false;

    protected RoomData roomData;
    RoomUI roomUI;

    /// <summary>
    /// Both prefabs are set in Setup. SetSpawnPlacementPreviewsVisible creates one unselected
    /// instance per monster spawn position and at most one selected instance, then reuses them on
    /// later calls.
    /// </summary>
    GameObject placementPreviewUnselectedPrefab;
    GameObject placementPreviewSelectedPrefab;

    /// <summary>
    /// Grows to the largest number of monster positions ever laid out and never shrinks. Instances
    /// beyond the current position count stay inactive.
    /// </summary>
    List<GameObject> placementPreviewsUnselected = new List<GameObject>();
    GameObject placementPreviewSelected;
    bool placementPreviewsVisible = false;
    // These fields track the char preview in particular if we're currently showing for a card.
    int placementPreviewsCharacterIndexVisible = -1;
    /// <summary>
    /// Size of the unit being previewed, or -1 when no character preview is shown. Other code reads
    /// it only through GetPlacementPreviewsCharacterSize, which reports 0 whenever no slot index is
    /// set.
    /// </summary>
    int placementPreviewsCharacterSize;
    // Used for explicitly setting the placement preview visible character index.
    int placementPreviewsShowSpawnIndexExclusively = -1;
    /// <summary>
    /// World position of the selected preview the last time it was laid out. It keeps its old value
    /// while the previews are hidden.
    /// </summary>
    Vector3 lastActivePlacementPreviewPosition = Vector3.zero;

    /// <summary>
    /// Public flag; SetCorruptionEnabled also forwards the new value to the room UI.
    /// </summary>
    public bool corruptionEnabled = false;
    /// <summary>
    /// One set of corruption counters. The room keeps a real set and a preview set, so card
    /// previews can change the numbers without touching the real state.
    /// </summary>
    class CorruptionStats
    {
        public int currentCorruption = 0;
        public int permanentCorruption = 0;
        public const int DefaultMaxCorruption = 4;
        /// <summary>
        /// Starts at 4; SetCorruptionStats never lets it drop below 1.
        /// </summary>
        public int maxCorruption = DefaultMaxCorruption;
    }
    CorruptionStats corruptionStats = new CorruptionStats();
    /// <summary>
    /// Every AdjustCorruption call updates the preview set, while the real set is only written
    /// outside preview mode. ResetCorruptionPreview copies the real values back into the preview
    /// set.
    /// </summary>
    CorruptionStats previewCorruptionStats = new CorruptionStats();
    /// <summary>
    /// This class only stores and returns this flag; it never acts on it.
    /// </summary>
    bool corruptionUIPreviewsAllowed = true;

    bool showingUnselectedEffect = true;
    float roomUnselectedOriginalAlpha;

    bool roomTargeted = false;

    BossActionState targetingAction;

    /// <summary>
    /// SetSelected passes this mode on to the room UI and to the anchor; this class does not branch
    /// on it.
    /// </summary>
    public enum SelectionMode { Instant, Normal, Player }

    MeshRenderer _meshRenderer;
    /// <summary>
    /// While this is null, Update does nothing and SetSelected only records the flag. A room
    /// therefore moves and scales its effects only after AttachToAnchor has given it an anchor.
    /// </summary>
    RoomAnchor _anchor;

    /// <summary>
    /// Inspector intensity of each room light, with the same indices as roomLights. It stays null
    /// when there are no lights; every loop over it is bounded by roomLights.Length and so never
    /// runs in that case.
    /// </summary>
    private float[] _roomLightIntensity;
    /// <summary>
    /// Both tweens are created once in Awake, paused, and kept alive with SetAutoKill(false).
    /// Update can then retarget them many times with ChangeEndValue and Restart. OnDestroy kills
    /// them.
    /// </summary>
    private DG.Tweening.Tweener _tweenPosition;
    private DG.Tweening.Tweener _tweenFxScale;
    /// <summary>
    /// Target and last-applied target. Update compares them every frame and restarts the tween only
    /// when the target has changed, so setting the same target twice does not restart the motion.
    /// </summary>
    private Vector3 _moveTarget;
    private Vector3 _moveTargetPrev;
    private float _fxScaleCurrent; // visual only, overridden by _fxScaleTarget each tween loop
    /// <summary>
    /// The same target and last-applied pair, for the light scale, which moves between _fxScaleMin
    /// and 1.
    /// </summary>
    private float _fxScaleTarget;
    private float _fxScaleTargetPrev;
    /// <summary>
    /// Duration in seconds of each position and scale tween. SetMovementTime changes it, and Update
    /// passes the new value the next time it restarts a tween.
    /// </summary>
    private float _moveTime  = 1f;
    /// <summary>
    /// Light intensity scale while the room is unselected; for example, a light authored at 2 glows
    /// at 0.6.
    /// </summary>
    private const float _fxScaleMin = 0.3f;

    /// <summary>
    /// Preview state for a pending monster spawn: the destination slot, the slot a teleporting unit
    /// leaves, and the animation timings. While a destination is set, a monster position update
    /// that uses spawn colliders lays out this preview instead of the normal positions.
    /// </summary>
    public SpawnPoint spawningToCharacterPoint;
    public SpawnPoint teleportingFromCharacterPoint;
    /// <summary>
    /// Set by SetPreviewTrainRoomAttachmentSpawningPoint and cleared by
    /// UnsetPreviewTrainRoomAttachmentSpawningPoint.
    /// </summary>
    public SpawnPoint spawningTrainRoomAttachmentPoint;
    public BalanceData.AnimationTimingData animationTimingData;

    /// <summary>
    /// Resolved in Setup from the scenario boss's titan affinity, falling back to Entropy when
    /// there is no boss. It supplies the prefabs for the destroyed and relentless VFX.
    /// </summary>
    BossRoomAffinityVfxData bossRoomAffinityVfxData;
    protected ICoreGameManagers cachedCoreGameManagers;
    protected SaveManager saveManager;

    /// <summary>
    /// Reads the save manager, so it only works after Setup has run. Most methods choose between
    /// real and preview state through this flag.
    /// </summary>
    public bool PreviewMode => saveManager.PreviewMode;
    public string Title { get; private set; }
    public string Description { get; private set; }
    public IReadOnlyList<TrainRoomAttachmentState> Attachments => attachments;
    public IReadOnlyList<TrainRoomAttachmentState> PreviewAttachments => previewAttachments;
    
    /// <summary>
    /// Prepares the reusable tweens and dims the lights before any selection happens. The scale
    /// tween's OnUpdate pushes each interpolated scale into the lights.
    /// </summary>
    void Awake()
    {
        _meshRenderer = GetComponentInChildren<MeshRenderer>();
        _moveTarget = transform.position;
        _moveTargetPrev = transform.position;
        // Starts as a paused move of zero distance; it only does anything once Update gives it a
        // new end value.
        _tweenPosition = transform.DOMove(transform.position, _moveTime).SetAutoKill(false).Pause();

        _fxScaleCurrent = _fxScaleMin;
        _fxScaleTarget =  _fxScaleMin;
        _fxScaleTargetPrev =_fxScaleMin;
        // Interpolates _fxScaleCurrent through a getter and setter pair. UpdateRoomEffectsScale
        // runs on every tween update, so the lights follow the value.
        _tweenFxScale = DOTween.To(() => _fxScaleCurrent, x => _fxScaleCurrent = x, _fxScaleTarget, _moveTime).
            SetAutoKill(false).
            OnUpdate(() => UpdateRoomEffectsScale(_fxScaleCurrent)).Pause();

        // With no lights the intensity array stays null, and the loop below runs zero times.
        if (roomLights.Length != 0)
            _roomLightIntensity = new float[roomLights.Length];

        for (int i = 0; i < roomLights.Length; i++)
        {
            _roomLightIntensity[i] = roomLights[i].intensity;
            // Lights start at the unselected scale; for example, a light authored at 1.5 starts at
            // 0.45.
            roomLights[i].intensity = _fxScaleMin * _roomLightIntensity[i];
        }

        if (roomUnselectedUI)
            roomUnselectedUI.enabled = false;
    }

    /// <summary>
    /// Releases what the room created or holds: the tweens, the shared target-collection data, both
    /// filter events, the spawn point groups, the boss spawn point UIs instantiated in Setup, the
    /// persistent attachment VFX, the instantiated destroyed and relentless VFX, and the placement
    /// preview instances.
    /// </summary>
    protected virtual void OnDestroy()
    {
        _tweenPosition?.Kill();
        _tweenFxScale?.Kill();
        roomUnselectedUI.DOKill();

        // collectTargetsData is a field reused by every modifier query, so it is reset here as
        // well as before each use.
        collectTargetsData.Reset(TargetMode.Room);

        // Clearing the events drops the subscriber references this room holds.
        FilterHeroesCallback = null;
        FilterMonstersCallback = null;

        monsterSpawnPointGroup?.OnDestroy();
        heroSpawnPointGroup?.OnDestroy();

        if (_bossAnchors != null)
        {
            foreach (var bossAnchor in _bossAnchors)
            {
                var spawnPointUI = bossAnchor.SpawnPoint?.GetSpawnPointUI();
                if (spawnPointUI != null)
                {
                    Destroy(spawnPointUI.gameObject);
                }
            }
            _bossAnchors = null;
        }

        if (persistentVFX != null)
        {
            foreach (var persistentVfxEntry in persistentVFX)
            {
                if (persistentVfxEntry.Value?.persistentVfxs != null)
                {
                    foreach (var vfx in persistentVfxEntry.Value.persistentVfxs)
                    {
                        if (vfx != null)
                        {
                            Destroy(vfx);
                        }
                    }
                }
            }
        }

        if (roomDestroyedVfxAnchor != null)
        {
            GameObjectUtil.DestroyAllChildren(roomDestroyedVfxAnchor);
        }

        if (roomRelentlessVfxAnchor != null)
        {
            GameObjectUtil.DestroyAllChildren(roomRelentlessVfxAnchor);
        }

        // Preview instances were parented to this room by SetSpawnPlacementPreviewsVisible and are
        // destroyed explicitly here, together with the single selected instance.
        foreach (var preview in placementPreviewsUnselected)
        {
            Destroy(preview);
        }
        if (placementPreviewSelected)
        {
            Destroy(placementPreviewSelected);
        }
    }

    /// <summary>
    /// Turns target changes into tween restarts, since SetSelected only writes targets. Both checks
    /// run only while an anchor is attached, and each restart uses the current _moveTime as its
    /// duration.
    /// </summary>
    void Update()
    {
        if (_anchor != null)
        {
            if (!_moveTarget.Equals(_moveTargetPrev))
            {
                _moveTargetPrev = _moveTarget;
                _tweenPosition.ChangeEndValue(_moveTarget, _moveTime).Restart();
            }
            if (_fxScaleTarget != _fxScaleTargetPrev)
            {
                _fxScaleTargetPrev = _fxScaleTarget;
                _tweenFxScale.ChangeEndValue(_fxScaleTarget, _moveTime).Restart();
            }
        }
    }
    /// <summary>
    /// Must run before the room is used. It caches managers and prefabs, builds the boss anchor
    /// spawn points, then the hero and monster groups, resolves the affinity VFX data, and copies
    /// the room's flags and texts from RoomData. The boss anchor loop has to come before
    /// SetupSpawnPoints, because the hero group appends each anchor's SpawnPoint and its UI.
    /// </summary>
    public virtual void Setup(ICoreGameManagers coreGameManagers, PreferencesManager preferencesManager, RoomData roomData, RoomUI roomUI, SpawnPointUI spawnPointUIPrefab, SpawnPointUI trainRoomAttachmentPointUIPrefab, 
                              GameObject setPlacementPreviewUnselectedPrefab, GameObject setPlacementPreviewSelectedPrefab, GameObject setTrainRoomAttachmentPreviewUnselectedPrefab,
                              GameObject setTrainRoomAttachmentPlacementPreviewSelectedPrefab)
    {
        cachedCoreGameManagers = coreGameManagers;
        saveManager = coreGameManagers.GetSaveManager();
        // The scratch lists are created once and reused by GetAllSpawnInformation; the ?? keeps
        // the existing lists when Setup runs again.
        toProcessSpawnPoints = toProcessSpawnPoints ?? new List<SpawnPoint>();
        toProcessSpawnPointUIs = toProcessSpawnPointUIs ?? new List<SpawnPointUI>();

        roomDataID = roomData.GetID();
        this.roomData = roomData;
        this.roomUI = roomUI;

        placementPreviewUnselectedPrefab = setPlacementPreviewUnselectedPrefab;
        placementPreviewSelectedPrefab = setPlacementPreviewSelectedPrefab;

        if (_bossAnchors != null)
        {
            for (int i = 0; i < _bossAnchors.Length; i++)
            {
                var outerTrainSpawnPoint = new OuterTrainSpawnPoint();
                // Boss points get int.MaxValue as their index, while the regular points get 0 up
                // to their count minus one.
                outerTrainSpawnPoint.SetRoomOwner(this, int.MaxValue);
                outerTrainSpawnPoint.SetLocalPosition(_bossAnchors[i].GetAnchorPosition());

                // The UI is parented to the anchor's transform rather than to the room, and it is
                // linked to the spawn point in both directions.
                var spawnPointUI = Object.Instantiate(spawnPointUIPrefab, _bossAnchors[i].transform);
                spawnPointUI.SetParentRoom(this);
                spawnPointUI.SetParentSpawnPoint(outerTrainSpawnPoint);
                outerTrainSpawnPoint.SetSpawnPointUI(spawnPointUI);
                _bossAnchors[i].SetSpawnPoint(outerTrainSpawnPoint);
            }
        }

        var combatManager = coreGameManagers.GetCombatManager();

        // Point counts per team come from the combat manager; both groups use the same per-floor
        // character capacity.
        int numHeroSpawnPoints = combatManager.NumSpawnPointsPerFloor(Team.Type.Heroes);
        int numMonsterSpawnPoints = combatManager.NumSpawnPointsPerFloor(Team.Type.Monsters);

        heroSpawnPointGroup = SetupSpawnPoints(Team.Type.Heroes, numHeroSpawnPoints, spawnPointUIPrefab, combatManager.CharacterCapacityPerFloor, true);
        monsterSpawnPointGroup = SetupSpawnPoints(Team.Type.Monsters, numMonsterSpawnPoints, spawnPointUIPrefab, combatManager.CharacterCapacityPerFloor, false);

        // When there is no current scenario boss, the null-conditional yields null and Entropy is
        // used.
        bossRoomAffinityVfxData = saveManager.GetBossRoomVfxData().FindAffinityVfxData(saveManager.GetCurrentScenarioBossCharacter()?.GetBossTitanAffinity() ?? TitanAffinity.Entropy);

        roomEnabled = true;
        combatAllowed = roomData.GetCombatAllowed();
        isPyreRoom = roomData.GetIsPyreRoom();

        Title = roomData.GetName();
        Description = roomData.GetDescription();
    }

    /// <summary>
    /// Builds one group: capacity points and UIs in index order, each UI parented to the room,
    /// then, for heroes, the boss anchor points appended after them. The first capacity entries are
    /// therefore always the regular slots; for example, 4 hero points and 1 anchor give a hero
    /// group of 5, with the boss point at index 4. Only the monster group receives the relic
    /// override for its spawn point count; heroes pass null.
    /// </summary>
    SpawnPointGroup SetupSpawnPoints(Team.Type team, int capacity, SpawnPointUI uiPrefab, int charactersPlayablePerFloor, bool addBossPoints)
    {
        var spawnPoints = new List<SpawnPoint>(capacity);
        var spawnPointUIs = new List<SpawnPointUI>(capacity);

        for (int i = 0; i < capacity; i++)
        {
            var spawnPoint = new SpawnPoint(team, spawnPlacement, capacity, i, roomSpawnPointY, roomSpawnPointZ);
            spawnPoint.SetRoomOwner(this, i);

            var spawnPointUI = Object.Instantiate(uiPrefab, transform);
            spawnPointUI.SetParentRoom(this);
            spawnPointUI.SetParentSpawnPoint(spawnPoint);

            spawnPoints.Add(spawnPoint);
            spawnPointUIs.Add(spawnPointUI);
        }

        if (addBossPoints)
        {
            for (int i = 0; i < _bossAnchors.Length; i++)
            {
                spawnPoints.Add(_bossAnchors[i].SpawnPoint);
                spawnPointUIs.Add(_bossAnchors[i].SpawnPoint.GetSpawnPointUI());
            }
        }

        var monsterMaxSpawnPointsOverride = team == Team.Type.Monsters ? saveManager.GetMonstersNumSpawnPointsOverrideFromRelics() : null;
        return new SpawnPointGroup(this, spawnPoints, spawnPointUIs, charactersPlayablePerFloor, monsterMaxSpawnPointsOverride);
    }

    /// <summary>
    /// One shared TargetHelper query object for every modifier lookup. Each user resets it through
    /// ResetToCollectTargetsLists, then fills in team, room and flags, and collects before the next
    /// lookup can reconfigure it.
    /// </summary>
    TargetHelper.CollectTargetsData collectTargetsData;
    /// <summary>
    /// Resets the shared query to a target mode and empties both status filter lists, creating them
    /// on first use so later code can add to them without null checks. The health filter goes back
    /// to Both.
    /// </summary>
    void ResetToCollectTargetsLists(TargetMode targetMode)
    {
        collectTargetsData.Reset(targetMode);

        if (collectTargetsData.targetModeStatusEffectsFilter == null)
            collectTargetsData.targetModeStatusEffectsFilter = new List<string>();
        collectTargetsData.targetModeStatusEffectsFilter.Clear();

        if (collectTargetsData.targetModeStatusEffectsExcludedFilter == null)
            collectTargetsData.targetModeStatusEffectsExcludedFilter = new List<string>();
        collectTargetsData.targetModeStatusEffectsExcludedFilter.Clear();

        collectTargetsData.targetModeHealthFilter = CardEffectData.HealthFilter.Both;
    }

    /// <summary>
    /// Scratch lists owned by GetAllSpawnInformation; their contents are replaced on every call.
    /// </summary>
    List<SpawnPoint> toProcessSpawnPoints;
    List<SpawnPointUI> toProcessSpawnPointUIs;
    SpawnPointGroup monsterSpawnPointGroup;
    SpawnPointGroup heroSpawnPointGroup;
    /// <summary>
    /// Scratch list for AddMovableCharactersToList, created on first use.
    /// </summary>
    List<CharacterState> movableCharacters = null;

    /// <summary>
    /// Subscribers receive the full sorted list built by AddCharactersToList, whatever teams were
    /// requested, and can edit it in place; the caller then sees the edited list.
    /// </summary>
    public delegate void FilterHeroSpawnPointCharacters(List<CharacterState> characters);
    public event FilterHeroSpawnPointCharacters FilterHeroesCallback = null;

    public delegate void FilterMonsterSpawnPointCharacters(List<CharacterState> characters);
    public event FilterMonsterSpawnPointCharacters FilterMonstersCallback = null;

    /// <summary>
    /// Snaps the room to the anchor with no tween, and resets both targets and the light scale to
    /// the unselected state. The next Update therefore sees no change and does not restart a tween.
    /// With a null anchor the room stays where it is, and Update stops driving it.
    /// </summary>
    public void AttachToAnchor(RoomAnchor anchor)
    {
        _anchor = anchor;

        if (_anchor != null)
            transform.position = _anchor.GetAnchorPosition();

        _moveTarget = transform.position;
        _moveTargetPrev = transform.position;
        _fxScaleCurrent = _fxScaleMin;
        _fxScaleTarget = _fxScaleMin;
        _fxScaleTargetPrev =_fxScaleMin;

        UpdateRoomEffectsScale(_fxScaleCurrent);

    }

    /// <summary>
    /// Coroutine that puts the boss on the anchor matching its current attack phase, or on
    /// spawnPointOverride when one is given, and yields until the anchor reports arrival through
    /// its callback. When no anchor matches, the arrival flag starts true, so the coroutine ends
    /// right after the spawn point is set.
    /// </summary>
    public IEnumerator MoveBossToRoom(CharacterState bossCharacter, bool animate = true, bool moveCamera = false, SpawnPoint spawnPointOverride = null)
    {
        bossCharacter.PlayCharacterSound("Combat_BossMovement");

        var bossAnchor = GetCurrentBossAnchor(bossCharacter, expectToFind: false);
        // The override takes priority even when an anchor exists; the anchor is still used for the
        // motion and the camera.
        var bossSpawnPoint = spawnPointOverride != null ? spawnPointOverride : (bossAnchor != null ? bossAnchor.SpawnPoint : null);
        bossCharacter.SetSpawnPoint(bossSpawnPoint);

        var bossReachedPoint = bossAnchor == null;

        if (bossAnchor != null)
        {
            var bossCameraInfo = GetBossCameraInfo(SpawnPatternData.BossType.OuterTrainBoss);
            bossAnchor.SetInterpolationParams(Ease.Linear);
            bossAnchor.SetCameraInterpolationParams(Ease.OutCubic);
            bossAnchor.SetCameraOffsets(bossCameraInfo.fixedOffsetPosition, bossCameraInfo.eulerAngles);
            bossAnchor.AttachCharacter(bossCharacter, animate, () => {
                bossReachedPoint = true;
            });
        }

        if (moveCamera)
        {
            bossCharacter.ShowCharacter(true);
        }

        yield return new WaitUntil(() => bossReachedPoint);
    }

    /// <summary>
    /// Places the boss on its phase anchor at once, with setPosition true, and attaches it without
    /// waiting for any motion. GetCurrentBossAnchor logs a warning when no anchor matches the
    /// phase.
    /// </summary>
    public void SetTrueFinalBoss(CharacterState bossCharacter, bool showCharacter)
    {
        var bossAnchor = GetCurrentBossAnchor(bossCharacter);
        var bossSpawnPoint = bossAnchor.SpawnPoint;
        bossCharacter.SetSpawnPoint(bossSpawnPoint, setPosition: true);

        bossAnchor.AttachCharacter(bossCharacter, showCharacter);
    }

    /// <summary>
    /// Applies the TrueFinalBoss camera entry to the phase anchor, using the same linear motion and
    /// OutCubic camera easing that MoveBossToRoom uses for outer train bosses.
    /// </summary>
    public void UpdateTrueFinalBossCameraInfo(CharacterState bossCharacter)
    {
        var bossAnchor = GetCurrentBossAnchor(bossCharacter, expectToFind: true);
        var bossCameraInfo = GetBossCameraInfo(SpawnPatternData.BossType.TrueFinalBoss);
        bossAnchor.SetInterpolationParams(Ease.Linear);
        bossAnchor.SetCameraInterpolationParams(Ease.OutCubic);
        bossAnchor.SetCameraOffsets(bossCameraInfo.fixedOffsetPosition, bossCameraInfo.eulerAngles);
    }

    /// <summary>
    /// Returns the first entry with a matching type, or null when none matches.
    /// </summary>
    private BossCameraInfo GetBossCameraInfo(SpawnPatternData.BossType bossType)
    {
        foreach (var bossCameraInfo in _bossCameraInfo)
        {
            if (bossCameraInfo.bossType == bossType)
            {
                return bossCameraInfo;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets the tween duration in seconds. It applies from the next restart in Update; a tween
    /// already running keeps its old duration.
    /// </summary>
    public void SetMovementTime(float interpolant)
    {
        _moveTime = interpolant;
    }
    public string GetRoomDataID() { return roomDataID; }
    public void SetRoomIndex(int setRoomIndex) { roomIndex = setRoomIndex; }

    public void ToggleUnselectedEffect(bool show)
    {
    }

    /// <summary>
    /// Acts only on a real change of selection. With an anchor, selecting notifies the room UI,
    /// activates the anchor, and targets the anchor position plus its activated offset at full
    /// light scale. Deselecting targets the bare anchor position at the 0.3 scale. Update then
    /// tweens toward the new targets; without an anchor only the flag changes.
    /// </summary>
    public virtual void SetSelected(bool setSelected, SelectionMode mode = SelectionMode.Normal)
    {
        if (selected != setSelected)
        {
            selected = setSelected;
            if (_anchor != null)
            {
                if (selected)
                {
                    roomUI.OnSettlingOnRoom(mode, this);
                    _anchor.ActivateAnchor(mode);
                    _moveTarget = _anchor.GetAnchorPosition() + _anchor.GetActivatedOffsetPosition();
                    _fxScaleTarget = 1f;
                }
                else
                {
                    _anchor.DeactivateAnchor();
                    _moveTarget = _anchor.GetAnchorPosition();
                    _fxScaleTarget = _fxScaleMin;
                }
            }
        }
    }

    /// <summary>
    /// GetPosition adds this offset to the transform, so a room at y 10 reports y 10.95.
    /// </summary>
    public static readonly Vector3 ROOM_POSITION_OFFSET = new  Vector3(0f, 0.95f, 0f);
    public bool GetSelected() { return selected; }
    public Vector3 GetPosition() { return transform.position + ROOM_POSITION_OFFSET; }
    /// <summary>
    /// Returns the anchor position rather than the transform, so it gives the rest position even
    /// while the room is tweened toward its activated offset. PreviewCharacterSpawn adds spawn
    /// point offsets to this value.
    /// </summary>
    public Vector3 GetRootPosition() 
    {
        if (_anchor != null)
            return _anchor.GetAnchorPosition();
        else
            return transform.position;
    }

    public CameraAnchor GetCameraAnchor()
    {
        return _anchor?.GetCameraAnchor();
    }

    /// <summary>
    /// Logs an error when the room has no boss anchors configured.
    /// </summary>
    public BossAnchor GetFirstBossAnchor() 
    {
        if (_bossAnchors == null || _bossAnchors.Length == 0)
        {
            Log.Error(LogGroups.Gameplay, $"Cannot find boss anchor in room {GetRoomIndex()}");
        }

        return _bossAnchors[0];
    }

    /// <summary>
    /// Default Bounds, centred on the origin with zero size, returned when the room has no child
    /// MeshRenderer. Popup notifications then appear at the world origin.
    /// </summary>
    static readonly Bounds _invalidBounds = new Bounds();
    public Bounds GetBounds()  { return _meshRenderer != null ? _meshRenderer.bounds : _invalidBounds; }
    /// <summary>
    /// Popups use a world position rather than a screen position: the centre of the room's mesh
    /// bounds.
    /// </summary>
    public bool IsPopupNotificationPositionInScreenSpace() {
        return false;
    }
    public Vector3 GetPopupNotificationPosition() {
        return GetBounds().center;
    }
    public int GetRoomIndex() { return roomIndex; }
    public virtual bool GetIsPyreRoom() { return isPyreRoom; }

    public bool IsRoomEnabled()
    {
        return roomEnabled;
    }

    /// <summary>
    /// The relic manager decides blocking from this room's index.
    /// </summary>
    public bool IsRoomSummonBlocked(RelicManager relicManager)
    {
        return relicManager.GetRoomSummonBlocked(roomIndex);
    }

    /// <summary>
    /// Coroutine that plays the affinity sound, hides the relentless VFX, and disables the room,
    /// which shows the destroyed VFX and stops the particles. It then sacrifices each unit in turn,
    /// skipping outer train bosses and removing all undying stacks before each Sacrifice. The unit
    /// list is built once, after disabling, so sacrifices that change the spawn groups do not
    /// change the loop.
    /// </summary>
    public IEnumerator DestroyRoom()
    {
        SoundManager.PlaySfxSignal.Dispatch(GetBossTitanAffinitySfxCueName());

        ShowRelentlessVfx(show: false);

        SetRoomEnabled(false);
        var roomUnits = new List<CharacterState>();

        AddCharactersToList(roomUnits, Team.Type.Heroes | Team.Type.Monsters);

        for (int i = 0; i < roomUnits.Count; i++)
        {
            if (roomUnits[i].IsOuterTrainBoss()) continue;

            var numUndyingStatusStacks = roomUnits[i].GetStatusEffectStacks("undying");
            if (numUndyingStatusStacks > 0)
            {
                roomUnits[i].RemoveStatusEffect("undying", numUndyingStatusStacks);
            }

            yield return roomUnits[i].Sacrifice(null, false);
        }
    }

    /// <summary>
    /// Maps the current scenario boss's affinity to a sound cue. No boss means Entropy, and any
    /// affinity not listed gives an empty cue name.
    /// </summary>
    private string GetBossTitanAffinitySfxCueName()
    {
        var titanAffinity = saveManager.GetCurrentScenarioBossCharacter()?.GetBossTitanAffinity() ?? TitanAffinity.Entropy;
        return titanAffinity switch
        {
            TitanAffinity.Entropy => "Combat_RoomDestroy_Entropy",
            TitanAffinity.Savagery => "Combat_RoomDestroy_Savagery",
            TitanAffinity.Dominion => "Combat_RoomDestroy_Dominion",
            TitanAffinity.Lifemother => "Combat_RoomDestroy_Lifemother",
            _ => ""
        };
    }

    /// <summary>
    /// Acts only on a change. Disabling creates the destroyed VFX once, when the anchor has no
    /// children and the affinity prefab is loaded, and shows the anchor; enabling hides it. The VFX
    /// work is skipped in preview mode, but the UI and particle emission follow the flag in both
    /// modes.
    /// </summary>
    public void SetRoomEnabled(bool enable)
    {
        if (roomEnabled != enable)
        { 
            roomEnabled = enable;

            if (roomDestroyedVfxAnchor != null && !saveManager.PreviewMode)
            {
                if (!roomEnabled && roomDestroyedVfxAnchor.childCount == 0 && bossRoomAffinityVfxData.IsDestroyedPrefabLoaded())
                {
                    Instantiate(bossRoomAffinityVfxData.GetLoadedDestroyedPrefab(), roomDestroyedVfxAnchor);
                }

                roomDestroyedVfxAnchor.gameObject.SetActive(!roomEnabled);
            }

            roomUI.SetRoomIsDestroyed(!enable, this);

            foreach (var vfx in roomVfx)
            {
                var emission = vfx.emission;
                // ParticleSystem.emission is a struct module that writes through to its system, so
                // setting enabled on the local copy takes effect.
                emission.enabled = enable;
            }
        }
    }

    /// <summary>
    /// Creates the relentless VFX the first time it is shown while the prefab is loaded, and
    /// afterwards only toggles the anchor. It does nothing in preview mode or when the anchor is
    /// missing.
    /// </summary>
    public void ShowRelentlessVfx(bool show)
    {
        if (roomRelentlessVfxAnchor != null && !saveManager.PreviewMode)
        {
            if (show && roomRelentlessVfxAnchor.childCount == 0 && bossRoomAffinityVfxData.IsRelentlessPrefabLoaded())
            {
                Instantiate(bossRoomAffinityVfxData.GetLoadedRelentlessPrefab(), roomRelentlessVfxAnchor);
            }

            roomRelentlessVfxAnchor.gameObject.SetActive(show);
        }
    }

    public bool GetCombatAllowed() { return combatAllowed; }

    /// <summary>
    /// Any team other than exactly Heroes or Monsters, including the combined flag, returns 0.
    /// </summary>
    public int GetRemainingSpawnPointCount(Team.Type team)
    {
        if (team == Team.Type.Heroes)
        {
            return heroSpawnPointGroup.GetRemainingSpawnPointCount();
        }
        else if (team == Team.Type.Monsters)
        {
            return monsterSpawnPointGroup.GetRemainingSpawnPointCount();
        }

        return 0;
    }

    /// <summary>
    /// Returns null when the hero group reports no empty point.
    /// </summary>
    public SpawnPoint GetFirstEmptyHeroPoint()
    {
        if (heroSpawnPointGroup.GetFirstEmpty(out var spawnPoint, out var _))
        {
            return spawnPoint;
        }

        return null;
    }

    /// <summary>
    /// Index 0 by default. The boss points follow the regular slots in the hero group, so indices
    /// at or past the regular count reach them.
    /// </summary>
    public SpawnPoint GetHeroPoint(int atIndex = 0)
    {
        heroSpawnPointGroup.GetAtIndex(atIndex, out var spawnPoint, out var _);

        return spawnPoint;
    }

    /// <summary>
    /// Always returns the first anchor's point, whether or not a boss stands on it. Logs an error
    /// and returns null when the room has no anchors.
    /// </summary>
    public SpawnPoint GetOuterTrainSpawnPoint()
    {
        if (_bossAnchors.Length == 0)
        {
            Log.Error(LogGroups.Gameplay, $"Cannot find an outer train boss anchor spawn point to use in Room {GetRoomIndex()}");
            return null;
        }

        return _bossAnchors[0].SpawnPoint;
    }

    /// <summary>
    /// Scans the anchors in order and returns the first occupied point; logs a warning when none is
    /// occupied.
    /// </summary>
    public SpawnPoint GetOuterTrainSpawnPointWithCharacter()
    {
        foreach (var bossAnchor in _bossAnchors)
        {
            if (bossAnchor.SpawnPoint.GetCharacterState() != null)
            {
                return bossAnchor.SpawnPoint;
            }
        }

        Log.Warning(LogGroups.Gameplay, $"Cannot find an outer train boss anchor spawn point with character in Room {GetRoomIndex()}");
        return null;
    }

    /// <summary>
    /// Fills the room's shared scratch lists with hero points then monster points, and their UIs in
    /// the same order, so index i in one list matches index i in the other. The hero entries
    /// include the boss anchor points. The next call clears and refills the same lists, so callers
    /// must not keep them.
    /// </summary>
    public void GetAllSpawnInformation(out List<SpawnPoint> spawnPoints, out List<SpawnPointUI> spawnPointUIs)
    {
        toProcessSpawnPoints.Clear();
        toProcessSpawnPointUIs.Clear();

        heroSpawnPointGroup.GetAll(out var heroSpawnPoints, out var heroSpawnPointUIs);
        monsterSpawnPointGroup.GetAll(out var monsterSpawnPoints, out var monsterSpawnPointUIs);

        toProcessSpawnPoints.AddRange(heroSpawnPoints);
        toProcessSpawnPoints.AddRange(monsterSpawnPoints);

        toProcessSpawnPointUIs.AddRange(heroSpawnPointUIs);
        toProcessSpawnPointUIs.AddRange(monsterSpawnPointUIs);

        spawnPoints = toProcessSpawnPoints;
        spawnPointUIs = toProcessSpawnPointUIs;
    }

    /// <summary>
    /// Linear search that relies on the index pairing from GetAllSpawnInformation. Returns null
    /// when the point belongs to neither group.
    /// </summary>
    public SpawnPointUI GetSpawnPointUIFromSpawnPoint(SpawnPoint spawnPoint)
    {
        GetAllSpawnInformation(out var spawnPoints, out var spawnPointUIs);

        for (int i = 0; i < spawnPoints.Count; i++)
        {
            if (spawnPoints[i] == spawnPoint)
            {
                return spawnPointUIs[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Searches the monster group from its last slot backwards.
    /// </summary>
    public SpawnPoint GetFirstEmptyMonsterPointFromBack()
    {
        if (monsterSpawnPointGroup.GetFirstEmptyFromBack(out var spawnPoint, out var _))
        {
            return spawnPoint;
        }

        return null;
    }

    public SpawnPoint GetFirstEmptyMonsterPoint()
    {
        if (monsterSpawnPointGroup.GetFirstEmpty(out var spawnPoint, out var _))
        {
            return spawnPoint;
        }

        return null;
    }

    public SpawnPoint GetFirstFilledMonsterPoint()
    {
        if (monsterSpawnPointGroup.GetFirstFilled(out var spawnPoint, out var _))
        {
            return spawnPoint;
        }

        return null;
    }

    public SpawnPoint GetMonsterPoint(int atIndex = 0)
    {
        monsterSpawnPointGroup.GetAtIndex(atIndex, out var spawnPoint, out var _);

        return spawnPoint;
    }

    /// <summary>
    /// Searches only the group of the character's own team. Returns null for a null character or
    /// when no point holds it.
    /// </summary>
    public SpawnPoint GetPointWithCharacter(CharacterState character)
    {
        if (character != null)
        {
            if (character.GetTeamType() == Team.Type.Heroes && heroSpawnPointGroup.TryGetPointWithCharacter(character, out var heroSpawnPoint, out var _))
            {
                return heroSpawnPoint;
            }

            if (character.GetTeamType() == Team.Type.Monsters && monsterSpawnPointGroup.TryGetPointWithCharacter(character, out var monsterSpawnPoint, out var _))
            {
                return monsterSpawnPoint;
            }
        }

        return null;
    }

    /// <summary>
    /// Any team other than Heroes, combined flags included, reads the monster group.
    /// </summary>
    public SpawnPointUI GetSpawnPointUIAtIndex(int atIndex, Team.Type team)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        group.GetAtIndex(atIndex, out var _, out var ui);

        return ui;
    }

    public bool IsHeroPoint(SpawnPoint spawnPoint)
    {
        return heroSpawnPointGroup.Contains(spawnPoint);
    }

    public bool IsMonsterPoint(SpawnPoint spawnPoint)
    {
        return monsterSpawnPointGroup.Contains(spawnPoint);
    }

    /// <summary>
    /// Returns the group's current capacity count, which GetCapacityInfo reports as count, separate
    /// from max.
    /// </summary>
    public int GetCurrentCapacityCount(Team.Type team)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        return group.GetRoomCapacity();
    }

    /// <summary>
    /// Coroutine that clamps the requested change with CanAdjustCapacity, applies it to the group,
    /// and waits for the UI capacity animation. Increases are also recorded for unlock tracking
    /// when a save manager exists. Nothing happens when capacity already sits at the bound in the
    /// requested direction. Any team other than Heroes adjusts the monsters.
    /// </summary>
    public IEnumerator AdjustCapacity(Team.Type team, int amount, bool showPipsEffect = true)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        // amount is passed by ref and may come back smaller, so the group, the UI and the tracked
        // value all use the clamped figure.
        if (CanAdjustCapacity(team, ref amount, out var error))
        {
            group.AdjustCapacity(amount);
            yield return roomUI.OnRoomCapacityChanged(amount, showPipsEffect);

            if (saveManager != null && amount > 0)
            {
                saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.RoomCapacityIncreasedAfterCrewUnlocked, amount);
            }
        }
    }

    /// <summary>
    /// True when the group already uses all its spawn points, or when the group judges that adding
    /// size more would reach capacity.
    /// </summary>
    public bool WillBeAtCapacity(Team.Type team, int size = 0)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        return group.IsAtMaxSpawnPoints() || group.WillBeAtCapacity(size);
    }

    public bool IsAtMaxSpawnPointsInUse(Team.Type team)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        return group.IsAtMaxSpawnPoints();
    }

    /// <summary>
    /// nextSpawn carries the size of the previewed monster only while a preview slot is chosen;
    /// heroes always get 0.
    /// </summary>
    public CapacityInfo GetCapacityInfo(Team.Type team)
    {
        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;

        return new CapacityInfo()
        {
            count = group.GetRoomCapacity(),
            max = group.GetMaxCapacity(),
            nextSpawn = team == Team.Type.Monsters ? GetPlacementPreviewsCharacterSize() : 0,
            isAtMaxSpawnPoints = group.IsAtMaxSpawnPoints(),
            numSpawnPoints = group.NumSpawnPoints,
        };
    }

    /// <summary>
    /// Checks a change to the group's max capacity against the range 1 to 30 and trims adjustAmount
    /// so the result stays inside. It fails only when capacity is already at the bound in the
    /// direction asked. For example, max 28 with +5 gives 33, clamped to 30, so adjustAmount
    /// becomes 2; max 3 with -5 gives -2, clamped to 1, so adjustAmount becomes -2.
    /// </summary>
    public bool CanAdjustCapacity(Team.Type team, ref int adjustAmount, out SpawnPointGroup.CapacityAdjustmentError error)
    {
        var min = 1;
        var max = 30;

        error = SpawnPointGroup.CapacityAdjustmentError.None;
        var info = GetCapacityInfo(team);
        // The value being bounded is the max capacity, not the current count.
        var currentCapacity = info.max;

        if (adjustAmount < 0 && currentCapacity <= min)
        {
            error = SpawnPointGroup.CapacityAdjustmentError.MinBounds;
            return false;
        }
        else if (adjustAmount > 0 && currentCapacity >= max)
        {
            error = SpawnPointGroup.CapacityAdjustmentError.MaxBounds;
            return false;
        }

        var calculatedCapacity = currentCapacity + adjustAmount;
        var newCapacity = Mathf.Clamp(currentCapacity + adjustAmount, min, max);
        var remainingCapacity = calculatedCapacity - newCapacity;
        adjustAmount = adjustAmount - remainingCapacity;

        return true;
    }

    public void SetCorruptionEnabled(bool setEnabled)
    {
        corruptionEnabled = setEnabled;
        roomUI.SetCorruptionEnabled(setEnabled);
    }

    /// <summary>
    /// Uses the preview stats in preview mode and the real stats otherwise; GetMaxCorruption and
    /// GetPermanentCorruption choose the same way.
    /// </summary>
    public int GetCurrentCorruption()
    {
        return saveManager.PreviewMode ? previewCorruptionStats.currentCorruption : corruptionStats.currentCorruption;
    }

    /// <summary>
    /// Returns the real value whatever the preview mode.
    /// </summary>
    public int GetCurrentNonPreviewCorruption()
    {
        return corruptionStats.currentCorruption;
    }

    public int GetCurrentPreviewCorruption()
    {
        return previewCorruptionStats.currentCorruption;
    }

    public void SetCorruptionUIPreviewsAllowed(bool setAllowed)
    {
        corruptionUIPreviewsAllowed = setAllowed;
    }

    public bool GetCorruptionUIPreviewsAllowed()
    {
        return corruptionUIPreviewsAllowed;
    }

    public int GetMaxCorruption()
    {
        return saveManager.PreviewMode ? previewCorruptionStats.maxCorruption : corruptionStats.maxCorruption;
    }

    public int GetPermanentCorruption()
    {
        return saveManager.PreviewMode ? previewCorruptionStats.permanentCorruption : corruptionStats.permanentCorruption;
    }

    /// <summary>
    /// Always writes the preview stats and, outside preview mode, the real stats, each capped by
    /// its own max; for example, 6 with max 4 stores 4. Current corruption is not raised here.
    /// </summary>
    public void SetPermanentCorruption(int setPermanentCorruption)
    {
        previewCorruptionStats.permanentCorruption = Mathf.Min(setPermanentCorruption, previewCorruptionStats.maxCorruption);

        if (!saveManager.PreviewMode)
        {
            corruptionStats.permanentCorruption = Mathf.Min(setPermanentCorruption, corruptionStats.maxCorruption);
        }
    }

    /// <summary>
    /// Coroutine that sets corruption and max corruption. When corruption rises and triggers are
    /// not skipped, every character in the room fires CorruptionAdded once per added point, then
    /// relics react; going from 1 to 3 with two characters runs four triggers, character by
    /// character. Preview stats are always updated; the real stats, and the ChargedEchoesGained run
    /// stat for the increase, only outside preview mode.
    /// </summary>
    public IEnumerator AdjustCorruption(CombatManager combatManager, RelicManager relicManager, int setCorruption, int setMaxCorruption, bool skipTriggersAndNotifications = false)
    {
        if (setCorruption > GetCurrentCorruption() && !skipTriggersAndNotifications)
        {
            // The increase is measured against the mode-dependent current value, read before any
            // stats change.
            var numTriggers = setCorruption - GetCurrentCorruption();

            var characters = new List<CharacterState>();
            AddCharactersToList(characters, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var triggerChar in characters)
            {
                for (int triggerNum = 0; triggerNum < numTriggers; triggerNum++)
                {
                    yield return combatManager.QueueAndRunTrigger(triggerChar, CharacterTriggerData.Trigger.CorruptionAdded);
                }
            }

            yield return relicManager.ApplyCorruptionAddedRelicEffects(GetRoomIndex());
        }

        // The permanent value is passed back unchanged, so only current and max change here.
        SetCorruptionStats(previewCorruptionStats, setCorruption, setMaxCorruption, previewCorruptionStats.permanentCorruption);

        if (!saveManager.PreviewMode)
        {
            if (!skipTriggersAndNotifications && corruptionStats.currentCorruption < setCorruption)
            {
                saveManager.IncrementRunStat(RunStat.StatType.ChargedEchoesGained, setCorruption - corruptionStats.currentCorruption);
            }

            SetCorruptionStats(corruptionStats, setCorruption, setMaxCorruption, corruptionStats.permanentCorruption);
        }

        // Notifications share the skip flag with the triggers, so a skipped adjustment leaves the
        // room UI unchanged until the next notification.
        if (!skipTriggersAndNotifications)
        {
            roomUI.OnRoomCorruptionChanged(this);
        }
    }

    /// <summary>
    /// Copies the real current, max and permanent values into the preview stats and refreshes the
    /// room UI.
    /// </summary>
    public void ResetCorruptionPreview()
    {
        SetCorruptionStats(previewCorruptionStats, corruptionStats.currentCorruption, corruptionStats.maxCorruption, corruptionStats.permanentCorruption);
        roomUI.OnRoomCorruptionChanged(this);
    }

    /// <summary>
    /// Max is floored at 1. Current is then raised to at least the permanent value already stored
    /// in these stats, and only after that is permanent overwritten. For example, with a stored
    /// permanent of 2, a setCorruption of 0 stores a current of 2.
    /// </summary>
    private void SetCorruptionStats(CorruptionStats useCorruptionStats, int setCorruption, int setMaxCorruption, int setPermanentCorruption)
    {
        useCorruptionStats.maxCorruption = setMaxCorruption;
        useCorruptionStats.maxCorruption = Mathf.Max(useCorruptionStats.maxCorruption, 1);

        useCorruptionStats.currentCorruption = setCorruption;
        useCorruptionStats.currentCorruption = Mathf.Max(useCorruptionStats.currentCorruption, useCorruptionStats.permanentCorruption);

        useCorruptionStats.permanentCorruption = setPermanentCorruption;
    }

    /// <summary>
    /// Counts the occupants of the spawn groups. includeOuterTrainBoss applies only to heroes; the
    /// monster group is always queried with false. No dead or destroyed filtering is done here.
    /// </summary>
    public int GetNumCharacters(Team.Type team = Team.Type.Heroes | Team.Type.Monsters, bool includeOuterTrainBoss = true)
    {
        int heroCount = 0;
        int monsterCount = 0;

        if (team.HasFlag(Team.Type.Heroes))
        {
            heroCount = heroSpawnPointGroup.GetCharacters(includeOuterTrainBoss).Count;
        }

        if (team.HasFlag(Team.Type.Monsters))
        {
            monsterCount = monsterSpawnPointGroup.GetCharacters(false).Count;
        }

        return heroCount + monsterCount;
    }

    /// <summary>
    /// Walks each group's list backwards, so RemoveAt keeps the remaining indices valid. It removes
    /// dead characters and, when excludeCharactersThatWillDespawn is set, living ones with a
    /// PostCombat CardEffectDespawnCharacter effect. For example, three living heroes, one with
    /// such an effect, count 2 with the flag and 3 without.
    /// </summary>
    public int GetNumLivingCharacters(Team.Type team = Team.Type.Heroes | Team.Type.Monsters, bool includeOuterTrainBoss = true, bool excludeCharactersThatWillDespawn = false)
    {
        var heroCount = 0;
        var monsterCount = 0;

        if (team.HasFlag(Team.Type.Heroes))
        {
            var heroes = heroSpawnPointGroup.GetCharacters(includeOuterTrainBoss);
            for (int i = heroes.Count - 1; i >= 0; i--)
            {
                if (heroes[i].IsAlive)
                {
                    // Without the flag, or without any PostCombat trigger effects, a living
                    // character is kept.
                    if (!excludeCharactersThatWillDespawn || !heroes[i].TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger.PostCombat, out var postCombatEffects))
                    {
                        continue;
                    }

                    // FindIndex returns -1 when no PostCombat effect is a despawn effect.
                    var hasSacrificeEffect = IEnumerableUtility.FindIndex(postCombatEffects, e => e.GetCardEffect() is CardEffectDespawnCharacter) != -1;
                    if (!hasSacrificeEffect)
                    {
                        continue;
                    }
                }

                heroes.RemoveAt(i);
            }

            heroCount = heroes.Count;
        }

        if (team.HasFlag(Team.Type.Monsters))
        {
            var monsters = monsterSpawnPointGroup.GetCharacters(false);
            for (int i = monsters.Count - 1; i >= 0; i--)
            {
                if (monsters[i].IsAlive)
                {
                    if (!excludeCharactersThatWillDespawn || !monsters[i].TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger.PostCombat, out var postCombatEffects))
                    {
                        continue;
                    }

                    var hasSacrificeEffect = IEnumerableUtility.FindIndex(postCombatEffects, e => e.GetCardEffect() is CardEffectDespawnCharacter) != -1;
                    if (!hasSacrificeEffect)
                    {
                        continue;
                    }
                }

                monsters.RemoveAt(i);
            }

            monsterCount = monsters.Count;
        }

        return heroCount + monsterCount;
    }

    public bool HasLivingCharacters(Team.Type team = Team.Type.Heroes | Team.Type.Monsters, bool includeOuterTrainBoss = true, bool excludeCharactersThatWillDespawn = false)
    {
        return GetNumLivingCharacters(team, includeOuterTrainBoss, excludeCharactersThatWillDespawn) > 0;
    }

    /// <summary>
    /// Compares against 6 units across the requested teams, not counting the outer train boss.
    /// </summary>
    public bool AtCharacterUICapacity(Team.Type team = Team.Type.Heroes | Team.Type.Monsters)
    {
        return GetNumCharacters(team, false) >= 6;
    }

    public bool HasCharacters(Team.Type team = Team.Type.Heroes | Team.Type.Monsters, bool includeOuterTrainBoss = true)
    {
        return GetNumCharacters(team, includeOuterTrainBoss) > 0;
    }

    /// <summary>
    /// Matches characters by the ID of the card that spawned them; characters without a spawner
    /// card never match. The using block returns the pooled list, including on the early return.
    /// </summary>
    public bool HasCharacter(string characterId, Team.Type team = Team.Type.Heroes | Team.Type.Monsters, bool includeOuterTrainBoss = true)
    {
        using (GenericPools.GetList<CharacterState>(out var characters))
        {
            if (team.HasFlag(Team.Type.Heroes))
            {
                characters.AddRange(heroSpawnPointGroup.GetCharacters(includeOuterTrainBoss));
            }

            if (team.HasFlag(Team.Type.Monsters))
            {
                characters.AddRange(monsterSpawnPointGroup.GetCharacters(false));
            }

            foreach (var character in characters)
            {
                if (character.GetSpawnerCard() != null && characterId == character.GetSpawnerCard().GetID())
                {
                    return true;
                }
            }

            return false;
        }
    }

    List<CharacterState> tempAddCharactersToList = null;
    /// <summary>
    /// Copies the weak list into a reusable strong list, runs the List overload on it, and copies
    /// the result back. A null list is passed on so the List overload logs its error.
    /// </summary>
    public void AddCharactersToList(WeakRefList<CharacterState> outCharacters, Team.Type onTeam, bool allowDead = false, bool allowIsSpawning = true)
    {
        if (outCharacters == null)
        {
            AddCharactersToList((List<CharacterState>)null, onTeam, allowDead, allowIsSpawning);
            return;
        }

        tempAddCharactersToList = tempAddCharactersToList ?? new List<CharacterState>();

        outCharacters.CopyTo(tempAddCharactersToList);
        AddCharactersToList(tempAddCharactersToList, onTeam, allowDead, allowIsSpawning);
        outCharacters.CopyFrom(tempAddCharactersToList);
    }

    /// <summary>
    /// Appends heroes then monsters without duplicates, drops dead and spawning characters as
    /// asked, sorts the whole list by team value and then by spawn index, and finally hands it to
    /// both filter events. Entries already in the list take part in the filtering and sorting too.
    /// </summary>
    public void AddCharactersToList(List<CharacterState> outCharacters, Team.Type onTeam, bool allowDead = false, bool allowIsSpawning = true)
    {
        if (outCharacters == null)
        {
            Log.Error(LogGroups.Gameplay, "AddCharactersToList expects a non-NULL list parameter!");
        }
        else
        {
            if (onTeam.HasFlag(Team.Type.Heroes))
            {
                AddCharactersToListFromGroup(outCharacters, heroSpawnPointGroup);
            }

            if (onTeam.HasFlag(Team.Type.Monsters))
            {
                AddCharactersToListFromGroup(outCharacters, monsterSpawnPointGroup);
            }

            for (int i = outCharacters.Count - 1; i >= 0; i--)
            {
                // && binds tighter than ||, so destroyed characters are removed even when
                // allowDead is true.
                if (!allowDead && outCharacters[i].IsDead || outCharacters[i].IsDestroyed)
                {
                    outCharacters.RemoveAt(i);
                }
                else if (!allowIsSpawning && outCharacters[i].IsSpawning)
                {
                    outCharacters.RemoveAt(i);
                }
            }

            // Characters of the same team without a spawn point compare equal to everything, so
            // their place among the others is left to List.Sort, which is not stable.
            outCharacters.Sort((CharacterState a, CharacterState b) =>
            {
                var teamA = (int)a.GetTeamType();
                var teamB = (int)b.GetTeamType();
                if (teamA == teamB)
                {
                    if (a.GetSpawnPoint() == null || b.GetSpawnPoint() == null)
                        return 0;

                    var indexA = a.GetSpawnPoint().GetIndexInRoom();
                    var indexB = b.GetSpawnPoint().GetIndexInRoom();
                    return indexA.CompareTo(indexB);
                }

                return teamA.CompareTo(teamB);
            });

            // Both events run on the full list, whatever teams were requested.
            FilterHeroesCallback?.Invoke(outCharacters);
            FilterMonstersCallback?.Invoke(outCharacters);
        }
    }

    /// <summary>
    /// Builds the normal room list in a reusable scratch list, removes outer train bosses and
    /// characters with the immobile status, and appends the rest to outCharacters without clearing
    /// it.
    /// </summary>
    public void AddMovableCharactersToList(List<CharacterState> outCharacters, Team.Type onTeam)
    {
        movableCharacters = movableCharacters == null ? new List<CharacterState>() : movableCharacters;
        movableCharacters.Clear();

        AddCharactersToList(movableCharacters, onTeam);

        for (int i = movableCharacters.Count - 1; i >= 0; i--)
        {
            var character = movableCharacters[i];
            var isOuterTrainBoss = character.IsOuterTrainBoss();
            var hasImmobileStatus = character.HasStatusEffect("immobile");

            if (isOuterTrainBoss || hasImmobileStatus)
            {
                movableCharacters.RemoveAt(i);
            }
        }

        outCharacters.AddRange(movableCharacters);
    }

    /// <summary>
    /// Allocates a new list on each call. Unlike AddCharactersToList, it does not drop dead
    /// characters, sort, or run the filter events.
    /// </summary>
    public void GetCharactersWithStatus(Team.Type onTeam, string statusId, out List<CharacterState> charactersWithStatus)
    {
        charactersWithStatus = new List<CharacterState>();

        if (onTeam.HasFlag(Team.Type.Heroes))
        {
            AddCharactersWithStatusToListFromGroup(charactersWithStatus, heroSpawnPointGroup, statusId);
        }

        if (onTeam.HasFlag(Team.Type.Monsters))
        {
            AddCharactersWithStatusToListFromGroup(charactersWithStatus, monsterSpawnPointGroup, statusId);
        }
    }

    /// <summary>
    /// Searches heroes first, and monsters only when no hero matched; both groups are queried with
    /// boss points included.
    /// </summary>
    public bool HasCharacterWithStatus(Team.Type onTeam, string statusId)
    {
        CharacterState firstWithStatus = null;
        if (onTeam.HasFlag(Team.Type.Heroes))
        {
            firstWithStatus = heroSpawnPointGroup.GetCharacters(true).Find(character => character.HasStatusEffect(statusId));
        }

        if (onTeam.HasFlag(Team.Type.Monsters) && firstWithStatus == null)
        {
            firstWithStatus = monsterSpawnPointGroup.GetCharacters(true).Find(character => character.HasStatusEffect(statusId));
        }

        return firstWithStatus != null;
    }

    /// <summary>
    /// Returns the first modifier of type T found, scanning heroes before monsters, characters in
    /// group order and modifiers in each character's order.
    /// </summary>
    public bool TryGetCharacterWithRoomModifier<T>(Team.Type onTeam, out CharacterState characterOut, out T roomModifierOut) where T : IRoomStateModifier
    {
        characterOut = null;
        roomModifierOut = default;

        if (onTeam.HasFlag(Team.Type.Heroes))
        {
            foreach (var hero in heroSpawnPointGroup.GetCharacters(true))
            {
                foreach (var roomModifier in hero.GetRoomStateModifiers())
                {
                    if (roomModifier is T typedRoomModifier)
                    {
                        characterOut = hero;
                        roomModifierOut = typedRoomModifier;
                        return true;
                    }
                }
            }
        }

        if (onTeam.HasFlag(Team.Type.Monsters))
        {
            foreach (var monster in monsterSpawnPointGroup.GetCharacters(true))
            {
                foreach (var roomModifier in monster.GetRoomStateModifiers())
                {
                    if (roomModifier is T typedRoomModifier)
                    {
                        characterOut = monster;
                        roomModifierOut = typedRoomModifier;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the first character with the attractdamage status. The hero group is searched whenever
    /// the Heroes flag is set, and the monster group only when it is not. Returns true only if that
    /// character is alive, though foundCharacter is filled in even when it is dead.
    /// </summary>
    public bool HasAttractDamageUnit(Team.Type onTeam, out CharacterState foundCharacter)
    {
        foundCharacter = null;
        var statusId = "attractdamage";
        if (onTeam.HasFlag(Team.Type.Heroes))
        {
            foundCharacter = heroSpawnPointGroup.GetCharacters(true).Find(character => character.HasStatusEffect(statusId));
        }
        else if (onTeam.HasFlag(Team.Type.Monsters))
        {
            foundCharacter = monsterSpawnPointGroup.GetCharacters(true).Find(character => character.HasStatusEffect(statusId));
        }

        return foundCharacter != null && foundCharacter.IsAlive;
    }

    /// <summary>
    /// True when any boss anchor point is occupied.
    /// </summary>
    public bool HasOuterTrainBoss()
    {
        for (int i = 0; i < _bossAnchors.Length; i++)
        {
            if (_bossAnchors[i].SpawnPoint != null && _bossAnchors[i].SpawnPoint.GetCharacterState() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True for an outer train boss on an anchor, a hero that is a miniboss or an outer train boss,
    /// or a monster that is the pyre heart.
    /// </summary>
    public bool HasBoss()
    {
        if (HasOuterTrainBoss())
        {
            return true;
        }

        foreach (var hero in heroSpawnPointGroup.GetCharacters(true))
        {
            if (hero.IsMiniboss() || hero.IsOuterTrainBoss())
            {
                return true;
            }
        }

        foreach (var monster in monsterSpawnPointGroup.GetCharacters(true))
        {
            if (monster.IsPyreHeart())
            {
                return true;
            }
        }

        return false;
    }

    public CharacterState GetOuterTrainBoss()
    {
        for (int i = 0; i < _bossAnchors.Length; i++)
        {
            if (_bossAnchors[i].SpawnPoint != null && _bossAnchors[i].SpawnPoint.GetCharacterState() != null)
            {
                return _bossAnchors[i].SpawnPoint.GetCharacterState();
            }
        }

        return null;
    }

    /// <summary>
    /// Adds up damage modifiers from every character TargetHelper collects in this room for the
    /// attacker's team, plus those from active attachments on that team's side. A null attacker
    /// gives 0.
    /// </summary>
    public int GetRoomStateModifiedDamage(CharacterState attacker, Damage.Type damageType, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        var result = 0;

        if (attacker != null)
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = attacker.GetTeamType();
            collectTargetsData.roomIndex = GetRoomIndex();

            // TargetHelper fills the pooled list through ref, and the list is returned when the
            // using block ends.
            using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
            {
                TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref charactersInRoom);

                // Still add attacker even if may be previewing a move
                if (!charactersInRoom.Contains(attacker) && attacker.PreviewMode && attacker.GetPreviewBumpAmount() != 0)
                {
                    // The preview bump is added to the current room index; for example, an
                    // attacker in room 1 with a bump of +1 counts for room 2. A bump of 0 was
                    // excluded above.
                    if (attacker.GetCurrentRoomIndex() + attacker.GetPreviewBumpAmount() == collectTargetsData.roomIndex)
                    {
                        charactersInRoom.Add(attacker);
                    }
                }

                foreach (var character in charactersInRoom)
                {
                    foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateDamageModifier>())
                    {
                        result += roomModifier.GetModifiedAttackDamage(damageType, attacker, requestingForCharacterStats, coreGameManagers);
                    }
                }

                // Each attachment modifier is added once, however many characters are present.
                foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateDamageModifier>(attacker.GetTeamType()))
                {
                    result += roomModifier.GetModifiedAttackDamage(damageType, attacker, requestingForCharacterStats, coreGameManagers);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the per-stack modification times the buff stack count, for example +2 per stack with
    /// 3 stacks gives 6. Returns 0 without the buff status.
    /// </summary>
    public int GetRoomStateModifiedBuff(CharacterState characterState)
    {
        var result = 0;

        if (characterState != null && characterState.HasStatusEffect("buff"))
        {
            var numBuffStatacs = characterState.GetStatusEffectStacks("buff");
            result = GetRoomStateStatusEffectModification("buff", characterState) * numBuffStatacs;
        }

        return result;
    }

    /// <summary>
    /// Adds magic power modifiers from characters of the given team, untouchable ones included, and
    /// from attachments on either side. Only the attachment values are multiplied by the relic
    /// magic power multiplier; for example, a character modifier of 2 and an attachment modifier of
    /// 3 with a multiplier of 2 give 8.
    /// </summary>
    public int GetRoomStateModifiedMagicPower(Team.Type teamType, ICoreGameManagers coreGameManagers)
    {
        var result = 0;

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = teamType;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateDamageModifier>())
                {
                    result += roomModifier.GetModifiedMagicPowerDamage(coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateDamageModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                result += roomModifier.GetModifiedMagicPowerDamage(coreGameManagers) * coreGameManagers.GetRelicManager().GetRelicMagicPowerMultiplier();
            }

            return result;
        }
    }

    /// <summary>
    /// Returns 0 in preview mode. Otherwise it adds hand size modifiers from monster-team
    /// characters, untouchable ones included, and from attachments on either side. The manager
    /// parameters are not read; target collection uses the managers cached in Setup.
    /// </summary>
    public int GetRoomStateModifiedHandSize(HeroManager heroManager, MonsterManager monsterManager, RoomManager roomManager)
    {
        var result = 0;

        if (saveManager.PreviewMode)
        {
            return result;
        }

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateHandSizeModifier>())
                {
                    result += roomModifier.GetModifiedHandSize();
                }
            }

            // The untyped enumeration is filtered with a pattern match here, which selects the
            // same modifiers the generic overload would.
            foreach (var iRoomStateModifier in GetRoomStateModifiersFromTrainRoomAttachments(Team.Type.Heroes | Team.Type.Monsters))
            {
                if (iRoomStateModifier is IRoomStateHandSizeModifier roomModifier)
                {
                    result += roomModifier.GetModifiedHandSize();
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Same scheme as GetRoomStateModifiedHandSize, for energy: 0 in preview mode, otherwise the
    /// sum from monster-team characters and from attachments on either side.
    /// </summary>
    public int GetRoomStateModifiedEnergy(HeroManager heroManager, MonsterManager monsterManager, RoomManager roomManager)
    {
        var result = 0;

        if (saveManager.PreviewMode)
        {
            return result;
        }

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateEnergyModifier>())
                {
                    result += roomModifier.GetModifiedEnergy();
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateEnergyModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                result += roomModifier.GetModifiedEnergy();
            }

            return result;
        }
    }

    /// <summary>
    /// Returns 0 in preview mode or when the card or the relic manager is null. Otherwise it
    /// returns the sum of cost deltas from monster-team characters and from attachments on either
    /// side.
    /// </summary>
    public int GetRoomStateModifiedCost(CardState cardState, CardStatistics cardStatistics, RelicManager relicManager)
    {
        var result = 0;

        if (saveManager.PreviewMode)
        {
            return result;
        }

        if (cardState != null && relicManager != null)
        {
            using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
            {
                ResetToCollectTargetsLists(TargetMode.Room);
                collectTargetsData.targetTeamType = Team.Type.Monsters;
                collectTargetsData.roomIndex = GetRoomIndex();
                collectTargetsData.includeUntouchable = true;
                TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

                foreach (var character in charactersInRoom)
                {
                    foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateCostModifier>())
                    {
                        result += roomModifier.GetModifiedCost(cardState, cardStatistics, relicManager);
                    }
                }

                foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateCostModifier>(Team.Type.Heroes | Team.Type.Monsters))
                {
                    result += roomModifier.GetModifiedCost(cardState, cardStatistics, relicManager);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Applies only to spell cards whose cost consumes the remaining energy, and only during an
    /// active battle; otherwise it returns 0. The result adds up GetModifiedCardPlayedCost from
    /// monster-team characters and attachments.
    /// </summary>
    public int GetRoomStateCardPlayedCostStatModifier(CardState cardState, CardStatistics cardStatistics)
    {
        if (cardState == null || cardState.GetCardType() != CardType.Spell || !cardState.IsConsumeRemainingEnergyCostType())
        {
            return 0;
        }

        if (!cardStatistics.GetIsInActiveBattle())
        {
            return 0;
        }

        var result = 0;
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateCostModifier>())
                {
                    result += roomModifier.GetModifiedCardPlayedCost(cardState, cardStatistics);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateCostModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                result += roomModifier.GetModifiedCardPlayedCost(cardState, cardStatistics);
            }

            return result;
        }
    }

    /// <summary>
    /// Combines every moon phase override mask with bitwise OR, so a phase set by several modifiers
    /// counts once; for example, masks 0b01 and 0b11 give 0b11.
    /// </summary>
    public void GetRoomStateModifiedMoonPhase(out int additionalPhaseMask)
    {
        additionalPhaseMask = 0;
        
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateMoonPhaseOverrideModifier>())
                {
                    additionalPhaseMask |= roomModifier.AdditionalPhaseMask;
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateMoonPhaseOverrideModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                additionalPhaseMask |= roomModifier.AdditionalPhaseMask;
            }
        }
    }

    /// <summary>
    /// Same per-stack scheme as GetRoomStateModifiedBuff, applied to regen; the manager parameters
    /// are not read.
    /// </summary>
    public int GetRoomStateModifiedRegen(CharacterState characterState, HeroManager heroManager, MonsterManager monsterManager, RoomManager roomManager, RelicManager relicManager)
    {
        var result = 0;

        if (characterState != null && characterState.HasStatusEffect("regen"))
        {
            var numStatacks = characterState.GetStatusEffectStacks("regen");
            result = GetRoomStateStatusEffectModification("regen", characterState) * numStatacks;
        }

        return result;
    }

    /// <summary>
    /// Same per-stack scheme, applied to valor: the modification times the valor stack count.
    /// </summary>
    public int GetRoomStateModifiedValorBonusPerStack(CharacterState characterState)
    {
        var result = 0;

        if (characterState != null && characterState.HasStatusEffect("valor"))
        {
            var numValorStacks = characterState.GetStatusEffectStacks("valor");
            result = GetRoomStateStatusEffectModification("valor", characterState) * numValorStacks;
        }

        return result;
    }

    /// <summary>
    /// Adds up the extra stacks for the given character and status from monster-team characters and
    /// from attachments on either side. coreGameManagers is passed to the modifiers, while target
    /// collection uses the managers cached in Setup.
    /// </summary>
    public int GetRoomStateModifiedStatusEffectCount(CharacterState characterState, string statusId, ICoreGameManagers coreGameManagers)
    {
        var result = 0;

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateStatusEffectStackModifier>())
                {
                    result += roomModifier.GetAdditionalStatusEffectStacks(characterState, statusId, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateStatusEffectStackModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                result += roomModifier.GetAdditionalStatusEffectStacks(characterState, statusId, coreGameManagers);
            }

            return result;
        }
    }

    /// <summary>
    /// Adds up trigger count changes from characters of the character's own team in this room. It
    /// then adds modifiers from the attachments of the character's current room on that team's
    /// side, and that room need not be this one.
    /// </summary>
    public int GetRoomStateTriggerCountModification(CharacterTriggerData.Trigger trigger, CharacterState characterState)
    {
        var result = 0;

        if (characterState != null)
        {
            using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
            {
                ResetToCollectTargetsLists(TargetMode.Room);
                collectTargetsData.targetTeamType = characterState.GetTeamType();
                collectTargetsData.roomIndex = GetRoomIndex();
                collectTargetsData.includeUntouchable = true;
                TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

                foreach (var character in charactersInRoom)
                {
                    foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateTriggerCountModifier>())
                    {
                        result += roomModifier.GetTriggerCountModification(trigger);
                    }
                }

                var room = characterState.GetCurrentRoom();
                if (room != null)
                {
                    foreach (var roomModifier in room.GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateTriggerCountModifier>(characterState.GetTeamType()))
                    {
                        result += roomModifier.GetTriggerCountModification(trigger);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// The per-stack modification used by the buff, regen and valor helpers. Character modifiers
    /// come from this room's characters of the character's team; attachment modifiers come from the
    /// character's current room.
    /// </summary>
    public int GetRoomStateStatusEffectModification(string statusId, CharacterState characterState)
    {
        var result = 0;

        if (characterState != null)
        {
            using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
            {
                ResetToCollectTargetsLists(TargetMode.Room);
                collectTargetsData.targetTeamType = characterState.GetTeamType();
                collectTargetsData.roomIndex = GetRoomIndex();
                collectTargetsData.includeUntouchable = true;
                TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

                foreach (var character in charactersInRoom)
                {
                    foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateStatusEffectModifier>())
                    {
                        result += roomModifier.GetStatusEffectModifier(statusId);
                    }
                }

                var room = characterState.GetCurrentRoom();
                if (room != null)
                {
                    foreach (var roomModifier in room.GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateStatusEffectModifier>(characterState.GetTeamType()))
                    {
                        result += roomModifier.GetStatusEffectModifier(statusId);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Starts from cost and adds each modifier's delta, so cost 3 with modifiers of +1 and -2 gives
    /// 2. Only monsters and monster-side attachments are consulted. In preview mode the result is
    /// 0, not the unchanged cost.
    /// </summary>
    public int GetRoomStateModifiedEmberForCostStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers)
    {
        if (saveManager.PreviewMode)
        {
            return 0;
        }

        var modifiedCost = cost;

        using (GenericPools.GetList<CharacterState>(out var monsterCharactersInRoom))
        {
            AddCharactersToList(monsterCharactersInRoom, Team.Type.Monsters);
            foreach (var character in monsterCharactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateEmberForCostStatModifier>())
                {
                    modifiedCost += roomModifier.GetModifiedStat(cost, cardState, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateEmberForCostStatModifier>(Team.Type.Monsters))
            {
                modifiedCost += roomModifier.GetModifiedStat(cost, cardState, coreGameManagers);
            }

            return modifiedCost;
        }
    }

    /// <summary>
    /// Same scheme as GetRoomStateModifiedEmberForCostStat, for forge points, including the 0
    /// returned in preview mode.
    /// </summary>
    public int GetRoomStateModifiedForgePointsForCostStat(int cost, CardState cardState, ICoreGameManagers coreGameManagers)
    {
        if (saveManager.PreviewMode)
        {
            return 0;
        }

        var modifiedCost = cost;

        using (GenericPools.GetList<CharacterState>(out var monsterCharactersInRoom))
        {
            AddCharactersToList(monsterCharactersInRoom, Team.Type.Monsters);
            foreach (var character in monsterCharactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateForgePointsForCostStatModifier>())
                {
                    modifiedCost += roomModifier.GetModifiedStat(cost, cardState, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateForgePointsForCostStatModifier>(Team.Type.Monsters))
            {
                modifiedCost += roomModifier.GetModifiedStat(cost, cardState, coreGameManagers);
            }

            return modifiedCost;
        }
    }

    /// <summary>
    /// Notifies each status-applied modifier of monster-team characters and of attachments on
    /// either side. Nothing is returned, so any effect happens inside the modifiers or through
    /// addStatusEffectParams.
    /// </summary>
    public void OnStatusEffectAppliedModification(CharacterState characterState, string statusId, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
    {
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateOnStatusEffectAppliedModifier>())
                {
                    roomModifier.OnStatusEffectAppliedModification(characterState, statusId, addStatusEffectParams, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateOnStatusEffectAppliedModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                roomModifier.OnStatusEffectAppliedModification(characterState, statusId, addStatusEffectParams, coreGameManagers);
            }
        }
    }

    /// <summary>
    /// Coroutine that runs each trigger modifier in turn and waits for it, first from characters of
    /// both teams, then from attachments.
    /// </summary>
    public IEnumerator OnCharacterTriggerModification(CharacterTriggerData.Trigger trigger, CharacterState affectedCharacter, CharacterState.FireTriggersData fireTriggersData, ICoreGameManagers coreGameManagers)
    {
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            ResetToCollectTargetsLists(TargetMode.Room);
            collectTargetsData.targetTeamType = Team.Type.Heroes | Team.Type.Monsters;
            collectTargetsData.roomIndex = GetRoomIndex();
            collectTargetsData.includeUntouchable = true;
            TargetHelper.CollectTargets(collectTargetsData, cachedCoreGameManagers, ref charactersInRoom);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateOnCharacterTriggerModifier>())
                {
                    yield return roomModifier.ApplyCharacterTriggerModification(trigger, affectedCharacter, fireTriggersData, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateOnCharacterTriggerModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                yield return roomModifier.ApplyCharacterTriggerModification(trigger, affectedCharacter, fireTriggersData, coreGameManagers);
            }
        }
    }

    private List<CharacterState> updateRoomSelectedRoomStateModifiersChars = new List<CharacterState>();

    /// <summary>
    /// Tells selection-aware modifiers that the room was selected or deselected; nothing happens in
    /// preview mode. It builds its character list in a field rather than a pooled list.
    /// </summary>
    public void UpdateRoomSelectedRoomStateModifiers(bool selected, ICoreGameManagers coreGameManagers)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        updateRoomSelectedRoomStateModifiersChars.Clear();
        AddCharactersToList(updateRoomSelectedRoomStateModifiersChars, Team.Type.Heroes | Team.Type.Monsters);

        foreach (var character in updateRoomSelectedRoomStateModifiersChars)
        {
            foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateRoomSelectedModifier>())
            {
                roomModifier.RoomSelectionChanged(selected, coreGameManagers);
            }
        }

        foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateRoomSelectedModifier>(Team.Type.Heroes | Team.Type.Monsters))
        {
            roomModifier.RoomSelectionChanged(selected, coreGameManagers);
        }
    }

    /// <summary>
    /// Sends one card event to every card manager modifier of the room's characters and
    /// attachments. roomIndex and dropLocation are only passed on for PrePlayed and Played. Nothing
    /// happens in preview mode.
    /// </summary>
    public void UpdateCardManagerRoomStateModifiers(CardState cardState, ICoreGameManagers coreGameManagers, IRoomStateCardManagerModifier.CardAction cardAction, int roomIndex = 0, SpawnPoint dropLocation = null)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateCardManagerModifier>())
                {
                    switch (cardAction)
                    {
                        case IRoomStateCardManagerModifier.CardAction.Drawn:
                            roomModifier.CardDrawn(cardState, coreGameManagers);
                            break;
                        case IRoomStateCardManagerModifier.CardAction.PrePlayed:
                            roomModifier.PreCardPlayed(cardState, roomIndex, dropLocation, coreGameManagers);
                            break;
                        case IRoomStateCardManagerModifier.CardAction.Played:
                            roomModifier.CardPlayed(cardState, roomIndex, dropLocation, coreGameManagers);
                            break;
                        case IRoomStateCardManagerModifier.CardAction.Discarded:
                            roomModifier.CardDiscarded(cardState, coreGameManagers);
                            break;
                        case IRoomStateCardManagerModifier.CardAction.Updated:
                            roomModifier.CardUpdated(cardState, coreGameManagers);
                            break;
                    }
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateCardManagerModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                switch (cardAction)
                {
                    case IRoomStateCardManagerModifier.CardAction.Drawn:
                        roomModifier.CardDrawn(cardState, coreGameManagers);
                        break;
                    case IRoomStateCardManagerModifier.CardAction.PrePlayed:
                        roomModifier.PreCardPlayed(cardState, roomIndex, dropLocation, coreGameManagers);
                        break;
                    case IRoomStateCardManagerModifier.CardAction.Played:
                        roomModifier.CardPlayed(cardState, roomIndex, dropLocation, coreGameManagers);
                        break;
                    case IRoomStateCardManagerModifier.CardAction.Discarded:
                        roomModifier.CardDiscarded(cardState, coreGameManagers);
                        break;
                    case IRoomStateCardManagerModifier.CardAction.Updated:
                        roomModifier.CardUpdated(cardState, coreGameManagers);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Runs pre-combat modifiers from characters, then from attachments, one at a time. Modifiers
    /// flagged DisallowedInDeploymentPhase are skipped while the combat manager is in its placement
    /// phase, and they run when there is no combat manager.
    /// </summary>
    public IEnumerator ApplyPreCombatRoomStateModifiers(ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStatePreCombatModifier>())
                {
                    if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                    {
                        continue;
                    }

                    yield return roomModifier.PreCombat(this, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStatePreCombatModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                yield return roomModifier.PreCombat(this, coreGameManagers);
            }
        }
    }

    /// <summary>
    /// Same order and deployment-phase rule as ApplyPreCombatRoomStateModifiers, for post-combat
    /// modifiers.
    /// </summary>
    public IEnumerator ApplyPostCombatRoomStateModifiers(ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStatePostCombatModifier>())
                {
                    if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                    {
                        continue;
                    }

                    yield return roomModifier.PostCombat(this, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStatePostCombatModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                yield return roomModifier.PostCombat(this, coreGameManagers);
            }
        }
    }

    /// <summary>
    /// Same order and deployment-phase rule, for modifiers that react to a possible change in unit
    /// order.
    /// </summary>
    public IEnumerator ApplyUnitOrderPossiblyChangedStateModifiers(ICoreGameManagers coreGameManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();

        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Heroes | Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStateUnitOrderPossiblyChangedModifier>())
                {
                    if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                    {
                        continue;
                    }

                    yield return roomModifier.OnUnitOrderPossiblyChanged(this, coreGameManagers);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStateUnitOrderPossiblyChangedModifier>(Team.Type.Heroes | Team.Type.Monsters))
            {
                if (roomModifier.DisallowedInDeploymentPhase && combatManager != null && combatManager.IsPlacementPhase)
                {
                    continue;
                }

                yield return roomModifier.OnUnitOrderPossiblyChanged(this, coreGameManagers);
            }
        }
    }

    /// <summary>
    /// Passes damage through each pyre stats modifier of monsters and then of monster-side
    /// attachments, each receiving the previous result. The order of modifiers can therefore change
    /// the outcome: doubling then adding 1 turns 5 into 11, while adding 1 then doubling gives 12.
    /// </summary>
    public int ApplyTowerDamageDealtRoomModifierEffects(int damage, ICoreGameManagers coreGameManagers)
    {
        using (GenericPools.GetList<CharacterState>(out var charactersInRoom))
        {
            AddCharactersToList(charactersInRoom, Team.Type.Monsters);

            foreach (var character in charactersInRoom)
            {
                foreach (var roomModifier in character.GetRoomStateModifiers<IRoomStatePyreStatsModifier>())
                {
                    damage = roomModifier.ApplyModifiedDamageDealt(damage);
                }
            }

            foreach (var roomModifier in GetRoomStateModifiersFromTrainRoomAttachments<IRoomStatePyreStatsModifier>(Team.Type.Monsters))
            {
                damage = roomModifier.ApplyModifiedDamageDealt(damage);
            }

            return damage;
        }
    }

    /// <summary>
    /// Adds the characters the group reports, boss points included, that are not destroyed and are
    /// in the same room, skipping any already in the list.
    /// </summary>
    void AddCharactersToListFromGroup(List<CharacterState> characters, SpawnPointGroup group)
    {
        foreach (var character in group.GetCharacters(true))
        {
            if (!character.IsDestroyed && character.InSameRoom())
            {
                if (!characters.Contains(character))
                {
                    characters.Add(character);
                }
            }
        }
    }

    /// <summary>
    /// Unlike AddCharactersToListFromGroup, this does no duplicate check and no destroyed check.
    /// </summary>
    void AddCharactersWithStatusToListFromGroup(List<CharacterState> characters, SpawnPointGroup group, string statusId)
    {
        foreach (var character in group.GetCharacters(true))
        {
            if (character.HasStatusEffect(statusId) && character.InSameRoom())
            {
                characters.Add(character);
            }
        }
    }

    public Vector3 GetLastActivePlacementPreviewPosition()
    {
        return lastActivePlacementPreviewPosition;
    }

    /// <summary>
    /// Lays out the monster placement previews. All instances are hidden first. If previews are
    /// visible, nothing more is shown for a pyre room, a disabled room, a summon-blocked room or a
    /// room that would reach capacity. Otherwise one unselected instance per monster position is
    /// ensured, the slot at placementPreviewsCharacterIndexVisible uses the selected instance
    /// instead, and slots are shown up to one past the current monster count unless an exclusive
    /// index is set.
    /// </summary>
    public void SetSpawnPlacementPreviewsVisible(bool setVisible, int characterSize = -1, bool ignoreCapacity = false)
    {
        // A size of -1 means keep the stored size; when that stored size is -1 or 0, the previews
        // become invisible.
        characterSize = characterSize == -1 ? this.placementPreviewsCharacterSize : characterSize;
        placementPreviewsVisible = setVisible && characterSize > 0;

        foreach (var preview in placementPreviewsUnselected)
        {
            preview.SetActive(false);
        }

        placementPreviewSelected?.SetActive(false);

        if (placementPreviewsVisible)
        {
            if (GetIsPyreRoom())
            {
                return;
            }

            if (!IsRoomEnabled())
            {
                return;
            }

            if (IsRoomSummonBlocked(cachedCoreGameManagers.GetRelicManager()))
            {
                return;
            }

            if (!ignoreCapacity && WillBeAtCapacity(Team.Type.Monsters, Mathf.Max(characterSize, 0)))
            {
                return;
            }

            var positions = monsterSpawnPointGroup.GetPositions();
            // Instances are only ever added, so the list never holds fewer entries than there are
            // positions.
            while (placementPreviewsUnselected.Count < positions.Count)
            {
                var prefab = Instantiate(placementPreviewUnselectedPrefab, transform);
                placementPreviewsUnselected.Add(prefab);

            }

            for (int i = 0; i < positions.Count; i++)
            {
                var pos = positions[i];
                var preview = placementPreviewsUnselected[i];

                if (placementPreviewsCharacterIndexVisible == i)
                {
                    preview.SetActive(false);

                    if (placementPreviewSelected == null)
                    {
                        placementPreviewSelected = Instantiate(placementPreviewSelectedPrefab, transform);
                    }

                    preview = placementPreviewSelected;
                }

                // Shows slots 0 up to the monster count; for example, with two monsters, slots 0,
                // 1 and 2 appear, including the next free slot.
                var showSpawnIndex = i <= monsterSpawnPointGroup.GetCharacters(true).Count;

                // An exclusive index overrides that rule and shows only that one slot.
                if (placementPreviewsShowSpawnIndexExclusively != -1)
                {
                    showSpawnIndex = placementPreviewsShowSpawnIndexExclusively == i;
                }

                preview.SetActive(showSpawnIndex);

                preview.transform.localPosition = pos;

                if (placementPreviewsCharacterIndexVisible == i)
                {
                    // Only the selected slot records its world position, for
                    // GetLastActivePlacementPreviewPosition.
                    lastActivePlacementPreviewPosition = preview.transform.position;
                }
            }
        }
    }

    public bool GetSpawnPlacementPreviewsVisible()
    {
        return placementPreviewsVisible;
    }

    /// <summary>
    /// Returns 0 whenever no slot is selected, even if a size is stored.
    /// </summary>
    public int GetPlacementPreviewsCharacterSize()
    {
        if (placementPreviewsCharacterIndexVisible == -1)
        {
            return 0;
        }

        return placementPreviewsCharacterSize;
    }

    /// <summary>
    /// Records the chosen slot and size, or clears both, then re-runs the layout with the current
    /// visibility. Clearing leaves a size of 0, so hiding the character preview also hides every
    /// placement preview: the index becomes -1, GetPlacementPreviewsCharacterSize returns 0, and
    /// SetSpawnPlacementPreviewsVisible treats 0 as nothing to show.
    /// </summary>
    public void SetSpawnPlacementPreviewsCharacterVisible(bool setCharacterVisible, int setCharacterIndex = -1, int characterSize = -1, bool ignoreCapacity = false)
    {
        characterSize = characterSize == -1 ? GetPlacementPreviewsCharacterSize() : characterSize;
        placementPreviewsCharacterIndexVisible = setCharacterVisible ? setCharacterIndex : -1;
        placementPreviewsCharacterSize = setCharacterVisible ? characterSize : -1;
        SetSpawnPlacementPreviewsVisible(GetSpawnPlacementPreviewsVisible(), GetPlacementPreviewsCharacterSize(), ignoreCapacity);
        roomUI.OnSpawnPointChanged();
    }

    public void ResetSpawnPlacementPreviewsExclusiveVisibleIndex()
    {
        placementPreviewsShowSpawnIndexExclusively = -1;
    }

    public void SetSpawnPlacementPreviewsExclusiveVisibleIndex(int setIndex)
    {
        placementPreviewsShowSpawnIndexExclusively = setIndex;
    }

    /// <summary>
    /// Scales each light from its stored full intensity. The scale tween calls it on every update,
    /// and AttachToAnchor calls it once.
    /// </summary>
    private void UpdateRoomEffectsScale(float scale)
    {
        // Room Light
        for (int i = 0; i < roomLights.Length; i++)
        {
            roomLights[i].intensity = scale * _roomLightIntensity[i];
        }
    }
    /// <summary>
    /// Checks only the groups whose flags are set in team.
    /// </summary>
    public bool ContainsSpawnPoint(SpawnPoint spawnPoint, Team.Type team = Team.Type.None)
    {
        if (team.HasFlag(Team.Type.Heroes) && IsHeroPoint(spawnPoint))
        {
            return true;
        }

        if (team.HasFlag(Team.Type.Monsters) && IsMonsterPoint(spawnPoint))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shifts monster occupants around the point only for spawns that target a selected slot, and
    /// only when the point belongs to this room's monster group.
    /// </summary>
    public void ShiftSpawnPointsAfterMonsterSpawn(SpawnMode spawnMode, SpawnPoint spawningCharacterPoint)
    {
        if (!monsterSpawnPointGroup.Contains(spawningCharacterPoint))
        {
            return;
        }

        if (spawnMode != SpawnMode.SelectedSlot)
        {
            return;
        }

        monsterSpawnPointGroup.ShiftPointOccupants(spawningCharacterPoint);
    }

    /// <summary>
    /// Moves a character from one slot index to another inside one group; the assert requires
    /// exactly Heroes or Monsters.
    /// </summary>
    public void RearrangeCharacter(Team.Type team, int charToMoveIndex, int goalIndex)
    {
        Log.Assert(team == Team.Type.Heroes || team == Team.Type.Monsters, LogGroups.Gameplay, "");

        var group = team == Team.Type.Heroes ? heroSpawnPointGroup : monsterSpawnPointGroup;
        group.RearrangeCharacter(charToMoveIndex, goalIndex);
    }

    /// <summary>
    /// Skipped entirely in preview mode; otherwise it recomputes positions for each flagged team.
    /// </summary>
    public void UpdateSpawnPointPositions(Team.Type team = Team.Type.Heroes | Team.Type.Monsters, int numCharsForRoom = -1, bool shouldUseSpawnColliders = false, bool resetPositions = true)
    {
        if (PreviewMode)
        {
            return;
        }
        if (team.HasFlag(Team.Type.Heroes))
        {
            InnerUpdateSpawnPointPositions(heroSpawnPointGroup, Team.Type.Heroes, numCharsForRoom, shouldUseSpawnColliders, resetPositions);
        }

        if (team.HasFlag(Team.Type.Monsters))
        {
            InnerUpdateSpawnPointPositions(monsterSpawnPointGroup, Team.Type.Monsters, numCharsForRoom, shouldUseSpawnColliders, resetPositions);
        }
    }

    /// <summary>
    /// A numCharsForRoom of -1 means the group's own count without boss points. Positions for
    /// either team are computed with the monster group's capacity and monster count. When
    /// resetPositions is set, ShiftSpawnPoints compacts the group afterwards, and for heroes the
    /// boss point UIs are refreshed.
    /// </summary>
    void InnerUpdateSpawnPointPositions(SpawnPointGroup group, Team.Type team, int numCharsForRoom = -1, bool shouldUseSpawnColliders = false, bool resetPositions = true, bool roomAttachmentPositions = false)
    {
        if (numCharsForRoom == -1)
        {
            numCharsForRoom = group.GetCharacters(false).Count;
        }

        // During a pending monster spawn with colliders, the preview layout replaces the normal
        // update, without shifting characters and without the reset step.
        if (team == Team.Type.Monsters && spawningToCharacterPoint != null && shouldUseSpawnColliders && !roomAttachmentPositions)
        {
            PreviewCharacterSpawn(spawningToCharacterPoint, teleportingFromCharacterPoint, animationTimingData);
            return;
        }

        var roomCapacity = monsterSpawnPointGroup.GetRoomCapacity();
        var numMonsters = monsterSpawnPointGroup.GetCharacters(false).Count;

        group.UpdateSpawnPointPositions(numCharsForRoom, numMonsters, roomCapacity, team, shouldUseSpawnColliders);
        if (resetPositions)
        {
            ShiftSpawnPoints(team);
        }

        if (team == Team.Type.Heroes)
        {
            UpdateBossSpawnPoints();
        }
    }

    /// <summary>
    /// Boss point UIs are visible only while a character occupies the point.
    /// </summary>
    void UpdateBossSpawnPoints()
    {
        for (int i = 0; i < _bossAnchors.Length; i++)
        {
            var bossSpawnPoint = _bossAnchors[i].SpawnPoint;
            bossSpawnPoint.GetSpawnPointUI().gameObject.SetActive(bossSpawnPoint.GetCharacterState() != null);
        }
    }

    /// <summary>
    /// Stores the pending spawn and lays out the preview at once with shift true, which also moves
    /// existing monsters to their predicted slots.
    /// </summary>
    public void SetPreviewCharacterSpawningPoint(SpawnPoint spawningToCharacterPoint, SpawnPoint teleportingFromCharacterPoint, BalanceData.AnimationTimingData animationTimingData)
    {
        this.spawningToCharacterPoint = spawningToCharacterPoint;
        this.teleportingFromCharacterPoint = teleportingFromCharacterPoint;
        this.animationTimingData = animationTimingData;

        PreviewCharacterSpawn(this.spawningToCharacterPoint, this.teleportingFromCharacterPoint, this.animationTimingData, true);
    }

    /// <summary>
    /// Stores the attachment spawn point and lays out a preview without moving characters; the
    /// layout only happens when the point belongs to the monster group.
    /// </summary>
    public void SetPreviewTrainRoomAttachmentSpawningPoint(SpawnPoint spawnPoint, BalanceData.AnimationTimingData animationTimingData)
    {
        spawningTrainRoomAttachmentPoint = spawnPoint;
        this.animationTimingData = animationTimingData;

        PreviewCharacterSpawn(spawningTrainRoomAttachmentPoint, null, this.animationTimingData);
    }

    /// <summary>
    /// Clears the stored points; nothing is laid out again here.
    /// </summary>
    public void UnsetPreviewCharacterSpawningPoint()
    {
        spawningToCharacterPoint = null;
        teleportingFromCharacterPoint = null;
    }

    public void UnsetPreviewTrainRoomAttachmentSpawningPoint()
    {
        spawningTrainRoomAttachmentPoint = null;
    }

    public bool HasSpawningCharacterPoint()
    {
        return spawningToCharacterPoint != null;
    }

    /// <summary>
    /// Lays out spawn points as if one more monster were present, using colliders for monsters, and
    /// lays out the hero points to match. With shift, it then moves each existing monster to where
    /// it will stand after the spawn. Nothing happens without timing data or when the destination
    /// is not a monster point of this room.
    /// </summary>
    void PreviewCharacterSpawn(SpawnPoint spawningToCharacterPoint, SpawnPoint teleportingFromCharacterPoint, BalanceData.AnimationTimingData animationTiming, bool shift = false)
    {
        if (animationTiming == null)
        {
            return;
        }

        if (!monsterSpawnPointGroup.Contains(spawningToCharacterPoint))
        {
            return;
        }

        using (GenericPools.GetList<CharacterState>(out var monsterCharacters))
        {
            AddCharactersToList(monsterCharacters, Team.Type.Monsters);

            var roomCapacity = monsterSpawnPointGroup.GetRoomCapacity();
            var maxSpawnPoints = monsterSpawnPointGroup.IsAtMaxSpawnPoints();

            // Both the character count and the monster count get +1 for the incoming unit; for
            // example, with three monsters the group is laid out for four.
            monsterSpawnPointGroup.UpdateSpawnPointPositions(monsterCharacters.Count + 1, monsterCharacters.Count + 1, roomCapacity, Team.Type.Monsters, true);

            var numHeroes = heroSpawnPointGroup.GetCharacters(false).Count;
            heroSpawnPointGroup.UpdateSpawnPointPositions(numHeroes, monsterCharacters.Count + 1, roomCapacity, Team.Type.Heroes, false);

            if (!shift)
            {
                return;
            }

            CharacterState.WorldMovementData movementData = new CharacterState.WorldMovementData();
            movementData.Reset(true);
            movementData.animationTime = animationTiming.characterShiftTween;

            for (int i = monsterCharacters.Count - 1; i >= 0; i--)
            {
                var monsterCharacter = monsterCharacters[i];
                var originalIndex = monsterCharacter.GetSpawnPoint().GetIndexInRoom();
                var worldPosition = GetRootPosition();

                // At max spawn points, with a teleport source in this room, the unit moves within
                // the room, and units between source and destination slide one slot toward the
                // source. For example, moving from slot 0 to slot 3 sends a unit at slot 2 to slot
                // 1, and moving from slot 3 to slot 0 sends a unit at slot 1 to slot 2. Everyone
                // else keeps their slot.
                if (maxSpawnPoints && teleportingFromCharacterPoint != null && monsterSpawnPointGroup.Contains(teleportingFromCharacterPoint))
                {
                    if (spawningToCharacterPoint.GetIndexInRoom() > teleportingFromCharacterPoint.GetIndexInRoom() && CoreUtil.INRANGE(originalIndex, teleportingFromCharacterPoint.GetIndexInRoom() + 1, spawningToCharacterPoint.GetIndexInRoom()))
                    {
                        worldPosition += monsterSpawnPointGroup.GetPositionAt(originalIndex - 1);
                    }
                    else if (spawningToCharacterPoint.GetIndexInRoom() < teleportingFromCharacterPoint.GetIndexInRoom() && CoreUtil.INRANGE(originalIndex, spawningToCharacterPoint.GetIndexInRoom(), teleportingFromCharacterPoint.GetIndexInRoom() - 1))
                    {
                        worldPosition += monsterSpawnPointGroup.GetPositionAt(originalIndex + 1);
                    }
                    else
                    {
                        worldPosition += monsterSpawnPointGroup.GetPositionAt(originalIndex);
                    }
                }
                else if (originalIndex >= spawningToCharacterPoint.GetIndexInRoom() && originalIndex + 1 < monsterSpawnPointGroup.NumSpawnPoints)
                {
                    worldPosition += monsterSpawnPointGroup.GetPositionAt(originalIndex + 1);
                }
                else
                {
                    worldPosition += monsterSpawnPointGroup.GetPositionAt(originalIndex);
                }

                movementData.position = worldPosition;
                monsterCharacter.SetWorldPosition(movementData, null, true);
            }
        }
    }

    /// <summary>
    /// Converts the local clip edge offset to world space, so room moves and rotations carry it
    /// along.
    /// </summary>
    public Vector3 GetCharClipEdgePt()
    {
        return transform.TransformPoint(0, roomCharClipEdgeY, roomCharClipEdgeZ);
    }

    /// <summary>
    /// Same height as the clip edge, but at the spawn depth.
    /// </summary>
    public Vector3 GetCharClipSpawnPt()
    {
        return transform.TransformPoint(0, roomCharClipEdgeY, roomSpawnPointZ);
    }

    /// <summary>
    /// Only RoomCenter has an anchor; any other location reports false with a zero position.
    /// </summary>
    public bool GetCastCardVfxAnchor(VfxAtLoc.Location location, out Vector3 vfxPos)
    {
        if (location == VfxAtLoc.Location.RoomCenter && castCardVfxAnchor != null)
        {
            vfxPos = castCardVfxAnchor.position;
            return true;
        }
        vfxPos = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Spawns a single pooled VFX at the room centre. Returns false in preview mode, on null input,
    /// a missing prefab, a location other than RoomCenter, a missing anchor or a failed spawn. The
    /// pool is set up before the location check, so a rejected location still prepares the pool.
    /// teamType is not read.
    /// </summary>
    public bool ShowEffectVFX(GameVFXManager vfxManager, VfxAtLoc vfxAtLoc, Team.Type teamType = Team.Type.None)
    {
        if (PreviewMode)
        {
            return false;
        }
        if (vfxManager == null || vfxAtLoc == null)
        {
            return false;
        }

        var vfxPrefab = vfxAtLoc.GetVfxPrefabSingle();
        if (vfxPrefab == null)
        {
            return false;
        }
        vfxManager.SetupVfxPool(vfxPrefab, null, 2, 2, false);

        if (vfxAtLoc.GetSpawnLocation() != VfxAtLoc.Location.RoomCenter)
        {
            Log.Warning(LogGroups.Gameplay, $"RoomState.ShowEffectVFX: Spawn location [{vfxAtLoc.GetSpawnLocation()}] specified for spawning [{vfxPrefab.name}].  Must specify the RoomCenter location.  VFX not spawned.");
            return false;
        }

        if (castCardVfxAnchor == null)
        {
            Log.Warning(LogGroups.Gameplay, "RoomState.ShowEffectVFX: Room has no castCardVfxAnchor.  [DDI] [" + vfxPrefab.name + "] was not spawned.");
            return false;
        }
        var vfxPos = GetVfxAnchor(vfxAtLoc).position;

        var vfxSpawned = vfxManager.SpawnVfx(vfxPrefab, vfxPos, true, false, true);
        if (vfxSpawned == null)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every location maps to the same anchor.
    /// </summary>
    private Transform GetVfxAnchor(VfxAtLoc vfxAtLoc)
    {
        return castCardVfxAnchor;
    }

    /// <summary>
    /// Finds the anchor whose attack phase equals the boss's current phase; the first match wins. A
    /// miss logs a warning only when expectToFind is true, and null is returned either way.
    /// </summary>
    BossAnchor GetCurrentBossAnchor(CharacterState bossCharacter, bool expectToFind = true)
    {
        var attackingPhase = bossCharacter.GetBossState().GetCurrentAttackPhase();
        for (int i = 0; i < _bossAnchors.Length; i++)
        {
            if (_bossAnchors[i].AttackPhase == attackingPhase)
            {
                return _bossAnchors[i];
            }
        }

        if (expectToFind)
        {
            Log.Warning(LogGroups.Gameplay, $"Could not find a boss anchor for the Boss Phase: {attackingPhase}");
        }

        return null;
    }

    /// <summary>
    /// Uses the shared scratch UI list, which is consumed here before any other call can refill it.
    /// </summary>
    public void DisplayHitbox(bool enabled)
    {
        this.GetAllSpawnInformation(out var spawns, out var spawnUIs);
        spawnUIs.ForEach(sp => sp.DisplayHitbox(enabled));
    }

    public void SetPreviewState(CharacterState.CombatPreviewState previewState)
    {
        heroSpawnPointGroup.SetPreviewState(previewState);
        monsterSpawnPointGroup.SetPreviewState(previewState);
    }

    /// <summary>
    /// Compacts a group toward index 0. Each pass walks the slots; wherever a slot is empty, holds
    /// a dead character that is not undying, or holds a preview-spawned character outside preview
    /// mode, it releases that character and pulls in the next slot's occupant. Passes repeat until
    /// nothing moves or 12 have run, and every in-train occupant is then snapped to its slot. For
    /// example, slots A, empty, B, C become A, B, C, empty in one pass.
    /// </summary>
    public int ShiftSpawnPoints(Team.Type team, int pivotIndex = -1)
    {
        var group = team == Team.Type.Monsters ? monsterSpawnPointGroup : heroSpawnPointGroup;

        var hasShifted = false;
        var shiftOffset = 0;
        // The slot count comes from the save manager's per-floor count. The loop stops one short
        // of it because each step reads slot i+1.
        var numPointsInGroup = saveManager.GetNumSpawnPointsPerFloor(team);

        var loopCount = 0;
        do
        {
            hasShifted = false;

            for (int i = 0; i < numPointsInGroup - 1; i++)
            {
                group.GetAtIndex(i, out var spawnPoint, out var _);
                var characterState = spawnPoint.GetCharacterState();

                // Undying keeps a character in its slot even at 0 HP, unless the character is
                // destroyed.
                var isCharacterUndying = characterState != null && !characterState.IsDestroyed
                                                                && characterState.GetStatusEffectStacks("undying") > 0;
                var hasCharacterDied = characterState != null && (characterState.IsDestroyed || characterState.IsDead || characterState.GetHP() <= 0)
                                                              && !isCharacterUndying;

                // Outside preview mode, leftovers spawned during a preview are treated like empty
                // slots and evicted.
                if (characterState == null || hasCharacterDied || (!saveManager.PreviewMode && characterState.SpawnedInPreviewMode))
                {
                    if (characterState != null)
                    {
                        // The last known point is saved before the character loses its spawn
                        // point.
                        characterState.SetLastKnownSpawnPoint();
                        characterState.SetSpawnPoint(null);
                        hasShifted = true;
                    }

                    group.GetAtIndex(i + 1, out var nextSpawnPoint, out _);
                    var nextCharacterState = nextSpawnPoint.GetCharacterState();

                    if (nextCharacterState != null)
                    {
                        nextCharacterState.SetSpawnPoint(spawnPoint);
                        nextSpawnPoint.SetCharacterState(null);
                        hasShifted = true;

                        // Pulls into slots before the pivot are counted, and the pivot moves down
                        // with each one. For example, with pivot 2 and slots A, empty, B, B lands
                        // in slot 1, the pivot becomes 1, and the method returns 1.
                        if (pivotIndex > i)
                        {
                            shiftOffset++;
                            pivotIndex--;
                        }
                    }
                }
            }

            loopCount++;
        }
        while (hasShifted && loopCount < MAX_PREVIEW_SHIFT_LOOPS);

        {
            group.GetAll(out var spawnPoints, out var _);
            foreach (var spawnPoint in spawnPoints)
            {
                // Boss points outside the train are skipped; only in-train occupants are re-seated
                // and positioned. The second argument is true only outside preview mode.
                if (spawnPoint.IsOutsideTrain) continue;
                var character = spawnPoint.GetCharacterState();
                if (character != null)
                {
                    character.SetSpawnPoint(spawnPoint, !PreviewMode, setPosition: true);
                }
            }
        }

        return shiftOffset;
    }

    public void OnCharacterRemoved(CharacterState characterState, CardManager cardManager)
    {
    }

    public void OnCharacterAdded(CharacterState characterState, CardManager cardManager)
    {
    }


    /// <summary>
    /// Real and preview attachment lists. Reads pick one by preview mode, and after each real
    /// update the preview list is rebuilt from copies of the real one.
    /// </summary>
    List<TrainRoomAttachmentState> attachments = new List<TrainRoomAttachmentState>();
    List<TrainRoomAttachmentState> previewAttachments = new List<TrainRoomAttachmentState>();

    /// <summary>
    /// Counts attachments that came from a card and were added outside preview mode; it is never
    /// decremented here.
    /// </summary>
    int numRoomAttachmentsAddedFromCard = 0;
    public int NumRoomAttachmentsAddedFromCard => numRoomAttachmentsAddedFromCard;

    /// <summary>
    /// Looks in the active list for an attachment whose hidden state matches isHidden; with the
    /// default, any visible attachment counts.
    /// </summary>
    public bool HasTrainRoomAttachment(bool isHidden = false)
    {
        var targetList = saveManager.PreviewMode ? previewAttachments : attachments;
        foreach (var attachment in targetList)
        {
            if (attachment.AttachType.IsHidden() == isHidden)
            {
                return true;
            }
        }
        return false;
    }

    public int GetTrainRoomAttachmentCount(bool isHidden)
    {
        var targetList = saveManager.PreviewMode ? previewAttachments : attachments;

        var count = 0;
        foreach (var attachment in targetList)
        {
            if (attachment.AttachType.IsHidden() == isHidden)
            {
                count++;
            }
        }

        return count;
    }

    public int GetTrainRoomAttachmentCount(TrainRoomAttachmentType attachType)
    {
        var targetList = saveManager.PreviewMode ? previewAttachments : attachments;

        var count = 0;
        foreach (var attachment in targetList)
        {
            if (attachment.AttachType == attachType)
            {
                count++;
            }
        }

        return count;
    }

    public bool HasEmbeddedTrainRoomAttachment()
    {
        return GetTrainRoomAttachmentCount(TrainRoomAttachmentType.Primary_Embedded) > 0;
    }

    /// <summary>
    /// Appends matches to resultsOut, then sorts the whole list by attachment type, including
    /// entries the caller already put there. The return value reflects the whole list, not just the
    /// new matches.
    /// </summary>
    public bool TryGetTrainRoomAttachments(IReadOnlyList<TrainRoomAttachmentState> attachmentStates, bool isHidden, List<TrainRoomAttachmentState> resultsOut)
    {
        foreach (var state in attachmentStates)
        {
            if (state.AttachType.IsHidden() == isHidden)
            {
                resultsOut.Add(state);
            }
        }

        resultsOut.Sort((a, b) => a.AttachType.CompareTo(b.AttachType));
        return resultsOut.Count > 0;
    }

    /// <summary>
    /// Searches the list for the current mode; result is null when no attachment has that type.
    /// </summary>
    public bool TryGetFirstTrainRoomAttachment(out TrainRoomAttachmentState result, TrainRoomAttachmentType attachType)
    {
        return TryGetFirstTrainRoomAttachment(saveManager.PreviewMode ? previewAttachments : attachments, attachType, out result);
    }

    public bool TryGetFirstTrainRoomAttachment(IReadOnlyList<TrainRoomAttachmentState> attachmentStates, TrainRoomAttachmentType attachType, out TrainRoomAttachmentState result)
    {
        foreach (var state in attachmentStates)
        {
            if (state.AttachType == attachType)
            {
                result = state;
                return true;
            }
        }

        result = null;
        return false;
    }

    public bool TryFindTrainRoomAttachment(string guid, out TrainRoomAttachmentState result)
    {
        return TryFindTrainRoomAttachment(saveManager.PreviewMode ? previewAttachments : attachments, guid, out result);
    }

    public bool TryFindTrainRoomAttachment(IReadOnlyList<TrainRoomAttachmentState> attachmentStates, string guid, out TrainRoomAttachmentState result)
    {
        foreach (var state in attachmentStates)
        {
            if (state.Guid == guid)
            {
                result = state;
                return true;
            }
        }

        result = null;
        return false;
    }

    public IEnumerator AddTrainRoomAttachment(string guid, CardState cardState, CardUpgradeData upgradeData, AdditionalTooltipData[] additionalTooltipDatas, Team.Type trainSide, TrainRoomAttachmentType attachType, ICoreGameManagers coreGameManagers, bool skipTargeting = false, bool ignoreBosses = false)
    {
        yield return AddTrainRoomAttachment(guid, cardState, new List<CardUpgradeData> { upgradeData }, additionalTooltipDatas, trainSide, attachType, coreGameManagers, skipTargeting, ignoreBosses);
    }

    /// <summary>
    /// Coroutine that adds one attachment and applies its effects. A visible attachment needs the
    /// room to be selected unless targeting is skipped. A primary or primary-embedded attachment is
    /// refused while an embedded one exists, replaces an existing primary, and becomes embedded
    /// when a relic says so. The new state goes into the list for the current mode, character
    /// effects are reconciled, VFX and selection modifiers are updated, and capacity and corruption
    /// modifiers are applied.
    /// </summary>
    public IEnumerator AddTrainRoomAttachment(string guid, CardState cardState, IEnumerable<CardUpgradeData> upgradeDatas, AdditionalTooltipData[] additionalTooltipDatas, Team.Type trainSide, TrainRoomAttachmentType attachType, ICoreGameManagers coreGameManagers, bool skipTargeting = false, bool ignoreBosses = false)
    {
        if (!skipTargeting && !selected && !attachType.IsHidden())
        {
            yield break;
        }

        if (attachType.IsPrimary() || attachType.IsPrimaryEmbedded())
        {
            var hasEmbeddedTrainRoomAttachment = TryGetFirstTrainRoomAttachment(out _, TrainRoomAttachmentType.Primary_Embedded);
            if (hasEmbeddedTrainRoomAttachment)
            {
                yield break;
            }

            var hasPrimaryTrainRoomAttachment = TryGetFirstTrainRoomAttachment(out var primaryAttachmentState, TrainRoomAttachmentType.Primary);
            if (hasPrimaryTrainRoomAttachment)
            {
                yield return RemoveTrainRoomAttachment(primaryAttachmentState, coreGameManagers);
            }

            if (coreGameManagers.GetRelicManager().GetTrainRoomAttachmentsAlwaysEmbedded())
            {
                attachType = TrainRoomAttachmentType.Primary_Embedded;
            }
        }

        // PreviewMode reads saveManager.PreviewMode, so both checks in this method test the same
        // flag.
        var targetList = PreviewMode ? previewAttachments : attachments;
        var newAttachment = new TrainRoomAttachmentState(guid, coreGameManagers, cardState, upgradeDatas, additionalTooltipDatas, trainSide, attachType, ignoreBosses);
        targetList.Add(newAttachment);
        if (saveManager.PreviewMode)
        {
            currentlyPreviewedAttachment = newAttachment;
        }

        if (cardState != null && !PreviewMode)
        {
            numRoomAttachmentsAddedFromCard++;
        }

        // Character effects are applied before the VFX and the capacity or corruption changes.
        yield return UpdateTrainRoomAttachments();

        foreach (var upgradeData in upgradeDatas)
        {
            roomUI.UpdateTrainRoomAttachmentVFX(this, upgradeData, true);
        }

        if (selected)
        {
            UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
        }
        // Capacity changes only outside preview mode, while corruption changes in both modes
        // because AdjustCorruption keeps its own preview copy. For example, a modifier of +1
        // capacity and +2 corruption, in a room at 1 of 4 corruption, raises the real monster
        // capacity by 1 and corruption to 3.
        foreach (var roomStateModifier in newAttachment.RoomStateModifiers)
        {
            if (!saveManager.PreviewMode)
            {
                if (roomStateModifier is IRoomStateCapacityModifier capacityRoomModifier)
                {
                    var modifiedCapacity = capacityRoomModifier.GetModifiedCapacity();
                    yield return AdjustCapacity(Team.Type.Monsters, modifiedCapacity);
                }
            }

            if (roomStateModifier is IRoomStateCorruptionModifier corruptionRoomModifier)
            {
                var modifiedMaxCorruption = corruptionRoomModifier.GetModifiedMaxCorruption();
                var modifiedCorruption = corruptionRoomModifier.GetModifiedCorruption();
                yield return AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), GetCurrentCorruption() + modifiedCorruption, GetMaxCorruption() + modifiedMaxCorruption);
            }
        }

        if (!saveManager.PreviewMode)
        {
            roomUI.UpdateTrainRoomAttachmentDisplay(this);
        }
    }

    /// <summary>
    /// Reverses what AddTrainRoomAttachment applied. Selection modifiers are told of a deselect
    /// first, the capacity and corruption deltas are subtracted, the attachment removes itself and
    /// leaves the mode's list, characters are reconciled, the VFX are removed, and the selection is
    /// restored if the room was selected.
    /// </summary>
    public IEnumerator RemoveTrainRoomAttachment(TrainRoomAttachmentState attachment, ICoreGameManagers coreGameManagers)
    {
        var wasSelected = selected;
        if (wasSelected)
        {
            UpdateRoomSelectedRoomStateModifiers(false, coreGameManagers);
        }

        foreach (var roomStateModifier in attachment.RoomStateModifiers)
        {
            if (!saveManager.PreviewMode)
            {
                if (roomStateModifier is IRoomStateCapacityModifier capacityRoomModifier)
                {
                    var modifiedCapacity = capacityRoomModifier.GetModifiedCapacity();
                    yield return AdjustCapacity(Team.Type.Monsters, -modifiedCapacity);
                }
            }

            if (roomStateModifier is IRoomStateCorruptionModifier corruptionRoomModifier)
            {
                var modifiedMaxCorruption = corruptionRoomModifier.GetModifiedMaxCorruption();
                var modifiedCorruption = corruptionRoomModifier.GetModifiedCorruption();
                yield return AdjustCorruption(coreGameManagers.GetCombatManager(), coreGameManagers.GetRelicManager(), GetCurrentCorruption() - modifiedCorruption, GetMaxCorruption() - modifiedMaxCorruption);
            }
        }

        // The attachment leaves the list only after its own Remove has finished.
        yield return attachment.Remove();

        var targetList = PreviewMode ? previewAttachments : attachments;
        targetList.Remove(attachment);
        yield return UpdateTrainRoomAttachments();

        foreach (var (_, upgradeData) in attachment.UpgradeStates)
        {
            roomUI.UpdateTrainRoomAttachmentVFX(this, upgradeData, false);
        }

        if (wasSelected)
        {
            UpdateRoomSelectedRoomStateModifiers(true, coreGameManagers);
        }
    }

    /// <summary>
    /// Re-entry guard: a call made while an update is running returns at once. The guard is cleared
    /// only when the running coroutine reaches its end.
    /// </summary>
    bool isUpdatingTrainRoomAttachments = false;
    public IEnumerator UpdateTrainRoomAttachments()
    {
        if (isUpdatingTrainRoomAttachments)
        {
            yield break;
        }

        isUpdatingTrainRoomAttachments = true;

        if (saveManager.PreviewMode)
        {
            yield return TrainRoomAttachmentStateProcessingLoop(previewAttachments);
        }
        else
        {
            yield return TrainRoomAttachmentStateProcessingLoop(attachments);
        }

        // After a real update, the preview list is rebuilt from copies, so previews start from the
        // current real state.
        if (!PreviewMode)
        {
            SyncPreviewTrainRoomAttachmentsToRealAttachments();
        }

        isUpdatingTrainRoomAttachments = false;
    }

    public void ShowRoomUIDisplay()
    {
        roomUI.TryShowRoomUIDisplay(true, true, true);
    }

    /// <summary>
    /// Set to the last attachment added in preview mode; only
    /// ClearCurrentlyPreviewedTrainRoomAttachments clears it.
    /// </summary>
    TrainRoomAttachmentState currentlyPreviewedAttachment = null;
    public TrainRoomAttachmentState CurrentlyPreviewedAttachment => currentlyPreviewedAttachment;

    public void ClearCurrentlyPreviewedTrainRoomAttachments()
    {
        currentlyPreviewedAttachment = null;
    }

    /// <summary>
    /// Discards the preview states and copies each real one through the copy constructor, in the
    /// same order.
    /// </summary>
    public void SyncPreviewTrainRoomAttachmentsToRealAttachments()
    {
        previewAttachments.Clear();

        foreach (var attachment in attachments)
        {
            previewAttachments.Add(new TrainRoomAttachmentState(attachment));
        }
    }

    /// <summary>
    /// Adding plays the applied VFX once and shows the persistent VFX; removing hides the
    /// persistent VFX, then plays the removed VFX. Preview mode does nothing.
    /// </summary>
    public void UpdateTrainRoomAttachmentVFX(GameVFXManager vfxManager, CardUpgradeData trainRoomAttachmentUpgrade, bool add)
    {
        if (PreviewMode)
        {
            return;
        }

        if (add)
        {
            ShowEffectVFX(vfxManager, trainRoomAttachmentUpgrade.GetAppliedVFX(), Team.Type.None);
            AddPersistentTrainRoomAttachmentVFX(trainRoomAttachmentUpgrade);
        }
        else
        {
            RemovePersistentVFX(GenerateTrainRoomAttachmentId(trainRoomAttachmentUpgrade));
            ShowEffectVFX(vfxManager, trainRoomAttachmentUpgrade.GetRemovedVFX(), Team.Type.None);
        }
    }

    public void ShowRoomAttachmentTriggeredVFX(GameVFXManager vfxManager, VfxAtLoc triggeredVFX)
    {
        if (PreviewMode)
        {
            return;
        }

        ShowEffectVFX(vfxManager, triggeredVFX, Team.Type.None);
    }

    /// <summary>
    /// Persistent VFX are keyed by upgrade ID, so two attachments with the same upgrade share one
    /// entry.
    /// </summary>
    private string GenerateTrainRoomAttachmentId(CardUpgradeData attachmentUpgrade)
    {
        return attachmentUpgrade.GetID();
    }

    /// <summary>
    /// Only deactivates the objects and keeps them cached for AddPersistentTrainRoomAttachmentVFX;
    /// unknown IDs are ignored.
    /// </summary>
    void RemovePersistentVFX(string id)
    {
        if (persistentVFX.ContainsKey(id))
        {
            foreach (var persistent in persistentVFX[id].persistentVfxs)
            {
                persistent.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Cache of persistent VFX per upgrade ID; entries stay until OnDestroy destroys their objects.
    /// </summary>
    Dictionary<string, CharacterUI.PersistentVfx> persistentVFX = new Dictionary<string, CharacterUI.PersistentVfx>();
    /// <summary>
    /// Spawns the persistent VFX the first time an ID is seen and reactivates the cached objects
    /// afterwards. An entry is stored even when nothing spawned, so a missing prefab is not tried
    /// again.
    /// </summary>
    void AddPersistentTrainRoomAttachmentVFX(CardUpgradeData trainRoomAttachmentUpgrade)
    {
        if (PreviewMode)
        {
            return;
        }

        var id = GenerateTrainRoomAttachmentId(trainRoomAttachmentUpgrade);

        CharacterUI.PersistentVfx persistent = null;
        if (persistentVFX.ContainsKey(id))
        {
            persistent = persistentVFX[id];
        }

        if (persistent == null)
        {
            persistent = new CharacterUI.PersistentVfx();
            SpawnPersistentVFX(persistent.persistentVfxs, trainRoomAttachmentUpgrade.GetPersistentVFX());
            persistentVFX[id] = persistent;
        }
        else
        {
            foreach (var vfx in persistent.persistentVfxs)
            {
                vfx.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Wraps the instance in a new VfxParent object under the anchor, so the rotation is set on the
    /// parent and the prefab keeps its own local transform. Facing is always 1 here, so the
    /// rotation is identity.
    /// </summary>
    void SpawnPersistentVFX(List<GameObject> vfxSpawned, VfxAtLoc vfxAtLoc)
    {
        if (vfxAtLoc == null)
        {
            return;
        }

        var facing = 1f;
        var vfxPrefab = vfxAtLoc.GetVfxPrefab(facing);
        var vfxAnchor = GetVfxAnchor(vfxAtLoc);
        if (vfxAnchor != null && vfxPrefab != null)
        {
            var vfxParent = new GameObject("VfxParent");
            vfxParent.transform.SetParent(vfxAnchor, false);
            vfxParent.transform.localRotation = GetVfxRotation(vfxAtLoc.GetFacing(), facing);
            var vfxHit = Instantiate(vfxPrefab, vfxParent.transform);
            vfxSpawned.Add(vfxHit);
        }
    }

    /// <summary>
    /// Turns 180 degrees around Y only for forward-facing VFX with negative facing; for example,
    /// facing -1 with Facing.Forward yields Euler(0, 180, 0).
    /// </summary>
    public static Quaternion GetVfxRotation(VfxAtLoc.Facing vfxFacing, float facing)
    {
        return (vfxFacing == VfxAtLoc.Facing.Forward && facing < 0) ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
    }

    /// <summary>
    /// For each attachment, collects the characters on its train side and applies the attachment to
    /// every one that matches the room's preview mode, is not ignored by it, is not untouchable and
    /// is not already affected. It then walks the attachment's impacted list and removes the
    /// attachment from characters that left the room or became untouchable. Each apply and remove
    /// is awaited in turn.
    /// </summary>
    IEnumerator TrainRoomAttachmentStateProcessingLoop(IReadOnlyList<TrainRoomAttachmentState> attachmentsToEvaluate)
    {
        foreach (var attachment in attachmentsToEvaluate)
        {
            using (ListPool<CharacterState>.Get(out var charactersInRoom))
            {
                if (attachment.TrainSide.HasFlag(Team.Type.Heroes))
                {
                    AddCharactersToList(charactersInRoom, Team.Type.Heroes);
                }

                if (attachment.TrainSide.HasFlag(Team.Type.Monsters))
                {
                    AddCharactersToList(charactersInRoom, Team.Type.Monsters);
                }

                foreach (var characterState in charactersInRoom)
                {
                    if (PreviewMode != characterState.PreviewMode)
                    {
                        // Ignore any character that doesn't match the room's
                        // current preview mode state.
                        continue;
                    }
                    if (attachment.ShouldIgnoreCharacter(characterState))
                    {
                        // This attachment declares that it should not affect this character
                        continue;
                    }
                    if (characterState != null && characterState.HasStatusEffect("untouchable"))
                    {
                        // Ignore Untouchable characters when handling character impacts when we init/move/change trigger/etc/etc/etc.  Otherwise, we can get
                        // visual discrepancies/desyncs in the UI that may not get corrected later.
                        continue;
                    }

                    if (attachment.CurrentlyImpactsCharacter(characterState))
                    {
                        continue;
                    }

                    yield return attachment.ApplyToCharacter(characterState);
                }

                // Walked from the end, which keeps the remaining indices valid if the list shrinks
                // during RemoveFromCharacter.
                for (int i = attachment.CharactersImpacted.Count - 1; i >= 0; i--)
                {
                    var characterState = attachment.CharactersImpacted[i];

                    if (PreviewMode != characterState.PreviewMode)
                    {
                        // Ignore any character that doesn't match the room's
                        // current preview mode state.
                        continue;
                    }

                    if (characterState == null)
                    {
                        continue;
                    }

                    if (charactersInRoom.Contains(characterState) && !characterState.HasStatusEffect("untouchable"))
                    {
                        // Still in the room and affected, so keep the impact.
                        continue;
                    }

                    yield return attachment.RemoveFromCharacter(characterState);
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields every modifier of the active attachments whose side is contained in teamType,
    /// from the list for the current mode. The pooled list is returned when the enumeration
    /// finishes or is disposed, which foreach does. Because the test is
    /// teamType.HasFlag(TrainSide), Heroes | Monsters accepts attachments on either side, while
    /// Monsters rejects an attachment whose side is both.
    /// </summary>
    public IEnumerable GetRoomStateModifiersFromTrainRoomAttachments(Team.Type teamType)
    {
        using (GenericPools.GetList(out var attachmentStates, PreviewMode ? previewAttachments : attachments))
        {
            foreach (var attachmentState in attachmentStates)
            {
                if (!attachmentState.IsActive)
                {
                    continue;
                }

                if (!teamType.HasFlag(attachmentState.TrainSide))
                {
                    continue;
                }

                foreach (var roomStateModifier in attachmentState.RoomStateModifiers)
                {
                    yield return roomStateModifier;
                }
            }
        }
    }

    /// <summary>
    /// Typed version of the method above: same filtering and pooling, yielding only modifiers of
    /// type T.
    /// </summary>
    public IEnumerable<T> GetRoomStateModifiersFromTrainRoomAttachments<T>(Team.Type teamType)
    {
        using (GenericPools.GetList(out var attachmentStates, PreviewMode ? previewAttachments : attachments))
        {
            foreach (var attachmentState in attachmentStates)
            {
                if (!attachmentState.IsActive)
                {
                    continue;
                }

                if (!teamType.HasFlag(attachmentState.TrainSide))
                {
                    continue;
                }

                foreach (var roomStateModifier in attachmentState.RoomStateModifiers)
                {
                    if (roomStateModifier is T typedRoomStateModifier)
                    {
                        yield return typedRoomStateModifier;
                    }
                }
            }
        }
    }
}
