/*
 * Defines the data types that a character's runtime state is built from, along with a set of
 * CharacterState methods for combat previews, undying revival and destroyed-state checks.
 * StateInformation holds per-character values such as hp, status effect stacks, equipment and
 * signals. When StateInformation is linked to another character, its hp and max hp reads and
 * writes go to that character's primary state. DeepCopyForPreview produces a detached snapshot of
 * this state for previews. MovementStateCur tracks the current movement and counts completions,
 * and MovementDoneToken compares against that count so callers can wait for one movement to end.
 * Status effect changes are passed around in poolable parameter objects, and each object clears
 * itself when released back to its pool.
 */
#define LANSALIX_LOGGING_ENABLED

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Febucci.UI;
using DG.Tweening;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using System;
using System.Linq;
using Spine;

/// <summary>
/// Class for runtime info about the state of a character.
/// </summary>
public sealed partial class CharacterState : MonoBehaviour, IHasWeakRef<CharacterState>
{
    /// <summary>
    /// Describes one move to a world position. Reset restores the defaults: the origin, no delay
    /// and a one-second animation, animated unless willAnim is false.
    /// </summary>
    public struct WorldMovementData
    {
        private const float DEFAULT_ANIM_TIME = 1f;

        public Vector3 position;
        public float animationTime;
        public float delay;
        public bool animate;

        public void Reset(bool willAnim = true)
        {
            position = Vector3.zero;
            animate = willAnim;
            animationTime = DEFAULT_ANIM_TIME;
            delay = 0f;
        }
    }

    /// <summary>
    /// Pairs the spawn point a character leaves with the spawn point it moves to when it changes
    /// floors.
    /// </summary>
    public struct SpawnPointAscensionData
    {
        public SpawnPoint oldSpawnPoint;
        public SpawnPoint newSpawnPoint;

        public SpawnPointAscensionData(SpawnPoint oldSpawnPoint, SpawnPoint newSpawnPoint)
        {
            this.oldSpawnPoint = oldSpawnPoint;
            this.newSpawnPoint = newSpawnPoint;
        }
    }

    /// <summary>
    /// Options for adding a status effect. Instances are pooled, so OnReleaseGenericPoolObject
    /// clears every field back to its default before the object can be reused.
    /// </summary>
    public class AddStatusEffectParams : IGenericPoolObjectOnRelease
    {
        public bool spawnEffect;
        public bool fromRoomModifier;
        public bool overrideImmunity;
        public List<IOnStatusEffectAddedRelicEffect> relicEffects;
        public RelicState sourceRelicState;
        public CardState sourceCardState;
        public Type fromEffectType;
        public bool sourceIsHero;

        /// <summary>
        /// Copies the source relic and the played card from the effect params. sourceIsHero is true
        /// only when the effect's source team is Heroes, and any other team leaves it false.
        /// </summary>
        public void ApplyEffectParams(CardEffectState cardEffectState, CardEffectParams cardEffectParams)
        {
            sourceRelicState = cardEffectParams.sourceRelic;
            sourceCardState = cardEffectParams.playedCard;
            sourceIsHero = cardEffectState.GetSourceTeamType() == Team.Type.Heroes;
        }

        /// <summary>
        /// Does the same as the non-generic overload, and also records the effect class T in
        /// fromEffectType.
        /// </summary>
        public void ApplyEffectParams<T>(CardEffectState cardEffectState, CardEffectParams cardEffectParams) where T : ICardEffect
        {
            ApplyEffectParams(cardEffectState, cardEffectParams);
            fromEffectType = typeof(T);
        }

        public void Clear()
        {
            spawnEffect = false;
            fromRoomModifier = false;
            overrideImmunity = false;
            relicEffects = null;
            sourceRelicState = null;
            sourceCardState = null;
            fromEffectType = null;
            sourceIsHero = false;
        }

        public void OnReleaseGenericPoolObject()
        {
            Clear();
        }
    }
    /// <summary>
    /// A single shared instance built with every field at its default. Callers that need no special
    /// options can pass it instead of taking an object from the pool.
    /// </summary>
    public readonly static AddStatusEffectParams defaultAddStatusEffectParams = new AddStatusEffectParams();

    /// <summary>
    /// Options for removing a status effect. It follows the same pooling rule as
    /// AddStatusEffectParams, and its fields are cleared when the object is released.
    /// </summary>
    public class RemoveStatusEffectParams : IGenericPoolObjectOnRelease
    {
        public bool removeAtEndOfTurn;
        public bool showNotification;
        public bool fromCardUpgrade;
        public RelicState sourceRelicState;
        public CardState sourceCardState;
        public Type fromEffectType;

        /// <summary>
        /// Copies only the source relic and the played card. Unlike the add variant, it records no
        /// source team.
        /// </summary>
        public void ApplyEffectParams(CardEffectParams cardEffectParams)
        {
            sourceRelicState = cardEffectParams.sourceRelic;
            sourceCardState = cardEffectParams.playedCard;
        }

        public void ApplyEffectParams<T>(CardEffectParams cardEffectParams) where T : ICardEffect
        {
            ApplyEffectParams(cardEffectParams);
            fromEffectType = typeof(T);
        }

