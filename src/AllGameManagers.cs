/*
 * Gathers the game's manager objects as DepInjector offers them and hands them out through
 * getters. In Start the component publishes itself as the static Instance and registers as a
 * provider. Each time another provider arrives, NewProviderAvailable fills the matching fields,
 * and ProviderRemoved clears them again. Eleven of these managers are also copied into a private
 * CoreGameManagers struct, which reports whether the full main-scene set (all eleven) or the
 * smaller game-run set (five) is complete, and which is returned behind the ICoreGameManagers and
 * IGameRunManagers interfaces.
 */
using LansaLix;
using LansaLix.Logging;
using LansaLix.Analytics;
using UnityEngine;

/// <summary>
/// Acts as an IProvider, since it registers itself in Start. It also acts as an IClient, receiving
/// NewProviderAvailable and ProviderRemoved. GetSystemManagers returns the component itself as
/// ISystemManagers.
/// </summary>
public sealed class AllGameManagers : MonoBehaviour, IProvider, IClient, ISystemManagers, IHasUnityObjectNullCheck
{
    /// <summary>
    /// Assigned in the Inspector rather than through DepInjector. Start copies it into
    /// coreGameManagers, so it must be set before Start runs.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private AllGameData allGameData;
    /// <summary>
    /// Cached references filled by NewProviderAvailable and cleared by ProviderRemoved. Each stays
    /// null until a provider maps it, so every getter below can return null before then.
    /// </summary>
    private AssetLoadingManager assetLoadingManager;
    private SaveManager saveManager;
    private PreferencesManager preferencesManager;
    private InputManager inputManager;
    private LanguageManager languageManager;
    private GameStateManager gameStateManager;
    private AchievementManager achievementManager;
    private StoryManager storyManager;
    private ScreenManager screenManager;
    private SoundManager soundManager;
    private GameVFXManager gameVfxManager;
    private StatusEffectManager statusEffectManager;
    private CardStatistics cardStatistics;
    private RelicManager relicManager;
    private PlayerManager playerManager;
    private ReplayManager replayManager;
    private PopupNotificationManagerScreenSpace popupNotificationManagerScreenSpace;
    private TimeScaleManager timeScaleManager;
    private ScenarioManager scenarioManager;
    private CombatManager combatManager;
    private HeroManager heroManager;
    private MonsterManager monsterManager;
    private RoomManager roomManager;
    private CardManager cardManager;
    private CameraControls gameCamera;
    private PopupNotificationManager popupNotificationManager;
    private SceneVFXManager sceneVfxManager;
    private HandUI handUI;
    private GameScreen gameScreen;

    /// <summary>
    /// A mutable struct held in a non-readonly field, so the assignments in NewProviderAvailable
    /// and ProviderRemoved change this instance in place. Returning it through an interface boxes a
    /// copy, so that object keeps the references present at the moment of the call and does not see
    /// later mappings or removals.
    /// </summary>
    private CoreGameManagers coreGameManagers;

    /// <summary>
    /// Set in Start and cleared in OnDestroy, so it is null before this component's Start has run
    /// and after the component is destroyed.
    /// </summary>
    public static AllGameManagers Instance
    {
        get;
        private set;
    }

    public AllGameData GetAllGameData()
    {
        return allGameData;
    }

    public SaveManager GetSaveManager()
    {
        return saveManager;
    }

    public PreferencesManager GetPreferencesManager()
    {
        return preferencesManager;
    }

    public RelicManager GetRelicManager()
    {
        return relicManager;
    }

    public PlayerManager GetPlayerManager()
    {
        return playerManager;
    }

    public StatusEffectManager GetStatusEffectManager()
    {
        return statusEffectManager;
    }

    public AssetLoadingManager GetAssetLoadingManager()
    {
        return assetLoadingManager;
    }

    public InputManager GetInputManager()
    {
        return inputManager;
    }

    public LanguageManager GetLanguageManager()
    {
        return languageManager;
    }

    public GameStateManager GetGameStateManager()
    {
        return gameStateManager;
    }

    public AchievementManager GetAchievementManager()
    {
        return achievementManager;
    }

    public StoryManager GetStoryManager()
    {
        return storyManager;
    }

    public CardStatistics GetCardStatistics()
    {
        return cardStatistics;
    }

    public ScenarioManager GetScenarioManager()
    {
        return scenarioManager;
    }

