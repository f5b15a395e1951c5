/*
 * Runs the enemy "Heroes" team in tower combat. It spawns waves from a spawn pattern, moves units
 * up or around the rooms each turn, and runs outer-train-boss and true-final-boss actions. It also
 * decides on each removal whether the battle is won, and forwards roster events to registered
 * listeners. Most methods share activeHeroes, spawnPatternPhase and outerTrainBoss, so their
 * results depend on what earlier calls left there. Callers are expected to set the spawn pattern
 * and VFX manager and call StartCombat before BeginInitialSpawn, because those calls fill fields
 * the spawning code reads. The other managers arrive through the DepInjector provider callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using LansaLix;
using Random = UnityEngine.Random;
using LansaLix.Logging;

/// <summary>
/// Serves as the character manager for the Heroes team, which is why GetTeamType returns
/// Team.Type.Heroes. It is a client that receives other managers in NewProviderAvailable, and a
/// provider that registers itself in Start.
/// </summary>
public sealed class HeroManager : MonoBehaviour, ICharacterManager, IClient, IProvider
{
    /// <summary>
    /// Static counter for debug unit ids, set back to 0 in Start. CreateHeroState gives a live unit
    /// the current value and then increments it. A preview unit gets the negated value and the
    /// counter does not advance. For example, after three live spawns the counter is 3, so a
    /// preview unit gets -3 and the next live unit gets 3.
    /// </summary>
    private static int HeroCheatId;

    [SerializeField]
    private AllGameData allGameData;
    [SerializeField]
    private GameObject defaultCharacterPrefab;
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc specialEnemySpawnVFXPrefab;
    [SerializeField]
    private List<CharacterDeathVFX> deathVFXPrefabs;
    [SerializeField]
    private GameObject fireballVFXPrefab;
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc bossSpawnVFXPrefab;
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    private VfxAtLoc hellforgedBossSpawnVFXPrefab;
    [SerializeField]
    private GameObject bossActionVFXPrefab;
    [SerializeField]
    private GameObject bossQueueVFXPrefab;
    [SerializeField]
    [VfxAtLoc(VfxAtLoc.LocAttr.Character)]
    [Tooltip("Plays when the boss transitions to the relentless phase.")]
    private VfxAtLoc bossTransitionVFXPrefab;
    [SerializeField]
    private GameObject bossRelentlessVFXPrefab;
    [SerializeField]
    private GameObject displayIconPrefab;
    [SerializeField]
    private MessageUI messageUI;
    [SerializeField]
    private RoomManager roomManager;
    [SerializeField]
    private CombatManager combatManager;
    [SerializeField]
    private CardManager cardManager;
    [SerializeField]
    private MonsterManager monsterManager;
    [SerializeField]
    private SceneVFXManager sceneVfxManager;
    [SerializeField]
    [IgnoreForUnitTest]
    private RoomUI roomUI;
    [SerializeField]
    private CameraControls gameCamera;
    [SerializeField]
    private Sprite treasureHeroRewardSprite;
    /// <summary>
    /// DoOuterTrainBossSpawning compares the spawned boss's source data against this list and runs
    /// the combat intro coroutine only for entries found here.
    /// </summary>
    [SerializeField]
    private List<CharacterData> arkionFtueUnits = new List<CharacterData>();
    /// <summary>
    /// Listener wrappers, notified in insertion order by SendNoMoreHeroesNotifications,
    /// SendAddedNotifications and SendStatusEffectAppliedNotifications. OnDestroy empties the list.
    /// </summary>
    [SerializeField]
    private List<ICharacterNotificationsContainer> charactersNotifications;
    /// <summary>
    /// FormerlySerializedAs lets scene data stored under the named field load into this one.
    /// DoTrueFinalBossSpawning plays this shake after each boss set is placed.
    /// </summary>
    [UnityEngine.Serialization.FormerlySerializedAs("hellforgedBossSpawnShakeParams")]
    [SerializeField]
    private ScreenManager.CameraShakeParams trueFinalBossSpawnShakeParams;

    /// <summary>
    /// Set by SetVFXManager and SetSoundManager rather than by injection. Spawning and boss code
    /// dereference them without checks, so both setters must run first.
    /// </summary>
    private GameVFXManager vfxManager;
    private SoundManager soundManager;
    /// <summary>
    /// Filled and cleared by the DepInjector callbacks below. Each stays null until a provider
    /// supplying that type is installed.
    /// </summary>
    private StatusEffectManager statusEffectManager;
    private RelicManager relicManager;
    private AssetLoadingManager assetLoadingManager;
    private PlayerManager playerManager;
    private PopupNotificationManager popupNotificationManager;
    private SaveManager saveManager;
    private AllGameManagers allGameManagers;

    /// <summary>
    /// Relic states applied to the Heroes team. SetHeroBlessings replaces them and removes their
    /// save mutators, and StopCombat clears them through SetHeroBlessings(null).
    /// </summary>
    private List<RelicState> heroBlessings = new List<RelicState>();
    /// <summary>
    /// Live roster that queries, win checks and turn processing read. EnterTower, the special, boss
    /// and in-room spawn paths add to it. It is handed to CharacterState.RemoveCharacter, which
    /// takes units out of it.
    /// </summary>
    private List<CharacterState> activeHeroes = new List<CharacterState>();
    /// <summary>
    /// Units counted as dead during a combat preview. InnerCharacterDeath receives this list,
    /// FilterIgnoredCharacters strips its members from other lists, and ClearPreviewList empties
    /// it.
    /// </summary>
    private List<CharacterState> previewIgnoreHeroes = new List<CharacterState>();
    /// <summary>
    /// Passed to CharacterState.RemoveCharacter alongside the roster. ProcessRemovals destroys the
    /// GameObject of every entry here and then empties the list.
    /// </summary>
    private List<CharacterState> removeHeroes = new List<CharacterState>();
    /// <summary>
    /// Scratch list shared by the spawn and per-room phase coroutines. Each user clears it before
    /// filling it.
    /// </summary>
    private List<CharacterState> toProcessHeroes = new List<CharacterState>();
    /// <summary>
    /// Scratch list in DoAscension. It is first used for a room's units, then reused for the units
    /// that changed rooms.
    /// </summary>
    private List<CharacterState> ascensionHeroes = new List<CharacterState>();
    /// <summary>
    /// Pyre-room units collected by DoTowerAttacks so their info panels can be shown before room
    /// combat and hidden after it.
    /// </summary>
    private List<CharacterState> towerAttackHeroes = new List<CharacterState>();
    /// <summary>
    /// Indices into the spawn pattern's true-final-boss list. While any remain, HasNextBoss is true
    /// and CheckWinCondition returns false. DoTrueFinalBossSpawning empties the list after placing
    /// the sets.
    /// </summary>
    private List<int> queuedTrueFinalBosses = new List<int>();

    /// <summary>
    /// Rebuilt by every DoAscension call with one entry per room index. Each entry maps a unit that
    /// will land in that room to its old and new spawn points.
    /// </summary>
    private Dictionary<int, Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>> roomIndexToCharacterSpawnPair
        = new Dictionary<int, Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>>();

    /// <summary>
    /// Per room index, units whose movement speed is not 1. DoAscension plays their movement-speed
    /// visual before that room's moves animate.
    /// </summary>
    private Dictionary<int, List<CharacterState>> heroesWithMovementStatus = new Dictionary<int, List<CharacterState>>();
    private SpawnPatternData spawnPattern;
    /// <summary>
    /// Number of waves already spawned. A value of 0 means the initial spawn has not run. It is
    /// compared against the pattern's group count to tell whether the spawn queue is empty.
    /// </summary>
    private int spawnPatternPhase;
    /// <summary>
    /// Room indices that received units this turn, with no duplicates. HandlePostAscension, the
    /// EnterTower callback on non-initial spawns and special spawns fill it. DoSpawningCoroutine
    /// and DoAscension clear it.
    /// </summary>
    private List<int> roomIndiciesWithAscendedHeroes = new List<int>();
    /// <summary>
    /// Cached from the save in StartCombat. The first gates treasure spawning in
    /// DoSpawningCoroutine, and the second selects the boss variant in DoOuterTrainBossSpawning.
    /// </summary>
    private bool treasureAndTraitorCharactersEnabled;
    private bool harderOuterTrainBossEnabled;
    /// <summary>
    /// RemoveBossActionQueuedVFX despawns this outside preview mode and nulls it. StartCombat and
    /// StopCombat null it after despawning every pooled instance of the queue prefab.
    /// </summary>
    private GameObject currentBossQueueVFX;
    private List<CharacterState> toProcessSubtypeCharacters = new List<CharacterState>();

    /// <summary>
    /// Boss returned by GetOuterTrainBossCharacter. It is set by DoOuterTrainBossSpawning, or by
    /// DoTrueFinalBossSpawning to one unit of each placed set.
    /// </summary>
    private CharacterState outerTrainBoss;
    /// <summary>
    /// Set once a true-final-boss set spawns. From then on PreCombatBossActionPrepare skips the
    /// Relentless transition and PerformBossAction skips the standard boss attack.
    /// </summary>
    private bool hasHellforgedBoss;
    /// <summary>
    /// Reset per spawned set. The first PerformBossAction call that sees a relentless boss only
    /// sets it, so the relentless sequence runs on a later post-combat call.
    /// </summary>
    private bool hasHellforgedBossWaitedOnRelentless;

    public CameraControls GameCamera => this.gameCamera;

    #region MonoBehaviour Functions
    /// <summary>
    /// Registers with DepInjector so other clients can map this manager. It then subscribes
    /// HandleCombatPhaseSignal so the boss UI refreshes on each combat phase, and resets the debug
    /// id counter. The null and active checks only log diagnostics about how combatManager is set
    /// up.
    /// </summary>
    private void Start()
    {
        DepInjector.AddProvider(this);

        if (combatManager == null)
        {
            Log.Error(LogGroups.Engine, "combatManager is null in HeroManager.Start()");
        }
        else
        {
            if (!combatManager.isActiveAndEnabled)
            {
                Log.Error(LogGroups.Engine, $"combatManager is not activeAndEnabled (possibly not in the scene?) in HeroManager.Start()");
            }

            if (combatManager.combatPhaseSignal == null)
            {
                Log.Error(LogGroups.Engine, $"combatManager.combatPhaseSignal is null in HeroManager.Start()");
            }
        }

        combatManager.combatPhaseSignal.AddListener(HandleCombatPhaseSignal);

        HeroCheatId = 0;
    }

    /// <summary>
    /// Unregisters first and then runs ProcessRemovals, so units still queued in removeHeroes are
    /// destroyed together with the manager. After that it drops the combat phase listener and all
    /// notification listeners.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<HeroManager>(this);

        ProcessRemovals();

        combatManager.combatPhaseSignal.RemoveListener(HandleCombatPhaseSignal);

        cardManager = null;
        combatManager = null;

        charactersNotifications.Clear();
    }
    #endregion

    /// <summary>
    /// Offers the new provider to each of the seven injected fields in turn. ProviderRemoved unmaps
    /// the same seven fields.
    /// </summary>
    public void NewProviderAvailable(IProvider provider)
    {
        DepInjector.MapProvider(provider, ref statusEffectManager);
        DepInjector.MapProvider(provider, ref assetLoadingManager);
        DepInjector.MapProvider(provider, ref relicManager);
        DepInjector.MapProvider(provider, ref playerManager);
        DepInjector.MapProvider(provider, ref popupNotificationManager);
        DepInjector.MapProvider(provider, ref saveManager);
        DepInjector.MapProvider(provider, ref allGameManagers);
    }

    public void NewProviderFullyInstalled(IProvider provider)
    {
    }

    public void ProviderRemoved(IProvider provider)
    {
        DepInjector.UnmapProvider(provider, ref statusEffectManager);
        DepInjector.UnmapProvider(provider, ref assetLoadingManager);
        DepInjector.UnmapProvider(provider, ref relicManager);
        DepInjector.UnmapProvider(provider, ref playerManager);
        DepInjector.UnmapProvider(provider, ref popupNotificationManager);
        DepInjector.UnmapProvider(provider, ref saveManager);
        DepInjector.UnmapProvider(provider, ref allGameManagers);
    }

    /// <summary>
    /// Null listeners are ignored. Adding the same listener twice notifies it twice, and
    /// RemoveCharactersNotification drops every wrapper holding that listener.
    /// </summary>
    public void AddCharactersNotification(ICharacterNotifications listener)
    {
        if (listener != null)
        {
            charactersNotifications.Add(new ICharacterNotificationsContainer
            {
                Result = listener,
            });
        }
    }

    public void RemoveCharactersNotification(ICharacterNotifications listener)
    {
        charactersNotifications.RemoveAll(c => c.Result == listener);
    }

    /// <summary>
    /// Prepares pools for the three boss VFX prefabs and every death VFX. StartCombat, StopCombat
    /// and the spawn code use vfxManager, so this must run before them.
    /// </summary>
    public void SetVFXManager(GameVFXManager setVfxManager)
    {
        vfxManager = setVfxManager;

        vfxManager.SetupVfxPool(bossActionVFXPrefab);
        vfxManager.SetupVfxPool(bossQueueVFXPrefab);
        vfxManager.SetupVfxPool(bossRelentlessVFXPrefab);

        SetupDeathVfx();
    }

    public void SetSoundManager(SoundManager setSoundManager)
    {
        soundManager = setSoundManager;
    }

    /// <summary>
    /// Resets the wave counter to 0 so BeginInitialSpawn will run, and refills the boss queue. For
    /// a true-final-boss pattern the queue gets one index per boss entry, shuffled on the spawning
    /// RNG stream; three entries give a shuffled [0, 1, 2]. Other boss types leave the queue empty.
    /// </summary>
    public void SetSpawnPattern(SpawnPatternData setSpawnPattern)
    {
        spawnPatternPhase = 0;
        spawnPattern = setSpawnPattern;
        queuedTrueFinalBosses.Clear();
        if (spawnPattern.GetBossType() == SpawnPatternData.BossType.TrueFinalBoss)
        {
            for (int i = 0; i < spawnPattern.GetTrueFinalBosses().Count; i++)
            {
                queuedTrueFinalBosses.Add(i);
            }
            queuedTrueFinalBosses.Shuffle(RngId.Spawning);
        }
    }
    /// <summary>
    /// Reads the current pattern, so it needs SetSpawnPattern to have run.
    /// </summary>
    public bool IsTrueFinalBoss => spawnPattern.GetBossType() == SpawnPatternData.BossType.TrueFinalBoss;
    public List<RelicState> GetHeroBlessings() { return heroBlessings; }

    /// <summary>
    /// The outer train boss wins if one exists. Otherwise the first miniboss in roster order is
    /// reported. With neither, both outputs are 0.
    /// </summary>
    public void GetBossHP(out int hp, out int maxHP)
    {
        if(GetOuterTrainBossCharacter() != null)
        {
            hp = GetOuterTrainBossCharacter().GetHP();
            maxHP = GetOuterTrainBossCharacter().GetMaxHP();
        }
        else
        {
            foreach(var character in activeHeroes)
            {
                if(character.IsMiniboss())
                {
                    hp = character.GetHP();
                    maxHP = character.GetMaxHP();
                    return;
                }
            }
            hp = 0;
            maxHP = 0;
        }
    }

    /// <summary>
    /// Every prior blessing's mutator is removed from the save before the list is cleared. A null
    /// or empty array stops there, which is how StopCombat clears blessings. Otherwise each entry
    /// is added and one delayed display request is dispatched for the whole batch.
    /// </summary>
    public void SetHeroBlessings(RelicData[] relicData)
    {
        // Remove prior hero relics, if any
        foreach (RelicState heroBlessing in heroBlessings)
        {
            saveManager.RemoveMutator(heroBlessing);
        }
        heroBlessings.Clear();
        if (relicData == null || relicData.Length == 0)
        {
            return;
        }

        for (int i = 0; i < relicData.Length; i++)
        {
            AddHeroBlessing(relicData[i]);
        }

        RelicManager.DelayedDisplayRequest.Dispatch(RewardType.EnemyRelic);
    }

    /// <summary>
    /// Null data is ignored. The new state gets the save's mutable rules before it is added, and
    /// the RelicAdded dispatch carries the whole list with the Heroes team.
    /// </summary>
    public void AddHeroBlessing(RelicData relicData)
    {
        if (relicData == null)
        {
            return;
        }
        RelicState newRelicState = new RelicState();
        saveManager.SetupRelicWithMutableRules(newRelicState, relicData);

        heroBlessings.Add(newRelicState);
        RelicManager.RelicAdded.Dispatch(heroBlessings, newRelicState, Team.Type.Heroes, false);
    }

    /// <summary>
    /// Does nothing when there are no blessings. Otherwise it wraps each blessing as a displayable
    /// reward, opens the reward screen, and waits until that screen is no longer active, so the
    /// caller resumes only after the player closes it.
    /// </summary>
    public IEnumerator ShowOffEnemyRelics(ScreenManager screenManager)
    {
        if (heroBlessings.IsNullOrEmpty())
        {
            yield break;
        }
        List<IRewardDisplayable> rewards = new List<IRewardDisplayable>();
        foreach (var relic in heroBlessings)
        {
            rewards.Add(new RelicDisplayedAsReward(relic, RewardType.EnemyRelic));
        }
        screenManager.ShowScreen(ScreenName.Reward, s =>
        {
            (s as RewardScreen).ShowDisplayableRewards(rewards, GrantableRewardData.Source.None, null);
        });
        yield return new WaitUntil(() => !screenManager.GetScreenActive(ScreenName.Reward));
    }

    /// <summary>
    /// Clears any leftover boss queue and relentless VFX and caches the two special-character
    /// flags. BeginInitialSpawn reads the harder-boss flag, so StartCombat has to run first for
    /// that flag to take effect.
    /// </summary>
    public void StartCombat()
    {
        vfxManager.DespawnAllInstances(bossQueueVFXPrefab);
        vfxManager.DespawnAllInstances(bossRelentlessVFXPrefab);
        currentBossQueueVFX = null;
        treasureAndTraitorCharactersEnabled = saveManager.GetSpecialCharacterEnabled(SpecialCharacterType.TreasureAndTraitorCharacters);
        harderOuterTrainBossEnabled = saveManager.GetSpecialCharacterEnabled(SpecialCharacterType.HarderOuterTrainBossCharacter);
    }

    public void StopCombat()
    {
        SetHeroBlessings(null);
        vfxManager.DespawnAllInstances(bossQueueVFXPrefab);
        vfxManager.DespawnAllInstances(bossRelentlessVFXPrefab);
        currentBossQueueVFX = null;
    }

    public int GetNumCharacters()
    {
        return activeHeroes.Count;
    }

    /// <summary>
    /// The preview-ignore list is cleared first, so a new preview pass starts with every unit
    /// counted as alive. Then each unit is switched to the requested preview state.
    /// </summary>
    public void SetCharacterPreviewState(CharacterState.CombatPreviewState previewState)
    {
        ClearPreviewList();

        foreach (CharacterState characterState in activeHeroes)
        {
            if (previewState == CharacterState.CombatPreviewState.Off)
            {
                characterState.DisableCombatPreviews();
            }
            else if (previewState == CharacterState.CombatPreviewState.Calculating)
            {
                characterState.EnableCombatPreviews();
            }
            else if (previewState == CharacterState.CombatPreviewState.On)
            {
                characterState.ShowCombatPreviewResults(false);
            }
        }
    }

    public void ClearCharacterWasDamagedByLastAction()
    {
        foreach (CharacterState characterState in activeHeroes)
        {
            characterState.SetWasDamagedByLastAction(false);
        }
    }

    /// <summary>
    /// Indexes the roster directly, so an index outside 0..Count-1 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public CharacterState GetCharacter(int atIndex)
    {
        return activeHeroes[atIndex];
    }

    /// <summary>
    /// Linear scan over the roster that returns the first unit with the given debug id, or null.
    /// </summary>
    public CharacterState Cheat_GetCharacterById(int id)
    {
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
    /// A null or none subtype always passes. For a living unit in the roster, the answer is whether
    /// the subtype filter puts it in the scratch list. A dead unit, or one outside the roster, is
    /// asked directly. The scratch list is cleared on entry so an earlier call's results never leak
    /// in.
    /// </summary>
    public bool DoesCharacterPassSubtypeCheck(CharacterState character, SubtypeData subtype)
    {
        toProcessSubtypeCharacters.Clear();

        if (subtype == null || subtype.IsNone)
        {
            return true;
        }

        if (character.IsAlive && activeHeroes.Contains(character))
        {
            AddCharactersWithSubtypeToList(toProcessSubtypeCharacters, subtype);
            return toProcessSubtypeCharacters.Contains(character);
        }
        else
        {
            return character.GetHasSubtype(subtype);
        }
    }

    /// <summary>
    /// Appends without clearing, so the caller owns the list and any earlier contents stay.
    /// </summary>
    public void AddCharactersWithSubtypeToList(List<CharacterState> outCharacters, SubtypeData subtype)
    {
        foreach (CharacterState heroManagerCharacterState in activeHeroes)
        {
            if (heroManagerCharacterState.GetHasSubtype(subtype))
            {
                outCharacters.Add(heroManagerCharacterState);
            }
        }
    }

    public bool HasCharacterWithStatusEffect(string statusID)
    {
        return GetCharacterWithStatusEffect(statusID) != null;
    }

    /// <summary>
    /// Returns the first unit in roster order that holds the status, or null when none does.
    /// </summary>
    public CharacterState GetCharacterWithStatusEffect(string statusID)
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            CharacterState characterState = activeHeroes[i];
            if (characterState.HasStatusEffect(statusID))
            {
                return characterState;
            }
        }
        return null;
    }

    public bool HasCharacterWithVisibleTrigger()
    {
        return GetCharacterWithVisibleTrigger() != null;
    }

    /// <summary>
    /// Skips the outer train boss even when it has visible triggers.
    /// </summary>
    public CharacterState GetCharacterWithVisibleTrigger()
    {
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            CharacterState characterState = activeHeroes[i];
            if (characterState.HasAnyVisibleTriggers() && !characterState.IsOuterTrainBoss())
            {
                return characterState;
            }
        }
        return null;
    }

    /// <summary>
    /// Does anything only during the player action phase. In a true-final-boss fight with a boss
    /// present, it sacrifices the boss and lets normal removal decide the win. Otherwise it fires
    /// the combat-finished signal, notifies listeners, and waits until the save reaches the
    /// post-combat rewards sequence.
    /// </summary>
    public IEnumerator Cheat_EndBattle()
    {
        if (combatManager.IsPlayerActionPhase())
        {
            if (IsTrueFinalBoss && GetOuterTrainBossCharacter() != null)
            {
                yield return GetOuterTrainBossCharacter().Sacrifice(null, false, false);
            }
            else
            {
                combatManager.combatFinishedSignal.Dispatch();
                yield return SendNoMoreHeroesNotifications();
                yield return new WaitUntil(() => saveManager.GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards);
            }
        }
    }

    public IEnumerator RemoveAllCharactersAtScenarioEnd()
    {
        yield return RemoveCharactersForScenarioEnd();
    }

    /// <summary>
    /// Scans the roster from last to first and removes the first unit whose removal would win; it
    /// is vanished, not killed. For example, with an empty spawn queue and roster [A, boss], the
    /// boss is found first and its removal runs the finish path inside RemoveCharacter. If no unit
    /// qualifies, listeners get the no-more-heroes notification directly.
    /// </summary>
    private IEnumerator RemoveCharactersForScenarioEnd()
    {
        CharacterState removingCharacter = null;
        for (int i = activeHeroes.Count - 1; i >= 0; --i)
        {
            CharacterState heroCharacterState = activeHeroes[i];
            if (CheckWinCondition(heroCharacterState))
            {
                removingCharacter = heroCharacterState;
                break;
            }
        }

        if (removingCharacter != null)
        {
            LansaLix.Logging.Log.Info(LogGroups.Gameplay, $"Removing character {removingCharacter} - IsDead: {removingCharacter.IsDead}");
            yield return RemoveCharacter(removingCharacter, false, true, false);
        }
        else
        {
            yield return SendNoMoreHeroesNotifications();
        }
    }

    public void AddCharactersToList(List<CharacterState> outCharacters)
    {
        foreach (CharacterState characterState in activeHeroes)
        {
            outCharacters.Add(characterState);
        }
    }

    /// <summary>
    /// Returns the roster list itself as a read-only view, so later additions and removals show
    /// through it.
    /// </summary>
    public IReadOnlyList<CharacterState> GetCharactersReadOnly()
    {
        return activeHeroes;
    }

    public void AddCharactersInTowerToList(List<CharacterState> outCharacters)
    {
        AddCharactersInTowerToList(outCharacters, false);
    }

    /// <summary>
    /// Collects heroes room by room from index 0 upward. allowDead is passed to each room's filter.
    /// A null list is logged and left alone.
    /// </summary>
    public void AddCharactersInTowerToList(List<CharacterState> outCharacters, bool allowDead)
    {
        if (outCharacters == null)
        {
            Log.Error(LogGroups.Gameplay, "AddCharactersInTowerToList expects a non-NULL list parameter!");
            return;
        }

        int numRooms = roomManager.GetNumRooms();
        for (int i = 0; i < numRooms; i++)
        {
            roomManager.GetRoom(i).AddCharactersToList(outCharacters, Team.Type.Heroes, allowDead);
        }
    }

    /// <summary>
    /// A room index that yields no room adds nothing.
    /// </summary>
    public void AddCharactersInRoomToList(List<CharacterState> outCharacters, int roomIndex)
    {
        if (outCharacters == null)
        {
            Log.Error(LogGroups.Gameplay, "AddCharactersInRoomToList expects a non-NULL list parameter!");
            return;
        }

        RoomState room = roomManager.GetRoom(roomIndex);
        if (room != null)
        {
            room.AddCharactersToList(outCharacters, Team.Type.Heroes);
        }
    }

    public CharacterState GetOuterTrainBossCharacter()
    {
        return outerTrainBoss;
    }

    /// <summary>
    /// Returns the first roster unit flagged as outer train boss that currently stands in the given
    /// room, or null.
    /// </summary>
    public CharacterState GetOuterTrainBossCharacterAtRoom(int roomIndex)
    {
        foreach (var character in activeHeroes)
        {
            if (character.IsOuterTrainBoss() && character.GetCurrentRoomIndex() == roomIndex)
            {
                return character;
            }
        }

        return null;
    }

    /// <summary>
    /// Adds nothing, so the passed list is left unchanged.
    /// </summary>
    public void AddCharactersSpawnedByCardToList(List<CharacterState> outCharacters, CardState cardState)
    {
    }

    public void ClearPreviewList()
    {
        previewIgnoreHeroes.Clear();
    }

    /// <summary>
    /// In preview mode the death is only simulated, and removed units are recorded in
    /// previewIgnoreHeroes. If the win condition holds afterwards, the running preview coroutine is
    /// stopped.
    /// </summary>
    public IEnumerator RemoveCharacter(CharacterState removeCharacter, bool death, bool vanishUnit, bool isLastDeathInSet = false, bool ignoreTriggers = false, bool doNotFullyRemove = false, bool fireRemovedSignal = false)
    {
        if (saveManager.PreviewMode)
        {
            yield return removeCharacter.InnerCharacterDeath(death, previewIgnoreHeroes, ignoreTriggers);

            if (CheckWinCondition(removeCharacter))
            {
                combatManager.StopRunningBattlePreviewCoroutine();
            }
        }
        else
        {
            // The win is decided before removal, while the unit is still in activeHeroes.
            // Replay and boss-defeat relics run before the death, and the finish signal fires
            // after it.
            bool willWin = CheckWinCondition(removeCharacter);

            if (willWin)
            {
                allGameManagers.GetReplayManager().OnStopCombatBegin();
                relicManager.ApplyOnBossDefeatedRelicEffects(removeCharacter);
            }

            yield return removeCharacter.RemoveCharacter(death, vanishUnit, activeHeroes, removeHeroes, roomUI, isLastDeathInSet, ignoreTriggers, doNotFullyRemove, fireRemovedSignal);

            if (willWin)
            {
                combatManager.combatFinishedSignal.Dispatch();
                yield return SendNoMoreHeroesNotifications();
            }
        }
    }

    /// <summary>
    /// Acts only in preview mode. It walks backwards so RemoveAt does not shift unvisited items;
    /// with [A, B, C] and B ignored, removing index 1 leaves A at index 0 for the next step.
    /// </summary>
    public void FilterIgnoredCharacters(List<CharacterState> otherList)
    {
        if (!saveManager.PreviewMode)
        {
            return;
        }

        for (int idx = otherList.Count - 1; idx >= 0; --idx)
        {
            if (previewIgnoreHeroes.Contains(otherList[idx]))
            {
                otherList.RemoveAt(idx);
            }
        }
    }

    /// <summary>
    /// Skipped in preview mode. The prefab is the first whose death type matches; an unmapped type
    /// gives null to SpawnVfx.
    /// </summary>
    public void SpawnVfxAtPosition(CharacterState characterState, Vector3 deathVFXPos)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }
        var vfxPrefab = GetDeathVFXPrefab(characterState.GetDeathType());
        vfxManager.SpawnVfx(vfxPrefab, deathVFXPos, saveManager.PreviewMode);
    }

    public bool HasNextBoss()
    {
        return queuedTrueFinalBosses.Count > 0;
    }

    /// <summary>
    /// The battle is won when no true-final bosses remain queued, and either every wave is spent
    /// with no heroes left but the removed one, or the removed unit is a boss or miniboss with no
    /// living companion boss.
    /// </summary>
    public bool CheckWinCondition(CharacterState removeCharacter)
    {
        if (HasNextBoss())
        {
            return false;
        }

        if (GetSpawnQueueEmpty() && activeHeroes.TrueForAll(hero => hero == removeCharacter))
        {
            return true;
        }
        else if (removeCharacter.IsOuterTrainBoss() || removeCharacter.IsMiniboss())
        {
            if (FindPairedCompanionBoss(removeCharacter) != null)
            {
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Searches every tower hero, dead ones included, plus the outer train boss, and returns the
    /// first companion boss not dead beyond revival. The outer train boss is excluded unless
    /// includeOuterTrainBoss is set. The pooled list is returned when the using block ends,
    /// including through the early return.
    /// </summary>
    public CharacterState FindCompanionBoss(bool includeOuterTrainBoss = false)
    {
        using (GenericPools.GetList<CharacterState>(out var characters))
        {
            AddCharactersInTowerToList(characters, true);
            if (GetOuterTrainBossCharacter() != null)
            {
                characters.Add(GetOuterTrainBossCharacter());
            }

            foreach (var character in characters)
            {
                if (character != null && !character.IsDeadAndUnrevivable)
                {
                    if (character.IsCompanionBoss())
                    {
                        if (includeOuterTrainBoss || !character.IsOuterTrainBoss())
                        {
                            return character;
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Returns null during a true-final-boss fight or when the removed unit is not a boss.
    /// Otherwise it returns the first other companion boss still alive or revivable. For example,
    /// if two companion bosses exist and one dies while the other can still revive, the survivor is
    /// returned and CheckWinCondition reports no win.
    /// </summary>
    public CharacterState FindPairedCompanionBoss(CharacterState removeCharacter)
    {
        if (IsTrueFinalBoss)
        {
            return null;
        }

        if (!removeCharacter.IsAnyBoss())
        {
            return null;
        }

        using (GenericPools.GetList<CharacterState>(out var characters))
        {
            AddCharactersInTowerToList(characters, true);
            if (GetOuterTrainBossCharacter() != null)
            {
                characters.Add(GetOuterTrainBossCharacter());
            }

            foreach (var character in characters)
            {
                if (character != null && !character.IsDeadAndUnrevivable)
                {
                    if (character.IsCompanionBoss() && character != removeCharacter)
                    {
                        return character;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Sends nothing once combat has stopped running. Otherwise each listener's coroutine finishes
    /// before the next one starts.
    /// </summary>
    private IEnumerator SendNoMoreHeroesNotifications()
    {
        if (!combatManager.GetIsRunningCombat())
        {
            yield break;
        }

        for (int i = 0; i < charactersNotifications.Count; i++)
        {
            yield return charactersNotifications[i].Result.NoMoreHeroes();
        }
    }

    /// <summary>
    /// Runs only while the wave counter is still 0; once DoSpawning has advanced it, repeat calls
    /// do nothing. The first wave enters before the movement intro, and the boss for the pattern's
    /// boss type spawns last.
    /// </summary>
    public IEnumerator BeginInitialSpawn(BalanceData.TimingData timingData, CombatFtue combatFtue)
    {
        // We're still in ye old init phase, so do this spawning
        if (spawnPatternPhase == 0)
        {
            Log.Info(LogGroups.Gameplay, $"Beginning initial hero spawn");
            yield return DoSpawning(timingData, true);
            yield return combatFtue.TryEnemyMovementIntroCoroutine(this);
            switch (spawnPattern.GetBossType())
            {
                case SpawnPatternData.BossType.OuterTrainBoss:
                    yield return DoOuterTrainBossSpawning(timingData, combatFtue);
                    break;
                case SpawnPatternData.BossType.TrueFinalBoss:
                    yield return DoTrueFinalBossSpawning(timingData);
                    break;
            }
        }
    }

    /// <summary>
    /// Hero end-turn effects run before ascension. Info panels stay hidden while units move. If
    /// combat ends during ascension, for example through a pyre-room fight, the turn stops before
    /// the closing pause.
    /// </summary>
    public IEnumerator DoTurn(BalanceData.TimingData timingData, BalanceData.AnimationTimingData animationTimingData)
    {
        Log.Info(LogGroups.Gameplay, $"Running hero turn");
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.HeroTurnBeginPause);

        // allow Heroes to take action before ascending
        yield return EndTurn();

        SetAllAdditionalInfoHidden(true);
        yield return DoAscension(timingData, animationTimingData);

        if (!combatManager.GetIsRunningCombat())
        {
            yield break;
        }

        SetAllAdditionalInfoHidden(false);
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.HeroTeamTurnEnd);
    }

    /// <summary>
    /// Spawning is skipped while the turn count is 0. The closing pause is skipped if spawning
    /// ended combat.
    /// </summary>
    public IEnumerator DoEndOfTurn(BalanceData.TimingData timingData)
    {
        // No spawning on the first turn
        if (combatManager.GetTurnCount() > 0)
        {
            yield return DoSpawningCoroutine(timingData);
        }

        if (!combatManager.GetIsRunningCombat())
        {
            yield break;
        }

        SetAllAdditionalInfoHidden(false);
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.HeroTeamTurnEnd);
    }

    /// <summary>
    /// Queues OnTeamTurnBegin for every hero in the room and then runs the queue once, so the
    /// triggers resolve together.
    /// </summary>
    public IEnumerator DoOnTeamTurnBeginEffects(RoomState room)
    {
        toProcessHeroes.Clear();
        room.AddCharactersToList(toProcessHeroes, Team.Type.Heroes);
        foreach (CharacterState character in toProcessHeroes)
        {
            combatManager.QueueTrigger(character, CharacterTriggerData.Trigger.OnTeamTurnBegin);
        }
        yield return combatManager.RunTriggerQueue();
    }

    /// <summary>
    /// Each living hero in the room runs its post-combat step in turn, and dead ones are skipped.
    /// The same pattern is used by the two room-combat phases below.
    /// </summary>
    public IEnumerator PostRoomCombat(int roomIndex, BalanceData.TimingData timingData)
    {
        Log.Info(LogGroups.Gameplay, $"Entering hero PostRoomCombat phase for room {roomIndex}");
        toProcessHeroes.Clear();
        roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessHeroes, Team.Type.Heroes);
        foreach (CharacterState characterState in toProcessHeroes)
        {
            if (characterState.IsAlive)
            {
                yield return characterState.PostCombat(timingData, roomUI);
            }
        }
    }

    public IEnumerator RoomCombatAlmostComplete(int roomIndex, BalanceData.TimingData timingData)
    {
        Log.Info(LogGroups.Gameplay, $"Entering hero RoomCombatAlmostComplete phase for room {roomIndex}");
        toProcessHeroes.Clear();
        roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessHeroes, Team.Type.Heroes);
        foreach (CharacterState characterState in toProcessHeroes)
        {
            if (characterState.IsAlive)
            {
                yield return characterState.AlmostPostRoomCombat(timingData);
            }
        }
    }

    public IEnumerator RoomCombatComplete(int roomIndex, BalanceData.TimingData timingData)
    {
        Log.Info(LogGroups.Gameplay, $"Entering hero RoomCombatComplete phase for room {roomIndex}");
        toProcessHeroes.Clear();
        roomManager.GetRoom(roomIndex).AddCharactersToList(toProcessHeroes, Team.Type.Heroes);
        foreach (CharacterState characterState in toProcessHeroes)
        {
            if (characterState.IsAlive)
            {
                yield return characterState.PostRoomCombat(timingData);
            }
        }
    }

    /// <summary>
    /// Queues a non-replayable PreCombat trigger for every hero that may attack or heal, and
    /// resolves them all with a single queue run.
    /// </summary>
    public IEnumerator PreCombat(BalanceData.TimingData timingData, RoomUI roomUI)
    {
        Log.Info(LogGroups.Gameplay, $"Entering hero PreCombat phase");
        foreach (CharacterState characterState in activeHeroes)
        {
            combatManager.QueueTrigger(characterState, CharacterTriggerData.Trigger.PreCombat, null, canAttackOrHeal: true,
                fireTriggersData: new CharacterState.FireTriggersData
                {
                    isReplayable = false,
                });
        }

        yield return combatManager.RunTriggerQueue();

        // If the outer train boss is on top of the tower, then attack the boss
        if (GetOuterTrainBossCharacter() != null)
        {
            // The loop stops one short of the top room. With 4 rooms it checks rooms 0 to 2, and
            // any enabled one among them cancels the boss tower attack.
            bool heroHasMoved = false;
            for (int i = 0; i < roomManager.GetNumRooms() - 1; i++)
            {
                heroHasMoved |= roomManager.GetRoom(i).IsRoomEnabled();
            }

            if (!heroHasMoved)
            {
                yield return DoBossTowerAttack(timingData, roomUI);
            }
        }
    }

    /// <summary>
    /// Switches the boss to Relentless only when it is in the Casting phase, all waves are spawned
    /// and no true-final-boss set is present. In that case it plays the transition VFX and marks
    /// the phase change for display. It then picks the next action and moves the boss toward that
    /// action's target room.
    /// </summary>
    private IEnumerator PreCombatBossActionPrepare(BalanceData.TimingData timingData)
    {
        bool enteringRelentless = false;
        if (GetOuterTrainBossCharacter().GetBossState().GetCurrentAttackPhase() == BossState.AttackPhase.Casting
            && GetSpawnQueueEmpty()
            && !hasHellforgedBoss)
        {
            GetOuterTrainBossCharacter().GetCharacterUI().ShowEffectVFX(GetOuterTrainBossCharacter(), bossTransitionVFXPrefab, 0);
            GetOuterTrainBossCharacter().GetBossState().AdvanceToAttackPhase(BossState.AttackPhase.Relentless);
            enteringRelentless = true;
        }

        GetOuterTrainBossCharacter().DecideNextAction(roomManager);
        if (GetOuterTrainBossCharacter().GetNextBossAction() != null)
        {
            yield return ShowNextBossAction(GetOuterTrainBossCharacter().GetNextBossAction(), timingData, enteringRelentless);
        }
    }

    /// <summary>
    /// Queues a non-replayable EndTurnPreHandDiscard trigger for every hero and resolves them in
    /// one queue run.
    /// </summary>
    public IEnumerator EndTurnPreHandDiscard(BalanceData.TimingData timingData)
    {
        Log.Info(LogGroups.Gameplay, $"Entering hero EndTurnPreHandDiscard phase");
        foreach (CharacterState characterState in activeHeroes)
        {
            combatManager.QueueTrigger(characterState, CharacterTriggerData.Trigger.EndTurnPreHandDiscard, null, canAttackOrHeal: true,
                fireTriggersData: new CharacterState.FireTriggersData
                {
                    isReplayable = false,
                });
        }
        yield return combatManager.RunTriggerQueue();
    }

    /// <summary>
    /// TriggerSetup fixes the targeted room before it is read, and the move is shown with the
    /// camera following.
    /// </summary>
    private IEnumerator ShowNextBossAction(BossActionState actionState, BalanceData.TimingData timingData, bool showPhaseChange = false)
    {
        CharacterState bossCharacter = GetOuterTrainBossCharacter();
        int currentRoomIndex = bossCharacter.GetCurrentRoomIndex();

        actionState.TriggerSetup(bossCharacter, roomManager, currentRoomIndex);
        int nextRoomIndex = actionState.GetTargetedRoomIndex();

        yield return HandleBossMovement(actionState, timingData, currentRoomIndex, nextRoomIndex, showPhaseChange, true);
    }

    /// <summary>
    /// No move is needed when the post-action room equals the current one, or for a room-destroy
    /// action. Either way the action is reset so it can be set up again next time.
    /// </summary>
    private IEnumerator ShowBossPostAction(BossActionState actionState, BalanceData.TimingData timingData)
    {
        CharacterState bossCharacter = GetOuterTrainBossCharacter();
        int currentRoomIndex = bossCharacter.GetCurrentRoomIndex();
        int nextRoomIndex = actionState.GetPostActionRoomIndex();

        if (currentRoomIndex == nextRoomIndex || actionState.IsRoomDestroyAction())
        {
            actionState.Reset();
            yield break;
        }

        yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCombatPause);
        yield return HandleBossMovement(actionState, timingData, currentRoomIndex, nextRoomIndex, false, false);

        actionState.Reset();
    }

    /// <summary>
    /// Returns early unless the pattern's boss type is the outer train boss and the boss is alive.
    /// Even without a room change, a phase change re-seats the boss in its room. After a real move,
    /// the room-change triggers follow in fixed order: ascension or descension, shift, sentry, then
    /// unit order. A move from room 1 to room 3 gives +2, which maps to Up.
    /// </summary>
    private IEnumerator HandleBossMovement(BossActionState actionState, BalanceData.TimingData timingData, int currentRoomIndex, int nextRoomIndex, bool showPhaseChange, bool moveCamera)
    {
        CharacterState bossCharacter = GetOuterTrainBossCharacter();
        if (spawnPattern.GetBossType() != SpawnPatternData.BossType.OuterTrainBoss)
        {
            yield break;
        }

        if (bossCharacter.IsDead)
        {
            yield break;
        }

        Log.Info(LogGroups.Determinism, $"Boss Room [{nextRoomIndex}]");

        if (moveCamera)
        {
            yield return roomUI.SetSelectedRoom(nextRoomIndex);
        }

        if (currentRoomIndex != nextRoomIndex || showPhaseChange)
        {
            if (moveCamera)
            {
                roomManager.EnableRoomSelection(false);
            }

            RoomState roomState = roomManager.GetRoom(nextRoomIndex);
            yield return roomState.MoveBossToRoom(GetOuterTrainBossCharacter(), true, moveCamera);
        }

        bossCharacter.UpdateRoomRelentlessVfx();

        if (!actionState.IsEmptyAction())
        {
            if (showPhaseChange)
            {
                bossCharacter.GetCharacterUI().ApplyStateToUI(bossCharacter, popupNotificationManager, 0, false, false);
            }
        }

        if (currentRoomIndex != nextRoomIndex || showPhaseChange)
        {
            if (currentRoomIndex != nextRoomIndex)
            {
                yield return PostAscensionDescensionSingularCharacterTrigger(bossCharacter, GetBumpDirection(nextRoomIndex - currentRoomIndex));
                yield return ShiftCharacterTrigger(bossCharacter);
                yield return combatManager.SentryCharacterTrigger(bossCharacter, nextRoomIndex);
                yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
            }

            if (showPhaseChange)
            {
                bossCharacter.ShowCharacter(false);
                yield return roomUI.SetSelectedRoom(nextRoomIndex);
                roomManager.EnableRoomSelection(true);
                yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCharacterMovementPause);
            }
        }
    }

    /// <summary>
    /// Acts only in the pre-combat boss phase after all waves have spawned. It force-ascends the
    /// first living non-outer companion boss alone with looping forced, then gives it one
    /// relentless stack. Because the target must lack relentless, each companion boss is handled at
    /// most once. The camera follows it only when there is no outer train boss, with the room index
    /// clamped to at least 0.
    /// </summary>
    private IEnumerator PerformCompanionBossAction(CombatManager.Phase phase)
    {
        if (GetSpawnQueueEmpty() && phase == CombatManager.Phase.BossActionPreCombat)
        {
            var companionBoss = FindCompanionBoss(false);
            if (companionBoss != null && !companionBoss.HasStatusEffect("relentless"))
            {
                yield return DoAscension(combatManager.ActiveTiming, allGameData.GetBalanceData().GetAnimationTimingData(), companionBoss, true);
                companionBoss.AddStatusEffect("relentless", 1, null, true);
                companionBoss.RemoveTriggersOnRelentlessChange();
                if (GetOuterTrainBossCharacter() == null)
                {
                    roomUI.SetSelectedRoom(Mathf.Max(companionBoss.GetCurrentRoomIndex(), 0));
                }
            }
        }
    }

    /// <summary>
    /// The companion boss acts first. A missing or dead outer train boss ends the action there. For
    /// a relentless true-final boss, the first call only records that it waited, and a later
    /// post-combat call runs the relentless sequence instead of the normal action.
    /// </summary>
    public IEnumerator PerformBossAction(BalanceData.TimingData timingData, RoomUI roomUI, CombatManager.Phase phase)
    {
        CharacterState outerTrainBoss = GetOuterTrainBossCharacter();
        yield return PerformCompanionBossAction(phase);

        if (!(outerTrainBoss?.IsAlive ?? false))
        {
            yield break;
        }
        if (phase == CombatManager.Phase.BossActionPreCombat)
        {
            yield return PreCombatBossActionPrepare(timingData);
        }

        BossActionState bossAction = outerTrainBoss.GetNextBossAction();
        if (hasHellforgedBoss && outerTrainBoss.HasStatusEffect("relentless"))
        {
            if (hasHellforgedBossWaitedOnRelentless && phase == CombatManager.Phase.BossActionPostCombat)
            {
                bool animateHellforgedBossMovement = saveManager.GetActiveGameSpeed() < SaveManager.GameSpeed.Ultra;
                yield return PerformHellforgedBossRelentlessAction(timingData, roomUI, animateHellforgedBossMovement);
                yield break;
            }
            else
            {
                hasHellforgedBossWaitedOnRelentless = true;
            }
        }


        // Room-destroy actions run only in the post-combat boss phase and other actions only in
        // the pre-combat phase. A null action, or the presence of a true-final-boss set, also
        // skips the attack. In every skipped case the boss is hidden and room selection is turned
        // back on.
        if (bossAction == null || (bossAction.IsRoomDestroyAction() && phase != CombatManager.Phase.BossActionPostCombat)
            || (!bossAction.IsRoomDestroyAction() && phase != CombatManager.Phase.BossActionPreCombat) || hasHellforgedBoss)
        {
            outerTrainBoss.ShowCharacter(false);
            roomManager.EnableRoomSelection(true);
            yield break;
        }

        if (!bossAction.IsEmptyAction())
        {
            // An index of -1 means the boss is not in any room, so no attack is shown.
            int roomIndex = outerTrainBoss.GetCurrentRoomIndex();
            if (roomIndex == -1)
            {
                yield break;
            }
            RoomState roomState = roomManager.GetRoom(roomIndex);
            roomManager.EnableRoomSelection(false);
            outerTrainBoss.ShowCharacter(true);

            yield return RemoveBossActionQueuedVFX();

            // Starts with the room-destroy animation and relentless timings, where the post-attack
            // wait equals the wind-up. For spell actions these are replaced by the unit attack
            // timings and the hit-react time.
            CharacterUI.Anim anim = CharacterUI.Anim.Attack;
            CharacterState.MovementActionType movementActionType = CharacterState.MovementActionType.Attack;
            BalanceData.AnimationTimingData animationTimingData = allGameData.GetBalanceData().GetAnimationTimingData();
            float windUpDuration = animationTimingData.relentlessEnemyRoomDestroyWindup;
            float attackDuration = animationTimingData.relentlessEnemyRoomDestroyAttackDuration;
            float waitAfterAttackDuration = windUpDuration;
            if (!bossAction.IsRoomDestroyAction())
            {
                anim = CharacterUI.Anim.Attack_Spell;
                movementActionType = CharacterState.MovementActionType.BossSpellAttack;
                windUpDuration = timingData.UnitAttackWindUpDuration;
                attackDuration = timingData.UnitAttackDuration;
                waitAfterAttackDuration = timingData.HitReactTime;
            }

            yield return roomUI.SetSelectedRoom(roomIndex);
            outerTrainBoss.PlayCharacterSound("Combat_BossSpellPrep");
            outerTrainBoss.DoMovementAttacking(windUpDuration, attackDuration, movementActionType, null, anim);

            yield return CoreUtil.WaitForSecondsOrBreak(waitAfterAttackDuration);
            gameCamera.DoDamageShake(saveManager.GetCameraShakeEnabled(), CharacterState.DamageShake.Boss);
            if (bossAction.IsRoomDestroyAction())
            {
                yield return CoreUtil.WaitForSecondsOrBreak(animationTimingData.relentlessEnemyRoomDestroyAttackDuration);
            }
            outerTrainBoss.ShowCharacter(false);
            roomManager.EnableRoomSelection(true);
            outerTrainBoss.GetCharacterUI().ShowEffectVFX(outerTrainBoss, outerTrainBoss.GetSourceCharacterData().GetBossSpellCastVfx(), 0);
            outerTrainBoss.GetCharacterStateThatHasMesh().GetCharacterUI().OnAnimEvent(CharacterUI.AnimNote.BossSpellCast);
            roomState.ShowEffectVFX(vfxManager, outerTrainBoss.GetSourceCharacterData().GetBossRoomSpellCastVfx(), Team.Type.None);

            // Destroys rooms from the boss's room up to, but not including, that room plus its
            // movement speed, capped at the top room. Clamp with the value itself as the minimum
            // only caps. Room 1 at speed 2 with 4 rooms targets 3 and destroys rooms 1 and 2; room
            // 2 at speed 3 caps at 3 and destroys room 2 only.
            if (bossAction.IsRoomDestroyAction())
            {
                int nextBossRoomIndex = roomState.GetRoomIndex();
                nextBossRoomIndex += outerTrainBoss.GetMovementSpeed();
                nextBossRoomIndex = Mathf.Clamp(nextBossRoomIndex, nextBossRoomIndex, roomManager.GetNumRooms() - 1);
                for (int i = roomState.GetRoomIndex(); i < nextBossRoomIndex; i++)
                {
                    yield return DestroyRoom(timingData, roomManager.GetRoom(i));
                }
            }
        }
        else
        {
            outerTrainBoss.ShowCharacter(false);
            roomManager.EnableRoomSelection(true);
        }

        // Boss-specific effects run after the visuals. The post-action move then runs, and resets
        // the action even when no move is needed.
        yield return outerTrainBoss.PerformBossAction();
        yield return ShowBossPostAction(bossAction, timingData);
    }

    /// <summary>
    /// Works on the boss units standing in rooms 0, 1 and 2 and on the pyre room. Each room is
    /// destroyed in order from 0 to 2. Afterwards the units in rooms 0 and 1 get their own rooms'
    /// outer spawn points and the unit from room 2 gets the pyre room's. The unit from room 2 is
    /// anchored in the pyre room and the unit from room 0 at room 1's first anchor, animated only
    /// below Ultra speed.
    /// </summary>
    private IEnumerator PerformHellforgedBossRelentlessAction(BalanceData.TimingData timingData, RoomUI roomUI, bool animateHellforgedBossMovement)
    {
        RoomState feetRoom = roomManager.GetRoom(0);
        RoomState armsRoom = roomManager.GetRoom(1);
        RoomState headRoom = roomManager.GetRoom(2);
        RoomState pyreRoom = roomManager.GetPyreRoom();

        CharacterState tldFeet = feetRoom.GetOuterTrainBoss();
        CharacterState tldArms = armsRoom.GetOuterTrainBoss();
        CharacterState tldHead = headRoom.GetOuterTrainBoss();

        // Clear out his attachments and spawn points
        tldFeet.SetSpawnPoint(null, false, false);
        tldArms.SetSpawnPoint(null, false, false);
        tldHead.SetSpawnPoint(null, false, false);

        yield return PerformHellforgedBossRelentlessAction_DestroyRoom(timingData, tldFeet, feetRoom);
        yield return PerformHellforgedBossRelentlessAction_DestroyRoom(timingData, tldArms, armsRoom);
        yield return PerformHellforgedBossRelentlessAction_DestroyRoom(timingData, tldHead, headRoom);

        tldFeet.SetSpawnPoint(feetRoom.GetOuterTrainSpawnPoint(), false, false);
        tldArms.SetSpawnPoint(armsRoom.GetOuterTrainSpawnPoint(), false, false);
        tldHead.SetSpawnPoint(pyreRoom.GetOuterTrainSpawnPoint(), false, false);
        tldHead.AttachToAnchor(pyreRoom.GetFirstBossAnchor(), animateHellforgedBossMovement);
        tldFeet.AttachToAnchor(armsRoom.GetFirstBossAnchor(), animateHellforgedBossMovement);

        yield return roomUI.SetSelectedRoom(pyreRoom.GetRoomIndex());
        // The relocation counts as an upward move for triggers. The extra pause at SuperUltra
        // speed comes before the pyre fight, which leaves info panels visible.
        yield return PostAscensionDescensionSingularCharacterTrigger(outerTrainBoss, CardEffectBump.BumpDirection.Up);
        yield return ShiftCharacterTrigger(outerTrainBoss);
        yield return combatManager.SentryCharacterTrigger(outerTrainBoss, pyreRoom.GetRoomIndex());
        if (saveManager.GetActiveGameSpeed() == SaveManager.GameSpeed.SuperUltra)
        {
            yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCharacterSpawnPause);
        }
        yield return DoTowerAttacks(timingData, hideAdditionalInformation: false);
    }

    /// <summary>
    /// Plays the cast VFX and animation event from the unit that owns the mesh, pauses for the boss
    /// movement time, then destroys the room.
    /// </summary>
    private IEnumerator PerformHellforgedBossRelentlessAction_DestroyRoom(BalanceData.TimingData timingData, CharacterState tld, RoomState room)
    {
        tld.GetCharacterUI().ShowEffectVFX(tld, tld.GetCharacterStateThatHasMesh().GetSourceCharacterData().GetBossSpellCastVfx(), 0);
        tld.GetCharacterStateThatHasMesh().GetCharacterUI().OnAnimEvent(CharacterUI.AnimNote.BossSpellCast);
        room.ShowEffectVFX(vfxManager, tld.GetCharacterStateThatHasMesh().GetSourceCharacterData().GetBossRoomSpellCastVfx(), Team.Type.None);
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCharacterMovementPause);
        yield return DestroyRoom(timingData, room);
    }

    /// <summary>
    /// In preview mode the visual move and relentless room VFX are skipped, but the room-change
    /// triggers still run so previews include their effects.
    /// </summary>
    public IEnumerator ForceMoveBoss(CharacterState bossCharacter, RoomState oldRoom, RoomState newRoom,
        CardEffectBump.BumpDirection direction, SpawnPoint spawnPointOverride = null)
    {
        if (!saveManager.PreviewMode)
        {
            yield return RemoveBossActionQueuedVFX();
            yield return newRoom.MoveBossToRoom(bossCharacter, true, false, spawnPointOverride);

            if (bossCharacter.HasStatusEffect("relentless"))
            {
                roomManager.ShowRoomRelentlessVfx(newRoom);
            }
        }
        yield return PostAscensionDescensionSingularCharacterTrigger(bossCharacter, direction);
        yield return ShiftCharacterTrigger(bossCharacter);
        yield return combatManager.SentryCharacterTrigger(bossCharacter, newRoom.GetRoomIndex());
    }

    /// <summary>
    /// Moves the boss into the top room with the camera on it and fires its upward room-change
    /// triggers. The pyre fight runs before the closing pause.
    /// </summary>
    public IEnumerator DoBossTowerAttack(BalanceData.TimingData timingData, RoomUI roomUI)
    {
        int topRoomIndex = roomManager.GetNumRooms() - 1;
        RoomState topRoomState = roomManager.GetRoom(topRoomIndex);

        yield return roomUI.SetSelectedRoom(topRoomIndex);
        yield return topRoomState.MoveBossToRoom(GetOuterTrainBossCharacter(), true);

        yield return PostAscensionDescensionSingularCharacterTrigger(GetOuterTrainBossCharacter(), CardEffectBump.BumpDirection.Up);
        yield return ShiftCharacterTrigger(GetOuterTrainBossCharacter());
        yield return combatManager.SentryCharacterTrigger(GetOuterTrainBossCharacter(), topRoomIndex);

        yield return DoTowerAttacks(timingData);
        yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCharacterMovementPause);
    }

    /// <summary>
    /// Picks one of four triggers from attempt and direction. For example, attempt false with Down
    /// gives PostDescension, and attempt true with Up gives PostAttemptedAscension. Relic
    /// room-change effects apply before the boss check, so they still fire when the unit's own
    /// trigger is skipped.
    /// </summary>
    public IEnumerator PostAscensionDescensionSingularCharacterTrigger(CharacterState charState, CardEffectBump.BumpDirection direction, bool attempt = false)
    {
        CharacterTriggerData.Trigger trigger = attempt ?
            direction == CardEffectBump.BumpDirection.Up ?
                CharacterTriggerData.Trigger.PostAttemptedAscension :
                CharacterTriggerData.Trigger.PostAttemptedDescension :
            direction == CardEffectBump.BumpDirection.Up ?
                CharacterTriggerData.Trigger.PostAscension :
                CharacterTriggerData.Trigger.PostDescension;

        yield return relicManager.ApplyCharacterRoomChangeRelicEffect(charState, trigger);

        //The boss shouldn't be triggering ascension effects if it's still stuck on the bottom floor preventing the player from turning on the furnace.
        //Same goes if the boss hides in the train attacking (currently only true in phase 2)
        if (charState.IsOuterTrainBoss()
                && (combatManager.GetCombatPhase().IsHeroMovement() && charState.GetBossState().GetCurrentAttackPhase() != BossState.AttackPhase.Relentless))
        {
            yield break;
        }

        combatManager.QueueTrigger(charState, trigger);
        yield return combatManager.RunTriggerQueue();
    }

    /// <summary>
    /// Applies relic effects, queues PostAscension and OnShift, and runs the sentry check for each
    /// unit, then resolves everything with one queue run.
    /// </summary>
    private IEnumerator PostAscensionCharacterTriggers(List<CharacterState> characters)
    {
        foreach (CharacterState charState in characters)
        {
            yield return relicManager.ApplyCharacterRoomChangeRelicEffect(charState, CharacterTriggerData.Trigger.PostAscension);
            combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.PostAscension);
            combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnShift);
            yield return combatManager.SentryCharacterTrigger(charState, charState.GetCurrentRoomIndex(), false);
        }
        yield return combatManager.RunTriggerQueue();
    }

    public IEnumerator ShiftCharacterTrigger(CharacterState charState)
    {
        combatManager.QueueTrigger(charState, CharacterTriggerData.Trigger.OnShift);
        yield return combatManager.RunTriggerQueue();
    }

    /// <summary>
    /// Re-reads Count on every pass, and each unit's end-turn coroutine finishes before the next
    /// one starts.
    /// </summary>
    private IEnumerator EndTurn()
    {
        Log.Info(LogGroups.Gameplay, $"Ending hero turn");
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            CharacterState characterState = activeHeroes[i];
            yield return characterState.EndTurn();
        }
    }

    /// <summary>
    /// Skips null entries and objects Unity already destroyed, since those compare equal to null.
    /// Each unit is marked Destroyed before its GameObject is destroyed, and the list is emptied
    /// afterwards.
    /// </summary>
    public void ProcessRemovals()
    {
        for (int i = 0; i < removeHeroes.Count; i++)
        {
            if (removeHeroes[i] != null && removeHeroes[i].gameObject != null)
            {
                Log.Info(LogGroups.Gameplay, $"Destroying character: {removeHeroes[i]}");
                removeHeroes[i].SetDestroyedState(CharacterState.DestroyedState.Destroyed);
                Destroy(removeHeroes[i].gameObject);
            }
        }
        removeHeroes.Clear();
    }

    private void SetAllAdditionalInfoHidden(bool setHidden)
    {
        foreach (CharacterState characterState in activeHeroes)
        {
            characterState.SetAdditionalInformationHidden(setHidden);
        }
    }

    /// <summary>
    /// Runs in three stages. First, rooms from top to bottom plan each unit's new spawn point. Then
    /// looping units move. Then each room from top to bottom animates its arrivals, destroys rooms,
    /// fires triggers and may start a pyre fight. onlyCharacter limits the pass to one unit, and
    /// forceLoop sends looping units back to room 0.
    /// </summary>
    private IEnumerator DoAscension(BalanceData.TimingData timingData, BalanceData.AnimationTimingData animationTimingData, CharacterState onlyCharacter = null, bool forceLoop = false)
    {
        LansaLix.Logging.Log.Info(LogGroups.Gameplay, $"Running hero ascension");

        // With an empty roster it returns before the enchantment flag is touched.
        if (activeHeroes.Count == 0)
        {
            yield break;
        }

        // Enchantment updates stay off while units move. They are turned on only around pyre
        // fights and again at the end.
        roomManager.AllowEnchantmentUpdates = false;

        // Every valid room index gets an empty entry, so later lookups by a target room index
        // never miss.
        roomIndexToCharacterSpawnPair.Clear();
        heroesWithMovementStatus.Clear();
        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            roomIndexToCharacterSpawnPair.Add(i, new Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>());
            heroesWithMovementStatus.Add(i, new List<CharacterState>());
        }

        using (GenericPools.GetList(out List<CharacterState> processedHeroes))
        using (GenericPools.GetList(out List<CharacterState> loopingHeroes))
        using (GenericPools.GetList(out List<SpawnPoint> loopingHeroPrevPoints))
        {
            // Going from the top down lets units in higher rooms claim their new points before
            // units below search for free ones.
            for (int i = roomManager.GetNumRooms() - 1; i >= 0; --i)
            {
                ascensionHeroes.Clear();

                roomManager.GetRoom(i).AddCharactersToList(ascensionHeroes, Team.Type.Heroes);
                for (int idx = 0; idx < ascensionHeroes.Count; ++idx)
                {
                    CharacterState heroCharacterState = ascensionHeroes[idx];

                    if (onlyCharacter != null && heroCharacterState != onlyCharacter)
                    {
                        continue;
                    }
                    // A unit is handled once even if more than one room lists it.
                    if (processedHeroes.Contains(heroCharacterState))
                    {
                        continue;
                    }
                    processedHeroes.Add(heroCharacterState);
                    // The outer train boss is marked processed but not moved here, because its
                    // movement comes from boss actions.
                    if (heroCharacterState.IsOuterTrainBoss())
                    {
                        continue;
                    }
                    SpawnPoint parentSpawnPoint = heroCharacterState.GetSpawnPoint();

                    // Units that do not ascend automatically get speed 0, so FindNextSpawnPoint
                    // keeps them in their room and at most moves them forward in its queue.
                    int movementSpeed = heroCharacterState.GetMovementSpeed();
                    if (!heroCharacterState.GetAscendsTrainAutomatically())
                    {
                        movementSpeed = 0;
                    }

                    SpawnPoint newSpawnPoint = FindNextSpawnPoint(i, movementSpeed, parentSpawnPoint, heroCharacterState.GetLoopsBetweenTrainFloors() 
                        && !heroCharacterState.HasStatusEffect("relentless"), forceLoop);
                    // No free point, or a point with no owning room, leaves the unit where it is.
                    if (newSpawnPoint == null || newSpawnPoint.GetRoomOwner() == null)
                    {
                        continue;
                    }

                    // The visual key is the landing room for a positive speed, or the room above
                    // it otherwise, capped at the top. For example, speed 2 landing in room 2 uses
                    // key 2, and speed 0 staying in room 1 uses key 2.
                    if (movementSpeed != 1)
                    {
                        int movementSpeedUpdatedIndex = newSpawnPoint.GetRoomOwner().GetRoomIndex() + (movementSpeed > 0 ? 0 : 1);
                        movementSpeedUpdatedIndex = Mathf.Min(movementSpeedUpdatedIndex, roomManager.GetNumRooms() - 1);
                        heroesWithMovementStatus[movementSpeedUpdatedIndex].Add(heroCharacterState);
                    }

                    // A looping unit without relentless whose new room is lower than its old one
                    // has wrapped around, so it moves in the separate loop stage. Both branches
                    // reassign the point now without moving the transform, so later searches in
                    // this pass see it taken.
                    if (heroCharacterState.GetLoopsBetweenTrainFloors() && !heroCharacterState.HasStatusEffect("relentless") && newSpawnPoint.GetRoomOwner().GetRoomIndex() < parentSpawnPoint.GetRoomOwner().GetRoomIndex())
                    {
                        loopingHeroes.Add(heroCharacterState);
                        loopingHeroPrevPoints.Add(parentSpawnPoint);
                        SetHeroSpawnPoint(heroCharacterState, newSpawnPoint, false);
                    }
                    else
                    {
                        roomIndexToCharacterSpawnPair[newSpawnPoint.GetRoomOwner().GetRoomIndex()].Add(heroCharacterState, new CharacterState.SpawnPointAscensionData(parentSpawnPoint, newSpawnPoint));
                        SetHeroSpawnPoint(heroCharacterState, newSpawnPoint, false);
                    }
                }
            }
            // play facing direction and move up/down VFX
            for (int i = 0; i < loopingHeroes.Count; i++)
            {
                CharacterState loopingHero = loopingHeroes[i];
                SpawnPoint loopingHeroPrev = loopingHeroPrevPoints[i];
                SpawnPoint loopingHeroNext = loopingHero.GetSpawnPoint();
                yield return roomUI.SetSelectedRoom(loopingHeroPrev.GetRoomOwner().GetRoomIndex());
                loopingHero.ChatterClearedSignal.Dispatch(true);
                yield return loopingHero.OnCharacterAscend(animationTimingData, loopingHeroPrev, loopingHeroNext, roomUI);
                loopingHero.MoveUpDownTrain(loopingHeroNext, 0, loopingHeroPrev.GetRoomOwner().GetRoomIndex(),
                    () => HandlePostAscension(loopingHeroNext));
                yield return new WaitUntil(() => loopingHero.IsMovementDone);
                loopingHeroNext.GetRoomOwner().UpdateSpawnPointPositions();
                combatManager.QueueTrigger(loopingHero, CharacterTriggerData.Trigger.OnTrainRoomLoop);
            }
            yield return PostAscensionCharacterTriggers(loopingHeroes);

            for (int i = roomManager.GetNumRooms() - 1; i >= 0; --i)
            {
                RoomState roomState = roomManager.GetRoom(i);
                Dictionary<CharacterState, CharacterState.SpawnPointAscensionData> characterToMove = roomIndexToCharacterSpawnPair[i];
                List<CharacterState> heros = heroesWithMovementStatus[i];

                // Lays out the hero points of this room before its arrivals animate.
                roomState.UpdateSpawnPointPositions(Team.Type.Heroes, -1, false, false);

                bool characterHasMoved = false;
                bool characterDestroyedRoom = false;
                CharacterState.SpawnPointAscensionData characterRoomDestroyParams = default;
                int ascensionIndex = 0;
                int maxRoomIndex = -1;

                if (heros.Count > 0)
                {
                    foreach (CharacterState hero in heros)
                    {
                        yield return hero.VisuallyTriggerMovementSpeed();
                    }
                }

                if (characterToMove.Count > 0)
                {
                    foreach (var ascenderData in characterToMove)
                    {
                        CharacterState ascendingCharacterState = ascenderData.Key;
                        SpawnPoint oldSpawnPoint = ascenderData.Value.oldSpawnPoint;
                        SpawnPoint newSpawnPoint = ascenderData.Value.newSpawnPoint;
                        Action postAscensionFloorChanged = () => HandlePostAscension(newSpawnPoint);

                        int newRoomIndex = newSpawnPoint.GetRoomOwner().GetRoomIndex();
                        bool changedRooms = newSpawnPoint.GetRoomOwner() != oldSpawnPoint.GetRoomOwner();
                        // When several movers in one room change rooms and can destroy rooms, the
                        // last one iterated sets the range that gets destroyed.
                        if (changedRooms && ascendingCharacterState.CanDestroyRoom())
                        {
                            characterDestroyedRoom = true;
                            characterRoomDestroyParams = ascenderData.Value;
                        }

                        if (changedRooms)
                        {
                            ascendingCharacterState.ChatterClearedSignal.Dispatch(true);
                            yield return ascendingCharacterState.OnCharacterAscend(animationTimingData, oldSpawnPoint, newSpawnPoint, roomUI);
                            maxRoomIndex = Mathf.Max(newRoomIndex, maxRoomIndex);
                        }

                        // Any unit landing in the pyre room triggers a pyre fight after this
                        // room's moves.
                        if (newSpawnPoint.GetRoomOwner().GetIsPyreRoom())
                        {
                            characterHasMoved = true;
                        }
                        // Units that change rooms animate along the train, staggered by
                        // ascensionIndex. Units that stay are only re-seated, and destroyed ones
                        // are skipped.
                        if (changedRooms)
                        {
                            ascendingCharacterState.MoveUpDownTrain(newSpawnPoint, ascensionIndex, i, postAscensionFloorChanged);
                        }
                        else if (!ascendingCharacterState.IsDestroyed)
                        {
                            ascendingCharacterState.SetSpawnPoint(newSpawnPoint, true, true, postAscensionFloorChanged);
                        }

                        ascensionIndex++;
                    }

                    // Rooms from the old index up to, but not including, the new one are destroyed
                    // after the FX delay. Moving from room 0 to room 2 destroys rooms 0 and 1.
                    if(characterDestroyedRoom)
                    {
                        int oldRoomIndex = characterRoomDestroyParams.oldSpawnPoint.GetRoomOwner().GetRoomIndex();
                        int newRoomIndex = characterRoomDestroyParams.newSpawnPoint.GetRoomOwner().GetRoomIndex();
                        yield return new WaitForSeconds(saveManager.GetBalanceData().GetAnimationTimingData().relentlessEnemyRoomDestryFxDelay);
                        for (int j = oldRoomIndex; j < newRoomIndex; j++)
                        {
                            yield return DestroyRoom(timingData, roomManager.GetRoom(j));
                        }
                    }

                    // Select the highest room reached after ascending
                    if (maxRoomIndex > -1 && roomUI.GetSelectedRoom() != maxRoomIndex)
                    {
                        yield return roomUI.SetSelectedRoom(maxRoomIndex);
                    }

                    // All movers must finish moving before unit order is recalculated and triggers
                    // fire.
                    foreach (var ascenderData in characterToMove)
                    {
                        CharacterState ascendedCharacter = ascenderData.Key;
                        yield return new WaitUntil(() => ascendedCharacter.IsMovementDone);
                    }

                    yield return roomManager.HandleRoomUnitOrderPossiblyChanged();

                    // Only living units that really changed rooms get post-ascension triggers.
                    ascensionHeroes.Clear();
                    foreach (var ascenderData in characterToMove)
                    {
                        CharacterState ascendedCharacter = ascenderData.Key;
                        CharacterState.SpawnPointAscensionData spawnData = ascenderData.Value;
                        if (ascendedCharacter != null && ascendedCharacter.IsAlive && spawnData.newSpawnPoint != null
                            && spawnData.oldSpawnPoint.GetRoomOwner().GetRoomIndex() != spawnData.newSpawnPoint.GetRoomOwner().GetRoomIndex())
                        {
                            ascensionHeroes.Add(ascendedCharacter);
                        }
                    }
                    yield return PostAscensionCharacterTriggers(ascensionHeroes);

                    roomIndiciesWithAscendedHeroes.Clear();
                    // A unit reaching the pyre room starts a pyre fight, unless an ascended boss
                    // has a paired companion boss. Enchantments update only during that fight. If
                    // the fight ends combat, ascension stops at once and enchantments are left on.
                    if (characterHasMoved)
                    {
                        bool isTLDAscension = false;
                        foreach (var character in ascensionHeroes)
                        {
                            if (character.IsAnyBoss() && FindPairedCompanionBoss(character) != null)
                            {
                                isTLDAscension = true;
                            }
                        }
                        if (!isTLDAscension)
                        {
                            roomManager.AllowEnchantmentUpdates = true;
                            yield return combatManager.RunTriggerQueue();
                            yield return DoTowerAttacks(timingData);
                            roomManager.AllowEnchantmentUpdates = false;
                            if (!combatManager.GetIsRunningCombat())
                            {
                                yield break;
                            }
                        }
                    }
                }
            }
            // Enchantment updates return after all rooms are handled, and unit order is
            // recalculated before the music update.
            roomManager.AllowEnchantmentUpdates = true;
            yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
            LansaLix.CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();
        }
    }

    private IEnumerator DestroyRoom(BalanceData.TimingData timingData, RoomState roomToDestroy)
    {
        yield return roomToDestroy.DestroyRoom();
    }

    /// <summary>
    /// Fights in the pyre room unless combat there is disabled for a final boss. Info panels are
    /// shown first only when hideAdditionalInformation is true. Afterwards they are hidden on every
    /// surviving pyre unit either way.
    /// </summary>
    private IEnumerator DoTowerAttacks(BalanceData.TimingData timingData, bool hideAdditionalInformation = true)
    {
        towerAttackHeroes.Clear();
        roomManager.GetPyreRoom().AddCharactersToList(towerAttackHeroes, Team.Type.Heroes);
        if (hideAdditionalInformation)
        {
            towerAttackHeroes.ForEach(h => h.SetAdditionalInformationHidden(false));
        }
        if (!combatManager.IsCombatInRoomDisabledForFinalBoss(roomManager.GetPyreRoom()))
        {
            yield return combatManager.DoRoomCombat(monsterManager, this, roomManager.GetPyreRoom());
        }
        towerAttackHeroes.ForEach(hero =>
        {
            if (!hero.IsDestroyed)
            {
                hero.SetAdditionalInformationHidden(true);
            }
        });
    }

    /// <summary>
    /// The target is the current room plus speed, kept between 0 and the top room. A looping unit
    /// that reaches the top, or is forced to loop, targets room 0. For the same room, the unit
    /// keeps its point unless the first empty point sits earlier in the room: from index 2 it moves
    /// to an empty 0 but stays put if the first empty is 3. Otherwise the search goes upward from
    /// the target to the first room with a free point, and returns null if there is none.
    /// </summary>
    private SpawnPoint FindNextSpawnPoint(int currentRoomIndex, int movementSpeed, SpawnPoint oldPoint = null, bool loop = false, bool forceLoop = false)
    {
        // -1 is negative move of 1 replace with moveSpeed
        // +1 is positive move of 1 replace with moveSpeed
        // in code we need to go from < 1 to >= 1
        int nextRoomIndex = Mathf.Min(currentRoomIndex + movementSpeed, roomManager.GetNumRooms() - 1);
        // Also can't go below 0
        nextRoomIndex = Mathf.Max(nextRoomIndex, 0);
        if (loop && (nextRoomIndex == roomManager.GetNumRooms() - 1 || forceLoop))
        {
            nextRoomIndex = 0;
        }

        SpawnPoint nextPoint = null;
        if (nextRoomIndex == currentRoomIndex && oldPoint != null)
        {
            int currentIndex = oldPoint.GetIndexInRoom();
            // if the new point is open and it's first in queue leave and return old point
            nextPoint = roomManager.GetFirstEmptyHeroPoint(nextRoomIndex);
            if (nextPoint == null || currentIndex < nextPoint.GetIndexInRoom())
            {
                nextPoint = oldPoint;
            }
        }
        else
        {
            while (nextPoint == null && nextRoomIndex < roomManager.GetNumRooms())
            {
                // Move from current point to next point (if space magnitude will tell us how far to move)
                nextPoint = roomManager.GetFirstEmptyHeroPoint(nextRoomIndex);
                nextRoomIndex++;
            }
        }
        return nextPoint;
    }

    /// <summary>
    /// Records each landing room once, even when several units land in it.
    /// </summary>
    private void HandlePostAscension(SpawnPoint newSpawnPoint)
    {
        if (newSpawnPoint != null)
        {
            int newRoomIndex = newSpawnPoint.GetRoomOwner().GetRoomIndex();
            if (!roomIndiciesWithAscendedHeroes.Contains(newRoomIndex))
            {
                roomIndiciesWithAscendedHeroes.Add(newRoomIndex);
            }
        }
    }

    /// <summary>
    /// Each listener's coroutine finishes before the next one starts, so CharacterAdded handlers
    /// run in turn.
    /// </summary>
    public IEnumerator SendAddedNotifications(CharacterState addedCharacter, CardState fromCard)
    {
        foreach (ICharacterNotificationsContainer listener in charactersNotifications)
        {
            yield return listener.Result.CharacterAdded(addedCharacter, fromCard);
        }
    }

    /// <summary>
    /// Listeners are called right away and not awaited.
    /// </summary>
    public void SendStatusEffectAppliedNotifications(CharacterState characterState, StatusEffectState statusEffectState, bool spawnEffect = false)
    {
        foreach (ICharacterNotificationsContainer listener in charactersNotifications)
        {
            listener.Result.CharacterStatusEffectApplied(characterState, statusEffectState, spawnEffect);
        }
    }

    public Ediface GetEdiface()
    {
        return roomManager.GetEdiface();
    }

    /// <summary>
    /// The old point is freed before the new one is taken, which needs the unit to already hold a
    /// spawn point. setPosition false changes the assignment only, without moving the unit.
    /// </summary>
    private void SetHeroSpawnPoint(CharacterState hero, SpawnPoint newSpawnPoint, bool setPosition = true)
    {
        hero.GetSpawnPoint().SetCharacterState(null);
        newSpawnPoint.SetCharacterState(hero);
        hero.SetSpawnPoint(newSpawnPoint, false, setPosition);
    }

    /// <summary>
    /// Spawns only when the pattern has this type and combat is running, and only between waves 2
    /// and count-1. With 5 groups, phases 2 to 4 qualify. The room is drawn on the spawning RNG
    /// stream from the rooms allowed for special units, and the first empty hero point is used. The
    /// warning is logged whenever the checks passed but no unit was placed.
    /// </summary>
    private IEnumerator DoSpecialCharacterSpawning(SpawnPatternData.SpecialCharacterType characterType, BalanceData.TimingData timingData)
    {
        bool treasureGoblinFailedToSpawn = true;

        bool isTooEarly = spawnPatternPhase - 1 <= 0; // need to wait until at least turn 1
        bool isTooLate = spawnPatternPhase >= spawnPattern.GetNumGroups(saveManager, false); // too close to lack of spawning
        if (spawnPattern.HasSpecialCharacter(characterType) && !isTooEarly && !isTooLate && combatManager.GetIsRunningCombat())
        {
            using var spawnRooms = GenericPools.GetList<RoomState>(out var availableRooms, roomManager.GetRoomsForSpecialCharacterSpawning());

            if (availableRooms.Count > 0)
            {
                int newRoomIndex = RandomManager.Range(0, availableRooms.Count, RngId.Spawning);
                RoomState newRoom = availableRooms[newRoomIndex];
                newRoom.UpdateSpawnPointPositions();
                SpawnPoint freePoint = newRoom.GetFirstEmptyHeroPoint();

                // If we find a free point, then spawn the unit
                if (freePoint != null)
                {
                    // Get next treasure character
                    var specialCharacter = spawnPattern.GetRandomSpecialCharacter(characterType);

                    // For treasure units, every substitution relic can replace the choice and
                    // later relics see earlier results. A region-run override, if present,
                    // replaces them all.
                    if (characterType == SpawnPatternData.SpecialCharacterType.Treasure)
                    {
                        // Treasure goblin substitution
                        using (GenericPools.GetList<RelicEffectSubstituteTreasureUnitOnSpawn>(out var effects))
                        {
                            foreach (var effect in relicManager.GetRelicEffects(effects))
                            {
                                if (effect.TryGetSubstitution(specialCharacter, out var substitution))
                                {
                                    specialCharacter = substitution;
                                }
                            }

                            if (saveManager.IsRegionRun && RegionRunSetupHelper.TryGetTreasureCharacterOverride(saveManager, out var characterData))
                            {
                                specialCharacter = characterData;
                            }
                        }
                    }

                    CharacterState newHeroState = null;
                    yield return CreateHeroState(specialCharacter, (character, usedHeroData) =>
                    {
                        newHeroState = character;
                        specialCharacter = usedHeroData;
                    }, isTreasureHero: true);

                    if (newHeroState != null)
                    {
                        newHeroState.transform.localPosition = new Vector3(0f, -2000f, 0f);

                        // Update all the hero spawn point positions
                        int numSpawnPoints = newRoom.GetNumCharacters(Team.Type.Heroes, false) + 1;
                        yield return roomUI.SetSelectedRoom(newRoom.GetRoomIndex());

                        if (timingData != null)
                        {
                            yield return CoreUtil.WaitForSecondsOrBreak(timingData.TreasureCharacterSpawnPause);

                        }
                        newRoom.UpdateSpawnPointPositions(Team.Type.Heroes, numSpawnPoints, false, true);

                        newHeroState.SetSpawnPoint(freePoint, false, true);
                        activeHeroes.Add(newHeroState);
                        newHeroState.SetAdditionalInformationHidden(false);

                        newHeroState.GetCharacterUI().ShowEffectVFX(newHeroState, specialEnemySpawnVFXPrefab, 0);
                        yield return newHeroState.OnSpawn();

                        // The room is recorded as having received a unit this turn, and
                        // AfterSpawnEnchant resolves right away for the new unit.
                        if (!roomIndiciesWithAscendedHeroes.Contains(newRoom.GetRoomIndex()))
                        {
                            roomIndiciesWithAscendedHeroes.Add(newRoom.GetRoomIndex());
                        }

                        yield return combatManager.QueueAndRunTrigger(newHeroState, CharacterTriggerData.Trigger.AfterSpawnEnchant);
                        treasureGoblinFailedToSpawn = false;
                    }
                }
            }

            // No treasure unit can be spawned
            if (treasureGoblinFailedToSpawn)
            {
                Log.Warning(LogGroups.Gameplay, $"HeroManager could not find a spawnPoint to place a treasure goblin! No character will be spawned.");
            }
        }
    }

    private IEnumerator DoSpawning(BalanceData.TimingData timingData, bool isInitialSpawn = false)
    {
        // The handle from this call is passed to ReleaseIgnoreDuplicateCuesHandle at the bottom.
        int soundGateId = soundManager.IgnoreDuplicateSoundCues();
        int numPhaseGroups = spawnPattern.GetNumGroups(saveManager);

        // A looping scenario always spawns, using the wave counter modulo the group count. For
        // example, 3 groups at phase 4 spawn group 1. A randomized-wave-order relic supplies the
        // group index instead, for non-looping patterns while the phase is within its order list.
        if(spawnPattern.GetIsLoopingScenario() || numPhaseGroups > spawnPatternPhase)
        {
            SpawnGroupData group;
            if (!spawnPattern.GetIsLoopingScenario() && relicManager.TryGetRandomizedWaveOrderRelic(out var relic) && spawnPatternPhase < relic.RandomWaveOrder.Count)
            {
                int procGroupIndex = relic.RandomWaveOrder[spawnPatternPhase];
                group = spawnPattern.GetGroup(saveManager, procGroupIndex);
            }
            else
            {
                group = spawnPattern.GetGroup(saveManager, spawnPatternPhase % numPhaseGroups);
            }
            bool movedIntoFurnaceRoom = false;
            toProcessHeroes.Clear();
            List<CharacterData> characters = group.GetCharacters(saveManager.GetCovenantsForSpawnPattern(), saveManager, saveManager.GetGeneratedBoss());

            // Spawn in all the characters
            if (characters.Count > 0)
            {
                // Make sure we have a hero point to spawn on
                int roomIndex = 0;
                RoomState roomState = roomManager.GetRoom(roomIndex);
                roomState.UpdateSpawnPointPositions(Team.Type.Heroes, roomState.GetNumCharacters(Team.Type.Heroes, false) + characters.Count, false, true);
                yield return roomUI.SetSelectedRoom(roomIndex);
            }

            // Goes from the last character to the first, with the delay growing by 0.1 each step.
            // With three characters, index 2 enters at once, index 1 after 0.1 and index 0 after
            // 0.2.
            for(int i = characters.Count - 1; i >= 0; --i)
            {
                CharacterData heroData = characters[i];
                CharacterState newHeroState = null;
                yield return CreateHeroState(heroData, (character, usedHeroData) =>
                {
                    newHeroState = character;
                    heroData = usedHeroData;
                });
                toProcessHeroes.Add(newHeroState);

                int num = (characters.Count - 1) - i;
                EnterTower(newHeroState, num * 0.1f, delegate (SpawnPoint point)
                {
                    // The landing room is recorded only after the initial spawn. Landing in the
                    // pyre room schedules a pyre fight once the wave has spawned.
                    if (point != null && point.GetRoomOwner() != null)
                    {
                        int roomIndex = point.GetRoomOwner().GetRoomIndex();
                        if (!isInitialSpawn && !roomIndiciesWithAscendedHeroes.Contains(roomIndex))
                        {
                            roomIndiciesWithAscendedHeroes.Add(roomIndex);
                        }

                        if (point.GetRoomOwner().GetIsPyreRoom())
                        {
                            movedIntoFurnaceRoom = true;
                        }
                    }
                });



                soundManager.PlaySfx("Combat_OnEnemiesEnteringTrain");
            }

            // Run Covenant effects before spawn logic so that covenant effects that do not delay spawns can run in parallel to the spawn animation
            // such as insanity
            foreach (CharacterState newHero in toProcessHeroes)
            {
                yield return newHero.OnSpawnCovenantEffects();
            }
            // OnSpawn waits until every new unit has finished its entry movement.
            foreach (CharacterState newHero in toProcessHeroes)
            {
                yield return new WaitUntil(() => newHero.IsMovementDone);
            }

            foreach (CharacterState newHero in toProcessHeroes)
            {
                yield return newHero.OnSpawn();
            }

            if (movedIntoFurnaceRoom)
            {
                yield return DoTowerAttacks(timingData);
                if (!combatManager.GetIsRunningCombat())
                {
                    yield break;
                }
            }
            // The counter advances before the message check, so IsLastSpawnWave sees the new
            // value. With 5 groups, after the fifth wave the phase is 5 and the last-wave message
            // can show. A group's own wave message is suppressed by any no-respite relic.
            AdvanceSpawnPatternPhase();
            if(group.HasWaveMessage() && !HasSkipRespite(group))
            {
                string message = group.GetWaveMessage();
                if (!string.IsNullOrEmpty(message))
                {
                    messageUI.ShowMessage(message);
                }
            }
            else if (IsLastSpawnWave() && "Message_LastWave".HasTranslation())
            {
                messageUI.ShowMessage("Message_LastWave".Localize());
            }

            yield return CoreUtil.WaitForSecondsOrBreak(timingData.CharacterSpawnPause);

            // AfterSpawnEnchant is queued for the whole wave after the spawn pause and resolved in
            // one run. Post-group-spawn relic effects follow.
            foreach (CharacterState newHero in toProcessHeroes)
            {
                combatManager.QueueTrigger(newHero, CharacterTriggerData.Trigger.AfterSpawnEnchant);
            }
            yield return combatManager.RunTriggerQueue();

            toProcessHeroes.Clear();

            yield return relicManager.ApplyPostHeroGroupSpawnRelicEffect(allGameManagers.GetCoreManagers());
        }
        LansaLix.CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();
        soundManager.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }

    /// <summary>
    /// True when the group has a wave message and any relic effect in the save implements
    /// INoRespiteRelicEffect.
    /// </summary>
    private bool HasSkipRespite(SpawnGroupData group)
    {
        if (group.HasWaveMessage())
        {
            var relics = saveManager.GetAllRelics();
            foreach (var relic in relics)
            {
                foreach (var effect in relic.GetEffects())
                {
                    if (effect is INoRespiteRelicEffect noRespiteRelicEffect)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private void AdvanceSpawnPatternPhase()
    {
        spawnPatternPhase++;
    }

    private IEnumerator DoOuterTrainBossSpawning(BalanceData.TimingData timingData, CombatFtue combatFtue)
    {
        // The harder variant is chosen when StartCombat cached that flag. Data not marked as a
        // boss is logged and not spawned.
        CharacterData heroData = spawnPattern.GetOuterTrainBossCharacter(harderOuterTrainBossEnabled);

        if (!heroData.IsOuterTrainBoss())
        {
            Log.Error(LogGroups.Gameplay, $"Trying to place a NON-BOSS character in the BOSS location: {heroData}");
            yield break;
        }

        CharacterState newHeroState = null;
        yield return CreateHeroState(heroData, (character, usedHeroData) =>
        {
            newHeroState = character;
            heroData = usedHeroData;
        });
        // The death signal removes the queued-action VFX when the boss dies. The initial action
        // decides which room the boss enters, and room selection stays off while it moves there.
        newHeroState.AddDeathSignal(RemoveBossActionQueuedVFX);

        newHeroState.DecideInitialAction(roomManager);

        BossActionState actionState = newHeroState.GetNextBossAction();
        if (actionState == null)
        {
            Log.Error(LogGroups.Gameplay, $"Boss can't spawn because initial boss action is null.");
        }
        actionState.InitialSetup(newHeroState, roomManager);
        roomManager.EnableRoomSelection(false);
        yield return roomManager.GetRoom(actionState.GetTargetedRoomIndex()).MoveBossToRoom(newHeroState, false, true);

        // The boss is added to the roster and stored before BossSpawnedSignal fires, so listeners
        // can read it through GetOuterTrainBossCharacter.
        activeHeroes.Add(newHeroState);
        outerTrainBoss = newHeroState;
        CoreSignals.BossSpawnedSignal.Dispatch(outerTrainBoss);

        yield return newHeroState.OnSpawnCovenantEffects();
        newHeroState.GetCharacterUI().ShowEffectVFX(newHeroState, bossSpawnVFXPrefab, 0);
        soundManager.PlaySfx("Combat_SpawnBoss");
        yield return newHeroState.OnSpawn();
        LansaLix.CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();

        yield return CoreUtil.WaitForSecondsOrBreak(timingData.BossCharacterSpawnPause);
        if (arkionFtueUnits.Contains(newHeroState.GetSourceCharacterData()))
        {
            yield return combatFtue.TryBigBossIntroCoroutine(newHeroState, gameCamera);
        }
    }

    public IEnumerator SpawnNextTrueFinalBossDuringPyreCombat(BalanceData.TimingData timingData)
    {
        yield return DoTrueFinalBossSpawning(timingData);
    }

    /// <summary>
    /// Spawns one set per queued entry, taking set data by loop index. Set dominionFloorIndex goes
    /// to room 3, set savageryFloorIndex to room 0, and other sets use each unit's position as its
    /// room. Units in set entropyFloorIndex are registered with their rooms and camera info. Only
    /// the unit at position 0 is moved into a room, and for set entropyFloorIndex it gets no spawn
    /// point override.
    /// </summary>
    private IEnumerator DoTrueFinalBossSpawning(BalanceData.TimingData timingData)
    {
        if (!HasNextBoss())
        {
            Log.Error(LogGroups.Gameplay, $"Couldn't spawn true final boss because there there are no more to spawn");
            yield break;
        }

        var dominionFloorIndex = 0;
        var savageryFloorIndex = 1;
        var entropyFloorIndex = 2;

        for (int tfbIndex = 0; tfbIndex < queuedTrueFinalBosses.Count; tfbIndex++)
        {
            List<SpawnPatternData.TrueFinalBoss> trueFinalBosses = spawnPattern.GetTrueFinalBosses();
            var charactersPerFloor = trueFinalBosses[tfbIndex].characters;
            var linkedCharacterStates = new List<CharacterState>(charactersPerFloor.Count);

            hasHellforgedBossWaitedOnRelentless = false;
            roomManager.EnableRoomSelection(false);

            for (int i = 0; i < charactersPerFloor.Count; i++)
            {

                CharacterState newHero = null;
                yield return CreateHeroState(charactersPerFloor[i], (character, usedHeroData) =>
                {
                    newHero = character;
                });

                newHero.MarkTrueFinalBoss();
                newHero.AddDeathSignal(RemoveBossActionQueuedVFX);
                linkedCharacterStates.Add(newHero);
            }

            for (int i = linkedCharacterStates.Count - 1; i >= 0; i--)
            {
                var roomIndex = i;

                if (tfbIndex == dominionFloorIndex)
                {
                    roomIndex = 3;
                }
                else if (tfbIndex == savageryFloorIndex)
                {
                    roomIndex = 0;
                }

                RoomState newRoom = roomManager.GetRoom(roomIndex);
                var character = linkedCharacterStates[i];

                if (tfbIndex == entropyFloorIndex)
                {
                    newRoom.SetTrueFinalBoss(character, i == 0);
                }

                // The unit at position 2, or the only unit of a single-unit set, becomes
                // outerTrainBoss and receives the initial boss action.
                if (charactersPerFloor.Count == 1 || i == 2)
                {
                    outerTrainBoss = character;
                }

                if (i == 0)
                {
                    var spawnPoint = newRoom.GetSpawnPointUIAtIndex(0, Team.Type.Heroes).GetParentSpawnPoint();
                    if (tfbIndex == entropyFloorIndex)
                    {
                        spawnPoint = null;
                    }

                    yield return newRoom.MoveBossToRoom(character, false, false, spawnPoint);
                    newRoom.UpdateSpawnPointPositions();
                    character.GetCharacterUI().ShowEffectVFX(character, hellforgedBossSpawnVFXPrefab, 0);
                }

                if (tfbIndex == entropyFloorIndex)
                {
                    roomManager.GetRoom(roomIndex).UpdateTrueFinalBossCameraInfo(character);
                }
            }

            outerTrainBoss.DecideInitialAction(roomManager);
            outerTrainBoss.GetNextBossAction()?.InitialSetup(outerTrainBoss, roomManager);
            outerTrainBoss.ShowCharacter(true);
            gameCamera.Shake(saveManager.GetCameraShakeEnabled(), trueFinalBossSpawnShakeParams);

            hasHellforgedBoss = true;

            activeHeroes.AddRange(linkedCharacterStates);
            CoreSignals.BossSpawnedSignal.Dispatch(outerTrainBoss);

            foreach (var character in linkedCharacterStates)
            {
                yield return character.OnSpawnCovenantEffects();
                yield return character.OnSpawn();
            }

            // Every other unit of the set is linked to the unit at position 0.
            var entropyBoss = linkedCharacterStates[0];
            foreach (var character in linkedCharacterStates)
            {
                if (character != entropyBoss)
                {
                    character.SetLinkedCharacterState(entropyBoss);
                }
            }
        }
        // All queued sets have been placed, so the queue is emptied, which clears the HasNextBoss
        // block on winning.
        queuedTrueFinalBosses.Clear();
        LansaLix.CoreSignals.AdaptiveMusicBoardUpdated.Dispatch();

        yield return CoreUtil.WaitForSecondsOrBreak(timingData.HellforgedBossCharacterSpawnPause);

        if (!roomManager.GetRoom(0).IsRoomEnabled())
        {// room 0 is disabled, local player skipped the respite, so begin
            bool animateHellforgedBossMovement = saveManager.GetActiveGameSpeed() < SaveManager.GameSpeed.Ultra;
            yield return PerformHellforgedBossRelentlessAction(timingData, roomUI, animateHellforgedBossMovement);
        }
    }

    /// <summary>
    /// Takes an optional death-params argument so it can be registered as a death signal. It only
    /// despawns outside preview mode.
    /// </summary>
    private IEnumerator RemoveBossActionQueuedVFX(CharacterDeathParams deathParams = null)
    {
        if (!saveManager.PreviewMode && currentBossQueueVFX != null)
        {
            vfxManager.DespawnVfx(currentBossQueueVFX);
            currentBossQueueVFX = null;
        }
        yield break;
    }

    /// <summary>
    /// True when the wave counter equals the group count, that is, right after the last wave has
    /// been spawned.
    /// </summary>
    private bool IsLastSpawnWave()
    {
        return spawnPattern != null && spawnPattern.GetNumGroups(saveManager, false) == spawnPatternPhase;
    }

    /// <summary>
    /// The next true-final-boss set spawns only when there is no current boss or it is dead.
    /// Treasure units start on turn 2 once the run has reached the balance data's distance for
    /// difficult collector behaviour, and on turn 1 before that. The record of landing rooms is
    /// cleared at the end of each spawning pass.
    /// </summary>
    private IEnumerator DoSpawningCoroutine(BalanceData.TimingData timingData)
    {
        Log.Info(LogGroups.Gameplay, $"Running hero spawning");

        if (HasNextBoss())
        {
            if (outerTrainBoss == null || outerTrainBoss.IsDead)
            {
                yield return DoTrueFinalBossSpawning(timingData);
            }
        }

        yield return DoSpawning(timingData);

        if (!combatManager.GetIsRunningCombat())
        {
            // Don't continue spawning if combat has ended
            yield break;
        }

        if (treasureAndTraitorCharactersEnabled)
        {
            bool hasTreasureCharacter = spawnPattern.HasSpecialCharacter(SpawnPatternData.SpecialCharacterType.Treasure);
            int turnToStartSpawningTreasure = saveManager.GetCurrentDistance() >= saveManager.GetBalanceData().GetDistanceToBeginDifficultCollectorBehavior() ? 2 : 1;
            if (hasTreasureCharacter && combatManager.GetTurnCount() >= turnToStartSpawningTreasure)
            {
                yield return DoSpecialCharacterSpawning(SpawnPatternData.SpecialCharacterType.Treasure, timingData);
            }
        }

        roomIndiciesWithAscendedHeroes.Clear();
    }

    private SpawnPoint EnterTower(CharacterState hero, float delay, Action<SpawnPoint> callback = null)
    {
        // Room -1 with speed 1 targets room 0, and the search moves upward from there to the first
        // room with a free point.
        int roomIndex = -1;
        SpawnPoint freePoint = FindNextSpawnPoint(roomIndex, 1);
        if (freePoint != null)
        {
            // The unit starts at the entry door's x and z and at the target point's height. Its
            // info stays hidden until it arrives, and the callback then receives the point. It
            // joins the roster only when a point was found, and it returns null otherwise.
            Vector3 enterDoorPosition = roomManager.GetEdiface().GetEnterDoorPosition(0);
            hero.transform.position = new Vector3(enterDoorPosition.x, freePoint.GetPosition().y, enterDoorPosition.z);
            hero.SetAdditionalInformationHidden(true);
            hero.SetSpawnPoint(freePoint, true, true, delegate
                {
                hero.SetAdditionalInformationHidden(false);
                hero.UpdateRoomRelentlessVfx();
                callback?.Invoke(freePoint);
                }, delay);

            hero.GetCharacterUI().DoSpriteFadeout(0.1f, false, delay);

            activeHeroes.Add(hero);
        }
        return freePoint;
    }

    /// <summary>
    /// Each spawn-substitution relic can replace the data, and later relics see earlier results.
    /// The callback receives the new unit and the data actually used. It runs before room
    /// attachments update, so callers get the reference even if the unit dies there. A unit dead at
    /// that point skips its own spawn hook and the others' hooks.
    /// </summary>
    private IEnumerator CreateHeroState(CharacterData heroData, Action<CharacterState, CharacterData> afterCharacterCreated, bool isTreasureHero = false, bool createInPreviewState = false)
    {
        using (GenericPools.GetList<RelicEffectOnSpawnHeroSubstitution>(out var effects))
        {
            foreach (var effect in relicManager.GetRelicEffects(effects))
            {
                if (effect.TryGetSubstitution(heroData, out var substitution))
                {
                    heroData = substitution;
                }
            }
        }
        GameObject characterInstantiate = InstantiateCharacter(heroData);
        CharacterState newCharacterState = characterInstantiate.GetComponent<CharacterState>();

        yield return newCharacterState.Setup(new CharacterState.CharacterStateSetup()
        {
            cheatId = saveManager.PreviewMode ? -HeroCheatId : HeroCheatId++,
            characterData = heroData,
            spawnerCard = null,
            characterTeam = Team.Type.Heroes,
            characterManager = this,
            displayIconPrefab = displayIconPrefab,
            characterSprite = CharacterData.GetSpriteFromCharacterPrefab(characterInstantiate),
            allGameManagers = allGameManagers,

        }, startingSpawnPoint: null, createInPreviewState: createInPreviewState);

        newCharacterState.SetIsSpawning(true);
        newCharacterState.GetCharacterUI().DisplayCheatIds(combatManager.CheatUnitInfoEnabled);

        CardStatistics cardStatistics = allGameManagers.GetCardStatistics();
        newCharacterState.AddDeathSignal(cardStatistics.OnCharacterDeath);

        yield return playerManager.OnCharacterSpawned(newCharacterState);

        afterCharacterCreated?.Invoke(newCharacterState, heroData);

        // We put it on this end so that initialized enchantments don't automatically activate just for characters existing.
        yield return roomManager.UpdateTrainRoomAttachments(false);

        if (!newCharacterState.IsAlive)
        {
            newCharacterState.SetIsSpawning(false);
            yield break;
        }

        yield return newCharacterState.OnThisCharacterSpawned(allGameManagers.GetCoreManagers());

        // Iterates over a pooled copy of the roster, so hooks that add or remove units do not
        // break enumeration. Dead units and the new unit itself are skipped.
        using (GenericPools.GetList(out List<CharacterState> currentHeroes, activeHeroes))
        {
            foreach (CharacterState otherCharacterState in currentHeroes)
            {
                if (otherCharacterState == newCharacterState)
                {
                    continue;
                }
                if (!otherCharacterState.IsAlive)
                {
                    continue;
                }
                yield return otherCharacterState.OnOtherCharacterSpawned(newCharacterState, allGameManagers.GetCoreManagers());
            }
        }

        newCharacterState.SetIsSpawning(false);
    }

    private GameObject InstantiateCharacter(CharacterData characterData)
    {
        GameObject characterPrefab;
        // Without a prefab variant the default prefab is used and a missing-art error is logged.
        if (characterData.HasCharacterPrefabVariant())
        {
            characterPrefab = characterData.GetCharacterPrefabVariant();
        }
        else
        {
            characterPrefab = defaultCharacterPrefab;
            characterData.LogCharacterArtMissingError();
        }

        return assetLoadingManager.Instantiate(characterPrefab, null);
    }

    /// <summary>
    /// onCharacterSpawned receives the new unit. Nothing is spawned if the room is full.
    /// </summary>
    public IEnumerator SpawnHeroInRoom(CharacterData heroData, int roomIndex, Action<CharacterState> onCharacterSpawned = null, bool createInPreviewState = false, CharacterState copyStatsFromCharacter = null)
    {
        // Hero points are laid out for one extra unit before spawning. The unit joins the roster
        // only after its spawn hooks, AfterSpawnEnchant and the optional stat copy, so those steps
        // do not find it among activeHeroes.
        RoomState room = roomManager.GetRoom(roomIndex);
        room.UpdateSpawnPointPositions();

        SpawnPoint freePoint = roomManager.GetFirstEmptyHeroPoint(roomIndex);
        if (freePoint != null)
        {
            int numCharacters = roomManager.GetRoom(roomIndex).GetNumCharacters(Team.Type.Heroes, false);
            room.UpdateSpawnPointPositions(Team.Type.Heroes, numCharacters + 1, false, true);

            CharacterState newHeroState = null;
            yield return CreateHeroState(heroData, (character, usedHeroData) =>
            {
                newHeroState = character;
                heroData = usedHeroData;
            }, createInPreviewState: createInPreviewState);

            newHeroState.SetSpawnPoint(freePoint);
            room.UpdateSpawnPointPositions();
            newHeroState.GetCharacterUI().ShowEffectVFX(newHeroState, specialEnemySpawnVFXPrefab, 0);
            yield return newHeroState.OnSpawnCovenantEffects();
            yield return newHeroState.OnSpawn();
            yield return combatManager.QueueAndRunTrigger(newHeroState, CharacterTriggerData.Trigger.AfterSpawnEnchant);

            if(copyStatsFromCharacter != null)
            {
                CharacterHelper.CopyCharacterStats(newHeroState, copyStatsFromCharacter);
            }

            activeHeroes.Add(newHeroState);
            onCharacterSpawned?.Invoke(newHeroState);
        }
    }

    /// <summary>
    /// With 4 groups the queue counts as empty once the counter reaches 4.
    /// </summary>
    private bool GetSpawnQueueEmpty()
    {
        return spawnPatternPhase >= spawnPattern.GetNumGroups(saveManager, false);
    }

    //------------------------debug stuff------------
    // Special functions that perform heroy things for debug stuff

    public void ForceRelentless()
    {
        // Leaves exactly one wave to spawn. After it, the spawn queue is empty and a Casting boss
        // can move to Relentless.
        spawnPatternPhase = spawnPattern.GetNumGroups(saveManager, false) - 1;
    }

    public Team.Type GetTeamType()
    {
        return Team.Type.Heroes;
    }

    public void OnSpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint)
    {
        // SP doesn't get moved vertically when leaving/entering the train room
        if (newPoint != null && newPoint.IsOutsideTrain || prevPoint != null && prevPoint.IsOutsideTrain)
        {
            return;
        }
        roomManager.OnSpawnPointChanged(characterState, prevPoint, newPoint);
    }

    public void UnhoverCharacterStats()
    {
        foreach (CharacterState activeHero in activeHeroes)
        {
            // Entries for which GameObjectUtil.OrNull returns null are skipped.
            GameObjectUtil.OrNull(activeHero)?.GetCharacterUI().UnhoverCharacterStats();
        }
    }

    public void SetCharacterStatsInteractable(bool interactable)
    {
        foreach (CharacterState activeHero in activeHeroes)
        {
            GameObjectUtil.OrNull(activeHero)?.GetCharacterUI().SetInteractable(interactable);
        }
    }

    private void HandleCombatPhaseSignal(CombatManager.Phase phase)
    {
        // Refreshes the living boss's state UI on every combat phase change.
        if (GetOuterTrainBossCharacter() != null && GetOuterTrainBossCharacter().IsAlive)
        {
            GetOuterTrainBossCharacter().UpdateCharacterStateUI();
        }
    }

    private GameObject GetDeathVFXPrefab(CharacterDeathVFX.Type type)
    {
        // Returns the first entry whose type matches, or null if none matches.
        foreach (CharacterDeathVFX vfx in deathVFXPrefabs)
        {
            if (vfx.type == type)
            {
                return vfx.deathVfxPrefab;
            }
        }

        return null;
    }

    private void SetupDeathVfx()
    {
        foreach (CharacterDeathVFX vfx in deathVFXPrefabs)
        {
            vfxManager.SetupVfxPool(vfx.deathVfxPrefab, null, 2, 2);
        }
    }

    /// <summary>
    /// Zero falls through to Down, so only a positive change counts as Up.
    /// </summary>
    private CardEffectBump.BumpDirection GetBumpDirection(int bumpAmount)
    {
        if (bumpAmount > 0)
        {
            return CardEffectBump.BumpDirection.Up;
        }
        return CardEffectBump.BumpDirection.Down;
    }

    public IEnumerator OnMoonPhaseChanged(PlayerManager.MoonPhase newPhase)
    {
        // Only living heroes update their moon-phase state and queue OnMoonPhaseShift, and all the
        // queued triggers resolve in one run at the end.
        for (int i = 0; i < activeHeroes.Count; i++)
        {
            CharacterState activeHero = activeHeroes[i];
            if (!activeHero.IsDead)
            {
                yield return activeHero.UpdateMoonPhaseUnderstanding();
                combatManager.QueueTrigger(activeHero, CharacterTriggerData.Trigger.OnMoonPhaseShift);
            }
        }
        yield return combatManager.RunTriggerQueue();
    }

    public void RefreshCharacterIcons()
    {
        foreach (CharacterState activeHero in activeHeroes)
        {
            activeHero.GetCharacterUI().RefreshIcons(activeHero);   
        }
    }
}