        public void Clear()
        {
            removeAtEndOfTurn = false;
            showNotification = false;
            fromCardUpgrade = false;
            sourceRelicState = null;
            sourceCardState = null;
            fromEffectType = null;
        }

        public void OnReleaseGenericPoolObject()
        {
            Clear();
        }
    }
    /// <summary>
    /// A shared instance with default field values, the removal counterpart of
    /// defaultAddStatusEffectParams.
    /// </summary>
    public readonly static RemoveStatusEffectParams defaultRemoveStatusEffectParams = new RemoveStatusEffectParams();

    /// <summary>
    /// The mutable per-character values. A StateInformation linked to another character stores its
    /// own values for everything except Hp and MaxHp, which it forwards.
    /// </summary>
    private sealed class StateInformation
    {
        /// <summary>
        /// When this is set, the Hp and MaxHp properties read and write through the linked
        /// character's PrimaryStateInformation. The check uses Unity's object truth test, so a
        /// destroyed linked object counts as unset.
        /// </summary>
        public CharacterState linkedCharacterState { get; set; }

        private ObfuscatedNumber maxHp = new ObfuscatedNumber();
        /// <summary>
        /// Setting a value above HealthCeiling stores HealthCeiling instead. Only the upper bound
        /// is applied, so negative values pass through. hpDirtied is set on this instance even when
        /// the write is forwarded.
        /// </summary>
        public int MaxHp
        {
            get
            {
                if (linkedCharacterState)
                   return linkedCharacterState.PrimaryStateInformation.MaxHp;
                else
                   return Convert.ToInt32(maxHp.Value);
            }
            set
            {
                if (linkedCharacterState)
                {
                    linkedCharacterState.PrimaryStateInformation.MaxHp = Mathf.Min(value, HealthCeiling);
                }
                else
                {
                    maxHp.Value = Mathf.Min(value, HealthCeiling);
                }
                hpDirtied = true;
            }
        }

        public bool canBeHealed = false;
        public bool canAttack = false;
        public bool ascendsTrainAutomatically = false;
        public bool loopsBetweenTrainFloors = false;
        public bool firedDeathTrigger = false;
        public bool spawning = false;
        public bool despawned = false;
        public bool eaten = false;
        public bool diedFromEaten = false;
        public bool burnedOut = false;
        public bool hasFinishedDying = false;
        public bool isBeingRemoved = false;
        public bool isSacrifice = false;
        public bool isRecruitedUnit = false;
        public int cooldown = 0;
        public int cooldownAtSpawn = 0;
        public bool isUnitAbilityFromEquipment = false;
        public bool isUnitAbilityResolving = false;
        private ObfuscatedNumber size = new ObfuscatedNumber();
        /// <summary>
        /// Size is never forwarded; each StateInformation keeps its own value, even when linked.
        /// </summary>
        public int Size
        {
            get
            {
                return Convert.ToInt32(size.Value);
            }
            set
            {
                size.Value = value;
            }
        }

        private ObfuscatedNumber hp = new ObfuscatedNumber();
        /// <summary>
        /// Forwarded and capped exactly like MaxHp. The cap is HealthCeiling, not MaxHp, so this
        /// setter never limits Hp to the current MaxHp.
        /// </summary>
        public int Hp
        {
            get
            {
                if (linkedCharacterState)
                    return linkedCharacterState.PrimaryStateInformation.Hp;
                else
                    return Convert.ToInt32(hp.Value);
            }
            set
            {
                if (linkedCharacterState)
                {
                    linkedCharacterState.PrimaryStateInformation.Hp = Mathf.Min(value, HealthCeiling);
                }
                else
                {
                    hp.Value = Mathf.Min(value, HealthCeiling);
                }
                hpDirtied = true;
            }
        }

        public CardData unitAbilityCardData = null;
        public CardData prevUnitAbilityCardData = null;
        /// <summary>
        /// Set by the Hp and MaxHp setters. It stays set until other code clears it.
        /// </summary>
        public bool hpDirtied = false; // Dirtied on hp/maxHp setters
        public bool wasDamagedByLastAction = false;
        /// <summary>
        /// Copied into preview snapshots with the rest of the state. UpdateCardPlayPreviewVisuals
        /// receives a bumpAmount from ComparableStats for the ascend/descend preview.
        /// </summary>
        public int previewBumpAmount = 0;
        /// <summary>
        /// A set, so adding the same trigger twice records it once.
        /// </summary>
        public HashSet<CharacterTriggerState> deathWishSources = new HashSet<CharacterTriggerState>();

        public ObfuscatedNumber attackDamage = new ObfuscatedNumber();
        public int AttackDamage
        {
            get
            {
                return Convert.ToInt32(attackDamage.Value);
            }
            set
            {
                attackDamage.Value = value;
            }
        }

        public ObfuscatedNumber attackDamageAddedFromUpgrades = new ObfuscatedNumber();
        public int AttackDamageAddedFromUpgrades
        {
            get
            {
                return Convert.ToInt32(attackDamageAddedFromUpgrades.Value);
            }
            set
            {
                attackDamageAddedFromUpgrades.Value = value;
            }
        }

