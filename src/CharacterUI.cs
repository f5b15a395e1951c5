/*
 * Drives the on-screen presentation of one combat character: mesh animations and tweened movement,
 * VFX anchors and spawned particle effects, sorting order, and the world-space details canvas with
 * health, ability, trigger, equipment and status icons. Setup, or the reduced
 * PlayIdleWithoutSetup, caches the CharacterState, the managers and the mesh bounds that most
 * later calls depend on. Game logic then pushes changes in through ApplyStateToUI,
 * AddStatusEffect, RemoveStatusEffect, the equipment and ability calls, and the Do...Animation
 * methods. Icon changes only set dirty flags; Update rebuilds the icon lists, rotates multi-item
 * trigger and equipment icons on a shared timer, and shows or hides the canvas by room. Particle
 * systems parented to the character are tracked so their sorting follows the mesh and so they can
 * be detached on death or destruction, while SetDestroyedState and AssertNotDestroyed guard
 * against calls that arrive after removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LansaLix.SortingLayersExtensions;
using Object = UnityEngine.Object;

public sealed class CharacterUI : MonoBehaviour, IPopupNotificationSource
{
    #region Data Setup
    public enum Anim
    {
        None,
        Idle,
        Attack,
        HitReact,
        Idle_Relentless,
        Attack_Spell,
        Death,
        Talk,
        Hover
    }

    public enum AnimNote
    {
        None,
        AttackOrExecuteAction,
        Complete,
        VfxLinesStart,
        VfxLinesStop,
        WindupStart,
        StatusEffectFirstAdded,
        StatusEffectLastRemoved,
        StatusEffectAdded,
        HellforgedVariant,
        TakeDamage,
        BossSpellCast,
        EquipmentAdded,
        EquipmentRemoved,
        Attack
    }

    public enum EffectVfxReason
    {
        None,
        AppliedVfx
    }

    // Sorting layers specific to 3D objects
    public static readonly SortingLayers[] CharacterSortingLayers = new SortingLayers[]
    {
        SortingLayers.CharacterBackground,
        SortingLayers.CharacterMovingBack,
        SortingLayers.Default, // Default must be at offset 2
        SortingLayers.CharacterForeground
    };

    // Sorting orders
    public static int NumSortOrdersBehindChar = 2; // The number of sortOrders vfx can be sorted behind char, so not including the sortOrder the char is at
    /// <summary>
    /// Together with NumSortOrdersBehindChar these give each character a band of
    /// NumSortOrdersPerChar = 2 + 1 + 2 = 5 sorting orders. The derived values below are plain
    /// static fields computed once, in textual order, when the type is initialized, so assigning
    /// new values to these at runtime does not recompute them.
    /// </summary>
    public static int NumSortOrdersInFrontOfChar = 2; // The number of sortOrders vfx can be sorted in front of char, so not including the sortOrder the char is at
    public static int NumSortOrdersPerChar = NumSortOrdersBehindChar + 1 + NumSortOrdersInFrontOfChar; // The number of sort orders per character (so for this char+vfx), including the sortOrder the char is at, so we can place the next char

    public static int MinCharAndVfxSortingOrder = -51;
    /// <summary>
    /// With the current values this is 2 + 5 = 7. TopAllMeshSortingOrder then becomes 7 + 2 + 1 =
    /// 10 and MaxSortingOrder 10 + 2 = 12, while MinSortingOrder copies -51.
    /// </summary>
    public static int MaxCharAndVfxSortingOrder = NumSortOrdersInFrontOfChar + NumSortOrdersPerChar;

    public static int TopAllMeshSortingOrder = MaxCharAndVfxSortingOrder + NumSortOrdersBehindChar + 1; // One sortOrder above the highest mesh or vfx
    /// <summary>
    /// Base order that UpdateVfxSortingOrder uses in place of the character's own order for VFX and
    /// googly eyes allowed in front of everything. Being a multiple of NumSortOrdersPerChar, it
    /// lets GetVfxLocalSortOrder recover the local offset from a renderer's final order.
    /// </summary>
    public static int TopAllInnerCharsSortingOrder = 0;

    public static int MinSortingOrder = MinCharAndVfxSortingOrder;
    public static int MaxSortingOrder = TopAllMeshSortingOrder + NumSortOrdersInFrontOfChar;
    #endregion

    #region Inspector Configuration + Cached Components

    [Header("Primary Components and Values")]
    [SerializeField] private SpriteRenderer spriteRenderer;
    [SerializeField] private Animator animator;

    [SerializeField] private Canvas detailsRootCanvas;
    [SerializeField] private CanvasGroup detailsRootCanvasGroup;
    /// <summary>
    /// SetScale writes uniform x and y scale here and also shifts this transform vertically so the
    /// bottom of the mesh stays where it was.
    /// </summary>
    [SerializeField] private Transform scaleTransform; // Cached for size adjustment

    [SerializeField] private MeshRenderer pyreMesh;
    [SerializeField] private Transform googlyEyes;
    [SerializeField] private Transform redCrown;
    [SerializeField] private bool disableGooglyEyes = false;
    [SerializeField] private Vector3 tooltipAnchorOffset; // Offset applied to the default tooltip anchor position for specific characters
    [SerializeField] private Vector3 googlyEyesOffset = Vector3.zero;
    /// <summary>
    /// Passed with googlyEyesOffset to each eye component's BringLayersForward in SetGooglyEyes.
    /// </summary>
    [SerializeField] private int googlyEyesSortingOrderTweak;
    [SerializeField] private Transform hellforgedVariantEyes;
    [SerializeField] private GameObject useAbilityHint;

    [Header("Stats UI")]
    [SerializeField] private List<CharacterStatUISelectable> statUIs;
    [SerializeField] private TransformResizer statsResizer;
    [SerializeField] private PrimaryAbilityDisplay primaryAbilityDisplay; // Showing character's ability in info corner
    [SerializeField] private HealthBarUI healthBarUI;
    [SerializeField] private GridLayoutGroup statusEffectIconContainer;
    [SerializeField, TooltipAttribute("Game objects that should not be enabled when the enemy appears in silhouette in the logbook")] private List<GameObject> extraCustomVisuals = new List<GameObject>();
    /// <summary>
    /// Column counts for the status icon grid: RefreshIconsInternal uses numStatusEffectsShortened
    /// when the team has more than maxUnitsForExpandedStatusEffectIcons characters in the room, and
    /// numStatusEffectsExpanded otherwise.
    /// </summary>
    [SerializeField] private int numStatusEffectsExpanded = 3;
    [SerializeField] private int numStatusEffectsShortened = 2;
    [SerializeField] private int maxUnitsForExpandedStatusEffectIcons = 4;
    [SerializeField] private DisplayIconUI triggerDisplayUI;
    [SerializeField] private DisplayIconUI passiveTriggerDisplayUI;
    [SerializeField] private HorizontalLayoutGroup triggerDisplayLayoutGroup;
    [SerializeField] private GameObject moveAscendDisplay;
    [SerializeField] private GameObject moveDescendDisplay;
    [SerializeField] private Image keyboardViewingIndicator;
    [SerializeField] private CharacterEquipmentDisplayElement equipmentIconContainer;
    [SerializeField] private UnitAbilityUI unitAbilityUI;
    [SerializeField] private Image unityAbilityPreviewHighlight;
    [SerializeField] private UnitAbilityIconUI unitAbilityIconUI;

    [Header("Cheat UI")]
    [SerializeField] private Image cheatIdRoot;
    [SerializeField] private TextMeshProUGUI cheatIdText;

    [Header("Anchors")]
    [SerializeField] private RectTransform tooltipsAnchor;
    [SerializeField] private RectTransform chatterAnchor;
    [SerializeField] private Transform vfxTopAnchor;
    [SerializeField] private Transform vfxCenterAnchor; // Also used for spawning vfx
    [SerializeField] private Transform vfxBottomAnchor;
    [SerializeField] private Transform vfxSideFwdAnchor;
    [SerializeField] private Transform vfxSideFwdBottomAnchor;
    [SerializeField] private Transform vfxSideBackAnchor;
    [SerializeField] private Transform vfxSideBackBottomAnchor;
    [SerializeField] private Vector3 popupNotificationOffset;

    [Header("Prefab Options")]
    [SerializeField] private bool usePrefabPlacementOfSideFwdAnchor;
    [SerializeField] private bool usePrefabPlacementOfSideBackAnchor;
    [SerializeField] private bool useTeleportSeparationDist;
    [SerializeField] private float teleportSeparationDist = 5;
    /// <summary>
    /// Seconds between rotations of trigger, passive trigger and equipment icons when more than one
    /// item is present; each rotation fades out over triggerSwapFadeTime, swaps the item, then
    /// fades in over the same time.
    /// </summary>
    [SerializeField] private float triggerSwapTime = 1.5f;
    [SerializeField] private float triggerSwapFadeTime = 0.15f;
    /// <summary>
    /// Spacing for the trigger row. The compact value is applied only when triggers, passive
    /// triggers, equipment and an ability are all shown at once.
    /// </summary>
    [SerializeField] private float normalTriggerGroupSpacing = 0.05f;
    [SerializeField] private float compactTriggerGroupSpacing = -0.3f;

    [Header("True Final Boss")]
    [SerializeField] private Transform[] trueFinalBossAppliedVfxPerRoom;
    #endregion

    #region Private Properties
    private StatusEffectManager statusEffectManager;
    private GameVFXManager vfxManager;
    private SceneVFXManager sceneVfxManager;
    private SaveManager saveManager;
    private RoomManager roomManager;
    private PopupNotificationManager popupNotificationManager;
    private AnimEventFxBase[] _animEventFxs; // Used for anim note VFX, e.g. events indicating where character should spawn the vfx
    /// <summary>
    /// Persistent VFX keyed by status effect id or by equipment upgrade id. Entries are deactivated
    /// rather than removed when the effect goes away, so adding the same id again reactivates the
    /// same objects instead of spawning new ones.
    /// </summary>
    private Dictionary<string, PersistentVfx> persistentVFX = new Dictionary<string, PersistentVfx>();
    /// <summary>
    /// Rest local position captured in Setup; KillMovement, the hit-react return and
    /// MoveToForeground all move the character back to it.
    /// </summary>
    private Vector3 displayLocalOffset = Vector3.zero;
    /// <summary>
    /// Filled by the mesh's Setup. SetupAnchors and SetScale read it, so it has to be set before
    /// either runs.
    /// </summary>
    private Bounds _meshBounds;
    private Sequence _dissolveSequence;
    private Sequence _attackSequence;
    private Sequence _damageSequence;
    /// <summary>
    /// Facing taken from the state in Setup; a negative value means facing left, which swaps the
    /// side anchors and flips forward-facing VFX.
    /// </summary>
    private float _facingDir;
    private bool _isPyreHeart;
    private string debugName = string.Empty;
    private CharacterState _characterState;
    /// <summary>
    /// Every particle system renderer parented under this character, or registered through the true
    /// final boss special attach, so VFX sorting can follow the mesh and effects can be detached on
    /// death or destroy.
    /// </summary>
    private List<AttachedParticleSystem> attachedParticleSystems = new List<AttachedParticleSystem>(16);
    private CharacterState.DestroyedState destroyedState;
    private bool allowDestroyedAccess;

    // Stat UIs
    private List<StatusEffectsDisplayData.IconDisplayData> iconsToDisplay = new List<StatusEffectsDisplayData.IconDisplayData>(4);
    private List<StatusEffectsDisplayData.IconDisplayData> triggersToDisplay = new List<StatusEffectsDisplayData.IconDisplayData>(4);
    private List<StatusEffectsDisplayData.IconDisplayData> passiveTriggersToDisplay = new List<StatusEffectsDisplayData.IconDisplayData>(4);
    private CanvasEnabler primaryAbilityDisplayCanvasEnabler;
    private CanvasEnabler healthBarUICanvasEnabler;
    private CanvasEnabler statusEffectIconContainerCanvasEnabler;
    /// <summary>
    /// Id of the last VFX spawned by ShowEffectVFX with a non-zero id, used to skip an immediate
    /// repeat of the same id.
    /// </summary>
    private int lastAppliedVfxId = 0;
    private List<GooglyEyes> _googlyEyeComps = new List<GooglyEyes>(2);
    private bool isHovered;
    private float triggerSwapTimer;
    private int currentDisplayedTriggerIndex;
    private int currentPassiveDisplayedTriggerIndex;
    private int currentDisplayedEquipmentIndex;
    private Sequence triggerIconSequence;
    private Sequence passiveTriggerIconSequence;
    private Sequence equipmentIconSequence;
    /// <summary>
    /// Cached result of the silenced, muted or dormant check in RefreshIconsInternal; a change
    /// marks triggers dirty so their backgrounds and VFX are redrawn.
    /// </summary>
    private bool characterSilencedOrMuted;
    private bool hasEquipment;
    private bool hasAbility;
    private bool canActivateAbility;
    /// <summary>
    /// currentAbilityUIState is rebuilt on every RefreshUnitAbilityUI, but displayAbilityUIState,
    /// the one actually shown, copies it only during the monster turn.
    /// </summary>
    private UnitAbilityUIState currentAbilityUIState;
    private UnitAbilityUIState displayAbilityUIState;
    /// <summary>
    /// Ability id recorded only outside preview mode; the preview highlight compares the
    /// character's ability against this value.
    /// </summary>
    private string currentAbilityId = string.Empty;
    // Death dissolve synchronization
    private bool isDoingDeathDissolve = false;
    /// <summary>
    /// Callbacks waiting for the running death dissolve to end; the dissolve sequence invokes them
    /// and clears the field.
    /// </summary>
    private Action deathDissolveDoneCallback;
    // Dirtying required by TooltipUI
    private bool triggersAreDirty = false;
    // Dirtying required by StatsUI
    private bool iconsDirty = false;
    /// <summary>
    /// iconsDirty asks Update to rebuild the icon lists; iconsCollectionDirty also makes the canvas
    /// enabler re-collect its canvases, which is needed after status effects are added or removed.
    /// </summary>
    private bool iconsCollectionDirty = false;
    // Status Effect Model Feedback
    private int desiredModelIndex = 0;

    /// <summary>
    /// Hit-react completion held while the character is dead; UpdateResurrection invokes it once
    /// the character is no longer dead.
    /// </summary>
    private Action callbackWhenResurrected;

    /// <summary>
    /// Per-source time of the last popup notification, exposed through GetLastNotificationTime and
    /// SetLastNotificationTime; notificationPositions is a reused buffer for
    /// GetNotificationPosition so each call avoids a new list.
    /// </summary>
    private Dictionary<PopupNotificationUI.Source, float> lastNotificationTimes = new Dictionary<PopupNotificationUI.Source, float>();
    private List<Vector3> notificationPositions = new List<Vector3>();

    /// <summary>
    /// A source seen for the first time is registered with time 0, and 0 is returned because the
    /// failed TryGetValue leaves time at its default.
    /// </summary>
    public float GetLastNotificationTime(PopupNotificationUI.Source source)
    {
        if(!lastNotificationTimes.TryGetValue(source, out float time))
        {
            lastNotificationTimes.Add(source, 0);
        }
        return time;
    }

    public void SetLastNotificationTime(PopupNotificationUI.Source source, float time)
    {
        lastNotificationTimes[source] = time;
    }

    /// <summary>
    /// Format string per team for the cheat id label. For a team with no entry, Setup leaves the
    /// label text unchanged.
    /// </summary>
    private static readonly Dictionary<Team.Type, string> TeamToCheatFormatString =
        new Dictionary<Team.Type, string>
        {
            {Team.Type.Heroes, "E{0}"},
            {Team.Type.Monsters, "P{0}"}
        };

    // Scale applied per step of size difference from the source character's size.
    private static readonly float[] CharacterSizeScales = new float[]
    {
        1.000f, // x0
        1.325f, // x1
        1.500f, // x2
        1.550f, // x3
        1.600f, // x4
        1.625f, // x5
        1.650f, // x6
        1.670f, // x7
        1.680f, // x8
        1.685f, // x9
        1.687f // x10
    };
    #endregion

    #region MonoBehaviour Overrides
    /// <summary>
    /// Resolved lazily from the children on first access through characterMesh, whose getter also
    /// runs AssertNotDestroyed.
    /// </summary>
    private CharacterUIMeshBase _characterMesh = null;
    private CharacterUIMeshBase characterMesh
    {
        get
        {
            AssertNotDestroyed();
            // Unity's overloaded equality treats a destroyed component as null, so a destroyed
            // mesh reference is looked up again here.
            if (_characterMesh == null) _characterMesh = GetComponentInChildren<CharacterUIMeshBase>();
            return _characterMesh;
        }
    }

    /// <summary>
    /// The CanvasEnablers wrap three UI parts so RefreshStatsVisibility and RefreshIconsInternal
    /// can toggle them; the ability hint starts hidden until SetKeyboardViewingIndictorVisible
    /// shows it.
    /// </summary>
    private void Awake()
    {
        primaryAbilityDisplayCanvasEnabler = new CanvasEnabler(primaryAbilityDisplay);
        healthBarUICanvasEnabler = new CanvasEnabler(healthBarUI);
        statusEffectIconContainerCanvasEnabler = new CanvasEnabler(statusEffectIconContainer);
        useAbilityHint.SetActive(false);
    }

    private void OnDestroy()
    {
        // Destroyed is a later state than InRemoveList, so CleanUp here also kills the dissolve
        // sequence. Pooled VFX are released next, while the attached list is still populated,
        // before the mesh reference and stat list are dropped.
        CleanUp(CharacterState.DestroyedState.Destroyed);
        OnDestroyReleasePooledVfx();
        _characterMesh = null;
        statUIs.Clear();
    }

    private void Update()
    {
        // Nothing runs before Setup or PlayIdleWithoutSetup has cached a state, nor after that
        // state is destroyed.
        if (_characterState != null && !_characterState.IsDestroyed)
        {
            // Does real work only when a dirty flag is set, so any number of changes pushed by
            // game logic during a frame are rebuilt once here, after all of them have been
            // processed.
            RefreshIconsInternal(_characterState);

            UpdateAnimatingIconSequence();
            UpdateIconVisibility();

            // Visual updates
            characterMesh.UpdateModelVariation(desiredModelIndex);
            // Runs a stored hit-react completion once the character comes back to life.
            UpdateResurrection();
        }
    }
    
    /// <summary>
    /// The details canvas is shown only while this character's room is the selected room. The
    /// comparison avoids assigning enabled every frame when nothing changed.
    /// </summary>
    private void UpdateIconVisibility()
    {
        var shouldEnable = _characterState != null && IsInCurrentRoom(_characterState);
        if (detailsRootCanvas.enabled != shouldEnable)
        {
            detailsRootCanvas.enabled = shouldEnable;
        }
    }

    private void UpdateAnimatingIconSequence()
    {
        // A single timer drives all three rotations, so trigger, passive trigger and equipment
        // icons advance together, and the timer is reset only after each of them has had its
        // chance to swap. With triggerSwapTime 1.5, every list with two or more items moves to its
        // next item every 1.5 s.
        if(!IsInCurrentRoom(_characterState)) {
            return;
        }

        List<CardState> currentEquipment = _characterState.GetEquipment();

        // The timer advances only while some list has more than one item, so a character with
        // single items never swaps.
        if (passiveTriggersToDisplay.Count > 1 || triggersToDisplay.Count > 1 || _characterState.GetEquipment().Count > 1)
        {
            triggerSwapTimer += Time.deltaTime;
        }
        // Indices are clamped because the lists may have shrunk since the previous frame.
        currentPassiveDisplayedTriggerIndex = Mathf.Clamp(currentPassiveDisplayedTriggerIndex, 0, passiveTriggersToDisplay.Count - 1);
        currentDisplayedTriggerIndex = Mathf.Clamp(currentDisplayedTriggerIndex, 0, triggersToDisplay.Count - 1);
        currentDisplayedEquipmentIndex = Mathf.Clamp(currentDisplayedEquipmentIndex, 0, currentEquipment.Count - 1);

        // When items appear for a hidden display, the first one is shown at once instead of
        // waiting for the next rotation.
        if(triggersToDisplay.Count > 0 && !triggerDisplayUI.gameObject.activeSelf) {
            currentDisplayedTriggerIndex = 0;
            SetTriggerDisplayUI(triggersToDisplay[currentDisplayedTriggerIndex], triggerDisplayUI);
            triggerDisplayUI.gameObject.SetActive(true);
        }
        if(passiveTriggersToDisplay.Count > 0 && !passiveTriggerDisplayUI.gameObject.activeSelf) {
            currentPassiveDisplayedTriggerIndex = 0;
            SetTriggerDisplayUI(passiveTriggersToDisplay[currentPassiveDisplayedTriggerIndex], passiveTriggerDisplayUI);
            passiveTriggerDisplayUI.gameObject.SetActive(true);
        }
        if(currentEquipment.Count > 0 && !equipmentIconContainer.gameObject.activeSelf && hasEquipment) {
            currentDisplayedEquipmentIndex = 0;
            equipmentIconContainer.Set(currentEquipment[0]);
            equipmentIconContainer.gameObject.SetActive(true);
        }

        // Set by SetTriggersDirty or by a change in the silenced state; redraws the shown items so
        // backgrounds and VFX match the new state.
        if(triggersAreDirty) {
            if(passiveTriggersToDisplay.Count > 0) {
                SetTriggerDisplayUI(passiveTriggersToDisplay[currentPassiveDisplayedTriggerIndex], passiveTriggerDisplayUI);
            }
            if(triggersToDisplay.Count > 0) {
                SetTriggerDisplayUI(triggersToDisplay[currentDisplayedTriggerIndex], triggerDisplayUI);
            }
            triggersAreDirty = false;
        }

        if(currentEquipment.Count > 1 && hasEquipment && triggerSwapTimer >= triggerSwapTime) {
            // No equipment rotation while the container is showing a card being replaced in
            // preview.
            if(!equipmentIconContainer.ShowingEquipmentToReplace)
            {
                int numberBefore = currentDisplayedEquipmentIndex;
                currentDisplayedEquipmentIndex ++;
                if(currentDisplayedEquipmentIndex >= currentEquipment.Count)
                {
                    currentDisplayedEquipmentIndex = 0;
                }

                // The sequence fades the icon out, swaps the card in a callback between the fades,
                // and fades it back in. Killing the previous sequence first keeps two fades from
                // fighting over the same image.
                if(numberBefore != currentDisplayedEquipmentIndex && !equipmentIconContainer.ShowingEquipmentToReplace)
                {
                    equipmentIconSequence?.Kill();
                    equipmentIconSequence = DOTween.Sequence();

                    equipmentIconSequence.Insert(0, equipmentIconContainer.IconImage.DOFade(0, triggerSwapFadeTime));
                    equipmentIconSequence.AppendCallback(() => {
                        // The callback runs after the fade-out, by which time the character may
                        // have been destroyed or the equipment list changed, hence the re-checks
                        // on the index and count.
                        if(_characterState.IsDestroyed) return;

                        if(currentDisplayedEquipmentIndex >= currentEquipment.Count) {
                            currentDisplayedEquipmentIndex = 0;
                        }
                        if(currentEquipment.Count == 0) {
                            equipmentIconContainer.gameObject.SetActive(false);
                        } else {
                            equipmentIconContainer.Set(currentEquipment[currentDisplayedEquipmentIndex]);
                        }
                    });
                    equipmentIconSequence.Append(equipmentIconContainer.IconImage.DOFade(1, triggerSwapFadeTime));
                }
            }
        }
        // Example: with three triggers and index 2, the index wraps to 0 and the sequence swaps in
        // the first trigger, also refreshing the tooltip override with the full trigger list.
        if(triggersToDisplay.Count > 1 && triggerSwapTimer >= triggerSwapTime) {
            currentDisplayedTriggerIndex ++;
            if(currentDisplayedTriggerIndex >= triggersToDisplay.Count) {
                currentDisplayedTriggerIndex = 0;
            }

            triggerIconSequence?.Kill();
            triggerIconSequence = DOTween.Sequence();

            triggerIconSequence.Insert(0, triggerDisplayUI.IconImage.DOFade(0, triggerSwapFadeTime));
            triggerIconSequence.AppendCallback(() => {
                if(_characterState.IsDestroyed) return;

                if(currentDisplayedTriggerIndex >= triggersToDisplay.Count) {
                    currentDisplayedTriggerIndex = 0;
                }
                if(triggersToDisplay.Count == 0) {
                    triggerDisplayUI.gameObject.SetActive(false);
                } else {
                    SetTriggerDisplayUI(triggersToDisplay[currentDisplayedTriggerIndex], triggerDisplayUI);
                    triggerDisplayUI.SetTooltipOverride(triggersToDisplay);
                }
            });
            triggerIconSequence.Append(triggerDisplayUI.IconImage.DOFade(1, triggerSwapFadeTime));
        }
        if(passiveTriggersToDisplay.Count > 1 && triggerSwapTimer >= triggerSwapTime) {
            currentPassiveDisplayedTriggerIndex ++;
            if(currentPassiveDisplayedTriggerIndex >= passiveTriggersToDisplay.Count) {
                currentPassiveDisplayedTriggerIndex = 0;
            }

            passiveTriggerIconSequence?.Kill();
            passiveTriggerIconSequence = DOTween.Sequence();

            passiveTriggerIconSequence.Insert(0, passiveTriggerDisplayUI.IconImage.DOFade(0, triggerSwapFadeTime));
            passiveTriggerIconSequence.AppendCallback(() => {
                if(_characterState.IsDestroyed) return;

                if(currentPassiveDisplayedTriggerIndex >= passiveTriggersToDisplay.Count) {
                    currentPassiveDisplayedTriggerIndex = 0;
                }
                if(passiveTriggersToDisplay.Count == 0) {
                    passiveTriggerDisplayUI.gameObject.SetActive(false);
                } else {
                    SetTriggerDisplayUI(passiveTriggersToDisplay[currentPassiveDisplayedTriggerIndex], passiveTriggerDisplayUI);
                    passiveTriggerDisplayUI.SetTooltipOverride(passiveTriggersToDisplay);
                }
            });
            passiveTriggerIconSequence.Append(passiveTriggerDisplayUI.IconImage.DOFade(1, triggerSwapFadeTime));
        }

        // Reset after all three checks so each of them saw the same elapsed time.
        if(triggerSwapTimer >= triggerSwapTime)
        {
            triggerSwapTimer = 0;
        }
    }

    private void UpdateResurrection()
    {
        // Fires at most once, since the stored callback is cleared after it runs.
        if(callbackWhenResurrected != null && !_characterState.IsDead)
        {
            callbackWhenResurrected();
            callbackWhenResurrected = null;
        }
    }
    #endregion

    /// <summary>
    /// Sets up all the UI and animations for characters that are
    /// actually being loaded into a room
    /// </summary>
    public void Setup(CharacterState characterState, AllGameManagers allGameManagers, Camera gameCamera)
    {
        // Order matters here: managers and the mesh, which fills _meshBounds, are set before
        // SetupAnchors and UpdateBasicAbility, whose SetScale reads the bounds. The room and popup
        // managers are only fetched once main-scene managers are initialized; otherwise
        // roomManager stays null and IsInCurrentRoom reports false, keeping the details canvas
        // hidden.
        AssertNotDestroyed();
        debugName = characterState.ToString();
        _characterState = characterState; // Cached to prevent NREs for disappearing characters
        _facingDir = characterState.GetFacing();
        _isPyreHeart = characterState.IsPyreHeart();
        this.statusEffectManager = allGameManagers.GetStatusEffectManager();
        this.vfxManager = allGameManagers.GetGameVfxManager();
        this.sceneVfxManager = allGameManagers.GetSceneVfxManager();
        this.saveManager = allGameManagers.GetSaveManager();
        if(allGameManagers.AreMainSceneOnlyManagersInitialized())
        {
            this.roomManager = allGameManagers.GetRoomManager();
            this.popupNotificationManager = allGameManagers.GetPopupNotificationManager();
        }

        if(saveManager != null && !saveManager.PreviewMode)
        {
            // The ability id is recorded only outside preview mode; AddAbility and RemoveAbility
            // keep it current the same way.
            currentAbilityId = characterState.GetUnitAbility()?.GetID();
        }

        detailsRootCanvas.worldCamera = gameCamera;
        detailsRootCanvasGroup.gameObject.SetActive(true);

        _animEventFxs = GetComponentsInChildren<AnimEventFxBase>();

        if(characterMesh != null)
        {
            characterMesh.Setup(characterState.GetSprite(), characterState.GetFacing(), debugName, out _meshBounds);
            // When a character mesh is present the plain sprite renderer is turned off.
            spriteRenderer.enabled = false;
        }

        // Captured after the prefab has been placed; later movement returns to this rest position.
        displayLocalOffset = transform.localPosition;

        if (characterState.GetAnimatorController() != null)
        {
            animator.runtimeAnimatorController = characterState.GetAnimatorController();
        }

        SetupAnchors();
        SetDetailsAlpha(1);
        UpdateBasicAbility(characterState);
        healthBarUI.Setup(characterState);
        // force bypasses the dirty flags and re-collects the canvases for the first build.
        RefreshIconsInternal(characterState, true);
        UpdateEquipmentIcons(characterState);
        SetRimLights(roomManager?.GetRimLights());
        // Particle systems already in the prefab are registered with canBePutInFrontOfAll false,
        // so they stay in the character's own sorting band.
        AddAttachedParticleSystems(transform, false);

        RefreshUnitAbilityUI(characterState);

        // Associate the cheat id with the team
        if(TeamToCheatFormatString.TryGetValue(characterState.GetTeamType(), out string cheatIdFormat))
        {
            TextMeshProHelper.SetTextSafe(this.cheatIdText, string.Format(cheatIdFormat, characterState.CheatId));
        }

        SetGooglyEyes(characterState);
        hellforgedVariantEyes.gameObject.SetActive(false);
        SetVariantVisuals(characterState);
        CheckRedCrownState(characterState);
        UpdateTriggerHorizontalGroupSpacing();
    }

    private void CleanUp(CharacterState.DestroyedState destroyedState)
    {
        // Kills every tween this class owns. The dissolve sequence is spared while the state is
        // InRemoveList, so a death dissolve can finish while the character is being removed, and
        // is killed only at a later destroyed state.
        DOTween.Kill(transform);
        _attackSequence?.Kill();
        _damageSequence?.Kill();
        triggerIconSequence?.Kill();
        passiveTriggerIconSequence?.Kill();
        equipmentIconSequence?.Kill();
        if(destroyedState > CharacterState.DestroyedState.InRemoveList)
        {
            _dissolveSequence?.Kill();
        }
    }

    /// <summary>
    /// Provides minimal Setup to character, for situations where animations will be played
    /// but character WILL NOT BE ADDED TO ROOM (E.g. passing spells).
    /// </summary>
    public void PlayIdleWithoutSetup(CharacterState characterState)
    {
        // Caches only the state and the mesh; managers, anchors and _animEventFxs stay unset, so
        // OnAnimEvent does nothing for this character. Any exception during mesh setup or the idle
        // start is caught and the details are hidden.
        AssertNotDestroyed();
        debugName = characterState.ToString();
        _characterState = characterState; // Cached to prevent NREs for disappearing characters
        try
        {
            if(characterMesh != null)
            {
                characterMesh.Setup(characterState.GetSprite(), characterState.GetFacing(), debugName, out _meshBounds);
                spriteRenderer.enabled = false;
            }
            HideDetails();
            DoIdleAnimation();
        }
        catch
        {
            HideDetails();
        }
    }

    /// <summary>
    /// Sets up the vfx anchors to support VFX at specific sprite points. For best results,
    /// make sure that the transform's pivot is in x-center of the sprite and a little above
    /// the y-center to account for cases where the sprite is NOT a rectangle or a square but
    /// has a fat bottom.
    /// 
    /// X: center
    /// y: y_bottom + 0.7f * y_extents
    /// </summary>
    private void SetupAnchors()
    {
        // Worked example: with the center anchor at x 0 and mesh bounds x from -1 to 1.2, the
        // forward anchor lands at 1.2 and the back anchor at -1; facing left swaps them to -1 and
        // 1.2. The swap also applies to anchors kept at their prefab placement.
        AssertNotDestroyed();
        //facing = direction unit is facing
        if (!usePrefabPlacementOfSideFwdAnchor)
        {
            Vector3 sideFwdAnchorPos = vfxCenterAnchor.transform.position;
            sideFwdAnchorPos.x += _meshBounds.max.x;
            vfxSideFwdAnchor.transform.position = sideFwdAnchorPos;
        }
        if (!usePrefabPlacementOfSideBackAnchor)
        {
            Vector3 sideBackAnchorPos = vfxCenterAnchor.transform.position;
            sideBackAnchorPos.x += _meshBounds.min.x;
            vfxSideBackAnchor.transform.position = sideBackAnchorPos;
        }
        //if facing left swap them.
        if (_facingDir < 0)
        {
            Vector3 tempPos = vfxSideFwdAnchor.transform.position;
            vfxSideFwdAnchor.transform.position = vfxSideBackAnchor.transform.position;
            vfxSideBackAnchor.transform.position = tempPos;
        }

        //Fwd bottom & back bottom are the same x pos as Fwd & back anchors, but
        //are on the ground, y-wise.
        vfxSideFwdBottomAnchor.transform.position = new Vector3(
            vfxSideFwdAnchor.transform.position.x,
            vfxBottomAnchor.transform.position.y,
            vfxSideFwdAnchor.transform.position.z);
        vfxSideBackBottomAnchor.transform.position = new Vector3(
            vfxSideBackAnchor.transform.position.x,
            vfxBottomAnchor.transform.position.y,
            vfxSideBackAnchor.transform.position.z);
    }

    public SpriteRenderer GetSpriteRenderer()
    {
        AssertNotDestroyed();
        return spriteRenderer;
    }

    public RectTransform GetTooltipsAnchor()
    {
        AssertNotDestroyed();
        return tooltipsAnchor;
    }

    public Vector3 GetTooltipAnchorOffset()
    {
        AssertNotDestroyed();
        return tooltipAnchorOffset;
    }

    public void SetTooltipAnchorOffset(Vector3 anchorOffset)
    {
        AssertNotDestroyed();
        tooltipAnchorOffset = anchorOffset;
    }

    public RectTransform GetChatterAnchor()
    {
        AssertNotDestroyed();
        return chatterAnchor;
    }

    public Vector3 GetDisplayLocalOffset()
    {
        AssertNotDestroyed();
        return displayLocalOffset;
    }

    public Vector3 GetNotificationPosition()
    {
        AssertNotDestroyed();
        // Uses the center anchor when one is found; otherwise falls back to the transform raised
        // by half the sprite's vertical extents. popupNotificationOffset is added in both cases.
        GetVfxPositions(notificationPositions, VfxAtLoc.Location.CharacterCenter);
        return notificationPositions.Count > 0 ? notificationPositions[0] + popupNotificationOffset :
            transform.position + new Vector3(0, spriteRenderer.sprite.bounds.extents.y / 2, 0) + popupNotificationOffset;
    }

    public bool IsPopupNotificationPositionInScreenSpace()
    {
        // Character notifications are always positioned in world space.
        return false;
    }

    public Vector3 GetPopupNotificationPosition()
    {
        return GetNotificationPosition();
    }

    public PrimaryAbilityDisplay GetPrimaryAbilityDisplay()
    {
        AssertNotDestroyed();
        return primaryAbilityDisplay;
    }

    public HealthBarUI GetHealthBarUI()
    {
        AssertNotDestroyed();
        return healthBarUI;
    }
    
    public void SetShowMaxAttack(CharacterState state, bool show = true)
    {
        AssertNotDestroyed();
        // The max-attack display is shown only when the character carries a buff or debuff,
        // whatever show requested.
        show &= state.HasStatusEffect("buff") || state.HasStatusEffect("debuff");
        GetPrimaryAbilityDisplay().SetShowMaxAttack(show);
    }

    public void SetPyreHeart(Color? testPyreHeartCharacterColor)
    {
        AssertNotDestroyed();
        // Affects icon filtering in RefreshIconsInternal, knockback and slide distances, and the
        // sorting layer.
        _isPyreHeart = true;
        if (pyreMesh != null && testPyreHeartCharacterColor != null)
        {
            // A new material copied from the current one carries the test color, so only this
            // renderer's look changes.
            pyreMesh.material = new Material(pyreMesh.material) { color = testPyreHeartCharacterColor.Value };
        }
    }

    #region VFX
    private Transform GetVfxAnchor(VfxAtLoc.Location location)
    {
        AssertNotDestroyed();
        // Recruited units swap the forward and back side anchors, mirroring side VFX compared with
        // the usual mapping.
        if (_characterState.IsRecruitedUnit)
        {
            switch (location)
            {
                case VfxAtLoc.Location.CharacterSideFwdCenter: return vfxSideBackAnchor.OrNull();
                case VfxAtLoc.Location.CharacterSideFwdBottom: return vfxSideBackBottomAnchor.OrNull();
                case VfxAtLoc.Location.CharacterSideBackCenter: return vfxSideFwdAnchor.OrNull();
                case VfxAtLoc.Location.CharacterSideBackBottom: return vfxSideFwdBottomAnchor.OrNull();
            }
        }

        switch (location)
        {
            case VfxAtLoc.Location.CharacterTop: return vfxTopAnchor.OrNull();
            case VfxAtLoc.Location.CharacterCenter: return vfxCenterAnchor.OrNull();
            case VfxAtLoc.Location.CharacterBottom: return vfxBottomAnchor.OrNull();
            case VfxAtLoc.Location.CharacterSideFwdCenter: return vfxSideFwdAnchor.OrNull();
            case VfxAtLoc.Location.CharacterSideFwdBottom: return vfxSideFwdBottomAnchor.OrNull();
            case VfxAtLoc.Location.CharacterSideBackCenter: return vfxSideBackAnchor.OrNull();
            case VfxAtLoc.Location.CharacterSideBackBottom: return vfxSideBackBottomAnchor.OrNull();
        }

        // CharacterFloor and bone locations have no anchor here and return null; GetVfxPositions
        // handles the floor separately.
        return null;
    }

    public void GetVfxPositions(List<Vector3> positionsFound, VfxAtLoc.Location location)
    {
        AssertNotDestroyed();
        positionsFound.Clear();

        // Absolute locations resolve to at most one anchor position; bone locations may yield
        // several positions from the mesh. The list is cleared first, so callers see only this
        // call's results, possibly none.
        if (location.HasAttributes(VfxAtLoc.LocAttr.Character | VfxAtLoc.LocAttr.Absolute))
        {
            Transform t = GetVfxAnchor(location);
            if (t != null)
            {
                positionsFound.Add(t.position);
            }
            else if (location == VfxAtLoc.Location.CharacterFloor)
            {
                positionsFound.Add(GetCharacterFloorPt());
            }
        }
        else if (location.HasAttributes(VfxAtLoc.LocAttr.Character | VfxAtLoc.LocAttr.Bone))
        {
            characterMesh?.GetVfxPositions(positionsFound, location);
        }
    }

    /// <summary>
    /// Returns projectile start point based on a <see cref="VfxAtLoc.Location"/>
    /// Character/Bone location.
    /// </summary>
    public Vector3 GetProjectileStartPt(VfxAtLoc.Location startLoc = VfxAtLoc.Location.CharacterCenter)
    {
        AssertNotDestroyed();
        Vector3 startPt;
        using (GenericPools.GetList<Vector3>(out var boneLocationsFound))
        {
            GetVfxPositions(boneLocationsFound, startLoc);
            // With no position found for startLoc, the forward side anchor is used and a warning
            // logged.
            if (boneLocationsFound.Count > 0)
            {
                startPt = boneLocationsFound[0];
            }
            else
            {
                Log.Warning(LogGroups.Animation, $"CharacterUI.GetProjectileStartPt: Didn't find bone. Using CharacterSideFwdCenter. [DDI] {debugName}, bone {startLoc}");
                startPt = GetVfxAnchor(VfxAtLoc.Location.CharacterSideFwdCenter).position;
            }
        }
        return startPt;
    }

    /// <summary>
    /// Returns a projectile hit point based on the thing being hit.
    /// </summary>
    public Vector3 GetProjectileHitPt()
    {
        AssertNotDestroyed();
        return GetVfxAnchor(VfxAtLoc.Location.CharacterCenter).position;
    }

    public Vector3 GetCharacterFloorPt()
    {
        AssertNotDestroyed();
        Vector3 floorPt = GetVfxAnchor(VfxAtLoc.Location.CharacterBottom).position;
        // Existing characters are actually clipped in front of their room, making the bottom of the room the "floor" of the character vs. the vfxBottomAnchor
        RoomState roomState = _characterState.OrNull()?.GetCurrentRoom();
        if (roomState != null)
        {
            floorPt.y = roomState.GetCharClipEdgePt().y;
        }
        return floorPt;
    }

    public void GetSpecialCaseVfxPositions(CharacterState characterState, EffectVfxReason reason, List<Vector3> positionsFound, out Transform specialAttachTransform, out CharacterState specialAttachCharacter)
    {
        AssertNotDestroyed();
        // The out parameters stay null unless the true final boss special case applies, in which
        // case the list is replaced by the single anchor position for the boss's current room.
        specialAttachTransform = null;
        specialAttachCharacter = null;

        //Special case for true final boss receiving a spell, the applied vfx should always anchor to the body instead of the last anchor (which will be extended past top boss round)
        if(characterState.IsTrueFinalBoss() 
            && reason == EffectVfxReason.AppliedVfx)
        {
            CharacterState characterStateForAnchor = characterState.GetLinkedCharacterState() ?? characterState;
            // The anchor is looked up on the linked state's CharacterUI when there is one, indexed
            // by this character's room; a missing anchor leaves the positions untouched.
            specialAttachTransform = characterStateForAnchor.GetCharacterUI().GetTrueFinalBossAppliedVfx(characterState.GetCurrentRoomIndex());
            if (specialAttachTransform != null)
            {
                specialAttachCharacter = characterStateForAnchor; //use the parent state which is the one that always appears in vfx, instead of creating a second parallel effect on the linked child
                positionsFound.Clear();
                positionsFound.Add(specialAttachTransform.position);
            }
        }
    }

    public Transform GetTrueFinalBossAppliedVfx(int roomIndex)
    {
        // Out-of-range room indices return null, so callers keep their normal positions.
        if (!trueFinalBossAppliedVfxPerRoom.HasIndex(roomIndex))
        {
            return null;
        }

        return trueFinalBossAppliedVfxPerRoom[roomIndex];
    }

    public Vector3 GetDefaultSpriteOffsets(Sprite sprite)
    {
        AssertNotDestroyed();
        // Example: a sprite with vertical extents of 2 gives an offset of (0, 1.4, 0), matching
        // the pivot rule in SetupAnchors' summary.
        return new Vector3(0f, 0.7f * sprite.bounds.extents.y);
    }

    public bool ShouldUseTeleportSeparationDist()
    {
        AssertNotDestroyed();
        return useTeleportSeparationDist;
    }

    public float GetTeleportSeparationDist()
    {
        AssertNotDestroyed();
        return teleportSeparationDist;
    }

    #endregion

    #region Apply State

    private void UpdateBasicAbility(CharacterState characterState)
    {
        AssertNotDestroyed();
        // Preview states skip both the ability display and the size update.
        if (characterState.PreviewMode)
        {
            return;
        }

        primaryAbilityDisplay.Set(characterState);
        UpdateCharacterSize(characterState);
    }

    public void UpdatePreviewState(CharacterState characterState)
    {
        // Refreshes only equipment, ability UI and trigger spacing; status icons are not rebuilt
        // for previews since RefreshIcons ignores preview states.
        UpdateEquipmentIcons(characterState);
        RefreshUnitAbilityUI(characterState);
        UpdateTriggerHorizontalGroupSpacing();
    }

    public void SetTriggersDirty()
    {
        triggersAreDirty = true;
    }

    /// <summary>
    /// Signals the dirty flag when possible icons are refreshed.
    /// </summary>
    public void RefreshIcons(CharacterState characterState)
    {
        // Only sets the flag; the rebuild happens on the next Update through RefreshIconsInternal.
        if (characterState.PreviewMode)
        {
            return;
        }
        iconsDirty = true;
    }

    /// <summary>
    /// It is critical this is only called after all the logic around changes to the character
    /// that affect which UI we show are fully processed, due to layout groups to visible icons.
    /// </summary>
    private void RefreshIconsInternal(CharacterState characterState, bool force = false)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }
        // Skipped unless something marked the icons dirty or force is set.
        if (!(iconsDirty || iconsCollectionDirty || force))
        {
            return;
        }
        iconsDirty = false;

        var currentRoom = characterState.GetCurrentRoom();
        if (currentRoom != null)
        {
            // Example: with maxUnitsForExpandedStatusEffectIcons at 4, five characters on this
            // team give numStatusEffectsShortened (2) columns, while four or fewer give
            // numStatusEffectsExpanded (3).
            var numCharacters = currentRoom.GetNumCharacters(characterState.GetTeamType(), true);
            statusEffectIconContainer.constraintCount = numCharacters > maxUnitsForExpandedStatusEffectIcons ? numStatusEffectsShortened : numStatusEffectsExpanded;
        }

        // The previous count tells PopulateViewList whether the layout changed size.
        var oldCount = iconsToDisplay.Count;

        iconsToDisplay.Clear();
        triggersToDisplay.Clear();
        passiveTriggersToDisplay.Clear();

        // Dormant counts as silenced for trigger display.
        bool silencedOrMuted = characterState.HasStatusEffect("silenced") || characterState.HasStatusEffect("muted") || characterState.IsDormant();
        if(silencedOrMuted != characterSilencedOrMuted) {
            characterSilencedOrMuted = silencedOrMuted;
            triggersAreDirty = true;
        }

        // The pyre heart shows no modifiers, triggers or card traits; below, only status effects
        // flagged ShowOnPyreHeart are shown for it.
        if (!_isPyreHeart)
        {
            foreach (var roomStateModifier in characterState.GetRoomStateModifiers())
            {
                if (roomStateModifier.GetShowTooltip())
                {
                    var iconDisplayData = statusEffectManager.GetIconDisplayData(roomStateModifier);
                    var tooltipDesignType = statusEffectManager.GetTooltipDesignType(roomStateModifier.GetRoomModifierData());
                    iconDisplayData.tooltipContent = TooltipUI.GetRoomModifierOnCharacterContent(roomStateModifier, characterState, statusEffectManager);
                    // Modifiers shown as trigger icons go to the rotating displays, split by
                    // whether their tooltip design is StateModifier; all others become ordinary
                    // status icons.
                    if (statusEffectManager.ShouldDisplayAsTriggerIcon(roomStateModifier.GetRoomModifierData()))
                    {
                        iconDisplayData.isStateModifier = tooltipDesignType == TooltipDesigner.TooltipDesignType.StateModifier;
                        if(iconDisplayData.isStateModifier) {
                            passiveTriggersToDisplay.Add(iconDisplayData);
                        } else {
                            triggersToDisplay.Add(iconDisplayData);
                        }
                    }
                    else
                    {
                        iconsToDisplay.Add(iconDisplayData);
                    }
                }
            }

            foreach (CharacterTriggerState triggerState in characterState.GetTriggers())
            {
                // OnValiant triggers are never shown on the character.
                if (triggerState.GetTrigger() != CharacterTriggerData.Trigger.OnValiant && triggerState.ShouldDisplayOnCharacter())
                {
                    var iconDisplayData = statusEffectManager.GetIconDisplayData(triggerState);
                    iconDisplayData.tooltipContent = TooltipUI.GetTriggerOnCharacterContent(characterState, triggerState, statusEffectManager, statusEffectManager.GetRelicManager(), saveManager);
                    var tooltipDesignType = statusEffectManager.GetTooltipDesignType(triggerState.GetTrigger());
                    if (statusEffectManager.ShouldDisplayAsTriggerIcon(triggerState))
                    {
                        // A trigger counts as passive when either the trigger type's design or its
                        // generated tooltip's design is StateModifier.
                        iconDisplayData.isStateModifier = tooltipDesignType == TooltipDesigner.TooltipDesignType.StateModifier || iconDisplayData.tooltipContent.designType == TooltipDesigner.TooltipDesignType.StateModifier;
                        if(iconDisplayData.isStateModifier) {
                            passiveTriggersToDisplay.Add(iconDisplayData);
                        } else {
                            triggersToDisplay.Add(iconDisplayData);
                        }
                    }
                    else
                    {
                        iconsToDisplay.Add(iconDisplayData);
                    }
                }
            }

            CardState card = characterState.GetSpawnerCard();
            if (card != null)
            {
                foreach (CardTriggerEffectState triggerState in card.GetTriggers())
                {
                    var iconDisplayData = statusEffectManager.GetIconDisplayData(triggerState);
                    // Spawner card triggers cannot be silenced and are dropped when they have no
                    // icon sprite.
                    iconDisplayData.cannotBeSilenced = true;
                    if (iconDisplayData.iconSprite == null)
                    {
                        continue;
                    }
                    iconDisplayData.tooltipContent = TooltipUI.GetCardTriggerTooltipContent(triggerState, true, null);

                    // isStateModifier here is whatever GetIconDisplayData returned; it is not
                    // recomputed from the tooltip design as it is for character triggers.
                    if(iconDisplayData.isStateModifier) {
                        passiveTriggersToDisplay.Add(iconDisplayData);
                    } else {
                        triggersToDisplay.Add(iconDisplayData);
                    }
                }

                foreach (CardTraitState traitState in card.GetTraitStates())
                {
                    RefreshCardTraitStateIcons(traitState, characterState);
                }
            }

            foreach (var upgradeState in characterState.GetAppliedCardUpgrades())
            {
                foreach (var traitUpgrade in upgradeState.GetTraitDataUpgrades())
                {
                    // Each trait upgrade is turned into a fresh trait state instance, created by
                    // type name, so its icon can be built the same way as the card's own traits.
                    var traitType = TypeNameCache.GetType(traitUpgrade.GetTraitStateName());
                    // Skip traits the spawner card already has, since they are shown above.
                    if (card == null || !card.HasTrait(traitType))
                    {
                        var cardTraitState = (CardTraitState)Activator.CreateInstance(traitType);
                        cardTraitState.Setup(traitUpgrade, CardState.None, false);
                        RefreshCardTraitStateIcons(cardTraitState, characterState);
                    }
                }
            }
        }

        foreach (var statusEffectData in statusEffectManager.GetAllStatusEffectsData().GetStatusEffectData())
        {
            // Pyre hearts only consider vanity statuses; every other character considers each
            // status effect.
            var isPyreHeartVanityStatus = _isPyreHeart && statusEffectData.ShowOnPyreHeart();
            if (!_isPyreHeart || isPyreHeartVanityStatus)
            {
                if (statusEffectData.GetStatusId() == "armor") 
                    continue;

                var characterStatusEffect = characterState.GetStatusEffect(statusEffectData.GetStatusId());
                var characterStatusEffectsCount = characterState.GetStatusEffectStacks(statusEffectData.GetStatusId());
                // A status appears only if the character has it with at least one stack, it is not
                // hidden, and it is not unit_ability.
                if (characterStatusEffect != null && characterStatusEffectsCount > 0 && !characterStatusEffect.IsHidden() && characterStatusEffect.GetStatusId() != "unit_ability")
                {
                    var iconDisplayData = statusEffectManager.GetIconDisplayData(statusEffectData.GetStatusId());
                    // Icons that may use the secondary display position appear only while the
                    // character is hovered, which is why ToggleCharacterHover marks icons dirty.
                    if (iconDisplayData.allowSecondaryIconDisplayPosition && !isHovered) continue;
                    iconDisplayData.count = characterStatusEffectsCount;
                    iconDisplayData.showCount = characterStatusEffect.ShowStackCount();
                    iconDisplayData.tooltipContent = TooltipUI.GetStatusEffectCharacterContent(characterStatusEffect, characterStatusEffectsCount, statusEffectManager, characterState);
                    iconsToDisplay.Add(iconDisplayData);
                }
            }
        }
        
        // Fills the grid from iconsToDisplay; the last argument reports whether the number of
        // icons changed.
        GameObjectUtil.PopulateViewList<StatusEffectsDisplayData.IconDisplayData, DisplayIconUI>(statusEffectIconContainer, iconsToDisplay, oldCount != iconsToDisplay.Count); 

        // The trigger display is hidden when empty and re-shown by Update when triggers return.
        // Its tooltip override gets the full list, so hovering describes every trigger, not just
        // the one shown.
        if(triggersToDisplay.Count > 0) {
            triggerDisplayUI.SetTooltipOverride(triggersToDisplay);
        } else {
            triggerDisplayUI.gameObject.SetActive(false);
        }

        if(passiveTriggersToDisplay.Count > 0) {
            // While the passive display is active its rotation callback sets the tooltip override
            // instead.
            if(!passiveTriggerDisplayUI.gameObject.activeSelf) {
                passiveTriggerDisplayUI.SetTooltipOverride(passiveTriggersToDisplay);
            }
        } else {
            passiveTriggerDisplayUI.gameObject.SetActive(false);
        }

        // Canvases are re-collected after effects are added or removed, and on the forced first
        // build, before their enabled state follows the stats display flag.
        if (iconsCollectionDirty || force)
        {
            statusEffectIconContainerCanvasEnabler.ReCollect();
            iconsCollectionDirty = false;
        }
        statusEffectIconContainerCanvasEnabler.SetEnabled(characterState.GetStatsDisplayEnabled());
    }

    private void RefreshCardTraitStateIcons(CardTraitState cardTraitState, CharacterState characterState)
    {
        // Traits without a character display identifier, or without an icon sprite, are not shown.
        if (string.IsNullOrEmpty(cardTraitState.GetCharacterDisplayDataIdentifier()))
        {
            return;
        }

        var iconDisplayData = statusEffectManager.GetIconDisplayData(cardTraitState);
        iconDisplayData.cannotBeSilenced = true;
        if (iconDisplayData.iconSprite == null)
        {
            return;
        }
        StringBuilder cardTraitText = new StringBuilder();
        cardTraitText.Append(cardTraitState.GetCardTooltipText());
        if (!string.IsNullOrEmpty(cardTraitState.GetParamDescription()))
        {
            // The parameter description goes on its own line, localized with the trait, character
            // and card as context.
            cardTraitText.AppendLine();
            cardTraitText.Append(cardTraitState.GetParamDescription().Localize(new CardEffectLocalizationContext(cardTraitState, characterState, cardTraitState.GetCard())));
            cardTraitText = cardTraitText.Replace("upgradeHighlight", "b");//will show up red, not appropriate for here
            cardTraitText = cardTraitText.Replace("tempUpgradeHighlight", "b");
        }
        TooltipDesigner.TooltipDesignType designType = statusEffectManager.GetTooltipDesignType(cardTraitState, TooltipDesigner.TooltipDesignType.Keyword);
        iconDisplayData.tooltipContent = new TooltipContent(cardTraitState.GetCardTooltipTitle(), cardTraitText.ToString(), designType);

        // Traits whose tooltip design is StateModifier (Keyword when none is found) join the
        // passive triggers; all others become status icons.
        if(designType == TooltipDesigner.TooltipDesignType.StateModifier) {
            passiveTriggersToDisplay.Add(iconDisplayData);
        } else {
            iconsToDisplay.Add(iconDisplayData);
        }
    }

    private bool IsInCurrentRoom(CharacterState characterState)
    {
        // Characters without a combat manager or spawn point, or any character when no room
        // manager was cached in Setup, count as not in the current room.
        if(characterState == null || characterState.GetCombatManager() == null || characterState.GetSpawnPoint() == null) {
            return false;
        }
        var currentRoom = characterState.GetCurrentRoom();
        bool isInCurrentRoom = false;
        if(currentRoom != null && roomManager != null) {
            isInCurrentRoom = characterState.GetCurrentRoom().GetRoomIndex() == roomManager.CurrentSelectedRoom;
        }
        return isInCurrentRoom;
    }

    private void SetTriggerDisplayUI(StatusEffectsDisplayData.IconDisplayData triggerToDisplay, DisplayIconUI displayUI) {
        displayUI.gameObject.SetActive(true);
        displayUI.Set(triggerToDisplay);

        // A silenced or muted character shows a silenceable trigger with background 1 and its VFX
        // off. A state modifier uses background 2, which wins over 1; 0 is the normal background.
        bool cannotActivateDueToSilenceOrMute = characterSilencedOrMuted && displayUI.CanBeSilenced;
        bool stateModifier = displayUI.IsStateModifier;

        int alternateBackgroundIndex = 0;

        if(cannotActivateDueToSilenceOrMute) {
            alternateBackgroundIndex = 1;
        }
        if(stateModifier) {
            alternateBackgroundIndex = 2;
        }

        displayUI.SetAlternateBackground(alternateBackgroundIndex);
        displayUI.SetVfxEnabled(!cannotActivateDueToSilenceOrMute);
    }

    private void UpdateTriggerHorizontalGroupSpacing() {
        
        // Called after the equipment and ability flags change, since both feed this check.
        if(triggersToDisplay.Count > 0 && passiveTriggersToDisplay.Count > 0 && hasEquipment && hasAbility) {
            triggerDisplayLayoutGroup.spacing = compactTriggerGroupSpacing;
        } else {
            triggerDisplayLayoutGroup.spacing = normalTriggerGroupSpacing;
        }
    }

    public void UpdateEquipmentIcons(CharacterState characterState)
    {
        var cards = characterState.GetEquipment();
        // With several cards only the count label is set here; which card is shown comes from
        // UpdateEquipmentIconsForMultiEquipment and the rotation in Update. hasEquipment also
        // gates that rotation.
        if (cards.Count > 0)
        {
            equipmentIconContainer.gameObject.SetActive(true);
            if (cards.Count == 1)
            {
                equipmentIconContainer.Set(cards[0]);
            }
            hasEquipment = true;
            equipmentIconContainer.SetEquipmentCountLabel(cards.Count, characterState.GetEquipmentLimit());

            // Default each character display UI to display the currently shown card
            UpdateEquipmentIconsForMultiEquipment(characterState, cards);
        }
        else
        {
            equipmentIconContainer.gameObject.SetActive(false);
            hasEquipment = false;
        }
    }

    private void UpdateEquipmentIconsForMultiEquipment(CharacterState characterState, List<CardState> equipment)
    {
        if(characterState == null || equipment == null) {
            return;
        }
        CardState cardToReplace = null;
        CardState cardToBeAdded = null;
        //if we are in preview and can have multiple equipment we have to handle this specially
        if (characterState.PreviewMode && characterState.GetEquipmentLimit() > 1)
        {
            // Example: non-preview [A, B] and preview [B, C] have equal counts and different first
            // cards, so A is shown as replaced and C as added; preview [A, B, C] against [A, B]
            // only shows C as added.
            List<CardState> previewEquipment = characterState.GetPreviewEquipment();
            List<CardState> noPreviewEquipment = characterState.GetNonPreviewEquipment();
            if (previewEquipment != null && noPreviewEquipment != null && previewEquipment.Count > 0)
            {
                if (previewEquipment.Count == noPreviewEquipment.Count && previewEquipment[0] != noPreviewEquipment[0])
                {
                    //show both cards, to signify that we are swapping first off them is the removed card 
                    cardToReplace = noPreviewEquipment[0];
                    //last off preview equipment is the one that is new 
                    cardToBeAdded = previewEquipment[^1];
                }
                else if (previewEquipment.Count > noPreviewEquipment.Count)
                {
                    //last off preview equipment is the one that is new 
                    cardToBeAdded = previewEquipment[^1];
                }
            }
        }

        if (cardToReplace != null)
        {
            equipmentIconContainer.SetEquipmentBeingReplaced(cardToReplace);
        }
        else
        {
            equipmentIconContainer.ClearEquipmentBeingReplaced();
        }

        // A card being added takes priority; otherwise the card at the current rotation index is
        // kept when that index is still valid.
        if (cardToBeAdded != null)
        {
            equipmentIconContainer.Set(cardToBeAdded);
        }
        else
        {
            if (currentDisplayedEquipmentIndex >= 0 && currentDisplayedEquipmentIndex < equipment.Count)
            {
                equipmentIconContainer.Set(equipment[currentDisplayedEquipmentIndex]);
            }
        }
    }

    /// <summary>
    /// damage int.MaxValue means no amount to show; doingDamage picks the Negative or Positive
    /// popup colour and whether to knock back. Alive characters get health, stats and ability
    /// refreshed and icons marked dirty; dead ones get an empty health bar. Nothing happens without
    /// a popup notification manager.
    /// </summary>
    public void ApplyStateToUI(CharacterState charState, PopupNotificationManager popupNotificationManager, int damage = int.MaxValue, bool doingDamage = true, bool showNumber = true, RelicState relicState = null)
    {
        AssertNotDestroyed();
        if (popupNotificationManager == null)
        {
            return;
        }

        if (damage < int.MaxValue)
        {
            if (showNumber)
            {
                var notif = new PopupNotificationUI.NotificationData() { text = damage.ToString(), colorType = doingDamage ? ColorDisplayData.ColorType.Negative : ColorDisplayData.ColorType.Positive, outerTrainBoss = charState.IsOuterTrainBoss(), source = PopupNotificationUI.Source.DamageHeal, sprite = relicState?.GetIcon()};
                popupNotificationManager.ShowNotification(notif, this);
            }
            if (doingDamage)
            {
                // The knockback movement itself is handed to the state, with timings from its
                // balance data.
                var hitReactTime = charState.ActiveTiming.HitReactTime;
                var hitReactBackTimePct = charState.GetBalanceData().GetCharacterAnimationData().hitReactBackTimePct;
                var hitReactBackDist = charState.GetBalanceData().GetCharacterAnimationData().hitReactBackDist;
                charState.DoMovementHitReact(hitReactTime, hitReactBackTimePct, hitReactBackDist, null);
            }
        }
        if (charState.IsAlive)
        {
            healthBarUI.ApplyStateToUI(charState);
            RefreshStatsVisibility(charState);
            UpdateBasicAbility(charState);
        }
        else
        {
            healthBarUI.SetHealth(0, 0, 0);
            if(charState.IsDeadAndUnrevivable)
            {
                // Effects on a character that cannot be revived are unhooked so they can finish on
                // their own.
                DetachNonLoopingVfx();
            }
        }
        if(charState.GetSpawnPoint() != null)
        {
            // Sort order is reapplied on each call, since the index in the room may have changed.
            SetSortingOrder(charState.GetSpawnPoint().GetIndexInRoom());
        }
        if(charState.IsAlive)
        {
            RefreshIcons(charState);
        }
    }

    public UnitAbilityUIState GetDisplayAbilityUIState() {
        return displayAbilityUIState;
    }

    public void RefreshUnitAbilityUI(CharacterState characterState)
    {
        var combatManager = characterState.GetCombatManager();
        // Dead characters count as having no ability. canActivateAbility is also false during the
        // placement phase and gates the keyboard hint.
        var unitAbilityAvailability = CharacterState.UnitAbilityAvailability.NoAbility;
        if (characterState != null && characterState.IsAlive)
        {
            unitAbilityAvailability = characterState.GetUnitAbilityAvailability(combatManager);
        }

        hasAbility = unitAbilityAvailability != CharacterState.UnitAbilityAvailability.NoAbility;

        canActivateAbility = unitAbilityAvailability == CharacterState.UnitAbilityAvailability.CanActivate && combatManager != null && !combatManager.IsPlacementPhase;

        currentAbilityUIState = UnitAbilityUIState.Create(characterState, combatManager);
        // The displayed state only advances during the monster turn; in other phases the
        // previously displayed state stays on screen.
        if (combatManager != null && combatManager.GetCombatPhase() == CombatManager.Phase.MonsterTurn)
        {
            displayAbilityUIState = currentAbilityUIState;
        }
        unitAbilityUI.Set(displayAbilityUIState);
        // Requires saveManager cached by Setup.
        this.UpdateAbilityPreviewHighlight(characterState, saveManager.PreviewMode);
        if (characterState.IsPyreHeart())
        {
            // pyre heart ability uses this signal to trigger Update()
            combatManager.pyreAbilityChangedSignal.Dispatch();
        }
        unitAbilityIconUI.RefreshTooltips(statusEffectManager, saveManager);
    }

    private void UpdateAbilityPreviewHighlight(CharacterState characterState, bool showPreviewHighlight)
    {
        CardData cardData = characterState.GetUnitAbility();
        string unitAbilityId = string.Empty;
        if (cardData != null)
        {
            unitAbilityId = cardData.GetID();
        }

        // Shown only in preview mode when the character has an ability whose id differs from the
        // recorded one. Example: nothing recorded and preview ability X uses the add colour;
        // recorded Y and preview X uses the swap colour.
        unityAbilityPreviewHighlight.gameObject.SetActive(showPreviewHighlight && cardData != null && unitAbilityId != currentAbilityId);
        if (!string.IsNullOrEmpty(unitAbilityId) && currentAbilityId != unitAbilityId)
        {
            if (string.IsNullOrEmpty(currentAbilityId))
            {
                unityAbilityPreviewHighlight.color = previewAbilityAddHighlightColor;
            }
            else
            {
                unityAbilityPreviewHighlight.color = previewAbilitySwapHighlightColor;
            }
        }
    }

    private string GetStatusNotificationString(StatusEffectState effectState, int stacksDelta)
    {
        AssertNotDestroyed();
        // Zero change yields an empty string. Trim removes whitespace left at either end, for
        // example when the stack text is empty because the status hides its count.
        if(stacksDelta == 0) {
            return string.Empty;
        }

        string statusName = effectState.GetDisplayName();
        string stackText = effectState.ShowStackCount()? stacksDelta.ToString() : string.Empty;
        return string.Format("TextFormat_SpacedItems".Localize(), statusName, stackText).Trim();
    }

    public string GetStatusNotificationString(string statusEffectId, int stacksDelta)
    {
        AssertNotDestroyed();
        // Unknown ids give an empty string. Unlike the private overload, a zero delta is still
        // formatted.
        var effectState = statusEffectManager.GetStatusEffectDataById(statusEffectId, true);
        if (effectState != null)
        {
            string statusName = StatusEffectManager.GetLocalizedName(effectState.GetStatusId());
            string stackText = effectState.ShowStackCount() ? stacksDelta.ToString() : string.Empty;
            return string.Format("TextFormat_SpacedItems".Localize(), statusName, stackText).Trim();
        }
        return string.Empty;
    }

    public void AddStatusEffect(CharacterState characterState, CharacterState.StatusEffectStack statusEffectStack, int numStacksAdded, PopupNotificationManager popupNotificationManager, bool spawnEffect, RelicState relicState, bool skipDefaultStatusEffectNotifs = false)
    {
        AssertNotDestroyed();
        // Preview changes on either the state or the save manager produce no UI change.
        if (characterState.PreviewMode || (saveManager != null && saveManager.PreviewMode))
        {
            return;
        }

        RefreshIcons(characterState);
        // Adding may create new icon canvases, so the canvas enabler must re-collect on the next
        // rebuild.
        iconsCollectionDirty = true;

        // Multistrike and burst change what the primary ability display shows.
        if (statusEffectStack.State.GetStatusId() == "multistrike" || statusEffectStack.State.GetStatusId() == "burst")
        {
            UpdateBasicAbility(characterState);
        }

        if (statusEffectStack.State.GetStatusId() == "horde")
        {
            // Horde stacks choose the mesh model variation through SetDesiredModelIndex.
            SetDesiredModelIndex(statusEffectStack.Count);
        }

        // The popup is suppressed for spawn effects, when the caller asks to skip default
        // notifications, and for hidden statuses.
        if (!spawnEffect &&
            !skipDefaultStatusEffectNotifs &&
            !statusEffectManager.IsStatusEffectHidden(statusEffectStack.State.GetStatusId()) &&
            popupNotificationManager != null)
        {
            var notif = new PopupNotificationUI.NotificationData() {text = GetStatusNotificationString(statusEffectStack.State, numStacksAdded), colorType = statusEffectManager.GetIconDisplayData(statusEffectStack.State.GetStatusId()).colorType, source = PopupNotificationUI.Source.General, sprite = relicState?.GetIcon()};
            popupNotificationManager.ShowNotification(notif, this);
        }

        // VFX, size, crown and ability UI follow, since a status can change each of them.
        UpdateStatusEffectVFX(characterState, statusEffectStack, true);
        UpdateCharacterSize(characterState);
        CheckRedCrownState(characterState);

        RefreshUnitAbilityUI(characterState);
    }

    public void RemoveStatusEffect(CharacterState characterState, CharacterState.StatusEffectStack statusEffectStack, int numStacksRemoved, PopupNotificationManager popupNotificationManager, RelicState relicState = null)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode || (saveManager != null && saveManager.PreviewMode))
        {
            return;
        }
        if (statusEffectStack?.State == null)
        {
            Log.Error(LogGroups.Gameplay, $"CharacterUI.RemoveStatusEffect statusEffectStack or its state is null");
            return;
        }
        // Removal popups appear only for statuses that opt in, with the count negated: removing 2
        // stacks of a counted status shows -2.
        if(statusEffectStack.State.ShowNotificationsOnRemoval() && popupNotificationManager != null) {
            var notif = new PopupNotificationUI.NotificationData() {text = GetStatusNotificationString(statusEffectStack.State, -numStacksRemoved), colorType = statusEffectManager.GetIconDisplayData(statusEffectStack.State.GetStatusId()).colorType, source = PopupNotificationUI.Source.General, sprite = relicState?.GetIcon(), isNegative = true};
            popupNotificationManager.ShowNotification(notif, this);
        }

        RefreshIcons(characterState);
        iconsCollectionDirty = true;

        var statusId = statusEffectStack.State.GetStatusId();
        if (statusId == "multistrike" || statusId == "burst")
        {
            UpdateBasicAbility(characterState);
        }

        if (statusEffectStack.State.GetStatusId() == "horde")
        {
            SetDesiredModelIndex(statusEffectStack.Count);
        }

        // The remaining stack count is written back to the persistent entry;
        // AddPersistentStatusEffectVFX fires StatusEffectFirstAdded again only when that stored
        // count is 0.
        if (UpdateStatusEffectVFX(characterState, statusEffectStack, false))
        {
            if (persistentVFX.ContainsKey(statusId))
            {
                persistentVFX[statusId].stackSize = statusEffectStack.Count;
            }
        }

        UpdateCharacterSize(characterState);

        RefreshUnitAbilityUI(characterState);
    }

    private bool UpdateStatusEffectVFX(CharacterState characterState, CharacterState.StatusEffectStack statusEffectStack, bool stacksAdded)
    {
        // The true final boss gets no status VFX here and returns false; every other character
        // returns true whether or not any VFX changed.
        if (characterState.IsTrueFinalBoss())
        {
            return false;
        }

        string statusId = statusEffectStack.State.GetStatusId();
        // The stack decides: showing plays the added cast VFX and the persistent VFX; removal
        // hides the persistent VFX, tells anim-event handlers the last stack went, then plays the
        // removed VFX.
        if (statusEffectStack.ShouldShowVFX(stacksAdded))
        {
            //show special cast vfx
            ShowStatusEffectAddedVFX(characterState, statusEffectStack.State);
            AddPersistentStatusEffectVFX(characterState, statusEffectStack);
        }
        else if (statusEffectStack.ShouldRemoveVFX())
        {
            RemovePersistentVFX(statusId);
            OnAnimEvent(AnimNote.StatusEffectLastRemoved, new AnimEventFxBase.Params { statusId = statusId });
            ShowStatusEffectRemovedVFX(characterState, statusEffectStack.State);
        }
        return true;
    }

    public void AddAbility(CharacterState characterState)
    {
        // The UI refresh runs before currentAbilityId is updated, so the preview highlight is
        // computed against the previously recorded id.
        RefreshUnitAbilityUI(characterState);
        if (saveManager != null && !saveManager.PreviewMode)
        {
            currentAbilityId = characterState.GetUnitAbility()?.GetID();
        }
    }

    public void RemoveAbility(CharacterState characterState)
    {
        RefreshUnitAbilityUI(characterState);
        if (saveManager != null && !saveManager.PreviewMode)
        {
            currentAbilityId = characterState.GetUnitAbility()?.GetID();
        }
    }

    public void AddEquipment(CharacterState characterState, CardUpgradeData equipmentPrimaryUpgrade)
    {
        // Equipment VFX use the upgrade's id as the persistent key, so removing the same upgrade
        // hides what adding it spawned.
        UpdateEquipmentVFX(characterState, equipmentPrimaryUpgrade, true);
        UpdateEquipmentIcons(characterState);
    }

    public void RemoveEquipment(CharacterState characterState, CardUpgradeData equipmentPrimaryUpgrade)
    {
        UpdateEquipmentVFX(characterState, equipmentPrimaryUpgrade, false);
        UpdateEquipmentIcons(characterState);
    }
    
    private void UpdateEquipmentVFX(CharacterState characterState, CardUpgradeData equipmentPrimaryUpgrade, bool add)
    {
        if (characterState.PreviewMode)
        {
            return;
        }

        if (add)
        {
            AddCastVFX(characterState, vfxManager, equipmentPrimaryUpgrade.GetAppliedVFX());
            AddPersistentEquipmentVFX(characterState, equipmentPrimaryUpgrade);
        }
        else
        {
            RemovePersistentVFX(equipmentPrimaryUpgrade.GetID());
            OnAnimEvent(AnimNote.EquipmentRemoved, new AnimEventFxBase.Params { statusId = equipmentPrimaryUpgrade.GetID() });
            AddCastVFX(characterState, vfxManager, equipmentPrimaryUpgrade.GetRemovedVFX());
        }
    }

    private void RemovePersistentVFX(string statusEffectId)
    {
        // Only deactivates; the entry stays so a later add reactivates the same objects. Unknown
        // ids are ignored.
        if (persistentVFX.ContainsKey(statusEffectId))
        {
            var vfxs = persistentVFX[statusEffectId].persistentVfxs;
            foreach (var vfx in vfxs)
            {
                vfx.SetActive(false);
            }
        }
    }

    public void RemoveAllPersistentVFX()
    {
        // Deactivates everything, then empties the dictionary so later adds spawn fresh VFX; the
        // deactivated objects are not destroyed here.
        foreach (var keyValuePair in persistentVFX)
        {
            RemovePersistentVFX(keyValuePair.Key);
        }
        persistentVFX.Clear();
    }

    private void UpdateCharacterSize(CharacterState characterState)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }

        // Scale comes from the size difference to the source character. Examples: source size 2
        // and current 4 give delta 2 and scale 1.5; current 1 gives delta -1 and scale 1 / 1.325 ≈
        // 0.755; a delta of 12 is clamped to the last entry, 1.687, with an error logged.
        float scale = 1f;
        int size = characterState.GetSize();
        int sourceSize = characterState.GetSourceCharacterData().GetSize();
        // BlockVisualSizeIncrease only stops growth; a size below the source is still shown.
        bool allowedToIncreaseSize = size < sourceSize || !characterState.BlockVisualSizeIncrease();
        if (size != sourceSize && allowedToIncreaseSize)
        {
            int deltaSize = size - sourceSize;
            bool negativeSize = deltaSize < 0;
            deltaSize = Mathf.Abs(deltaSize);

            if (deltaSize >= CharacterSizeScales.Length)
            {
                Log.Error(LogGroups.Gameplay, $"Trying to increment size of character to {deltaSize}, which is out of bounds. Clamping size.");
                deltaSize = CharacterSizeScales.Length - 1;
            }

            scale = CharacterSizeScales[deltaSize];

            if(negativeSize) {
                // float.Epsilon keeps the division defined; with table values of at least 1 it
                // barely changes the result.
                scale = 1 / (scale + float.Epsilon);
            }
        }

        SetScale(scale);
    }

    private void ShowStatusEffectAddedVFX(CharacterState characterState, StatusEffectState statusEffectState)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }

        // Anim-event handlers are told first, then the added VFX from the status data play.
        OnAnimEvent(AnimNote.StatusEffectAdded, new AnimEventFxBase.Params { statusId = statusEffectState.GetStatusId() });
        AddStatusEffectCastVFX(characterState, vfxManager, statusEffectState.GetSourceStatusEffectData().GetOnAddedVFX(), statusEffectState.GetSourceStatusEffectData().GetMoreOnAddedVFX());
    }
    
    public void ShowStatusEffectTriggeredVFX(CharacterState characterState, StatusEffectState statusEffectState)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }

        AddStatusEffectCastVFX(characterState, vfxManager, statusEffectState.GetSourceStatusEffectData().GetOnTriggeredVFX(), statusEffectState.GetSourceStatusEffectData().GetMoreOnTriggeredVFX());
    }

    private void ShowStatusEffectRemovedVFX(CharacterState characterState, StatusEffectState statusEffectState)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }

        AddStatusEffectCastVFX(characterState, vfxManager, statusEffectState.GetSourceStatusEffectData().GetOnRemovedVFX(), statusEffectState.GetSourceStatusEffectData().GetMoreOnRemovedVFX());
    }

    public void ShowStatusEffectAffectedVFX(CharacterState characterState, VfxAtLoc affectedVfx)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }

        AddCastVFX(characterState, vfxManager, affectedVfx);
    }

    /// <param name="appliedVfxId">Optional. If &gt; 0 when specified, the VFX won't be spawned if it matches the previously spawned VFX</param>
    /// <param name="reason">Additional context why a specialized techinque might be used for accuracy</param>
    public bool ShowEffectVFX(CharacterState characterState, VfxAtLoc appliedVfx, int appliedVfxId = 0, EffectVfxReason reason = EffectVfxReason.None)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return false;
        }
        // Non-zero ids dedupe consecutive calls: calling with id 7 twice spawns once and the
        // second call returns false. Id 0 is never deduped, and an id is recorded only when
        // something actually spawned.
        if (appliedVfxId != 0 && appliedVfxId == lastAppliedVfxId)
        {
            return false;
        }
        var result = AddCastVFX(characterState, vfxManager, appliedVfx, reason);
        if (result && appliedVfxId != 0)
        {
            lastAppliedVfxId = appliedVfxId;
        }
        return result;
    }

    private void AddStatusEffectCastVFX(CharacterState characterState, GameVFXManager vfxManager, VfxAtLoc vfxAtLocPrimary, VfxAtLocList vfxMoreList)
    {
        AssertNotDestroyed();
        // The primary VFX plays first, then each extra entry; a null extra list means the primary
        // only.
        AddCastVFX(characterState, vfxManager, vfxAtLocPrimary);

        if (vfxMoreList == null)
        {
            return;
        }
        foreach (VfxAtLoc vfxAtLoc in vfxMoreList.GetVfxList())
        {
            AddCastVFX(characterState, vfxManager, vfxAtLoc);
        }
    }

    /// <param name="reason">Additional context why a specialized techinque might be used for accuracy</param>
    private bool AddCastVFX(CharacterState characterState, GameVFXManager vfxManager, VfxAtLoc vfxAtLoc, EffectVfxReason reason = EffectVfxReason.None)
    {
        // Returns true when at least one instance spawned. Each position found gets its own pooled
        // instance, and looping effects are forced to play once, with a warning.
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return false;
        }
        if (vfxAtLoc == null)
        {
            return false;
        }

        GameObject vfxPrefab = vfxAtLoc.GetVfxPrefab(_facingDir);
        if (vfxPrefab == null)
        {
            return false;
        }
        if (!vfxAtLoc.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character))
        {
            Log.Warning(LogGroups.Gameplay, $"VFX Spawn's location [{vfxAtLoc.GetSpawnLocation()}] isn't on a character so we shouldn't be trying to play it on a character [DDI] {debugName}, {vfxPrefab.name}");
            return false;
        }

        // Makes sure a pool exists for this prefab before spawning from it.
        vfxManager.SetupVfxPool(vfxPrefab, null, 2, 2);

        using (GenericPools.GetList<Vector3>(out var locationsFound))
        {
            GetVfxPositions(locationsFound, vfxAtLoc.GetSpawnLocation());
            // May replace the positions with the true final boss room anchor and redirect
            // parenting to it.
            GetSpecialCaseVfxPositions(characterState, reason, locationsFound, out Transform specialAttachTransform, out CharacterState specialAttachCharacter);
            if (locationsFound.Count == 0 && vfxAtLoc.GetSpawnLocation() != VfxAtLoc.Location.None)
            {
                // If a specific bone is not found, make sure a VFX is spawned somewhere, rather than it appearing nothing happened.
                GetVfxPositions(locationsFound, VfxAtLoc.Location.CharacterCenter);
            }

            bool someVfxSpawned = false;
            foreach (Vector3 locationFound in locationsFound)
            {
                GameObject gameObject = vfxManager.SpawnVfx(vfxPrefab, locationFound, GetVfxRotation(vfxAtLoc.GetFacing(), _facingDir), false, true);
                if (gameObject == null)
                {
                    Log.Warning(LogGroups.Gameplay, $"CharacterUI.{nameof(AddStatusEffectCastVFX)}: [{debugName}] VFX [{vfxPrefab.name}] wasn't successuflly spawned.");
                    continue;
                }
                var particleSystem = GameVFXManager.GetParticleSystem(gameObject);
                if (particleSystem.main.loop)
                {
                    var main = particleSystem.main;
                    main.loop = false;
                    Log.Warning(LogGroups.Gameplay, $"CharacterUI.{nameof(AddStatusEffectCastVFX)}: [{debugName}] VFX [{vfxPrefab.name}] is looping.  We have turned off its looping.");
                }

                // Only parent to the character while it is alive, otherwise the vfx is left unparented
                if (characterState.IsAlive)
                {
                    // In the special case the VFX hangs off the boss anchor and is registered with
                    // the linked parent character, so its sorting follows that character.
                    var parentTransform = specialAttachTransform ?? this.transform;
                    var characterParent = specialAttachCharacter ?? characterState;
                    gameObject.transform.SetParent(parentTransform);
                    // Cache the particle system so its sorting follows the character
                    characterParent.GetCharacterUI().AddAttachedParticleSystems(gameObject.transform, true);
                }

                someVfxSpawned = true;
            }
            return someVfxSpawned;
        }
    }

    /// <summary>
    /// Removes the first entry containing the object. The break right after Remove is required:
    /// changing a Dictionary while enumerating it throws on the next step.
    /// </summary>
    private void RemovePersistentVfx(GameObject vfx)
    {
        foreach (var persistentVfx in persistentVFX)
        {
            if (persistentVfx.Value.persistentVfxs.Contains(vfx))
            {
                persistentVFX.Remove(persistentVfx.Key);
                break;
            }
        }
    }

    
    
    private void AddPersistentStatusEffectVFX(CharacterState characterState, CharacterState.StatusEffectStack statusEffectStack)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }
        PersistentVfx vfx = null;
        // An existing entry is reused by reactivating its objects; otherwise new objects are
        // spawned and registered, with their particle systems added to the attached list as
        // front-capable.
        if (persistentVFX.ContainsKey(statusEffectStack.State.GetStatusId()))
        {
            vfx = persistentVFX[statusEffectStack.State.GetStatusId()];
        }

        if (vfx == null)
        {
            var sourceStatusEffectData = statusEffectStack.State.GetSourceStatusEffectData();
            var persistentVfx = sourceStatusEffectData.GetPersistentVFX();
            var morePersistentVfx = sourceStatusEffectData.GetMorePersistentVFX();

            // Should be abstracted, essentially a data format change. Or at least that applied VFX is VfxAtLocsList instead of single VfxAtLoc.
            if (statusEffectStack.State.GetStatusId() == "unit_ability_available")
            {
                // When the ability has off-cooldown VFX, they replace the status's persistent VFX
                // and its extra list.
                var unitAbility = characterState.GetUnitAbility();
                if (unitAbility != null && !unitAbility.GetOffCooldownVFX().IsEmpty())
                {
                    persistentVfx = unitAbility.GetOffCooldownVFX();
                    morePersistentVfx = null;
                }
            }
            vfx = new PersistentVfx();
            SpawnPersistentVFX(vfx.persistentVfxs, persistentVfx, morePersistentVfx);
            vfx.persistentVfxs.ForEach(go => AddAttachedParticleSystems(go.transform, true));
            persistentVFX[statusEffectStack.State.GetStatusId()] = vfx;
        }
        else
        {
            foreach (var v in vfx.persistentVfxs)
            {
                v.SetActive(true);
            }
        }

        // stackSize 0 marks a fresh entry or one whose count was written back as 0 on removal.
        if (vfx.stackSize == 0)
        {
            // Turn on vfx2 lines shooting out by effect id on first add.
            OnAnimEvent(AnimNote.StatusEffectFirstAdded, new AnimEventFxBase.Params { statusId = statusEffectStack.State.GetStatusId() });
        }
        vfx.stackSize = statusEffectStack.Count;
    }

    private void AddPersistentEquipmentVFX(CharacterState characterState, CardUpgradeData equipmentUpgrade)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }
        // Equipment ids share the dictionary with status ids. EquipmentAdded is signalled on every
        // add, including reactivations.
        string statusId = equipmentUpgrade.GetID();
        PersistentVfx vfx = null;
        if (persistentVFX.ContainsKey(statusId))
        {
            vfx = persistentVFX[statusId];
        }

        if (vfx == null)
        {
            var persistentVfx = equipmentUpgrade.GetPersistentVFX();
            vfx = new PersistentVfx();
            SpawnPersistentVFX(vfx.persistentVfxs, persistentVfx);
            vfx.persistentVfxs.ForEach(go => AddAttachedParticleSystems(go.transform, true));
            persistentVFX[statusId] = vfx;
        }
        else
        {
            foreach (var v in vfx.persistentVfxs)
            {
                v.SetActive(true);
            }
        }
        OnAnimEvent(AnimNote.EquipmentAdded, new AnimEventFxBase.Params { equipmentId = statusId });
    }

    private void SpawnPersistentVFX(List<GameObject> vfxSpawned, VfxAtLoc vfxAtLocPrimary, VfxAtLocList vfxMoreList)
    {
        AssertNotDestroyed();
        // The primary VFX spawns first, then the extras, all appended to vfxSpawned.
        SpawnPersistentVFX(vfxSpawned, vfxAtLocPrimary);

        if (vfxMoreList == null)
        {
            return;
        }
        foreach (var vfxAtLoc in vfxMoreList.GetVfxList())
        {
            SpawnPersistentVFX(vfxSpawned, vfxAtLoc);
        }
    }

    private void SpawnPersistentVFX(List<GameObject> vfxSpawned, VfxAtLoc vfxAtLoc)
    {
        AssertNotDestroyed();
        if (vfxAtLoc == null)
        {
            return;
        }

        // The count before spawning lets the fallback below detect that nothing spawned.
        var numVfxSpawnedBefore = vfxSpawned.Count;
        if (vfxAtLoc.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character | VfxAtLoc.LocAttr.Absolute))
        {
            var vfxPrefab = vfxAtLoc.GetVfxPrefab(_facingDir);
            var anchorTransform = GetVfxAnchor(vfxAtLoc.GetSpawnLocation());
            // Absolute locations need an anchor, except CharacterFloor, which has none and is
            // parented to the character at GetCharacterFloorPt.
            if (vfxPrefab != null && (anchorTransform != null || vfxAtLoc.GetSpawnLocation() == VfxAtLoc.Location.CharacterFloor))
            {
                // An intermediate parent carries the rotation so the prefab keeps its own local
                // transform. These objects are instantiated directly, not taken from the VFX pool.
                var vfxParent = new GameObject("VfxParent");
                if (anchorTransform != null)
                {
                    vfxParent.transform.SetParent(anchorTransform, false);
                }
                else
                {
                    vfxParent.transform.SetParent(transform, false);
                    vfxParent.transform.position = GetCharacterFloorPt();
                }

                vfxParent.transform.localRotation = GetVfxRotation(vfxAtLoc.GetFacing(), _facingDir);
                var vfxGameObject = Instantiate(vfxPrefab, vfxParent.transform);
                vfxSpawned.Add(vfxGameObject);
            }
        }
        else if (vfxAtLoc.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character | VfxAtLoc.LocAttr.Bone))
        {
            characterMesh.SpawnPersistentVFX(vfxSpawned, vfxAtLoc);
        }
        // If vfx has failed to spawn because it couldn't find the bone, try again with the center
        if (vfxSpawned.Count == numVfxSpawnedBefore && !vfxAtLoc.IsEmpty() && vfxAtLoc.GetSpawnLocation().HasAttributes(VfxAtLoc.LocAttr.Character)
            && vfxAtLoc.GetSpawnLocation() != VfxAtLoc.Location.CharacterCenter)
        {

            // The recursion ends because CharacterCenter is excluded from this fallback condition.
            SpawnPersistentVFX(vfxSpawned, new VfxAtLoc(vfxAtLoc, VfxAtLoc.Location.CharacterCenter));
        }
    }

    /// <summary>
    /// Un-hooks non-looping particle systems from the character to
    /// allow them to finish without being destroyed.
    /// </summary>
    private void DetachNonLoopingVfx()
    {
        // Only root systems are handled; child systems move with their root, and infinite systems
        // stay attached. Pool-managed VFX are unparented, then stopped gently when looping or
        // given a stop speed multiplier otherwise; other VFX leave the persistent map and go to
        // the scene VFX manager. Iterating backwards lets RemoveAt run without skipping entries.
        AssertNotDestroyed();
        if(_characterState.PreviewMode) {
            return;
        }
        for (int i = attachedParticleSystems.Count - 1; i >= 0; i--)
        {
            var attachedParticleSystem = attachedParticleSystems[i];
            if (attachedParticleSystem.rootOfPs)
            {
                if(attachedParticleSystem.ps == null) {
                    Log.Warning(LogGroups.Engine, "CharacterUI.DetachNonLoopingVfx: Attached VFX has been deleted from outside the character. " + attachedParticleSystem.debugName);
                } else if(!attachedParticleSystem.ps.IsInfinite()) {
                    var vfxGameObject = attachedParticleSystem.ps.transform.parent?.gameObject;
                    
                    if(vfxManager.IsManagingVfx(vfxGameObject)) {

                        vfxGameObject.transform.parent = null;

                        // By default, try to stop through the vfx manager, where it has a nice handling, but some effects want to get destroyed
                        if (attachedParticleSystem.ps.main.loop)
                        {
                            GameVFXManager.StopVfxGently(vfxGameObject);
                        }
                        else
                        {
                            // Other VFX have their own logic, fading out and adjusting emission.
                            VFXModifyHelper.ApplyStopSpeedMultiplier(attachedParticleSystem.ps);
                        }
                    } else {
                        RemovePersistentVfx(attachedParticleSystem.ps.gameObject);
                        sceneVfxManager?.AddVfx(attachedParticleSystem.ps);
                    }
                    attachedParticleSystems.RemoveAt(i);
                }
            }
        }
        // Second pass drops entries whose renderer is gone or no longer under this character,
        // including those just unparented.
        for (int i = attachedParticleSystems.Count - 1; i >= 0; i--)
        {
            var attachedParticleSystem = attachedParticleSystems[i];
            if (attachedParticleSystem.renderer == null || !IsVfxAttached(attachedParticleSystem.renderer.transform))
            {
                attachedParticleSystems.RemoveAt(i);
            }
        }
    }
    
    private void OnDestroyReleasePooledVfx()
    {
        // Nothing is done without a vfx manager. Pool-managed root VFX are unparented and stopped
        // before this object goes, since Unity destroys children along with their parent.
        if(vfxManager == null) {
            return;
        }
        for (int i = attachedParticleSystems.Count - 1; i >= 0; i--)
        {
            var attachedParticleSystem = attachedParticleSystems[i];
            // Only do Particle Systems at the root. Others will fly off in unnatural ways and not be able to die.
            // Skip if nested effect
            if (attachedParticleSystem.rootOfPs)
            {
                var vfxGameObject = attachedParticleSystem.ps.OrNull()?.transform.parent?.gameObject;
                if (vfxManager.IsManagingVfx(vfxGameObject))
                {
                    // In preview mode pooled VFX are only reported, not detached.
                    if (_characterState.PreviewMode)
                    {
                        Log.Warning(LogGroups.Engine, "CharacterUI.DetachPooledVfx: Destroying a CharacterUI in PreviewMode that has a spawned VFX");
                    }
                    else
                    {
                        vfxGameObject.transform.parent = null;
                        attachedParticleSystem.ps.Stop(true);
                        attachedParticleSystems.RemoveAt(i);
                    }   
                }
            }
        }
        for (int i = attachedParticleSystems.Count - 1; i >= 0; i--)
        {
            var attachedParticleSystem = attachedParticleSystems[i];
            if (attachedParticleSystem.renderer == null || !IsVfxAttached(attachedParticleSystem.renderer.transform))
            {
                attachedParticleSystems.RemoveAt(i);
            }
        }
    }

    #endregion

    public static Quaternion GetVfxRotation(VfxAtLoc.Facing vfxFacing, float characterFacing)
    {
        // Forward-facing VFX are turned 180° around Y for a left-facing character; every other
        // combination keeps the identity rotation.
        return vfxFacing == VfxAtLoc.Facing.Forward && characterFacing < 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;
    }

    public void PlayTriggerVFX(CharacterTriggerState triggerState)
    {
        AssertNotDestroyed();
        triggerDisplayUI.PlayTriggerVFX();
    }

    public void RefreshStatsVisibility(CharacterState charState)
    {
        AssertNotDestroyed();
        bool enabled = charState.GetStatsDisplayEnabled();
        
        bool statusIcons = charState.GetStatusIconsInfoEnabled();
        if (!charState.IsOuterTrainBoss())
        {
            // Outer train bosses keep their resizer dimensions.
            statsResizer.ApplyAlternativeDimensions(charState.IsRoomAtCharacterUICapacity());
        }
        primaryAbilityDisplayCanvasEnabler.SetEnabled(enabled);
        healthBarUICanvasEnabler.SetEnabled(enabled);
        // Marks icons dirty so the next Update also applies the stats flag to the status icon
        // container.
        iconsDirty = true;
    }
    
    public void SetDetailsAlpha(float alpha)
    {
        AssertNotDestroyed();
        detailsRootCanvasGroup.alpha = alpha;
    }

    public void HideDetails()
    {
        AssertNotDestroyed();
        detailsRootCanvasGroup.alpha = 0f;
    }
    
    public void FullyDisableDetails()
    {
        AssertNotDestroyed();
        detailsRootCanvasGroup.gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops any movement and plays the character's idle animation loop
    /// </summary>
    public void DoIdleAnimation()
    {
        AssertNotDestroyed();
        // KillMovement snaps the character back to its rest offset before the loop starts.
        KillMovement();
        characterMesh.PlayAnimLoop(GetIdleAnim());
    }

    /// <summary>
    /// Move character towards background of room's visuals
    /// </summary>
    public void MoveToBackground(float timeFade, float fadeAlpha, float fadeDetailsAlpha, float fadeGrayscale, float distFadeZ, System.Action completedCallback)
    {
        AssertNotDestroyed();
        characterMesh.DoGrayscale(timeFade, fadeGrayscale);
        characterMesh.DoSpriteFade(timeFade, fadeAlpha);
        SetDetailsAlpha(fadeDetailsAlpha);
        // Details change at once through alpha; the move uses DoFadeBackMovement and ends on the
        // background layer.
        DoFadeBackMovement(timeFade, distFadeZ, SortingLayers.CharacterBackground, completedCallback);
    }

    /// <summary>
    /// Move character towards foreground of room's visuals
    /// </summary>
    public void MoveToForeground(float timeFade, int sortingOrder, System.Action completedCallback)
    {
        AssertNotDestroyed();
        // Restore look as if nothing had happened.
        characterMesh.DoGrayscale(timeFade, 0);
        characterMesh.DoSpriteFade(timeFade, 1);
        SetDetailsAlpha(1);

        // Returns to the rest depth captured in Setup and the Default layer.
        DoFadeBackMovement(timeFade, GetDisplayLocalOffset().z, SortingLayers.Default, completedCallback);
    }

    public void DoAttackAnimation(float direction, float beforeStrikeTime, float afterStrikeTime, CharacterState.MovementActionType movementActionType, System.Action completedCallback, Anim anim = Anim.Attack)
    {
        AssertNotDestroyed();
        // With the requested anim, a sequence waits beforeStrikeTime, plays the strike with its
        // notes and attack VFX, waits afterStrikeTime, then returns to idle; without it, a
        // code-driven lunge is tweened instead.
        DOTween.Kill(transform);
        // The flag makes the completion body run once, although both OnComplete and OnKill call
        // it.
        bool attackActionCompleted = false;
        Action attackActionComplete = () =>
        {
            if (attackActionCompleted) return;
            attackActionCompleted = true;
            AssertNotDestroyed();
            characterMesh.PlayAnimLoop(GetIdleAnim());
            completedCallback?.Invoke();
        };

        if (characterMesh.HasAnim(anim))
        {
            Action attackAction = () =>
            {
                AssertNotDestroyed();
                characterMesh.PlayAnim(anim, 100f);
                OnAnimEvent(AnimNote.AttackOrExecuteAction);
                if (movementActionType == CharacterState.MovementActionType.Attack)
                {
                    OnAnimEvent(AnimNote.Attack);
                    ShowEffectVFX(_characterState, _characterState.GetCharacterStateThatHasMesh().GetSourceCharacterData().GetAttackVfx());
                }
            };

            OnAnimEvent(AnimNote.WindupStart);
            
            _attackSequence?.Kill();
            _attackSequence = DOTween.Sequence();

            var startPos = transform.localPosition;
            // Tweening to its own start x moves nothing; these tweens act as timed waits around
            // the strike.
            _attackSequence.Append(transform.DOLocalMoveX(startPos.x, beforeStrikeTime));
            _attackSequence.AppendCallback(() =>
            {
                attackAction();
            });
            _attackSequence.Append(transform.DOLocalMoveX(startPos.x, afterStrikeTime));
            _attackSequence.OnComplete(() =>
            {
                attackActionComplete();
            });

            // The attack can possibly killed by the timing adjustment service. Always ensure to call the complete callback when that happens.
            _attackSequence.OnKill(() =>
            {
                attackActionComplete();
            });
        }
        else
        {
            Vector3 startPos = transform.localPosition;
            // Fallback lunge. Example with direction 1 and beforeStrikeTime 0.4: pull back 0.2
            // over 0.2 s, wait 0.2 s, lunge to +0.3 in 0.05 s, then return over afterStrikeTime -
            // 0.05. The callback runs from OnKill, which DOTween fires when an auto-killed
            // sequence finishes or when it is killed early.
            float windUpTime = beforeStrikeTime;
            float returnTime = afterStrikeTime - 0.05f;
            if (windUpTime > 0)
            {
                _attackSequence?.Kill();
                _attackSequence = DOTween.Sequence();
                _attackSequence.Append(transform.DOLocalMove(startPos - direction * new Vector3(0.2f, 0f, 0), windUpTime / 2).SetEase(Ease.OutCubic));
                _attackSequence.Append(transform.DOLocalMove(startPos + direction * new Vector3(0.3f, 0f, 0), 0.05f).SetEase(Ease.OutCubic).SetDelay(windUpTime / 2));
                _attackSequence.Append(transform.DOLocalMove(startPos, returnTime).SetEase(Ease.InSine));
                _attackSequence.OnKill(() => { completedCallback?.Invoke(); });
            }
            else
            {
                // With no windup the character flashes over-bright twice, the second flash chained
                // from the first one's callback, and lunges straight away.
                Color atkColor = new Color(3.0f, 3.0f, 3.0f);
                DoColorFlash(0.1f, atkColor, () =>
                {
                    DoColorFlash(0.1f, atkColor, null);
                });

                _attackSequence?.Kill();
                _attackSequence = DOTween.Sequence();
                _attackSequence.Append(transform.DOLocalMove(startPos + direction * new Vector3(0.3f, 0f, 0), 0.05f).SetEase(Ease.OutCubic));
                _attackSequence.Append(transform.DOLocalMove(startPos, returnTime).SetEase(Ease.InSine));
                _attackSequence.OnKill(() => { completedCallback?.Invoke(); });
            }
        }
    }
    
    public void DoActionReadyAnimation()
    {
        AssertNotDestroyed();
        Color atkColor = new Color(3.0f, 3.0f, 3.0f);
        DoColorFlash(0.1f, atkColor, () =>
        {
            DoColorFlash(0.1f, atkColor, null);
        });
    }

    public void DoExecuteActionAnimation(Anim anim = Anim.Attack)
    {
        AssertNotDestroyed();
        // Plays the action anim once and returns to idle on its Complete note; characters without
        // the anim do nothing here, not even the notes.
        if (characterMesh.HasAnim(anim))
        {
            characterMesh.PlayAnim(anim, -1f, 0f, note =>
            {
                if (note == AnimNote.Complete)
                {
                    characterMesh.PlayAnimLoop(GetIdleAnim());
                }
            });
            
            OnAnimEvent(AnimNote.WindupStart);
            OnAnimEvent(AnimNote.AttackOrExecuteAction);
        }
    }

    public void DoDamageAnimation(CharacterState characterState, float direction, float hitReactTime, float hitReactBackTimePct, float hitReactBackDist, System.Action completedCallback)
    {
        AssertNotDestroyed();
        if (characterState.PreviewMode)
        {
            return;
        }
        DOTween.Kill(transform);
        // Instant game speed skips the whole reaction but still completes.
        if (saveManager.GetActiveGameSpeed() == SaveManager.GameSpeed.Instant)
        {
            completedCallback?.Invoke();
            return;
        }

        DoColorFlash(0.3f, Color.red);

        if (characterMesh.HasAnim(Anim.HitReact))
        {
            characterMesh.PlayAnim(Anim.HitReact, hitReactTime, 0f, note =>
            {
                AssertNotDestroyed();
                if (note == AnimNote.Complete && !characterState.IsDead)
                {
                    characterMesh.PlayAnimLoop(GetIdleAnim());
                }
            });
        }

        // Alive characters are knocked back and returned. Example: hitReactTime 0.5 and pct 0.4
        // move back over 0.2 s and return to the rest x over 0.3 s; the pyre heart gets no
        // distance. Dead characters hold the callback until resurrected.
        if (!characterState.IsDead)
        {
            if (_isPyreHeart)
            {
                hitReactBackDist = 0;
            }
            hitReactBackTimePct = Mathf.Clamp(hitReactBackTimePct, 0f, 1f);
            // Knockback goes opposite to direction.
            var backDist = transform.localPosition.x + hitReactBackDist * -direction;
            _damageSequence?.Kill();
            _damageSequence = DOTween.Sequence();
            _damageSequence.Append(transform.DOLocalMoveX(backDist, hitReactTime * hitReactBackTimePct).SetEase(Ease.OutSine));
            _damageSequence.Append(transform.DOLocalMoveX(GetDisplayLocalOffset().x, hitReactTime * (1f - hitReactBackTimePct)).SetEase(Ease.InSine));
            _damageSequence.OnKill(() => { completedCallback?.Invoke(); });
        }
        else
        {
            callbackWhenResurrected = completedCallback;
        }
    }

    public void DoDeathAnimation(float direction, float deathSlideTime, float deathSlideDist, float dissolveTime, BalanceData balanceData, System.Action completedCallback)
    {
        AssertNotDestroyed();
        DOTween.Kill(transform);

        // Pyre heart is not destroyed on death so they need to make it back
        if (_isPyreHeart || saveManager.GetActiveGameSpeed() == SaveManager.GameSpeed.Instant)
        {
            completedCallback?.Invoke();
            return;
        }

        // The death anim length comes from Death, else HitReact, else the slide time, and is then
        // capped at 0.7 s.
        float deathAnimTime = 0f;
        if (characterMesh.HasAnim(Anim.Death))
        {
            deathAnimTime = characterMesh.GetAnimDuration(Anim.Death);
            characterMesh.PlayAnim(Anim.Death, deathSlideTime * 10f);
        }
        else if (characterMesh.HasAnim(Anim.HitReact))
        {
            deathAnimTime = characterMesh.GetAnimDuration(Anim.HitReact);
            characterMesh.PlayAnim(Anim.HitReact, deathSlideTime * 10f);
        }
        if (deathAnimTime <= 0) 
            deathAnimTime = deathSlideTime;

        deathAnimTime = Math.Min(deathAnimTime, 0.7f); // Clamp Max Time of Death Animation
        
        if(_isPyreHeart) deathSlideDist = 0f;
        transform.DOLocalMoveX(transform.localPosition.x + -direction * deathSlideDist, deathSlideTime).SetEase(Ease.InQuad);

        if (_characterState != null && (!_characterState.IsTrueFinalBoss() || balanceData.GetAnimationTimingData().allowDissolveDuringTfbDeath) )
        {
            // Example: a 1.2 s anim is capped to 0.7; dissolveTime 0.5 then gives a delay of 0.2,
            // so the dissolve ends with the capped anim, while dissolveTime 1 becomes 0.7 with no
            // delay.
            dissolveTime = Math.Min(dissolveTime, deathAnimTime);
            float delay = deathAnimTime - dissolveTime;
            DoDeathDissolve(delay, dissolveTime, 0, () =>
            {
                SetVisible(false);
                completedCallback?.Invoke();
            });
        }
        else if (_characterState != null)
        {
            _characterState.PlayDeathVfx();
        }
    }
    
    public void DoTalkAnimation()
    {
        AssertNotDestroyed();
        characterMesh.PlayAnimLoop(Anim.Talk);
    }

    public void DoHoverAnimation()
    {
        AssertNotDestroyed();
        KillMovement();
        characterMesh.PlayAnimLoop(Anim.Hover);
    }

    public void EndTalkOrHoverAnimation()
    {
        AssertNotDestroyed();
        // Other anims, such as attacks, are left running.
        if (characterMesh.GetCurrentAnim() == Anim.Talk || characterMesh.GetCurrentAnim() == Anim.Hover)
        {
            DoIdleAnimation();
        }
    }

    public void KillMovement()
    {
        AssertNotDestroyed();
        // Kills every tween targeting this transform, then snaps to the rest offset.
        DOTween.Kill(transform);
        transform.localPosition = GetDisplayLocalOffset();
    }

    public void DoSpriteFadeout(float duration, bool fadeOut, float setDelay = 0f)
    {
        AssertNotDestroyed();
        characterMesh.DoSpriteFadeout(duration, fadeOut, setDelay);
    }

    public void DoColorFlash(float duration, Color toColor, System.Action callback = null)
    {
        AssertNotDestroyed();
        characterMesh.DoColorFlash(duration, toColor, callback);
    }

    public void DoDeathDissolve(float delay, float duration, int minNumFrames, System.Action callback = null)
    {
        AssertNotDestroyed();
        // Callbacks are wrapped to wait until minNumFrames frames after this call. While callbacks
        // are queued, new ones join the queue; with a dissolve already started and none queued,
        // the callback starts straight away.
        if(callback != null) {
            int minFrameEnd = Time.frameCount + minNumFrames;
            var innerCallback = callback;
            callback = () => {
                DelayForFrames.Start(minFrameEnd - Time.frameCount, () => {
                    innerCallback();
                });
            };

            if(deathDissolveDoneCallback == null) {
                if(!isDoingDeathDissolve) {
                    deathDissolveDoneCallback += callback;
                } else {
                    callback();
                }
            } else {
                deathDissolveDoneCallback += callback;
            }
        }

        // Ensure one death dissolve doesn't happen twice
        if(!isDoingDeathDissolve) {
            // isDoingDeathDissolve is only ever set to true in this class, so later calls never
            // restart the dissolve or replay the death VFX.
            _characterState.PlayDeathVfx();
            isDoingDeathDissolve = true;

            _dissolveSequence?.Kill();
            _dissolveSequence = DOTween.Sequence();
            // The mesh dissolve and the details fade start together after delay; queued callbacks
            // run at delay + duration.
            _dissolveSequence.InsertCallback(delay, () => {
                characterMesh.DoDissolve(duration, 1f);
            });
            _dissolveSequence.Insert(delay, detailsRootCanvasGroup.DOFade(0, duration));
            _dissolveSequence.InsertCallback(delay + duration, () => {
                deathDissolveDoneCallback?.Invoke();
                deathDissolveDoneCallback = null;
            });
        }
    }


    public void DoFadeBackMovement(float duration, float destZ, SortingLayers destSortingLayer, System.Action callback = null)
    {
        AssertNotDestroyed();
        // During the move the mesh uses the moving-back layer and switches to destSortingLayer
        // when the move completes or is killed. Instant speed invokes the callback without moving
        // or changing layers.
        DOTween.Kill(transform);

        if (saveManager.GetActiveGameSpeed() == SaveManager.GameSpeed.Instant)
        {
            callback?.Invoke();
            return;
        }

        SetSortingLayer(SortingLayers.CharacterMovingBack);
        transform
            .DOLocalMoveZ(destZ, duration)
            .OnComplete(() =>
            {
                SetSortingLayer(destSortingLayer);
                // Clearing callback before invoking stops the OnKill handler, which also runs
                // after completion, from calling it a second time.
                var completedCallback = callback;
                callback = null;
                completedCallback?.Invoke();
            })
            .OnKill(() => {
                SetSortingLayer(destSortingLayer);
                callback?.Invoke();
            });
    }

    public float GetScale()
    {
        AssertNotDestroyed();
        return scaleTransform.localScale.x;
    }

    public void SetScale(float scale)
    {
        AssertNotDestroyed();
        // Keeps z, resets local x to 0 and moves y so the mesh bottom stays put. Example: bounds
        // min.y -1 and scale 1.5 give local y 0.5, and the scaled bottom at -1.5 + 0.5 lands at -1
        // again.
        scaleTransform.localScale = new Vector3(scale, scale, scaleTransform.localScale.z);
        scaleTransform.localPosition = new Vector3(0, _meshBounds.min.y - (_meshBounds.min.y * scale));
    }

    public void SetVisible(bool setVisible)
    {
        AssertNotDestroyed();
        gameObject.SetActive(setVisible);
        statsResizer.gameObject.SetActive(setVisible);
    }

    public void SetHighlightVisible(bool setVisible, SelectionStyle highlightColor)
    {
        AssertNotDestroyed();
        characterMesh.SetHighlightVisible(setVisible, highlightColor);
        // A linked character, if any, shows the same highlight.
        if(_characterState != null && _characterState.GetLinkedCharacterState() != null && _characterState.GetCharacterUI() != null) {
            _characterState.GetLinkedCharacterState().GetCharacterUI().SetHighlightVisible(setVisible, highlightColor);
        }

        // A valid-target highlight plays Hover when the mesh has it; other highlights, or hiding
        // the highlight, end talk or hover.
        if (setVisible && highlightColor.TargetType == RoomTargetingUI.TargetType.Valid)
        {
            if (!characterMesh.HasAnim(Anim.Hover)) return;
            DoHoverAnimation();
        }
        else
        {
            EndTalkOrHoverAnimation();
        }
    }

    public void UpdateClipBottom(CharacterState characterState, CameraControls gameCamera, RoomManager roomManager)
    {
        AssertNotDestroyed();
        characterMesh.UpdateClipBottom(characterState, gameCamera, roomManager);
    }

    public void UpdateGradientEffect()
    {
        AssertNotDestroyed();
        characterMesh.UpdateGradientEffect();
    }

    public void UpdateDissolveEffect()
    {
        AssertNotDestroyed();
        characterMesh.UpdateDissolveEffect();
    }

    public void SetRimLights(List<RimLight> rimLights)
    {
        AssertNotDestroyed();
        rimLights?.ForEach(rimLight => SetRimLight(rimLight));
    }

    public void SetRimLight(RimLight rimLight)
    {
        AssertNotDestroyed();
        characterMesh.SetRimLight(rimLight);
    }

    public void SetInSilhouette(bool isInSilhouette)
    {
        AssertNotDestroyed();
        characterMesh.SetInSilhouette(isInSilhouette);
        foreach(var visual in extraCustomVisuals)
        {
            visual.SetActive(!isInSilhouette);
        }
    }

    public MeshRenderer GetMeshRenderer(Anim animType)
    {
        AssertNotDestroyed();
        return characterMesh.GetMeshRenderer(animType);
    }

    private void SetVariantVisuals(CharacterState characterState)
    {
        AssertNotDestroyed();
        if (characterState.GetSourceCharacterData().IsChosenVariant())
        {
            characterMesh.SetChosenVariantVisuals();
        }
        if (characterState.GetSourceCharacterData().IsLifemotherVariant())
        {
            characterMesh.SetLifemotherVariantVisuals();
        }
    }

    /// <summary>
    /// Turns the keyboard-navigation indicator on or off
    /// </summary>
    public void SetKeyboardViewingIndictorVisible(bool setVisible)
    {
        // The ability hint needs the indicator on, an activatable ability and an input mode that
        // uses navigation.
        keyboardViewingIndicator.enabled = setVisible;
        if (useAbilityHint != null)
        {
            if (setVisible && canActivateAbility && InputManager.Inst.currentInputModeUsesNavigation)
            {
                useAbilityHint.gameObject.SetActive(true);
            }
            else
            {
                useAbilityHint.gameObject.SetActive(false);
            }
        }
    }
    
    #region Sorting
    /// <summary>
    /// Sets the sort order of all of the meshrenderers to a given number.
    /// Originally derived from "main" char layer values: -shiftDueToVfx. See MinSortingOrder for bottom sorting values
    /// 
    /// This assumes that sorting orders in general are applied between the range of:
    /// [0, Room.MaxNumCharsInRoom * numSortOrdersPerIndex - 1]
    /// </summary>
    private void SetSortingOrder(int indexInRoom)
    {
        AssertNotDestroyed();
        // Examples with 5 orders per character: index 0 gives 0, index 3 gives -15 and
        // int.MaxValue gives 5, so later room positions sort further back. Each base is a multiple
        // of 5, letting GetVfxLocalSortOrder recover VFX offsets.
        int sortOrder = indexInRoom == int.MaxValue ? 1 : -indexInRoom;
        //we need to make space in sorting for the effects and shadows
        sortOrder *= NumSortOrdersPerChar;
        // VFX sorting is refreshed only when the mesh reports a change.
        if (characterMesh.SetSortingOrder(sortOrder))
        {
            UpdateVfxSortingOrder();
        }
    }

    public void SetSortingLayer(SortingLayers sortingLayer)
    {
        AssertNotDestroyed();
        // The pyre heart stays on the Default layer whatever is requested.
        if (_isPyreHeart)
        {
            sortingLayer = SortingLayers.Default;
        }
        if (characterMesh.SetSortingLayer(sortingLayer))
        {
            UpdateVfxSortingOrder();
        }
    }

    /// <summary>
    /// Retrieve a sortingOrder relative to char.sortingOrder, whose range is defined in NumSortOrdersBehindChar & NumSortOrdersInFrontOfChar
    /// For example, particle systems sorting order 0 = char sorting order when no modifiers, VFX is at the precedence of the defined order
    /// </summary>
    /// <returns>Local sorting order from the canvas to go on top of the char</returns>
    private static int GetVfxLocalSortOrder(int sortingOrderVfx)
    {
        // Add VFX size first to account for its pivot and extents may be different
        sortingOrderVfx += NumSortOrdersBehindChar;
        // Wraps any order into -2..2 relative to the nearest character base. Examples: 3 becomes 5
        // % 5 = 0, then -2; -16 becomes -14 % 5 = -4, plus 5 is 1, then -1; 1 becomes 3, then 1.
        sortingOrderVfx %= NumSortOrdersPerChar;
        // Clamping manually since C# has odd modulo behavior
        if (sortingOrderVfx < 0)
        {
            sortingOrderVfx += NumSortOrdersPerChar;
        }
        // Readjust value down since it was shifted for initial clamping
        sortingOrderVfx -= NumSortOrdersBehindChar;
        return sortingOrderVfx;
    }

    private bool IsVfxAttached(Transform transVfx)
    {
        return transVfx.HasParent(transform);
    }
    #endregion

    private void AddAttachedParticleSystems(Transform transRoot, bool canBePutInFrontOfAll)
    {
        AssertNotDestroyed();
        if(transRoot == null) {
            return;
        }
        var oldSize = attachedParticleSystems.Count;
        // Inactive children are included; only systems with a renderer are tracked.
        var attachedParticleSystemsInTransform = transRoot.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var attachedParticleSystem in attachedParticleSystemsInTransform)
        {
            var renderer = attachedParticleSystem.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Check if a child component of another particle means this is more of a visual child component
                var rootOfPs = attachedParticleSystem.transform.parent?.GetComponent<ParticleSystem>() == null;
                attachedParticleSystems.Add(new AttachedParticleSystem(attachedParticleSystem, renderer, canBePutInFrontOfAll, rootOfPs));
                // Authored orders are clamped to the local band -2..2 before UpdateVfxSortingOrder
                // moves them onto the character's base.
                renderer.sortingOrder = Mathf.Clamp(renderer.sortingOrder, -NumSortOrdersBehindChar, NumSortOrdersInFrontOfChar);
            }
        }
        // Sorting is only recomputed when something was added.
        if(oldSize < attachedParticleSystems.Count)
        {
            UpdateVfxSortingOrder();
        }
    }

    /// <summary>
    /// Call from character mesh specific flows that re0-order the sprites, e.g. backgrounding and forearingground
    /// </summary>
    private void UpdateVfxSortingOrder()
    {
        AssertNotDestroyed();
        bool canBePutInFront = true;
        // Outer train bosses never lift VFX or googly eyes to the shared top order.
        if (_characterState.IsOuterTrainBoss())
        {
            canBePutInFront = false;
        }

        var charSortingOrder = characterMesh.GetSortingOrder();
        var charSortingLayer = characterMesh.GetSortingLayer().LayerID();

        // Iterate backwards since we are removing destroyed systems, Common technique to manipulate collections that way.
        for (var i = attachedParticleSystems.Count - 1; i >= 0; i--)
        {
            var attachedParticleSystem = attachedParticleSystems[i];
            // Remove any destroyed system to save cycles
            if (attachedParticleSystem.renderer == null || !IsVfxAttached(attachedParticleSystem.renderer.transform))
            {
                attachedParticleSystems.RemoveAt(i);
                continue;
            }

            // Determine where VFX lies in context of other canvases, after jumping between VFX
            int localSortingOrder = GetVfxLocalSortOrder(attachedParticleSystem.renderer.sortingOrder);
            if (localSortingOrder == 0) localSortingOrder = 1; // 0 would be the same value as the char mesh, so we make it 1

            // Use the top sort order if this is a child effect that should be on top
            int vfxSortingOrder = charSortingOrder;
            // Example: with a character base of -15, a renderer at -1 stays at -16, while a
            // front-capable renderer at 2 moves to 0 + 2 = 2; local 0 becomes 1, one above the
            // mesh.
            if (localSortingOrder >= 0 && canBePutInFront && attachedParticleSystem.canBePutInFrontOfAll)
            {
                vfxSortingOrder = TopAllInnerCharsSortingOrder;
            }
            int sortOrder = vfxSortingOrder + localSortingOrder;
            attachedParticleSystem.renderer.sortingOrder = sortOrder;
            attachedParticleSystem.renderer.sortingLayerID = charSortingLayer;
        }

        // Googly eyes use the top inner order when front placement is allowed, otherwise the
        // character's own order.
        foreach (var googlyEye in _googlyEyeComps)
        {
            googlyEye.SetSortingOrder(charSortingLayer, canBePutInFront ? TopAllInnerCharsSortingOrder : charSortingOrder);

        }
    }

    // 1st AnimNote parser
    public void OnAnimEvent(AnimNote animNote)
    {
        // Forwards with default parameters.
        AssertNotDestroyed();
        OnAnimEvent(animNote, default);
    }
    
    // 2nd AnimNote parser. Event Parameters are optional
    public void OnAnimEvent(AnimNote animNote, AnimEventFxBase.Params animEventParams)
    {
        AssertNotDestroyed();
        // No anim note vfx while any part of the character is in preview mode
        if (_characterState.IsAnyPartInPreviewMode())
        {
            return;
        }
        // Character may not have any anim note vfxs we bother to handle the AnimNote or vfxs on it
        if (_animEventFxs == null)
        {
            return;
        }
        // Every AnimEventFxBase found in Setup receives every note and decides for itself whether
        // to react.
        foreach (var animEventFx in _animEventFxs)
        {
            animEventFx.OnAnimEvent(animNote, animEventParams);
        }
    }

    private Anim GetIdleAnim()
    {
        AssertNotDestroyed();
        // Relentless idle only for an outer train boss in its Relentless phase whose mesh has that
        // anim.
        if (_characterState.IsOuterTrainBoss() && 
            _characterState.GetBossState().GetCurrentAttackPhase() == BossState.AttackPhase.Relentless &&
            characterMesh.HasAnim(Anim.Idle_Relentless))
        {
            return Anim.Idle_Relentless;
        }

        return Anim.Idle;
    }

    public void ToggleAscendDescendPreview(int roomDelta)
    {
        // A positive delta shows ascend, a negative one descend, and zero hides both.
        if (moveAscendDisplay != null)
        {
            moveAscendDisplay.SetActive(roomDelta > 0);
        }
        if (moveDescendDisplay != null)
        {
            moveDescendDisplay.SetActive(roomDelta < 0);
        }
    }

    public void DisplayCheatIds(bool enable)
    {
        AssertNotDestroyed();
        cheatIdRoot.gameObject.SetActive(enable);
    }

    public void SetDestroyedState(CharacterState.DestroyedState destroyedState)
    {
        // States are meant to move forward only; a same or earlier state is logged as an error but
        // still applied.
        if (destroyedState <= this.destroyedState)
        {
            Log.Error(LogGroups.Engine, $"Error: CharacterUI.SetDestroyedState: {debugName}: Current destroyed state {this.destroyedState}, New destroyed state {destroyedState}");
        }
        //Stop recurring and unmanaged things when the character leave the room
        CleanUp(destroyedState);

        //Pass this info to the character mesh so it can Stop coroutines (if any) and spine tracks (if it's spine)
        _characterMesh.SetDestroyedState(destroyedState);

        //we need to immediately kill this sequence since a character being removed has its game object disabled which will break
        //this logic as cleanup normally happens the next frame.
        triggerIconSequence?.Kill();
        passiveTriggerIconSequence?.Kill();
        this.destroyedState = destroyedState;
    }

    public void SetAllowDestroyedAccess(bool allow)
    {
        _characterMesh.SetAllowDestroyedAccess(allow);
        allowDestroyedAccess = allow;
    }

    /// <summary>
    /// This is a Conditional method, so calls to it, including their argument evaluation, are
    /// dropped from builds without LANSALIX_LOGGING_ENABLED.
    /// </summary>
    [System.Diagnostics.Conditional("LANSALIX_LOGGING_ENABLED")]
    public void AssertNotDestroyed(CharacterState.DestroyedState destroyedStateNotAllowed = CharacterState.DestroyedState.InRemoveList)
    {
        // The true final boss is tolerated in InRemoveList and reported only from Destroyed on.
        // Other characters are reported from InRemoveList unless SetAllowDestroyedAccess allowed
        // it. Production builds log a warning, others an exception, with the running coroutine's
        // stack.
        if (_characterState != null && _characterState.IsTrueFinalBoss())
        {
            destroyedStateNotAllowed = CharacterState.DestroyedState.Destroyed;
        }
        if (destroyedState >= destroyedStateNotAllowed)
        {
            if (destroyedState == CharacterState.DestroyedState.InRemoveList && allowDestroyedAccess)
            {
                // Exception. This is a valid state in special situations
            }
            else
            {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LansaLix.Logging.LogType.Warning : LansaLix.Logging.LogType.Exception, LogGroups.Engine, $"Error: CharacterUI.{nameof(AssertNotDestroyed)}: [DDI]{debugName}: destroyed state {destroyedState}{Environment.NewLine}{Environment.NewLine}{CoroutineController.CurrentExecuting}{Environment.NewLine}, Coroutine stack: [{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
            }
        }
    }

    /// <summary>
    /// Handles unhovering stats UIs in the odd case that a hover jumps across to another element
    /// </summary>
    public void UnhoverCharacterStats()
    {
        foreach (var statUI in statUIs)
        {
            statUI.OrNull()?.SetHovered(false);
        }
    }

    public void SetInteractable (bool interactable) {
        detailsRootCanvasGroup.blocksRaycasts = interactable;
    }

    /// <summary>
    /// Has pyre mesh renderer
    /// </summary>
    public bool HasPyreMesh()
    {
        return pyreMesh != null;
    }

    /// <summary>
    /// RectTransform of UnitAbilityUI for anchoring Tooltip
    /// </summary>
    public RectTransform GetUnitAbilityActiveRect()
    {
        return unitAbilityUI.GetUnitAbilityActiveTransform().transform as RectTransform;
    }
    /// <summary>
    /// Status effect UI only shows when the character is hovered (or they want to show secondary icons all the time, like hells)
    /// </summary>
    public void ToggleCharacterHover(bool setIsHovered, CharacterState characterState)
    {
        // Only a change marks icons dirty, since hover decides whether secondary-position icons
        // appear.
        if (setIsHovered != isHovered)
        {
            isHovered = setIsHovered;
            this.RefreshIcons(characterState);
        }
    }

    private void CheckRedCrownState(CharacterState characterState) {
        // Only acts in battle. On spine meshes the crown attaches to the first status-effect bone
        // slot; it gets local z -0.5 and is hidden once the status is gone.
        bool shouldShowRedCrown = characterState.HasStatusEffect("redcrown");

        if(saveManager != null && saveManager.IsInBattle()) {
            if(shouldShowRedCrown && !redCrown.gameObject.activeSelf) {
                (characterMesh as CharacterUIMeshSpine).OrNull()?.AttachToBone(redCrown.transform, VfxAtLoc.Location.BoneStatusEffectSlot1);
                var localPosition = redCrown.transform.localPosition;
                localPosition = new Vector3(localPosition.x, localPosition.y, -0.5f);
                redCrown.transform.localPosition = localPosition;
                redCrown.gameObject.SetActive(true);
            } else if(!shouldShowRedCrown && redCrown.gameObject.activeSelf) {
                redCrown.gameObject.SetActive(false);
            }
        }
    }
    #region Googly Eyes
    private void SetGooglyEyes(CharacterState characterState)
    {
        // Cleared first so UpdateVfxSortingOrder never sorts eyes from an earlier setup. Eyes need
        // the option enabled, a non-pyre character, the save setting and a battle.
        _googlyEyeComps.Clear();
        if (!disableGooglyEyes && (characterState != null && !characterState.IsPyreHeart() &&
            saveManager != null && saveManager.ShowGooglyEyes() && saveManager.IsInBattle()))
        {
            (characterMesh as CharacterUIMeshSpine).OrNull()?.AttachToBone(googlyEyes, VfxAtLoc.Location.BoneStatusEffectSlot1);
            
            var gravityTypes = googlyEyes.GetComponentsInChildren<GooglyEyes>();
            foreach (var gravityType in gravityTypes)
            {
                // Each eye component gets a gravity bias from the team, plus the configured offset
                // and sorting tweak.
                gravityType.SetGravityBias(characterState.GetTeamType());
                gravityType.BringLayersForward(googlyEyesOffset, googlyEyesSortingOrderTweak);
                _googlyEyeComps.Add(gravityType);
            }
            googlyEyes.gameObject.SetActive(true);
        } else {
            googlyEyes.gameObject.SetActive(false);
        }
    }
    #endregion
    #region Status Effect Model Override
    private void SetDesiredModelIndex(int count)
    {
        // Picks the highest entry from index 1 up whose count threshold the stacks reach; entry 0
        // is the default. Example: thresholds 3 and 6 at indices 1 and 2 give 2 for 7 stacks, 1
        // for 4 and 0 for 2.
        IReadOnlyList<CharacterUIMeshSpine.ModelEntry> list = characterMesh.GetModelVariations();
        desiredModelIndex = 0;
        for (int i = list.Count - 1; i >= 1; i--)
        {
            if (count >= list[i].count)
            {
                desiredModelIndex = i;
                break;
            }
        }
    }
    #endregion

    /// <summary>
    /// Strips the cheat id from a debug name, keeping the text before the first '['.
    /// </summary>
    public static string StripDebugNameCheatId(string debugName)
    {
        // Example: "Imp[12]" gives "Imp"; with no '[', or one at index 0, the name is returned
        // unchanged.
        int unityDebugNameStartingIndex = debugName.IndexOf('[');
        return unityDebugNameStartingIndex <= 0? debugName : debugName.Substring(0, unityDebugNameStartingIndex);
    }

    #region Unit Ability
    /// <summary>
    /// Colours for the preview ability highlight: add when no ability was recorded, swap when one
    /// is replaced.
    /// </summary>
    [SerializeField] private Color previewAbilityAddHighlightColor = Color.green;
    [SerializeField] private Color previewAbilitySwapHighlightColor = Color.yellow;
    #endregion

    #region Character Meshes
    /// <summary>
    /// stackSize is the last known stack count, 0 for a fresh entry; persistentVfxs holds the
    /// spawned objects that are toggled on and off.
    /// </summary>
    public sealed class PersistentVfx
    {
        public int stackSize;
        public List<GameObject> persistentVfxs = new List<GameObject>(6);
    }

    /// <summary>
    /// Snapshot of one tracked particle system; its fields are readonly, so entries are removed and
    /// re-added rather than edited.
    /// </summary>
    private struct AttachedParticleSystem
    {
        public readonly ParticleSystem ps;
        public readonly Renderer renderer;
        /// <summary>
        /// This should be true for certain vfxs such as innate effects, and kept false for particularly bright vfxs 
        /// </summary>
        public readonly bool canBePutInFrontOfAll;
        /// <summary>
        /// Indicates if it's the root of the particle systems or just an attached visual
        /// </summary>
        public readonly bool rootOfPs;
        /// <summary>
        /// Captured at construction so warnings can still name the system after it has been
        /// destroyed.
        /// </summary>
        public readonly string debugName;

        public AttachedParticleSystem(ParticleSystem ps, Renderer renderer, bool canBePutInFrontOfAll, bool rootOfPs)
        {
            this.ps = ps;
            this.renderer = renderer;
            this.canBePutInFrontOfAll = canBePutInFrontOfAll;
            this.rootOfPs = rootOfPs;
            debugName = ps.name;
        }
    }
    #endregion
}