    public CombatManager GetCombatManager()
    {
        return combatManager;
    }

    public HeroManager GetHeroManager()
    {
        return heroManager;
    }

    public MonsterManager GetMonsterManager()
    {
        return monsterManager;
    }

    public RoomManager GetRoomManager()
    {
        return roomManager;
    }

    public CardManager GetCardManager()
    {
        return cardManager;
    }

    public HandUI GetHandUI()
    {
        return handUI;
    }

    public GameScreen GetGameScreen()
    {
        return gameScreen;
    }

    /// <summary>
    /// True only when all eleven managers copied into coreGameManagers are non-null, that is, each
    /// has been mapped and none has been removed since. Unlike GetCoreManagers, it asserts nothing,
    /// so callers can use it to wait.
    /// </summary>
    public bool AreMainSceneOnlyManagersInitialized()
    {
        return coreGameManagers.IsInitialized();
    }

    public ICoreGameManagers GetCoreManagers()
    {
        // The assertion checks the full set of eleven managers, but the struct is returned either
        // way. A caller that goes ahead early can receive null managers, and each struct getter
        // then asserts again for its own field.
        Log.Assert(coreGameManagers.IsInitialized(), LogGroups.Engine, "[AllGameManagers] Call to GetCoreManagers() before initialization has completed. Is the Main.scene loaded?");
        return coreGameManagers;
    }

    public IGameRunManagers GetGameRunManagers()
    {
        // Only the five managers checked by IsGameRunManagersInitialized need to be present here.
        // The same struct is returned, behind the narrower IGameRunManagers interface.
        Log.Assert(coreGameManagers.IsGameRunManagersInitialized(), LogGroups.Engine, "[AllGameManagers] Call to GetGameRunManagers() before initialization has completed. Is the Main.scene loaded?");
        return coreGameManagers;
    }

    public ISystemManagers GetSystemManagers()
    {
        // The component itself implements ISystemManagers, so the system-level getters read its
        // live fields rather than a boxed copy.
        return this;
    }

    public ScreenManager GetScreenManager()
    {
        return screenManager;
    }

    public SoundManager GetSoundManager()
    {
        return soundManager;
    }

    public GameVFXManager GetGameVfxManager()
    {
        return gameVfxManager;
    }

    public ReplayManager GetReplayManager()
    {
        return replayManager;
    }

    public PopupNotificationManagerScreenSpace GetPopupNotificationManagerScreenSpace()
    {
        return popupNotificationManagerScreenSpace;
    }

    public TimeScaleManager GetTimeScaleManager()
    {
        return timeScaleManager;
    }

    public SceneVFXManager GetSceneVfxManager()
    {
        return sceneVfxManager;
    }

    public PopupNotificationManager GetPopupNotificationManager()
    {
        return popupNotificationManager;
    }

    public CameraControls GetGameCamera()
    {
        return gameCamera;
    }

    private void Start()
    {
        Log.Info(LogGroups.Engine, "AllGameManagers.Start()");

        // Instance is set before the component registers with DepInjector. allGameData is copied
        // into the struct here because it comes from the Inspector, not from a provider, so
        // NewProviderAvailable never sets it.
        Instance = this;
        coreGameManagers.allGameData = allGameData;

        DepInjector.AddProvider(this);
    }

    private void OnDestroy()
    {
        Log.Info(LogGroups.Engine, "AllGameManagers.OnDestroy()");

        // Deregisters before clearing Instance, which is the reverse of the order used in Start.
        DepInjector.Remove(this);
        Instance = null;
    }

    /// <summary>
    /// Called for each provider that becomes available, and every MapProvider call below is tried
    /// against it. When MapProvider returns true for one of the eleven core fields, that field's
    /// current value is written into coreGameManagers, so the struct's readiness checks and getters
    /// see it. For example, once the last of the eleven is mapped, IsInitialized turns true.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref saveManager))
            coreGameManagers.saveManager = saveManager;

        if (DepInjector.MapProvider(newProvider, ref relicManager))
            coreGameManagers.relicManager = relicManager;

        if (DepInjector.MapProvider(newProvider, ref playerManager))
            coreGameManagers.playerManager = playerManager;

        if (DepInjector.MapProvider(newProvider, ref cardStatistics))
            coreGameManagers.cardStatistics = cardStatistics;