        public ObfuscatedNumber damageBuff = new ObfuscatedNumber();
        public int DamageBuff
        {
            get
            {
                return Convert.ToInt32(damageBuff.Value);
            }
            set
            {
                damageBuff.Value = value;
            }
        }

        public ObfuscatedNumber damageBuffFromStatusEffects = new ObfuscatedNumber();
        public int DamageBuffFromStatusEffects
        {
            get
            {
                return Convert.ToInt32(damageBuffFromStatusEffects.Value);
            }
            set
            {
                damageBuffFromStatusEffects.Value = value;
            }
        }

        /// <summary>
        /// Starts at 1, so a new character can hold one equipment card until the limit is raised.
        /// </summary>
        public ObfuscatedNumber equipmentLimit = new ObfuscatedNumber(1);
        public int EquipmentLimit
        {
            get
            {
                return Convert.ToInt32(equipmentLimit.Value);
            }
            set
            {
                equipmentLimit.Value = value;
            }
        }

        public PlayerManager.MoonPhase moonPhaseMask = PlayerManager.MoonPhase.None;
        /// <summary>
        /// Status effects are keyed by an id string, and statusEffects maps each id to its state
        /// and stack count.
        /// </summary>
        public List<string> statusEffectsDirtied = new List<string>();
        public Dictionary<string, StatusEffectStack> statusEffects = new Dictionary<string, StatusEffectStack>();
        public Dictionary<string, int> synergizeStatusEffects = new Dictionary<string, int>();
        public List<IRoomStateModifier> roomStateModifiers = new List<IRoomStateModifier>();

        public Dictionary<string, int> maxHpFromUpgrades = new Dictionary<string, int>();

        public SpawnPoint spawnPoint;
        public SpawnPoint lastKnownSpawnPoint;
        public CharacterState lastAttackerCharacter;
        public CharacterState lastFeederCharacter;

        public List<CardState> equipment = new List<CardState>();
        public List<CardUpgradeState> appliedCardUpgrades = new List<CardUpgradeState>();

        public CoroutineSignal<CharacterDeathParams> deathSignal = new CoroutineSignal<CharacterDeathParams>();
        public CoroutineSignal characterRemovedSignal = new CoroutineSignal();
        public Signal<CharacterState, int> hpChangedSignal = new Signal<CharacterState, int>();
        public Signal<string, int> statusEffectChangedSignal = new Signal<string, int>();

        /// <summary>
        /// Drops references to other characters and spawn points, empties the equipment, upgrade
        /// and max-hp lists, and removes all signal listeners, so nothing keeps firing into or
        /// holding onto this state after destruction.
        /// </summary>
        public void OnDestroy()
        {
            linkedCharacterState = null;
            lastKnownSpawnPoint = null;
            spawnPoint = null;
            lastAttackerCharacter = null;
            lastFeederCharacter = null;
            equipment.Clear();
            appliedCardUpgrades.Clear();
            maxHpFromUpgrades.Clear();
            deathSignal.RemoveAllListeners();
            characterRemovedSignal.RemoveAllListeners();
            hpChangedSignal.RemoveAllListeners();
            statusEffectChangedSignal.RemoveAllListeners();
        }

