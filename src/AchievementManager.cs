/*
 * Listens to save, card, combat, game-state and monster events and turns matching game conditions
 * into achievement grants. Collaborators arrive through the LansaLix dependency injector:
 * NewProviderAvailable stores each one and subscribes to its signals, OnDestroy and
 * ProviderRemoved undo this, and the Check and On handlers then read current state, mostly from
 * the save manager, to test a condition. Every grant goes through InnerTriggerAchievementById,
 * which looks up the achievement's platform key record and passes it to every registered
 * IAchievementReceiver. The only state kept between events is the scenario id and count of
 * equipment cards played in the current battle.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// A scene component that registers itself as a provider and also acts as a client of other
/// providers. It is not usable until the providers whose signals drive it have been mapped.
/// </summary>
public sealed class AchievementManager : MonoBehaviour, ICharacterNotifications, IProvider, IClient
{
    /// <summary>
    /// Most handlers dereference this without a null check (CheckForBandMembers reads PreviewMode
    /// first), so they only work once the save manager provider has been mapped.
    /// </summary>
    private SaveManager saveManager;
    private CardManager cardManager;
    private CombatManager combatManager;
    private RoomManager roomManager;
    private GameStateManager gameStateManager;
    private MonsterManager monsterManager;
    private CreditsScreen creditsScreen;
    /// <summary>
    /// Every granted achievement is forwarded to each receiver here. Providers are added once in
    /// NewProviderAvailable and dropped in ProviderRemoved.
    /// </summary>
    private List<IAchievementReceiver> achievementReceivers = new List<IAchievementReceiver>();
    /// <summary>
    /// Told when a Class run is won; filled and emptied the same way as achievementReceivers.
    /// </summary>
    private List<IActivityState> activityStates = new List<IActivityState>();
    [Header("Boss Lists")]
    [SerializeField] private List<CharacterData> beatLevel8BossUnits = new List<CharacterData>();
    /// <summary>
    /// Order matters: position i in this list is class number i + 1 for both the level 10 lookup
    /// and the win-all-covenants switch, so reordering entries changes which achievements are
    /// granted.
    /// </summary>
    [SerializeField] private List<ClassData> classDatas = new List<ClassData>();
    [Header("Battles")]
    [SerializeField] private List<ScenarioData> beatTrueFinalBossScenarios;
    [Header("Class Data")]
    [SerializeField] private ClassData class3UnlockData;
    [SerializeField] private ClassData class4UnlockData;
    [SerializeField] private ClassData class5UnlockData;
    [Header("Challenge Data")]
    [SerializeField] private SpChallengeData hardChallenge;
    [Header("Card Data")]
    [SerializeField] private List<CardData> trainStewardUnits = new List<CardData>();
    /// <summary>
    /// Stored as ID strings, so they are compared directly with card data IDs and with room
    /// occupants in CheckForBandMembers.
    /// </summary>
    [SerializeField, ScriptableObjectToGuid("Card", typeof(CardData))] private List<string> bandBackTogetherCards = new List<string>();
    [Header("Stats")]
    [SerializeField] private int monsterDamageThreshold = 100;
    /// <summary>
    /// Damage from a non-spawner card at or above this value grants SpellDealBigDamage.
    /// </summary>
    [SerializeField] private int spellDamageThreshold = 175;
    /// <summary>
    /// A daily run's score must be strictly greater than this value at game over.
    /// </summary>
    [SerializeField] private int dailyChallengeScoreTier1 = 50000;
    /// <summary>
    /// The number of equipment cards that must be played in one battle to grant EquipmentOneBattle.
    /// </summary>
    [SerializeField] private int equipmentCountForBattle = 6;
    /// <summary>
    /// Covenant ascension levels at or above the tier values grant the matching covenant
    /// achievements.
    /// </summary>
    [SerializeField] private int covenantTier1 = 4;
    [SerializeField] private int covenantTier2 = 8;
    /// <summary>
    /// Scenario ID that equipmentCardPlayedScenarioCount belongs to; when the current scenario
    /// differs, the count restarts.
    /// </summary>
    private string cardPlayedScenarioId;
    /// <summary>
    /// Reset both on entering battle and on a scenario change, so it counts equipment plays in one
    /// battle only.
    /// </summary>
    private int equipmentCardPlayedScenarioCount;

    /// <summary>
    /// Registering as a provider is what leads the injector to call NewProviderAvailable for the
    /// other providers, where all subscriptions happen.
    /// </summary>
    private void Start()
    {
        DepInjector.AddProvider(this);
    }

    /// <summary>
    /// Unregisters first, then detaches from every signal it can still reach; null-conditional
    /// calls cover providers that were never mapped or were already removed.
    /// </summary>
    private void OnDestroy()
    {
        DepInjector.Remove<AchievementManager>(this);

        // Fetched before the save manager listeners are removed because the three metagame signals
        // were attached to this object in OnMetagameSaveDataLoaded.
        var metagameSaveData = saveManager?.GetMetagameSave();

        saveManager?.gameSequenceChangedSignal.RemoveListener(CheckGameSequenceChange);
        saveManager?.xpChangeSignal.RemoveListener(CheckLevelUp);
        saveManager?.unlockClassSignal.RemoveListener(CheckUnlockClass);
        saveManager?.metagameSaveDataLoadedSignal.RemoveListener(OnMetagameSaveDataLoaded);
        metagameSaveData?.TrainCosmeticEquippedSignal.RemoveListener(TrainCosmeticEquipped);
        metagameSaveData?.DialogueCompletedSignal.RemoveListener(OnDialogueCompleted);
        metagameSaveData?.FeatureUnlockedSignal.RemoveListener(OnFeatureUnlocked);
        saveManager?.cardRemovedSignal.RemoveListener(OnCardRemoved);
        saveManager?.unlockSoulSignal.RemoveListener(OnSoulUnlocked);

        combatManager?.characterDamageSignal.RemoveListener(CheckCharacterDamaged);
        combatManager?.characterRemovedSignal.RemoveListener(CheckRemovedCharacter);
    }

    /// <summary>
    /// Called once for each provider that becomes available. MapProvider returns true only when the
    /// provider matches the field's type and is assigned to it, so each block subscribes only to
    /// the manager that just arrived.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.gameSequenceChangedSignal.AddListener(CheckGameSequenceChange);
            saveManager.xpChangeSignal.AddListener(CheckLevelUp);
            saveManager.unlockClassSignal.AddListener(CheckUnlockClass);
            saveManager.metagameSaveDataLoadedSignal.AddListener(OnMetagameSaveDataLoaded);
            saveManager.cardRemovedSignal.AddListener(OnCardRemoved);
            saveManager.unlockSoulSignal.AddListener(OnSoulUnlocked);
        }

        if (DepInjector.MapProvider(newProvider, ref cardManager))
        {
            // A C# event rather than a signal; CheckPlayedCard's long overload exists to match
            // this callback's signature.
            cardManager.OnCardPlayedCallback += CheckPlayedCard;
        }

        if (DepInjector.MapProvider(newProvider, ref combatManager))
        {
            combatManager.characterDamageSignal.AddListener(CheckCharacterDamaged);
            combatManager.characterRemovedSignal.AddListener(CheckRemovedCharacter);
        }

        // Only stored, with nothing to subscribe to; CheckPlayedCard uses it to walk all rooms.
        DepInjector.MapProvider(newProvider, ref roomManager);

        if (DepInjector.MapProvider(newProvider, ref gameStateManager))
        {
            gameStateManager.submitChallengeSignal.AddListener(CheckChallengeSubmitted);
        }

        if (DepInjector.MapProvider(newProvider, ref monsterManager))
        {
            // Registers this object for the ICharacterNotifications callbacks below.
            monsterManager.AddCharactersNotification(this);
        }

        // One provider may be a receiver, an activity state and a mapped manager at once, so these
        // checks run independently of the mappings above. Contains keeps a provider from being
        // added twice.
        if (newProvider is IAchievementReceiver achievementReceiver &&
            !achievementReceivers.Contains(achievementReceiver))
        {
            achievementReceivers.Add(achievementReceiver);
        }

        if (newProvider is IActivityState activityState &&
            !activityStates.Contains(activityState))
        {
            activityStates.Add(activityState);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    /// <summary>
    /// Drops the provider from both lists and clears any manager field that refers to it. Signal
    /// listeners are not detached here; OnDestroy does that.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        if (removeProvider is IActivityState activityState &&
            activityStates.Contains(activityState))
        {
            activityStates.Remove(activityState);
        }

        if (removeProvider is IAchievementReceiver achievementReceiver &&
            achievementReceivers.Contains(achievementReceiver))
        {
            achievementReceivers.Remove(achievementReceiver);
        }

        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref cardManager);
        DepInjector.UnmapProvider(removeProvider, ref combatManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
        DepInjector.UnmapProvider(removeProvider, ref monsterManager);
        DepInjector.UnmapProvider(removeProvider, ref creditsScreen);
    }

    // ICharacterNotifications.CharacterAdded
    /// <inheritdoc cref="ICharacterNotifications.CharacterAdded"/>
    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        // Only monster-team characters take part in the band check; null characters are ignored.
        if (character != null &&
            character.GetTeamType() == Team.Type.Monsters)
        {
            // Passing the spawning card's ID lets CheckForBandMembers count that member as
            // present; fromCard may be null, which then passes a null ID.
            CheckForBandMembers(character.GetCurrentRoom(), fromCard?.GetCardDataID());
        }

        // Ends the coroutine at once; the caller gets an enumerator that yields nothing.
        yield break;
    }

    // ICharacterNotifications.CharacterRemoved
    /// <inheritdoc cref="ICharacterNotifications.CharacterRemoved"/>
    public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        yield break;
    }

    // ICharacterNotifications.CharacterSpawnPointChanged
    /// <inheritdoc cref="ICharacterNotifications.CharacterSpawnPointChanged"/>
    public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
    {
    }


    // ICharacterNotifications.NoMoreHeroes
    /// <inheritdoc cref="ICharacterNotifications.NoMoreHeroes"/>
    public IEnumerator NoMoreHeroes()
    {
        yield break;
    }

    // ICharacterNotifications.CharacterBumped
    /// <inheritdoc cref="ICharacterNotifications.CharacterBumped"/>
    public void CharacterBumped(CharacterState character)
    {
        // Runs the band check again for the room the monster is now in, with no member skipped.
        if (character != null &&
            character.GetTeamType() == Team.Type.Monsters)
        {
            CheckForBandMembers(character.GetCurrentRoom(), null);
        }
    }

    // ICharacterNotifications.CharacterStatusEffectApplied
    /// <inheritdoc cref="ICharacterNotifications.CharacterStatusEffectApplied"/>
    public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
    {
    }

    /// <summary>
    /// Internal names for every achievement; each is a key into AchievementIdLookupTable, and this
    /// enum is what handlers pass around.
    /// </summary>
    private enum Achievement
    {
        FirstLevelUp = 0,
        Class1Level10,
        Class2Level10,
        Class3Level10,
        Class4Level10,
        Class5Level10,
        ClassOG1Level10,
        ClassOG2Level10,
        ClassOG3Level10,
        ClassOG4Level10,
        ClassOG5Level10,
        WinRun,
        MaxLevelAllClasses,
        MakeCustomChallenge,
        Class3Unlock,
        Class4Unlock,
        Class5Unlock,
        MalickasChallengesUnlock,
        TrueFinalBossUnlock,
        CrewUnlock,
        PyreHeartUnlock,
        GetTheBandBackTogether,
        Class1WinAllCovenants,
        Class2WinAllCovenants,
        Class3WinAllCovenants,
        Class4WinAllCovenants,
        Class5WinAllCovenants,
        ClassOG1WinAllCovenants,
        ClassOG2WinAllCovenants,
        ClassOG3WinAllCovenants,
        ClassOG4WinAllCovenants,
        ClassOG5WinAllCovenants,
        DailyChallengeScoreTier1,
        WinRunNoUpgrades,
        WinRunNoUnits,
        BeatLevel8Boss,
        WinRunNoSpells,
        EndlessBattlesWon,
        BeatLevel8BossEarly,
        CovenantTier1,
        CovenantTier2,
        BeatTrueFinalBoss,
        MonsterDealBigDamage,
        SpellDealBigDamage,
        TrainRoomAllFloorsUpgrade,
        EquipmentOneBattle,
        TrainCosmetic,
        PlayDialogue,
        ThanksForYourService,
        BeatMalickasChallenges,
        Class6Level10,
        ClassOG6Level10,
        Class6WinAllCovenants,
        ClassOG6WinAllCovenants,
        UnlockAllSouls,
        LevelUpSoulsMax,
        RegionRunTier1Difficulty,
        RegionRunTier2Difficulty,
        RegionRunTier3Difficulty
    }

    /// <summary>
    /// The per-platform identifiers handed to receivers as a single value; sKey, pKey and xKey are
    /// consumed by the IAchievementReceiver implementations, not here.
    /// </summary>
    public struct AchievementPlatformKey
    {
        public string sKey;
        public int pKey;
        public int xKey;
    }

    /// <summary>
    /// Maps each achievement to its key record. The indexer in InnerTriggerAchievementById throws
    /// KeyNotFoundException for a missing key, so any new Achievement member needs an entry here
    /// before it is granted.
    /// </summary>
    private static readonly Dictionary<Achievement, AchievementPlatformKey> AchievementIdLookupTable =
        new Dictionary<Achievement, AchievementPlatformKey>()
        {
            { Achievement.FirstLevelUp, new AchievementPlatformKey
                {
                    sKey = "ACH_LEVEL_UP",
                    pKey = 29,
                    xKey = 1
                }
            },
            { Achievement.Class1Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS1_LEVEL10",
                    pKey = 1,
                    xKey = 7
                }
            },
            { Achievement.Class2Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS2_LEVEL10",
                    pKey = 2,
                    xKey = 8
                }
            },
            { Achievement.Class3Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS3_LEVEL10",
                    pKey = 3,
                    xKey = 9
                }
            },
            { Achievement.Class4Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS4_LEVEL10",
                    pKey = 4,
                    xKey = 10
                }
            },
            { Achievement.Class5Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS5_LEVEL10",
                    pKey = 5,
                    xKey = 11
                }
            },
            { Achievement.ClassOG1Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG1_LEVEL10",
                    pKey = 6,
                    xKey = 12
                }
            },
            { Achievement.ClassOG2Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG2_LEVEL10",
                    pKey = 7,
                    xKey = 13
                }
            },
            { Achievement.ClassOG3Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG3_LEVEL10",
                    pKey = 8,
                    xKey = 14
                }
            },
            { Achievement.ClassOG4Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG4_LEVEL10",
                    pKey = 9,
                    xKey = 15
                }
            },
            { Achievement.ClassOG5Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG5_LEVEL10",
                    pKey = 10,
                    xKey = 16
                }
            },
            { Achievement.WinRun, new AchievementPlatformKey
                {
                    sKey = "ACH_WIN_RUN",
                    pKey = 27,
                    xKey = 2
                }
            },
            { Achievement.MaxLevelAllClasses, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS_MAX_ALL",
                    pKey = 30,
                    xKey = 17
                }
            },
            { Achievement.MakeCustomChallenge, new AchievementPlatformKey
                {
                    sKey = "ACH_CUSTOM_CHALLENGE",
                    pKey = 31,
                    xKey = 18
                }
            },
            { Achievement.Class3Unlock, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS3_UNLOCK",
                    pKey = 35,
                    xKey = 3
                }
            },
            { Achievement.Class4Unlock, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS4_UNLOCK",
                    pKey = 36,
                    xKey = 4
                }
            },
            { Achievement.Class5Unlock, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS5_UNLOCK",
                    pKey = 37,
                    xKey = 5
                }
            },
            { Achievement.MalickasChallengesUnlock, new AchievementPlatformKey
                {
                    sKey = "ACH_MALICKAS_CHALLENGES_UNLOCK",
                    pKey = 46,
                    xKey = 48
                }
            },
            { Achievement.TrueFinalBossUnlock, new AchievementPlatformKey
                {
                    sKey = "ACH_TRUE_FINAL_BOSS_UNLOCK",
                    pKey = 47,
                    xKey = 50
                }
            },
            { Achievement.CrewUnlock, new AchievementPlatformKey
                {
                    sKey = "ACH_ORIGINAL_CLANS_UNLOCK",
                    pKey = 45,
                    xKey = 6
                }
            },
            { Achievement.PyreHeartUnlock, new AchievementPlatformKey
                {
                    sKey = "ACH_PYRE_UNLOCK",
                    pKey = 49,
                    xKey = 47
                }
            },
            { Achievement.GetTheBandBackTogether, new AchievementPlatformKey
                {
                    sKey = "ACH_BAND_BACK_TOGETHER",
                    pKey = 50,
                    xKey = 49
                }
            },
            { Achievement.Class1WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS1_COVENANTS",
                    pKey = 13,
                    xKey = 19
                }
            },
            { Achievement.Class2WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS2_COVENANTS",
                    pKey = 14,
                    xKey = 20
                }
            },
            { Achievement.Class3WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS3_COVENANTS",
                    pKey = 15,
                    xKey = 21
                }
            },
            { Achievement.Class4WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS4_COVENANTS",
                    pKey = 16,
                    xKey = 22
                }
            },
            { Achievement.Class5WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS5_COVENANTS",
                    pKey = 17,
                    xKey = 23
                }
            },
            { Achievement.ClassOG1WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG1_COVENANTS",
                    pKey = 18,
                    xKey = 24
                }
            },
            { Achievement.ClassOG2WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG2_COVENANTS",
                    pKey = 19,
                    xKey = 25
                }
            },
            { Achievement.ClassOG3WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG3_COVENANTS",
                    pKey = 20,
                    xKey = 26
                }
            },
            { Achievement.ClassOG4WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG4_COVENANTS",
                    pKey = 21,
                    xKey = 27
                }
            },
            { Achievement.ClassOG5WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG5_COVENANTS",
                    pKey = 22,
                    xKey = 28
                }
            },
            { Achievement.DailyChallengeScoreTier1, new AchievementPlatformKey
                {
                    sKey = "ACH_DAILY_CHALLENGE_TIER1",
                    pKey = 23,
                    xKey = 34
                }
            },
            { Achievement.WinRunNoUpgrades, new AchievementPlatformKey
                {
                    sKey = "ACH_WIN_NO_UPGRADES",
                    pKey = 24,
                    xKey = 37
                }
            },
            { Achievement.WinRunNoUnits, new AchievementPlatformKey
                {
                    sKey = "ACH_WIN_NO_UNITS",
                    pKey = 32,
                    xKey = 35
                }
            },
            { Achievement.BeatLevel8Boss, new AchievementPlatformKey
                {
                    sKey = "ACH_BEAT_LEVEL8_BOSS",
                    pKey = 34,
                    xKey = 29
                }
            },
            { Achievement.WinRunNoSpells, new AchievementPlatformKey
                {
                    sKey = "ACH_WIN_NO_SPELLS",
                    pKey = 38,
                    xKey = 36
                }
            },
            { Achievement.EndlessBattlesWon, new AchievementPlatformKey
                {
                    sKey = "ACH_ENDLESS_LOOP_MAP",
                    pKey = 39,
                    xKey = 38
                }
            },
            { Achievement.BeatLevel8BossEarly, new AchievementPlatformKey
                {
                    sKey = "ACH_BEAT_LEVEL8_BOSS_EARLY",
                    pKey = 40,
                    xKey = 33
                }
            },
            { Achievement.CovenantTier1, new AchievementPlatformKey
                {
                    sKey = "ACH_COVENANT_TIER1",
                    pKey = 41,
                    xKey = 31
                }
            },
            { Achievement.CovenantTier2, new AchievementPlatformKey
                {
                    sKey = "ACH_COVENANT_TIER2",
                    pKey = 42,
                    xKey = 32
                }
            },
            { Achievement.BeatTrueFinalBoss, new AchievementPlatformKey
                {
                    sKey = "ACH_BEAT_TRUE_FINAL_BOSS",
                    pKey = 48,
                    xKey = 30
                }
            },
            { Achievement.MonsterDealBigDamage, new AchievementPlatformKey
                {
                    sKey = "ACH_MONSTER_BIG_DAMAGE",
                    pKey = 11,
                    xKey = 41
                }
            },
            { Achievement.SpellDealBigDamage, new AchievementPlatformKey
                {
                    sKey = "ACH_SPELL_BIG_DAMAGE",
                    pKey = 12,
                    xKey = 42
                }
            },
            { Achievement.TrainRoomAllFloorsUpgrade, new AchievementPlatformKey
                {
                    sKey = "ACH_TRAIN_ALL_FLOORS_UPGRADE",
                    pKey = 26,
                    xKey = 40
                }
            },
            { Achievement.EquipmentOneBattle, new AchievementPlatformKey
                {
                    sKey = "ACH_EQUIPMENT_ONE_BATTLE",
                    pKey = 25,
                    xKey = 39
                }
            },
            { Achievement.TrainCosmetic, new AchievementPlatformKey
                {
                    sKey = "ACH_TRAIN_COSMETIC",
                    pKey = 28,
                    xKey = 43
                }
            },
            { Achievement.PlayDialogue, new AchievementPlatformKey
                {
                    sKey = "ACH_PLAY_DIALOGUE",
                    pKey = 33,
                    xKey = 45
                }
            },
            { Achievement.ThanksForYourService, new AchievementPlatformKey
                {
                    sKey = "ACH_THANKS_SERVICE",
                    pKey = 43,
                    xKey = 46
                }
            },
            { Achievement.BeatMalickasChallenges, new AchievementPlatformKey
                {
                    sKey = "ACH_BEAT_MALICKAS_CHALLENGES",
                    pKey = 44,
                    xKey = 44
                }
            },
            { Achievement.Class6Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS6_LEVEL10",
                    pKey = 51,
                    xKey = 51
                }
            },
            { Achievement.ClassOG6Level10, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG6_LEVEL10",
                    pKey = 58,
                    xKey = 52
                }
            },
            { Achievement.Class6WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASS6_COVENANTS",
                    pKey = 52,
                    xKey = 53
                }
            },
            { Achievement.ClassOG6WinAllCovenants, new AchievementPlatformKey
                {
                    sKey = "ACH_CLASSOG6_COVENANTS",
                    pKey = 59,
                    xKey = 54
                }
            },
            { Achievement.UnlockAllSouls, new AchievementPlatformKey
                {
                    sKey = "ACH_UNLOCK_ALL_SOULS",
                    pKey = 53,
                    xKey = 55
                }
            },
            { Achievement.LevelUpSoulsMax, new AchievementPlatformKey
                {
                    sKey = "ACH_LEVEL_UP_SOULS_MAX",
                    pKey = 54,
                    xKey = 56
                }
            },
            { Achievement.RegionRunTier1Difficulty, new AchievementPlatformKey
                {
                    sKey = "ACH_REGION_RUN_TIER1_WIN_RUN",
                    pKey = 55,
                    xKey = 57
                }
            },
            { Achievement.RegionRunTier2Difficulty, new AchievementPlatformKey
                {
                    sKey = "ACH_REGION_RUN_TIER2_WIN_RUN",
                    pKey = 56,
                    xKey = 58
                }
            },
            { Achievement.RegionRunTier3Difficulty, new AchievementPlatformKey
                {
                    sKey = "ACH_REGION_RUN_TIER3_WIN_RUN",
                    pKey = 57,
                    xKey = 59
                }
            }
        };

    /// <summary>
    /// Key x is the 1-based position in classDatas and y is the level, which is always 10. For
    /// example, classDatas index 5 reaches 10 and looks up (6, 10), giving ClassOG1Level10. Only
    /// twelve positions exist, so a thirteenth class at level 10 would make the lookup throw.
    /// </summary>
    private static readonly Dictionary<Vector2Int, Achievement> ClassAndLevelToAchievement =
        new Dictionary<Vector2Int, Achievement>()
        {
            {new Vector2Int(1, 10), Achievement.Class1Level10},
            {new Vector2Int(2, 10), Achievement.Class2Level10},
            {new Vector2Int(3, 10), Achievement.Class3Level10},
            {new Vector2Int(4, 10), Achievement.Class4Level10},
            {new Vector2Int(5, 10), Achievement.Class5Level10},
            {new Vector2Int(6, 10), Achievement.ClassOG1Level10},
            {new Vector2Int(7, 10), Achievement.ClassOG2Level10},
            {new Vector2Int(8, 10), Achievement.ClassOG3Level10},
            {new Vector2Int(9, 10), Achievement.ClassOG4Level10},
            {new Vector2Int(10, 10), Achievement.ClassOG5Level10},
            {new Vector2Int(11, 10), Achievement.Class6Level10},
            {new Vector2Int(12, 10), Achievement.ClassOG6Level10}
        };

    /// <summary>
    /// Nothing here records what was already granted, so every call fires the achievement again to
    /// every receiver. With an empty receiver list only the log line happens.
    /// </summary>
    private void InnerTriggerAchievementById(Achievement achievement)
    {
        Log.Info(LogGroups.Achievements, $"Grant achievement {achievement}");

        foreach (var achievementReceiver in achievementReceivers)
        {
            achievementReceiver.FireAchievement(AchievementIdLookupTable[achievement]);
        }
    }

    /// <summary>
    /// Only Class runs notify activity states; other run types that won do nothing here.
    /// </summary>
    private void InnerTriggerWinRunActivityComplete(RunType currentRunType)
    {
        if (currentRunType == RunType.Class)
        {
            foreach (var activityState in activityStates)
            {
                activityState.TriggerPlayCampaignSetActivityComplete();
            }
        }
    }

    /// <summary>
    /// Adapter for cardManager.OnCardPlayedCallback; every argument except the card and room index
    /// is ignored.
    /// </summary>
    private void CheckPlayedCard(CardState cardState, int roomIndex, CharacterState selfTarget, SpawnPoint dropLocation, bool fromPlayedCard, CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, CombatManager.ApplyPreEffectsVfxAction onPreEffectsFiredVfx, CombatManager.ApplyPreEffectsAction onPreEffectsFired, CombatManager.ApplyEffectsAction onEffectsFired)
    {
        CheckPlayedCard(cardState, roomIndex);
    }

    /// <summary>
    /// Runs after each played card: counts equipment for the current battle, rechecks the band in
    /// every room, and checks whether every room has a train room attachment.
    /// </summary>
    private void CheckPlayedCard(CardState cardState, int roomIndex)
    {
        // Equipment cards
        if (cardState.GetCardType() == CardType.Equipment)
        {
            // Calls GetCurrentScenarioData on saveManager without a null check, so a scenario must
            // be loaded when an equipment card is played.
            if (cardPlayedScenarioId != saveManager.GetCurrentScenarioData().GetID())
            {
                cardPlayedScenarioId = saveManager.GetCurrentScenarioData().GetID();
                ResetEquipmentCardPlayedCount();
            }

            // With the default threshold of 6, the sixth equipment card grants the achievement,
            // and each later equipment card in the same battle grants it again.
            equipmentCardPlayedScenarioCount++;
            if (equipmentCardPlayedScenarioCount >= equipmentCountForBattle)
            {
                InnerTriggerAchievementById(Achievement.EquipmentOneBattle);
            }
        }

        // Train room attachment check
        var allRoomsHaveTrainRoomAttachment = true;
        // The band check runs for every room on every card played, not only for the target room.
        for (var i = 0; i < roomManager.GetNumRooms(); i++)
        {
            var currentRoom = roomManager.GetRoom(i);

            // Passes the played card's ID so that, if it is a band member, CheckForBandMembers
            // treats it as present in each room.
            CheckForBandMembers(currentRoom, cardState.GetCardDataID());

            // A room is skipped, and so counts as already upgraded, when the played card is a
            // train room attachment and this is either the target room or a pyre room. Otherwise
            // the room must already have an attachment. For example, with three rooms where rooms
            // 0 and 2 have attachments, playing an attachment card on room 1 passes every room.
            if (!(cardState.IsTrainRoomAttachmentCard() &&
                  ((i == roomIndex) || (currentRoom.GetIsPyreRoom()))))
            {
                if (!currentRoom.HasTrainRoomAttachment())
                {
                    allRoomsHaveTrainRoomAttachment = false;
                }
            }
        }

        // With zero rooms the loop never runs, the flag stays true, and the achievement is
        // granted.
        if (allRoomsHaveTrainRoomAttachment)
        {
            InnerTriggerAchievementById(Achievement.TrainRoomAllFloorsUpgrade);
        }
    }

    /// <summary>
    /// Grants the band achievement when every listed member is on the monster team in the given
    /// room, or is the member being spawned. The room may be null and preview mode skips the check
    /// entirely.
    /// </summary>
    private void CheckForBandMembers(RoomState room, string spawnedCardDataId)
    {
        // Preview mode is checked in every combat-driven handler so that simulated actions grant
        // nothing.
        if (room == null || saveManager.PreviewMode)
            return;
        
        // Starts true, so an empty bandBackTogetherCards list grants the achievement on every
        // call.
        var allBandMembersArePresent = true;
        foreach (var bandBackTogetherUnit in bandBackTogetherCards)
        {
            // The spawned card counts as present without asking the room. A null ID never equals a
            // listed ID, so no member is skipped in that case.
            if (spawnedCardDataId == bandBackTogetherUnit) continue;
            
            if (!room.HasCharacter(bandBackTogetherUnit, Team.Type.Monsters))
            {
                allBandMembersArePresent = false;
                // One missing member is enough to fail, so the scan stops early.
                break;
            }
        }

        if (allBandMembersArePresent)
        {
            InnerTriggerAchievementById(Achievement.GetTheBandBackTogether);
        }
    }

    /// <summary>
    /// The attacker takes precedence: when an attacker exists the spell branch is never checked,
    /// even if a source card is also set.
    /// </summary>
    private void CheckCharacterDamaged(int damage, CharacterState.ApplyDamageParams damageParams)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        if (damageParams.attacker != null)
        {
            // Damage from characters on other teams grants nothing here.
            if (damageParams.attacker.GetTeamType() == Team.Type.Monsters)
            {
                if (damage >= monsterDamageThreshold)
                {
                    InnerTriggerAchievementById(Achievement.MonsterDealBigDamage);
                }
            }
        }
        else if (damageParams.damageSourceCard != null)
        {
            // Spawner cards are excluded, so only non-spawner cards count toward the spell damage
            // achievement.
            if (!damageParams.damageSourceCard.IsSpawnerCard())
            {
                if (damage >= spellDamageThreshold)
                {
                    InnerTriggerAchievementById(Achievement.SpellDealBigDamage);
                }
            }
        }
    }

    /// <summary>
    /// Returns early for preview mode, a null character, or a character without source data; this
    /// is what makes the list lookups below safe to run.
    /// </summary>
    private void CheckRemovedCharacter(CharacterState characterState)
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        if (characterState == null)
        {
            return;
        }

        var characterData = characterState.GetSourceCharacterData();

        if (characterData == null)
        {
            return;
        }

        if (beatLevel8BossUnits.Contains(characterData))
        {
            InnerTriggerAchievementById(Achievement.BeatLevel8Boss);
        }

        // The early variant needs all three: an outer train boss, a current attack phase other
        // than Relentless, and source data in beatLevel8BossUnits. GetBossState is used without a
        // null check, so IsOuterTrainBoss is relied on to mean a boss state exists.
        if (characterState.IsOuterTrainBoss())
        {
            var bossState = characterState.GetBossState();
            if (bossState.GetCurrentAttackPhase() != BossState.AttackPhase.Relentless)
            {
                if (beatLevel8BossUnits.Contains(characterData))
                {
                    InnerTriggerAchievementById(Achievement.BeatLevel8BossEarly);
                }
            }
        }
    }

    /// <summary>
    /// Any submitted challenge grants the achievement; the signal carries no data to inspect.
    /// </summary>
    private void CheckChallengeSubmitted()
    {
        InnerTriggerAchievementById(Achievement.MakeCustomChallenge);
    }

    /// <summary>
    /// Reads the new sequence from the save manager rather than from the argument, and tests each
    /// sequence of interest independently, so the blocks below are separate checks rather than a
    /// chain.
    /// </summary>
    private void CheckGameSequenceChange(SaveData.GameSequence previousGameSequence)
    {
        // Equipment cards
        if (saveManager.GetGameSequence() == SaveData.GameSequence.InBattle)
        {
            // Entering battle starts the equipment count from zero, alongside the scenario ID
            // check in CheckPlayedCard.
            ResetEquipmentCardPlayedCount();
        }

        if (saveManager.GetGameSequence() == SaveData.GameSequence.BattlePostCombatRewards)
        {
            var scenarioData = saveManager.GetCurrentScenarioData();
            // List membership compares the ScenarioData objects, so the current scenario must be
            // one of the assigned assets.
            if (beatTrueFinalBossScenarios.Contains(scenarioData))
            {
                InnerTriggerAchievementById(Achievement.BeatTrueFinalBoss);
            }
        }

        if (saveManager.GetGameSequence() == SaveData.GameSequence.GameOver)
        {
            var runType = saveManager.GetRunType();
            // Strictly greater: a score equal to dailyChallengeScoreTier1 does not count.
            if (runType == RunType.Daily && saveManager.GetScore() > dailyChallengeScoreTier1)
            {
                InnerTriggerAchievementById(Achievement.DailyChallengeScoreTier1);
            }

            // Everything inside this block runs only for a won run, for whatever run type.
            if (saveManager.IsVictoriousAfterGameOver())
            {
                // Both Class runs and MalickaChallenge runs count as a won run.
                if (runType == RunType.Class || runType == RunType.MalickaChallenge)
                {
                    InnerTriggerAchievementById(Achievement.WinRun);

                    var spChallengeData = saveManager.GetSpChallengeData();
                    if (spChallengeData != null)
                    {
                        // The challenge is compared by reference with hardChallenge after a null
                        // check, so a run with no challenge data skips this.
                        if (hardChallenge == saveManager.GetSpChallengeData())
                        {
                            InnerTriggerAchievementById(Achievement.BeatMalickasChallenges);
                        }
                    }
                }
                // Region Run
                else if (runType == RunType.RegionRun)
                {
                    // Tiers other than 1, 2 or 3 grant nothing.
                    switch (saveManager.RegionRunDifficultyTier())
                    {
                        case 1:
                            InnerTriggerAchievementById(Achievement.RegionRunTier1Difficulty);
                            break;

                        case 2:
                            InnerTriggerAchievementById(Achievement.RegionRunTier2Difficulty);
                            break;

                        case 3:
                            InnerTriggerAchievementById(Achievement.RegionRunTier3Difficulty);
                            break;
                    }
                }

                // Called for every won run type; the method itself ignores runs that are not Class
                // runs.
                InnerTriggerWinRunActivityComplete(runType);

                // Max Class
                if (saveManager.GetAscensionLevel() >= MetagameSaveData.MAX_ASCENSION_LEVEL)
                {
                    var currentClassId = saveManager.GetMainClass().GetID();

                    // Finds the main class's position in classDatas; a class not in the list
                    // grants nothing.
                    for (var i = 0; i < classDatas.Count; i++)
                    {
                        if (classDatas[i].GetID() == currentClassId)
                        {
                            // Position i + 1 follows the same numbering as
                            // ClassAndLevelToAchievement, so index 10 gives case 11 and
                            // Class6WinAllCovenants.
                            switch (i + 1)
                            {
                                case 1:
                                    InnerTriggerAchievementById(Achievement.Class1WinAllCovenants);
                                    break;
                                case 2:
                                    InnerTriggerAchievementById(Achievement.Class2WinAllCovenants);
                                    break;
                                case 3:
                                    InnerTriggerAchievementById(Achievement.Class3WinAllCovenants);
                                    break;
                                case 4:
                                    InnerTriggerAchievementById(Achievement.Class4WinAllCovenants);
                                    break;
                                case 5:
                                    InnerTriggerAchievementById(Achievement.Class5WinAllCovenants);
                                    break;
                                case 6:
                                    InnerTriggerAchievementById(Achievement.ClassOG1WinAllCovenants);
                                    break;
                                case 7:
                                    InnerTriggerAchievementById(Achievement.ClassOG2WinAllCovenants);
                                    break;
                                case 8:
                                    InnerTriggerAchievementById(Achievement.ClassOG3WinAllCovenants);
                                    break;
                                case 9:
                                    InnerTriggerAchievementById(Achievement.ClassOG4WinAllCovenants);
                                    break;
                                case 10:
                                    InnerTriggerAchievementById(Achievement.ClassOG5WinAllCovenants);
                                    break;
                                case 11:
                                    InnerTriggerAchievementById(Achievement.Class6WinAllCovenants);
                                    break;
                                case 12:
                                    InnerTriggerAchievementById(Achievement.ClassOG6WinAllCovenants);
                                    break;
                            }

                            // Stops at the first class with the matching ID.
                            break;
                        }
                    }
                }

                // Covenants
                var covenants = saveManager.GetCovenants();
                // Both tiers are checked for each ascension covenant, so with defaults 4 and 8 a
                // level of 8 grants both, a level of 5 grants only tier 1, and 3 grants none.
                foreach (var covenantState in covenants)
                {
                    if (covenantState.IsAscension)
                    {
                        if (covenantState.AscensionLevel >= covenantTier2)
                        {
                            InnerTriggerAchievementById(Achievement.CovenantTier2);
                        }

                        if (covenantState.AscensionLevel >= covenantTier1)
                        {
                            InnerTriggerAchievementById(Achievement.CovenantTier1);
                        }
                    }
                }

                // No upgrade achievement
                var cardsInDeck = saveManager.GetDeckState();
                // Any card with a visible upgrade count above zero clears the flag; the loop has
                // no break, so every card is checked. An empty deck keeps it true.
                var noUpgrades = true;
                foreach (var cardState in cardsInDeck)
                {
                    if (cardState.GetVisibleUpgradeCount(true, true) > 0)
                    {
                        noUpgrades = false;
                    }
                }

                if (noUpgrades)
                {
                    InnerTriggerAchievementById(Achievement.WinRunNoUpgrades);
                }

                // These two run stats must be exactly zero at game over for the no-units and
                // no-spells achievements.
                if (saveManager.GetRunStat(RunStat.StatType.UnitsSummoned) == 0)
                {
                    InnerTriggerAchievementById(Achievement.WinRunNoUnits);
                }

                if (saveManager.GetRunStat(RunStat.StatType.SpellsPlayed) == 0)
                {
                    InnerTriggerAchievementById(Achievement.WinRunNoSpells);
                }
            }
        }

        // Checked on leaving a battle in an endless run; the achievement fires only when the won
        // count is exactly 3, so leaving later battles at 4 or more does not fire it.
        if (saveManager.IsEndlessRun && saveManager.GetGameSequence() == SaveData.GameSequence.LeavingBattle)
        {
            if (saveManager.GetRunState().GetEndlessBattlesWon() == 3)
            {
                InnerTriggerAchievementById(Achievement.EndlessBattlesWon);
            }
        }
    }

    /// <summary>
    /// Metagame save data becomes reachable only after it loads, so its signals are subscribed here
    /// rather than in NewProviderAvailable.
    /// </summary>
    private void OnMetagameSaveDataLoaded()
    {
        var metagameSaveData = saveManager?.GetMetagameSave();
        metagameSaveData?.TrainCosmeticEquippedSignal.AddListener(TrainCosmeticEquipped);
        metagameSaveData?.DialogueCompletedSignal.AddListener(OnDialogueCompleted);
        metagameSaveData?.FeatureUnlockedSignal.AddListener(OnFeatureUnlocked);
    }

    /// <summary>
    /// Runs only when the removed card is a train steward, then scans the remaining deck. It is
    /// granted only when no steward remains, so removing the first of two does nothing and removing
    /// the second grants it.
    /// </summary>
    private void OnCardRemoved(string cardId)
    {
        if (IsCardTrainSteward(cardId))
        {
            var noTrainStewards = true;

            var deckCards = saveManager.GetDeckState();
            foreach (var currentDeckCard in deckCards)
            {
                if (IsCardTrainSteward(currentDeckCard.GetID()))
                {
                    noTrainStewards = false;
                    break;
                }
            }

            if (noTrainStewards)
            {
                InnerTriggerAchievementById(Achievement.ThanksForYourService);
            }
        }
    }

    /// <summary>
    /// Runs the soul check each time any soul is unlocked.
    /// </summary>
    private void OnSoulUnlocked()
    {
        CheckForSoulAchievements();
    }

    /// <summary>
    /// Linear scan comparing card data IDs; an empty steward list means no card is a steward.
    /// </summary>
    private bool IsCardTrainSteward(string cardId)
    {
        foreach (var unit in trainStewardUnits)
        {
            if (unit.GetID() == cardId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Equipping anything other than the default room data grants the achievement; re-equipping the
    /// default does not.
    /// </summary>
    private void TrainCosmeticEquipped(string dataId)
    {
        var defaultRoomData = saveManager.GetDefaultRoomData();
        if (dataId != defaultRoomData.GetID())
        {
            InnerTriggerAchievementById(Achievement.TrainCosmetic);
        }
    }

    /// <summary>
    /// Only dialogues in the optional outpost appearance pool count; other completed dialogues are
    /// ignored.
    /// </summary>
    private void OnDialogueCompleted(string dialogueDataId)
    {
        var dialoguesInPool = saveManager.GetAllGameData().GetDialogueCollectionData()
            .GetDialoguePool(DialogueTriggerType.OptionalOutpostAppearance).GetDialogues();
        foreach (var dialogueData in dialoguesInPool)
        {
            if (dialogueData.GetID() == dialogueDataId)
            {
                InnerTriggerAchievementById(Achievement.PlayDialogue);
                return;
            }
        }
    }

    /// <summary>
    /// Only these four features map to achievements; any other unlocked feature is ignored.
    /// </summary>
    private void OnFeatureUnlocked(MetagameSaveData.UnlockedFeature feature)
    {
        switch (feature)
        {
            case MetagameSaveData.UnlockedFeature.TrueFinalBoss:
                InnerTriggerAchievementById(Achievement.TrueFinalBossUnlock);
                break;
            case MetagameSaveData.UnlockedFeature.SpChallenges:
                InnerTriggerAchievementById(Achievement.MalickasChallengesUnlock);
                break;
            case MetagameSaveData.UnlockedFeature.Crew:
                InnerTriggerAchievementById(Achievement.CrewUnlock);
                break;
            case MetagameSaveData.UnlockedFeature.PyreHeart:
                InnerTriggerAchievementById(Achievement.PyreHeartUnlock);
                break;
        }
    }

    /// <summary>
    /// Counts tier-1 soul data as the number of unique souls and counts tier-3 souls the player has
    /// unlocked. Other tiers are not counted.
    /// </summary>
    private void CheckForSoulAchievements()
    {
        var maxUniqueSouls = 0;
        var maxLevelSouls = 0;

        var allSouls = saveManager.GetAllGameData().GetAllSoulDatas();
        foreach (var soul in allSouls)
        {
            if (soul.GetTierLevel() == 1)
            {
                maxUniqueSouls++;
                continue;
            }
            
            if (soul.GetTierLevel() == 3)
            {
                // The tier set is read from the tier-3 soul; only the tier-3 member is used.
                SoulHelper.TryGetSoulTierSet(soul, out var tier1Soul, out var tier2Soul, out var tier3Soul);
                if (SoulHelper.HasUnlockedSoul(tier3Soul, saveManager))
                {
                    maxLevelSouls++;
                }
            }
        }

        // The max-level achievement is nested, so it can only be granted together with
        // UnlockAllSouls. For example, with 10 tier-1 souls, 10 unique unlocked souls and 7
        // unlocked tier-3 souls, only UnlockAllSouls is granted.
        if (SoulHelper.GetNumUniqueUnlockedSouls() >= maxUniqueSouls)
        {
            InnerTriggerAchievementById(Achievement.UnlockAllSouls);
            if (maxLevelSouls >= maxUniqueSouls)
            {
                InnerTriggerAchievementById(Achievement.LevelUpSoulsMax);
            }
        }
    }

    /// <summary>
    /// Runs on every XP change and rechecks every class rather than only the one that gained XP.
    /// Daily runs are skipped entirely.
    /// </summary>
    private void CheckLevelUp()
    {
        if (saveManager.GetRunType() == RunType.Daily) return;

        var maxLevelClasses = 0;
        var classesOwned = 0;

        for (var i = 0; i < classDatas.Count; i++)
        {
            var classId = classDatas[i].GetID();
            var currentLevel = saveManager.GetClassLevelInMetagame(classId);
            // Any class above level 1 grants FirstLevelUp, and it fires again for each such class
            // on every check.
            if (currentLevel > 1)
            {
                InnerTriggerAchievementById(Achievement.FirstLevelUp);
            }

            // The level 10 achievement uses the position-based key, so classDatas order determines
            // which class achievement is granted.
            if (currentLevel >= 10)
            {
                InnerTriggerAchievementById(ClassAndLevelToAchievement[new Vector2Int(i + 1, 10)]);
                maxLevelClasses++;
            }

            // Counts classes whose required DLC is installed, which is the target for
            // MaxLevelAllClasses.
            if (saveManager.IsDlcInstalled(classDatas[i].GetRequiredDlc()))
            {
                classesOwned++;
            }
        }

        // maxLevelClasses counts every class in the list at level 10, owned or not. For example,
        // with 12 classes, 10 of them owned and 10 at level 10, this grants MaxLevelAllClasses.
        if (maxLevelClasses >= classesOwned)
        {
            InnerTriggerAchievementById(Achievement.MaxLevelAllClasses);
        }
    }

    /// <summary>
    /// Checks the three configured unlock classes in order and grants at most one; any other class
    /// grants nothing.
    /// </summary>
    private void CheckUnlockClass(ClassData classData)
    {
        if (class3UnlockData == classData)
        {
            InnerTriggerAchievementById(Achievement.Class3Unlock);
            return;
        }

        if (class4UnlockData == classData)
        {
            InnerTriggerAchievementById(Achievement.Class4Unlock);
            return;
        }

        if (class5UnlockData == classData)
        {
            InnerTriggerAchievementById(Achievement.Class5Unlock);
        }
    }

    /// <summary>
    /// Shared by CheckPlayedCard and CheckGameSequenceChange so both reset the battle count the
    /// same way.
    /// </summary>
    private void ResetEquipmentCardPlayedCount()
    {
        equipmentCardPlayedScenarioCount = 0;
    }
}