        if (DepInjector.MapProvider(newProvider, ref statusEffectManager))
            coreGameManagers.statusEffectManager = statusEffectManager;

        if (DepInjector.MapProvider(newProvider, ref combatManager))
            coreGameManagers.combatManager = combatManager;

        if (DepInjector.MapProvider(newProvider, ref heroManager))
            coreGameManagers.heroManager = heroManager;

        if (DepInjector.MapProvider(newProvider, ref monsterManager))
            coreGameManagers.monsterManager = monsterManager;

        if (DepInjector.MapProvider(newProvider, ref roomManager))
            coreGameManagers.roomManager = roomManager;

        if (DepInjector.MapProvider(newProvider, ref cardManager))
            coreGameManagers.cardManager = cardManager;

        if (DepInjector.MapProvider(newProvider, ref handUI))
            coreGameManagers.handUI = handUI;

        // These managers are kept only on this component and served by its own getters. They are
        // not copied into coreGameManagers, so the return value is ignored.
        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref assetLoadingManager);
        DepInjector.MapProvider(newProvider, ref screenManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
        DepInjector.MapProvider(newProvider, ref inputManager);
        DepInjector.MapProvider(newProvider, ref languageManager);
        DepInjector.MapProvider(newProvider, ref gameVfxManager);
        DepInjector.MapProvider(newProvider, ref replayManager);
        DepInjector.MapProvider(newProvider, ref storyManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref achievementManager);
        DepInjector.MapProvider(newProvider, ref scenarioManager);

        DepInjector.MapProvider(newProvider, ref gameCamera);
        DepInjector.MapProvider(newProvider, ref popupNotificationManager);
        DepInjector.MapProvider(newProvider, ref popupNotificationManagerScreenSpace);
        DepInjector.MapProvider(newProvider, ref timeScaleManager);
        DepInjector.MapProvider(newProvider, ref sceneVfxManager);
        DepInjector.MapProvider(newProvider, ref gameScreen);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    /// <summary>
    /// Mirrors NewProviderAvailable. When UnmapProvider returns true for a core field, the struct's
    /// copy is set to null, which makes IsInitialized return false again; for the first five,
    /// IsGameRunManagersInitialized also returns false. A new core manager needs a matching line
    /// both here and in NewProviderAvailable, or the struct and the component fields disagree.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        if (DepInjector.UnmapProvider(removeProvider, ref saveManager))
            coreGameManagers.saveManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref relicManager))
            coreGameManagers.relicManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref playerManager))
            coreGameManagers.playerManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref cardStatistics))
            coreGameManagers.cardStatistics = null;

        if (DepInjector.UnmapProvider(removeProvider, ref statusEffectManager))
            coreGameManagers.statusEffectManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref combatManager))
            coreGameManagers.combatManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref heroManager))
            coreGameManagers.heroManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref monsterManager))
            coreGameManagers.monsterManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref roomManager))
            coreGameManagers.roomManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref cardManager))
            coreGameManagers.cardManager = null;

        if (DepInjector.UnmapProvider(removeProvider, ref handUI))
            coreGameManagers.handUI = null;

        DepInjector.UnmapProvider(removeProvider, ref preferencesManager);
        DepInjector.UnmapProvider(removeProvider, ref assetLoadingManager);
        DepInjector.UnmapProvider(removeProvider, ref screenManager);
        DepInjector.UnmapProvider(removeProvider, ref soundManager);
        DepInjector.UnmapProvider(removeProvider, ref inputManager);
        DepInjector.UnmapProvider(removeProvider, ref languageManager);
        DepInjector.UnmapProvider(removeProvider, ref gameVfxManager);
        DepInjector.UnmapProvider(removeProvider, ref replayManager);
        DepInjector.UnmapProvider(removeProvider, ref storyManager);
        DepInjector.UnmapProvider(removeProvider, ref gameStateManager);
        DepInjector.UnmapProvider(removeProvider, ref achievementManager);
        DepInjector.UnmapProvider(removeProvider, ref scenarioManager);
        DepInjector.UnmapProvider(removeProvider, ref gameCamera);
        DepInjector.UnmapProvider(removeProvider, ref popupNotificationManager);
        DepInjector.UnmapProvider(removeProvider, ref popupNotificationManagerScreenSpace);
        DepInjector.UnmapProvider(removeProvider, ref timeScaleManager);
        DepInjector.UnmapProvider(removeProvider, ref sceneVfxManager);
        DepInjector.UnmapProvider(removeProvider, ref gameScreen);
    }

    /// <summary>
    /// Holds allGameData plus the eleven managers that come with the main scene, and serves them
    /// through ICoreGameManagers and IGameRunManagers. Being private, it is written only by the
    /// enclosing component.
    /// </summary>
    private struct CoreGameManagers : ICoreGameManagers, IHasUnityObjectNullCheck, IGameRunManagers
    {
        public AllGameData allGameData;
        public SaveManager saveManager;
        public RelicManager relicManager;
        public PlayerManager playerManager;
        public CardStatistics cardStatistics;
        public StatusEffectManager statusEffectManager;
        public CombatManager combatManager;
        public HeroManager heroManager;
        public MonsterManager monsterManager;
        public RoomManager roomManager;
        public CardManager cardManager;
        public HandUI handUI;

        /// <summary>
        /// Requires all eleven manager fields to be non-null. allGameData is not part of the check.
        /// </summary>
        public bool IsInitialized()
        {
            if (saveManager == null ||
                relicManager == null ||
                playerManager == null ||
                cardStatistics == null ||
                statusEffectManager == null ||
                combatManager == null ||
                heroManager == null ||
                monsterManager == null ||
                roomManager == null ||
                cardManager == null ||
                handUI == null)
                return false;

            return true;
        }

        /// <summary>
        /// Checks the game-run subset: the save, relic, player, card statistics and status effect
        /// managers. It can be true while IsInitialized is still false, for example when these five
        /// have been mapped but the combat manager has not.
        /// </summary>
        public bool IsGameRunManagersInitialized()
        {
            if (saveManager == null ||
                relicManager == null ||
                playerManager == null ||
                cardStatistics == null ||
                statusEffectManager == null)
                return false;

            return true;
        }

        /// <summary>
        /// Unlike the other getters there is no assertion here. The value is the Inspector field
        /// copied in Start.
        /// </summary>
        public AllGameData GetAllGameData()
        {
            return allGameData;
        }

        public SaveManager GetSaveManager()
        {
            // Each getter from here on follows the same pattern: it asserts that its field was
            // mapped, then returns the field.
            Log.Assert(saveManager != null, LogGroups.Engine, "[AllGameManagers] invalid saveManager param");
            return saveManager;
        }

        public RelicManager GetRelicManager()
        {
            Log.Assert(relicManager != null, LogGroups.Engine, "[AllGameManagers] invalid relicManager param");
            return relicManager;
        }

        public PlayerManager GetPlayerManager()
        {
            Log.Assert(playerManager != null, LogGroups.Engine, "[AllGameManagers] invalid playerManager param");
            return playerManager;
        }

        public CardStatistics GetCardStatistics()
        {
            Log.Assert(cardStatistics != null, LogGroups.Engine, "[AllGameManagers] invalid cardStatistics param");
            return cardStatistics;
        }

        public StatusEffectManager GetStatusEffectManager()
        {
            Log.Assert(statusEffectManager != null, LogGroups.Engine, "[AllGameManagers] invalid statusEffectManager param");
            return statusEffectManager;
        }

        public CombatManager GetCombatManager()
        {
            Log.Assert(combatManager != null, LogGroups.Engine, "[AllGameManagers] invalid combatManager param");
            return combatManager;
        }

        public HeroManager GetHeroManager()
        {
            Log.Assert(heroManager != null, LogGroups.Engine, "[AllGameManagers] invalid heroManager param");
            return heroManager;
        }

        public MonsterManager GetMonsterManager()
        {
            Log.Assert(monsterManager != null, LogGroups.Engine, "[AllGameManagers] invalid monsterManager param");
            return monsterManager;
        }

        public RoomManager GetRoomManager()
        {
            Log.Assert(roomManager != null, LogGroups.Engine, "[AllGameManagers] invalid roomManager param");
            return roomManager;
        }

        public CardManager GetCardManager()
        {
            Log.Assert(cardManager != null, LogGroups.Engine, "[AllGameManagers] invalid cardManager param");
            return cardManager;
        }

        public HandUI GetHandUI()
        {
            Log.Assert(handUI != null, LogGroups.Engine, "[AllGameManagers] invalid handUI param");
            return handUI;
        }
    }
}