        /// <summary>
        /// Builds an unlinked snapshot for previews. Hp and max hp are read from the linked
        /// character when there is one, so the copy holds fixed numbers rather than forwarding.
        /// Value fields are copied. The lists, sets and dictionaries get new containers holding the
        /// same elements. Card upgrades and status effect states get new instances, so preview
        /// changes to them do not reach the live state.
        /// </summary>
        public StateInformation DeepCopyForPreview()
        {
            StateInformation replacementState = new StateInformation();

            // GetMaxHP and GetHP are used when linked, and the stored value is used when not
            // linked.
            replacementState.maxHp = new ObfuscatedNumber(linkedCharacterState?.GetMaxHP() ?? maxHp.Value);
            replacementState.hp = new ObfuscatedNumber(linkedCharacterState?.GetHP() ?? hp.Value);
            replacementState.size = new ObfuscatedNumber(size.Value);
            replacementState.canBeHealed = canBeHealed;
            replacementState.canAttack = canAttack;
            replacementState.ascendsTrainAutomatically = ascendsTrainAutomatically;
            replacementState.loopsBetweenTrainFloors = loopsBetweenTrainFloors;
            replacementState.attackDamage = new ObfuscatedNumber(attackDamage.Value);
            replacementState.damageBuff = new ObfuscatedNumber(damageBuff.Value);
            replacementState.damageBuffFromStatusEffects = new ObfuscatedNumber(damageBuffFromStatusEffects.Value);
            replacementState.spawning = spawning;
            replacementState.despawned = despawned;
            replacementState.eaten = eaten;
            replacementState.diedFromEaten = diedFromEaten;
            replacementState.burnedOut = burnedOut;
            replacementState.hpDirtied = hpDirtied;
            replacementState.firedDeathTrigger = firedDeathTrigger;
            replacementState.hasFinishedDying = hasFinishedDying;
            replacementState.isBeingRemoved = isBeingRemoved;
            replacementState.isSacrifice = isSacrifice;
            replacementState.cooldown = cooldown;
            replacementState.cooldownAtSpawn = cooldownAtSpawn;
            replacementState.isUnitAbilityFromEquipment = isUnitAbilityFromEquipment;
            replacementState.isUnitAbilityResolving = isUnitAbilityResolving;
            replacementState.unitAbilityCardData = unitAbilityCardData;
            replacementState.prevUnitAbilityCardData = prevUnitAbilityCardData;
            replacementState.previewBumpAmount = previewBumpAmount;
            replacementState.wasDamagedByLastAction = wasDamagedByLastAction;
            replacementState.moonPhaseMask = moonPhaseMask;
            replacementState.equipmentLimit = equipmentLimit;

            // A new list with the same ids, so dirty-marking in the preview leaves the live list
            // as it was.
            replacementState.statusEffectsDirtied = new List<string>(statusEffectsDirtied);

            replacementState.deathWishSources = new HashSet<CharacterTriggerState>();
            foreach (CharacterTriggerState characterTrigger in deathWishSources)
            {
                replacementState.deathWishSources.Add(characterTrigger);
            }

            replacementState.roomStateModifiers = new List<IRoomStateModifier>();
            foreach (IRoomStateModifier roomStateMod in roomStateModifiers)
            {
                replacementState.roomStateModifiers.Add(roomStateMod);
            }

            // The dictionary constructor copies every key/value pair into a separate dictionary.
            replacementState.maxHpFromUpgrades = new Dictionary<string, int>(maxHpFromUpgrades);

            // These are reference copies. The snapshot points at the same spawn points and
            // characters as the live state.
            replacementState.spawnPoint = spawnPoint;
            replacementState.lastKnownSpawnPoint = lastKnownSpawnPoint;
            replacementState.lastAttackerCharacter = lastAttackerCharacter;
            replacementState.lastFeederCharacter = lastFeederCharacter;

            replacementState.equipment = new List<CardState>(equipment);
            // Each upgrade is rebuilt through Setup from the live one, so changing an upgrade in
            // the preview leaves the original untouched.
            replacementState.appliedCardUpgrades = new List<CardUpgradeState>(appliedCardUpgrades.Count);
            foreach (CardUpgradeState cardUpgradeState in appliedCardUpgrades)
            {
                CardUpgradeState copiedCardUpgradeState = new CardUpgradeState();
                copiedCardUpgradeState.Setup(cardUpgradeState);
                replacementState.appliedCardUpgrades.Add(copiedCardUpgradeState);
            }

            // Signals are cloned so that adding or removing listeners on the snapshot does not
            // affect the live signals.
            replacementState.deathSignal = deathSignal.Clone();
            replacementState.characterRemovedSignal = characterRemovedSignal.Clone();
            replacementState.hpChangedSignal = hpChangedSignal.Clone();
            replacementState.statusEffectChangedSignal = statusEffectChangedSignal.Clone();

            // This must run after roomStateModifiers is copied, because each copied status effect
            // state is given the snapshot's modifier list rather than the live one.
            replacementState.statusEffects = new Dictionary<string, StatusEffectStack>();
            foreach (KeyValuePair<string, StatusEffectStack> statusEffectStackPair in statusEffects)
            {
                StatusEffectStack stack = statusEffectStackPair.Value;
                StatusEffectStack copiedStack = new StatusEffectStack(stack.State.DeepCopyForPreview(replacementState.roomStateModifiers), stack.Count);
                replacementState.statusEffects.Add(statusEffectStackPair.Key, copiedStack);
            }

            return replacementState;
        }
    }

    /// <summary>
    /// Input bundle for setting up a character, with its data, team, visuals and the managers it
    /// needs.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S3459:Unassigned members should be removed", Justification = "Fields are assigned automatically by reflection / serialization.")]
    public class CharacterStateSetup
    {
        public int cheatId;
        public CharacterData characterData;
        public CharacterData originalCharacterData;
        public CardState spawnerCard;
        public Team.Type characterTeam;
        public GameObject displayIconPrefab;
        public Sprite characterSprite;
        public bool isRecruitedUnit;
        public ICharacterManager characterManager;
        public AllGameManagers allGameManagers;
    }

    /// <summary>
    /// The VFX prefab to spawn, and whether it is being spawned for a preview.
    /// </summary>
    public class SetupVfxData
    {
        public GameObject prefab;
        public bool previewMode;

        public SetupVfxData(GameObject prefab, bool previewMode)
        {
            this.prefab = prefab;
            this.previewMode = previewMode;
        }
    }

    /// <summary>
    /// One status effect's state and its stack count.
    /// </summary>
    public sealed class StatusEffectStack
    {
        public StatusEffectState State { get; }
        private ObfuscatedNumber _count = new ObfuscatedNumber();

        /// <summary>
        /// Writes are clamped to the range from 0 to StatusEffectStacksCeiling for stackable
        /// effects, and from 0 to 1 for others. For example, setting a non-stackable effect to 3
        /// stores 1, and setting any effect to -2 stores 0.
        /// </summary>
        public int Count
        {
            get
            {
                return Convert.ToInt32(_count.Value);
            }
            set
            {
                int ceiling = State.IsStackable() ? CharacterState.StatusEffectStacksCeiling : 1;
                _count.Value = Mathf.Clamp(value, 0, ceiling);
            }
        }

        /// <summary>
        /// State is assigned first because the Count setter depends on it. The initial count is
        /// written straight to the backing field, so it is not clamped until the next assignment
        /// through Count.
        /// </summary>
        public StatusEffectStack(StatusEffectState setState, int setCount = 0)
        {
            State = setState;
            _count.Value = setCount;
        }

        public override string ToString()
        {
            return JsonUtility.ToJson(this);
        }

        /// <summary>
        /// With the Default display type, VFX shows whenever stacks were added. With LastStack, it
        /// shows only when exactly one stack remains. Any other display type returns false.
        /// </summary>
        public bool ShouldShowVFX(bool stacksAdded)
        {
            StatusEffectData.VFXDisplayType vfxDisplayType = State.GetSourceStatusEffectData().GetVFXDisplayType();

            switch (vfxDisplayType)
            {
                case StatusEffectData.VFXDisplayType.Default:
                    return stacksAdded;
                case StatusEffectData.VFXDisplayType.LastStack:
                    return Count == 1;
            }

            return false;
        }

        /// <summary>
        /// The opposite check to ShouldShowVFX. Default removes the VFX once the count reaches 0 or
        /// less. LastStack removes it whenever the count is not 1: going from 1 to 2 stacks hides
        /// it, and dropping back to 1 lets ShouldShowVFX show it again.
        /// </summary>
        public bool ShouldRemoveVFX()
        {
            StatusEffectData.VFXDisplayType vfxDisplayType = State.GetSourceStatusEffectData().GetVFXDisplayType();

            switch (vfxDisplayType)
            {
                case StatusEffectData.VFXDisplayType.Default:
                    return Count <= 0;
                case StatusEffectData.VFXDisplayType.LastStack:
                    return Count != 1;
            }

            return false;
        }
    }

    /// <summary>
    /// Optional parameters for firing triggers. Callers set only the fields they need and leave the
    /// rest at these defaults.
    /// </summary>
    public class FireTriggersData
    {
        public string paramString = string.Empty;
        public int paramInt;
        public int paramInt2;
        public CharacterState overrideTargetCharacter;
        public bool disableLastSpawnedCharacterTargeting = false;
        public CharacterState overrideLastSpawnedCharacter;
        public bool isReplayable = true;

        public const int ParamIntDefault = 0;
        public const bool IsReplayable = true;
    }

    /// <summary>
    /// Tracks the movement currently playing on this character.
    /// </summary>
    private MovementStateCur movementStateCur = new MovementStateCur();
    /// <summary>
    /// A small state machine for movements. Each new state ends the previous one, DoneCount goes up
    /// once per movement that finishes or is interrupted, and any registered callbacks fire when
    /// that happens.
    /// </summary>
    public class MovementStateCur
    {
        public MovementState StatePrev { get { return _statePrev; } }
        public MovementState State { get { return _state; } }
        public MovementState StateHitReactReturn { get { return _stateHitReactReturn; } }
        public int DoneCount { get { return _doneCount; } }

        private MovementState _statePrev = MovementState.None;
        private MovementState _state = MovementState.None;
        private MovementState _stateHitReactReturn = MovementState.None;
        private bool _movementDone = true;
        private int _doneCount = 0;
        private int _setStateCount = 0;
        private MovementDoneCallback _movementDoneCallback = null;

        /// <summary>
        /// SetDone(true) runs first, so a movement that has not finished has its callbacks invoked
        /// with wasInterrupted true before the state changes. StateHitReactReturn keeps the last
        /// state that was not HitReact. For example, going Walk, then HitReact, leaves it at Walk,
        /// so the hit react knows which state to return to.
        /// </summary>
        public void IncrState(MovementState stateNew, MovementDoneCallback callback = null)
        {
            SetDone(true);
            _statePrev = _state;
            _state = stateNew;
            _stateHitReactReturn = stateNew == MovementState.HitReact ? _stateHitReactReturn : stateNew;
            _movementDone = false;
            _setStateCount++;
            AddCallback(callback);
        }

        /// <summary>
        /// Callbacks are only accepted while the movement is unfinished. Once it is done nothing
        /// would ever invoke them, so the call logs an error and returns. Several callbacks are
        /// combined into one multicast delegate.
        /// </summary>
        public void AddCallback(MovementDoneCallback callback)
        {
            if (callback == null)
            {
                return;
            }
            if (IsDone())
            {
                Log.Error(LogGroups.Animation, $"{nameof(MovementStateCur)}.{nameof(AddCallback)}: Callback not added because state [{_state}] is already done, so callback would never have been called.");
                return;
            }

            _movementDoneCallback = _movementDoneCallback == null ?
                    callback :
                    _movementDoneCallback + callback;
        }

        /// <summary>
        /// Only the change from unfinished to done counts and fires callbacks. Calling it again on
        /// a finished movement does nothing except clear the callback. The callback is always
        /// dropped afterwards, so each one fires at most once.
        /// </summary>
        public void SetDone(bool wasInterrupted = false)
        {
            if (!_movementDone)
            {
                _doneCount++;
                _movementDoneCallback?.Invoke(wasInterrupted);
            }
            _movementDone = true;
            _movementDoneCallback = null;
        }

        public bool IsDone()
        {
            return _movementDone;
        }

        public int GetSetStateCount()
        {
            return _setStateCount;
        }

        /// <summary>
        /// Raises the set-state count without changing state, so code that compares counts sees a
        /// change.
        /// </summary>
        public void IncrSetStateCount()
        {
            _setStateCount++;
        }
    }

    /// <summary>
    /// Captures which completion to wait for. If the movement is still running, the token needs one
    /// more completion. For example, with DoneCount at 4 and a movement in progress, the token is
    /// done once DoneCount reaches 5, whether the movement finishes or is interrupted by the next
    /// IncrState.
    /// </summary>
    public struct MovementDoneToken
    {
        private int _doneCountRequired;
        private MovementStateCur _movementStateCur;

        public MovementDoneToken(MovementStateCur movementStateCur)
        {
            _doneCountRequired = movementStateCur.IsDone() ? movementStateCur.DoneCount : movementStateCur.DoneCount + 1;
            _movementStateCur = movementStateCur;
        }

        public bool IsDone()
        {
            // A default token with no MovementStateCur counts as done, so waiting on it ends
            // immediately.
            return IsNull() || _movementStateCur.DoneCount >= _doneCountRequired;
        }

        public bool IsNull()
        {
            return _movementStateCur == null;
        }
    }

    private List<StatusEffectStackData> allStartingStatusEffects = new List<StatusEffectStackData>();
    private List<string> statusEffectImmunities = new List<string>();
    private string debugName = string.Empty;
    public Signal<bool> ChatterClearedSignal = new Signal<bool>();

    /// <summary>
    /// Shows the before/after result of a card play on the health bar and the attack display. The
    /// hp colour follows current hp first and uses max hp only when current hp is unchanged. For
    /// example, if hp stays at 10 and max hp rises from 10 to 12, the hp shows as Heal. The attack
    /// colour compares total damage, attack times number of attacks.
    /// </summary>
    public void UpdateCardPlayPreviewVisuals(bool setEnabled, bool showMaxHp, ComparableStats before, ComparableStats after)
    {
        AssertNotDestroyed();

        // Returns without changes when the UI, the health bar or the attack display is missing.
        CharacterUI characterUI = GetCharacterUI();
        if (characterUI == null)
        {
            return;
        }

        PrimaryAbilityDisplay primaryAbilityDisplay = characterUI.GetPrimaryAbilityDisplay();
        HealthBarUI healthBarUI = characterUI.GetHealthBarUI();
        if (healthBarUI == null || primaryAbilityDisplay == null)
        {
            return;
        }

        HealthBarUI.HealthColor hpColor = HealthBarUI.HealthColor.Normal;
        if (after.hp > before.hp)
        {
            hpColor = HealthBarUI.HealthColor.Heal;
        } else if (after.hp < before.hp)
        {
            hpColor = HealthBarUI.HealthColor.Damage;
        } else if (after.maxHp > before.maxHp)
        {
            hpColor = HealthBarUI.HealthColor.Heal;
        } else if (after.maxHp < before.maxHp)
        {
            hpColor = HealthBarUI.HealthColor.Damage;
        }
        HealthBarUI.HealthColor armorColor = HealthBarUI.HealthColor.Normal;
        if (after.armor > before.armor)
        {
            armorColor = HealthBarUI.HealthColor.Heal;
        } else if (after.armor < before.armor)
        {
            armorColor = HealthBarUI.HealthColor.Damage;
        }

        PrimaryAbilityDisplay.AttackColor atkColor = PrimaryAbilityDisplay.AttackColor.Normal;
        // For example, going from 5 damage with 2 attacks (10) to 4 damage with 3 attacks (12)
        // shows Increase, even though each hit is weaker.
        int totalBefore = before.attack * before.numAttacks;
        int totalAfter = after.attack * after.numAttacks;
        if (totalAfter > totalBefore)
        {
            atkColor = PrimaryAbilityDisplay.AttackColor.Increase;
        } else if (totalAfter < totalBefore)
        {
            atkColor = PrimaryAbilityDisplay.AttackColor.Decrease;
        }

        // The bars are made modifiable so the new values can be written. When the preview is
        // enabled they are then left non-modifiable, and when it is disabled they are left
        // modifiable.
        healthBarUI.SetModifiable(true);
        // Armor is shown if either side of the comparison has any.
        bool hasArmor = before.armor != 0 || after.armor != 0;
        healthBarUI.SetShowMaxHp(showMaxHp, hasArmor);
        healthBarUI.SetHealth(after.hp, after.armor, after.maxHp, hasArmor);
        healthBarUI.SetCurrentHealthColor(hpColor, armorColor);
        healthBarUI.SetModifiable(!setEnabled);

        primaryAbilityDisplay.SetModifiable(true);
        primaryAbilityDisplay.SetShowMaxAttack(false);
        primaryAbilityDisplay.Set(before.canAttack, after.attack, after.numAttacks, after.unmodifiedAttack, atkColor);
        primaryAbilityDisplay.SetModifiable(!setEnabled);

        // The ascend/descend preview shows the bump only while the preview is enabled, and 0
        // clears it.
        characterUI.ToggleAscendDescendPreview(setEnabled ? after.bumpAmount : 0);
        characterUI.ToggleCharacterHover(showMaxHp, this);
    }

    /// <summary>
    /// Brings the character back at 1 hp, with max hp at least 1, and uses up one undying stack. It
    /// clears the dying and sacrifice flags, plays a hit react and runs harvest triggers at its
    /// spawn point. It queues the reanimated and death triggers, refreshes room attachments and UI,
    /// and raises the death signal with this character as the dead unit. Finally it waits until the
    /// background-out movement has finished.
    /// </summary>
    public IEnumerator ReviveFromUndyingStatus(CardState damageSourceCard = null, CharacterState attacker = null)
    {
        SetHealth(1, Mathf.Max(1, GetMaxHP()));
        RemoveStatusEffect("undying", 1, true);
        PrimaryStateInformation.hasFinishedDying = false;
        PrimaryStateInformation.isSacrifice = false;

        float hitReactTime = ActiveTiming.HitReactTime;
        float pct = GetBalanceData().GetCharacterAnimationData().hitReactBackTimePct;
        float dist = GetBalanceData().GetCharacterAnimationData().hitReactBackDist;
        DoMovementHitReact(hitReactTime, pct, dist);
        // Wait for half the hit-react.
        yield return CoreUtil.WaitForSecondsOrBreak(hitReactTime * 0.5f);
        yield return ApplyHarvestTriggers(GetSpawnPoint(false));

        CombatManager combatManager = allGameManagers.GetCoreManagers().GetCombatManager();
        combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnReanimated);
        CharacterState.FireTriggersData fireTriggersData = new FireTriggersData();
        fireTriggersData.paramInt = 1;
        // The death trigger is queued with paramInt set to 1 through FireTriggersData.
        combatManager.QueueTrigger(this, CharacterTriggerData.Trigger.OnDeath, fireTriggersData: fireTriggersData);

        yield return roomManager.UpdateTrainRoomAttachments();
        RefreshStatsVisibility();
        UpdateCharacterStateUI();
        CharacterDeathParams deathParams = new CharacterDeathParams
        {
            deadCharacter = this,
            attackingCharacter = attacker,
            attackingCard = damageSourceCard,
            coreGameManagers = allGameManagers.GetCoreManagers(),
            popupNotificationManager = popupNotificationManager 
        };
        yield return PrimaryStateInformation.deathSignal.Invoke(deathParams);

        saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitsResurrectedAfterCrewUnlocked, 1);

        float timeOut = ActiveTiming.BackgroundFadeTime;
        MovementDoneToken token = DoMovementBackgroundOut(timeOut);
        // Waits on a token, not a fixed time, so the coroutine ends when the movement finishes or
        // is interrupted.
        yield return new WaitUntil(() => {
            return token.IsDone();
        });
    }

    /// <summary>
    /// Returns true as soon as any death or hatch trigger contains a spawn-monster effect. Other
    /// trigger types are not checked.
    /// </summary>
    public bool WillSpawnChildUnitsOnDeath()
    {
        foreach (CharacterTriggerState characterTriggerState in GetTriggers())
        {
            CharacterTriggerData.Trigger trigger = characterTriggerState.GetTrigger();
            if (trigger == CharacterTriggerData.Trigger.OnDeath || trigger == CharacterTriggerData.Trigger.OnHatched)
            {
                foreach (CardEffectState cardEffectState in characterTriggerState.GetEffects())
                {
                    if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The nine trigger types in this list.
    /// </summary>
    private readonly CharacterTriggerData.Trigger[] runStatsTriggersTracked = { CharacterTriggerData.Trigger.OnSpawn,
        CharacterTriggerData.Trigger.PostCombat,
        CharacterTriggerData.Trigger.OnHeal,
        CharacterTriggerData.Trigger.CardSpellPlayed,
        CharacterTriggerData.Trigger.OnDeath,
        CharacterTriggerData.Trigger.OnKill,
        CharacterTriggerData.Trigger.OnAnyUnitDeathOnFloor,
        CharacterTriggerData.Trigger.OnFeed,
        CharacterTriggerData.Trigger.OnEaten };

    /// <summary>
    /// The destroyed state is expected to only move forward. A repeated or backward state, or a
    /// call during preview on a character not spawned in preview, is logged as an error but still
    /// applied. The UI is updated before the field.
    /// </summary>
    public void SetDestroyedState(DestroyedState destroyedState)
    {
        if (destroyedState <= this.destroyedState)
        {
            Log.Error(LogGroups.Engine, $"Error: {nameof(CharacterState)}.{nameof(SetDestroyedState)}: {this}: Current destroyed state {this.destroyedState}, New destroyed state {destroyedState}");
        }
        if (!SpawnedInPreviewMode && PreviewMode)
        {
            Log.Error(LogGroups.Engine, $"Error: {nameof(CharacterState)}.{nameof(SetDestroyedState)}: {this}: called in preview mode");
        }

        Log.Info(LogGroups.Engine, $"{nameof(CharacterState)}.{nameof(SetDestroyedState)}: {this}: Current destroyed state {this.destroyedState}, New destroyed state {destroyedState}, Coroutine stack: [{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
        charUI.SetDestroyedState(destroyedState);
        this.destroyedState = destroyedState;
    }

    /// <summary>
    /// Returns the previous setting so the caller can restore it afterwards.
    /// </summary>
    public bool SetAllowDestroyedAccess(bool allow)
    {
        bool settings = allowDestroyedAccess;
        charUI.OrNull()?.SetAllowDestroyedAccess(allow);
        allowDestroyedAccess = allow;
        return settings;
    }

    /// <summary>
    /// Reports an error when the character has reached the given destroyed state or a later one.
    /// The true final boss is only reported once fully Destroyed. Being in the remove list is
    /// tolerated while destroyed access is allowed. Production builds log without a stack trace.
    /// </summary>
    public void AssertNotDestroyed(DestroyedState destroyedStateNotAllowed = DestroyedState.InRemoveList)
    {
        if (isTrueFinalBoss)
        {
            destroyedStateNotAllowed = DestroyedState.Destroyed;
        }
        if (destroyedState >= destroyedStateNotAllowed)
        {
            if (destroyedState != DestroyedState.InRemoveList || !allowDestroyedAccess)
            {
                Log.LogAType(CoreUtil.IsProductionBuild() ? LansaLix.Logging.LogType.Exception : LansaLix.Logging.LogType.ExceptionAndStrackTrace, LogGroups.Engine, $"Error: {nameof(CharacterState)}.{nameof(AssertNotDestroyed)}: [DDI] {debugName}: destroyed state {destroyedState}, Coroutine stack: [{CoroutineController.CurrentExecuting?.PrintStack("|")}]");
            }
        }
    }

    public PlayerManager.MoonPhase GetMoonPhaseMask()
    {
        return PrimaryStateInformation.moonPhaseMask;
    }

    // To be used when we want to recalc the moon phase even if it perhaps already was understood
    public IEnumerator ResetMoonPhaseUnderstanding()
    {
        // Characters that are not initialized are skipped, and the mask is left as it is.
        if (!Initialized)
        {
            yield break;
        }

        // Resets the known moonphase
        PrimaryStateInformation.moonPhaseMask = PlayerManager.MoonPhase.None;

        yield return UpdateMoonPhaseUnderstanding();
    }

    // Sets the PrimaryAbilityDisplay and HealthBarUI modifiable to true
    private void SetBarsModifiable()
    {
        // Either display may be missing, and each one is handled on its own.
        CharacterUI characterUI = GetCharacterUI();
        if (characterUI == null)
            return;

        PrimaryAbilityDisplay primaryAbilityDisplay = characterUI.GetPrimaryAbilityDisplay();
        if (primaryAbilityDisplay != null)
        {
            primaryAbilityDisplay.SetModifiable(true);
        }
        HealthBarUI healthBarUI = characterUI.GetHealthBarUI();
        if (healthBarUI != null)
        {
            healthBarUI.SetModifiable(true);
        }
    }

    /// <summary>
    /// Lets every enchant effect on every trigger get ready for preview. Effects that are not
    /// enchants are skipped.
    /// </summary>
    private void PrepareEnchantmentsForPreview()
    {
        // Go through triggers
        for (int i = 0; i < triggers.Count; ++i)
        {
            CharacterTriggerState characterTrigger = triggers[i];
            List<CardEffectState> effects = characterTrigger.GetEffects();
            for (int j = 0; j < effects.Count; ++j)
            {
                CardEffectState cardEffectState = effects[j];
                if (cardEffectState.GetCardEffect() is ICardEffectEnchant enchantEffect)
                {
                    enchantEffect.PrepareForPreview();
                }
            }
        }
    }

    public override string ToString()
    {
        // Unity appends "(Clone)" to instantiated object names, and removing it keeps log names
        // short. CheatId is added so that two characters with the same name can be told apart.
        return $"{name.Replace("(Clone)", "")} [{CheatId}]";
    }

    /// <summary>
    /// A world movement waiting in a queue, with an optional action to run when the point is
    /// reached.
    /// </summary>
    private sealed class QueuedWorldMovementData
    {
        public WorldMovementData worldMovementData;
        public Action onReachedPoint;

        /// <summary>
        /// The movement struct is copied by value. The callback delegate is shared by both copies.
        /// </summary>
        public QueuedWorldMovementData Copy()
        {
            return new QueuedWorldMovementData()
                {
                    worldMovementData = worldMovementData, 
                    onReachedPoint = onReachedPoint,
                };
        }
    }
    public partial struct ComparableStats
    {
        public int hp;
        public int maxHp;
        public int armor;
        public bool canAttack;
        public int attack;
        public int numAttacks;
        public int bumpAmount;
        public int unmodifiedAttack;
    }

    /// <summary>
    /// Storage for the IHasWeakRef implementation.
    /// </summary>
    private WeakRef<CharacterState> _weakReference = new WeakRef<CharacterState>();
}
