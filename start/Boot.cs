using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Loading;
using LansaLix.Logging;
using I2.Loc;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace Start
{
    /// <summary>
    /// Does what the engine does when it loads the first scene: a fresh world, the scene's objects
    /// made from the game's own classes, with what the scene would have set on them (their
    /// serialized fields), then the load-time hooks. Screen scenes that the game loads later get
    /// their screen object the same way. Shared by the start and the tests.
    /// </summary>
    public static partial class Boot
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const float FrameTime = 1f / 60f;

        /// <summary>The screens that the boot opens, each in its own scene, and how they load.</summary>
        static readonly (ScreenName name, ScreenManager.LoadScreenMode mode, Type screen)[] ScreenScenes =
        {
            (ScreenName.IntroStart, ScreenManager.LoadScreenMode.Single, typeof(IntroStartScreen)),
            (ScreenName.FirstTimeSettings, ScreenManager.LoadScreenMode.Single, typeof(FirstTimeSettingsScreen)),
            (ScreenName.IntroFmv, ScreenManager.LoadScreenMode.Single, typeof(IntroFmvScreen)),
            (ScreenName.MainMenu, ScreenManager.LoadScreenMode.Single, typeof(MainMenuScreen)),
            (ScreenName.Settings, ScreenManager.LoadScreenMode.Additive, typeof(SettingsScreen)),
            (ScreenName.KeyMapping, ScreenManager.LoadScreenMode.Additive, typeof(KeyMappingScreen)),
            (ScreenName.Dialog, ScreenManager.LoadScreenMode.Additive, typeof(DialogScreen)),
            (ScreenName.Compendium, ScreenManager.LoadScreenMode.AdditiveFullScreen, typeof(CompendiumScreen)),
            (ScreenName.CardDetails, ScreenManager.LoadScreenMode.Additive, typeof(CardDetailsScreen)),
            (ScreenName.Credits, ScreenManager.LoadScreenMode.Single, typeof(CreditsScreen)),
            (ScreenName.RunSetup, ScreenManager.LoadScreenMode.Single, typeof(RunSetupScreen)),
            (ScreenName.Map, ScreenManager.LoadScreenMode.Single, typeof(MapScreen)),
            (ScreenName.Game, ScreenManager.LoadScreenMode.Single, typeof(GameScreen)),
            // The screens that the game screen preloads for the battle's end, and its loss.
            (ScreenName.Reward, ScreenManager.LoadScreenMode.Additive, typeof(RewardScreen)),
            (ScreenName.Draft, ScreenManager.LoadScreenMode.Additive, typeof(CardDraftScreen)),
            (ScreenName.Deck, ScreenManager.LoadScreenMode.Additive, typeof(DeckScreen)),
            (ScreenName.SoulChoice, ScreenManager.LoadScreenMode.Additive, typeof(SoulDraftScreen)),
            (ScreenName.RelicChoice, ScreenManager.LoadScreenMode.Additive, typeof(RelicDraftScreen)),
            (ScreenName.Elixir, ScreenManager.LoadScreenMode.Additive, typeof(ElixirDraftScreen)),
            (ScreenName.GameOver, ScreenManager.LoadScreenMode.Single, typeof(GameOverScreen)),
            // The run's way: its opening, the map's nodes and what they open, a battle's intro, and
            // what follows the run. A screen that closes back to the one beneath it loads over it
            // (full screen where the loading screen covers its coming and going); a screen that
            // leads on by showing another replaces the one before.
            (ScreenName.RunOpening, ScreenManager.LoadScreenMode.Additive, typeof(RunOpeningScreen)),
            (ScreenName.RegionSelection, ScreenManager.LoadScreenMode.Single, typeof(RegionSelectionScreen)),
            (ScreenName.Minimap, ScreenManager.LoadScreenMode.Additive, typeof(MinimapScreen)),
            (ScreenName.BattleIntro, ScreenManager.LoadScreenMode.Single, typeof(BattleIntroScreen)),
            (ScreenName.StoryEvent, ScreenManager.LoadScreenMode.Single, typeof(StoryEventScreen)),
            (ScreenName.Merchant, ScreenManager.LoadScreenMode.AdditiveFullScreen, typeof(MerchantScreen)),
            (ScreenName.ChampionUpgrade, ScreenManager.LoadScreenMode.AdditiveFullScreen, typeof(ChampionUpgradeScreen)),
            (ScreenName.DragonsHoard, ScreenManager.LoadScreenMode.Additive, typeof(DragonsHoardScreen)),
            (ScreenName.EndlessMutatorDraft, ScreenManager.LoadScreenMode.Additive, typeof(EndlessMutatorDraftScreen)),
            (ScreenName.Unlock, ScreenManager.LoadScreenMode.Additive, typeof(UnlockScreen)),
            (ScreenName.RunSummary, ScreenManager.LoadScreenMode.AdditiveFullScreen, typeof(RunSummaryScreen)),
            (ScreenName.DemoUpsell, ScreenManager.LoadScreenMode.Additive, typeof(DemoUpsellScreen)),
            // The main menu's and the pause menu's screens.
            (ScreenName.RunHistory, ScreenManager.LoadScreenMode.Single, typeof(RunHistoryScreen)),
            (ScreenName.TrainCosmetics, ScreenManager.LoadScreenMode.Single, typeof(TrainCosmeticsScreen)),
            (ScreenName.ChallengeProgress, ScreenManager.LoadScreenMode.Single, typeof(ChallengeProgressScreen)),
            (ScreenName.ChallengeDetails, ScreenManager.LoadScreenMode.Single, typeof(ChallengeDetailsScreen)),
            (ScreenName.ChallengeOverview, ScreenManager.LoadScreenMode.Single, typeof(ChallengeOverviewScreen)),
            (ScreenName.CharacterDialogue, ScreenManager.LoadScreenMode.Additive, typeof(CharacterDialogueScreen)),
            (ScreenName.FeedbackEntry, ScreenManager.LoadScreenMode.Additive, typeof(FeedbackEntryUI)),
            (ScreenName.FeedbackReply, ScreenManager.LoadScreenMode.Additive, typeof(FeedbackReplyScreen)),
            (ScreenName.SafeZoneIntro, ScreenManager.LoadScreenMode.Single, typeof(SafeZoneIntroScreen)),
            (ScreenName.SafeZoneAdjust, ScreenManager.LoadScreenMode.Additive, typeof(SafeZoneAdjustScreen)),
            (ScreenName.Cheat, ScreenManager.LoadScreenMode.Additive, typeof(CheatScreen)),
            // The add-on's screens, which its owners reach from the main menu.
            (ScreenName.SoulSavior, ScreenManager.LoadScreenMode.Single, typeof(SoulSaviorScreen)),
            (ScreenName.Soulforge, ScreenManager.LoadScreenMode.Single, typeof(SoulforgeScreen)),
            (ScreenName.SoulSaviorRunSetup, ScreenManager.LoadScreenMode.Single, typeof(SoulSaviorRunSetupScreen)),
            (ScreenName.SoulSaviorMap, ScreenManager.LoadScreenMode.Single, typeof(SoulSaviorMapScreen)),
            (ScreenName.SoulSaviorRunOpening, ScreenManager.LoadScreenMode.Additive, typeof(RunOpeningSoulSaviorScreen)),
            (ScreenName.SoulProgression, ScreenManager.LoadScreenMode.Additive, typeof(SoulProgressionScreen)),
        };

        /// <summary>The screens whose scenes go when they close: each visit of a merchant starts from the merchant it's given.</summary>
        static readonly HashSet<ScreenName> UnloadedOnClose = new HashSet<ScreenName> { ScreenName.Merchant };

        /// <summary>The boot scene's objects, one of each type, in the order they start.</summary>
        static readonly List<Component> s_scene = new List<Component>();

        /// <summary>The root objects made for the boot scene and the screen scenes.</summary>
        static readonly List<GameObject> s_objects = new List<GameObject>();

        /// <summary>The assets that the scene references.</summary>
        static readonly List<ScriptableObject> s_assets = new List<ScriptableObject>();

        /// <summary>
        /// The master story, as ink's compiler writes it, from this ink: the Wreck event's knot, a
        /// line and two choices, whose first grants its gold through the game's command:
        /// <code>
        /// EXTERNAL GetChampionName()
        /// VAR wreck_gold = 25
        /// === Wreck ===
        /// A wrecked supply train lies across the line. Your {GetChampionName()} climbs down to search it. #wreck
        /// + [Salvage]
        ///     >>>GRANT_GOLD: {wreck_gold}
        /// + [Leave]
        /// - -> END
        /// </code>
        /// </summary>
        const string MasterStory = @"{""inkVersion"":21,""root"":[[""done"",{""#n"":""g-0""}],""done"",{"
            + @"""Wreck"":[[""^A wrecked supply train lies across the line. Your "",""ev"",{""x()"":""GetChampionName""},""out"",""/ev"",""^ climbs down to search it. "",""#"",""^wreck"",""/#"",""\n"","
            + @"""ev"",""str"",""^Salvage"",""/str"",""/ev"",{""*"":"".^.c-0"",""flg"":4},""ev"",""str"",""^Leave"",""/str"",""/ev"",{""*"":"".^.c-1"",""flg"":4},"
            + @"{""c-0"":[""\n"",""^>>>GRANT_GOLD: "",""ev"",{""VAR?"":""wreck_gold""},""out"",""/ev"",""\n"",{""->"":"".^.^.g-0""},{""#f"":5}],""c-1"":[""\n"",{""->"":"".^.^.g-0""},{""#f"":5}],""g-0"":[""end"",null]}],{""#f"":1}],"
            + @"""global decl"":[""ev"",25,{""VAR="":""wreck_gold""},""/ev"",""end"",null]}],""listDefs"":{}}";

        static readonly Assembly GameAssembly = typeof(AllGameManagers).Assembly;

        static SynchronizationContext s_outerContext;
        static readonly Stopwatch s_clock = new Stopwatch();
        static int s_frames;

        public static void Start(string dataPath, int seed = 0)
        {
            Unload();
            s_outerContext = SynchronizationContext.Current;
            EngineHost.Reset(dataPath, seed);
            ShipStreamingAssets();
            // The localization plug-in's sources were the old world's assets; the new world loads its own.
            LocalizationManager.Sources.Clear();

            // The game logs to a file under the data folder; its console provider shows the log too.
            Log.AddProvider(new LogProviderUnityConsole(false));

            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.BeforeSceneLoad);

            // The assets that the scene references: the plainest ones that the game's own classes make.
            AllGameData allGameData = Asset<AllGameData>();
            BalanceData balanceData = Asset<BalanceData>();
            SetField(balanceData, "masterStoryFile", new TextAsset(MasterStory));
            // The data that saves refer to by id keep the same id from run to run.
            CharacterData pyre = Asset<CharacterData>("DefaultPyre");
            SetField(balanceData, "defaultPyre", pyre);
            ((List<CharacterData>)GetField(balanceData, "pyreHeartDatas")).Add(pyre);
            SetField(pyre.GetPyreHeartData(), "pyreArtifact", Asset<PyreArtifactData>("DefaultPyreArtifact"));
            ((List<CharacterData>)GetField(allGameData, "characterDatas")).Add(pyre);
            RoomData roomData = Asset<RoomData>("DefaultRoom");
            ((List<RoomData>)GetField(allGameData, "roomDatas")).Add(roomData);
            TrainData trainData = Asset<TrainData>("DefaultTrain");
            ((List<TrainData>)GetField(allGameData, "trainDatas")).Add(trainData);
            // The run and its score, which the content fills.
            Asset<RunData>();
            Asset<ScoringData>();
            CoreAudioSystemData audioSystemData = Asset<CoreAudioSystemData>();
            audioSystemData.MainMixer = new AudioMixer();
            audioSystemData.MusicMixer = new AudioMixer();
            audioSystemData.MusicMixMuteSnapshot = new AudioMixerSnapshot();
            Asset<AssetLoadingData>();
            Asset<FmvPathsData>();
            // The intro's subtitles, which the player of its scene shows in other languages.
            Asset<SubtitlesData>();
            Asset<DialogueCollectionData>();
            Asset<BundlesAlwaysLoaded>();
            // The icons of the covenant levels that the run info of the after-run and challenge screens shows.
            Asset<ChallengeCovenantDisplayData>();
            // The minimap's layout of the run's sections.
            Asset<MapDisplayData>();
            // The icons of the add-on's difficulty tiers.
            Asset<DifficultyTierDisplayData>();
            // The order of the train cosmetics screen's room styles.
            Asset<TrainRoomCosmeticsSortData>();
            // How a tooltip looks: a design of each kind, at one width.
            TooltipDesigner tooltips = Asset<TooltipDesigner>();
            foreach (TooltipDesigner.TooltipDesignType design in Enum.GetValues(typeof(TooltipDesigner.TooltipDesignType)))
            {
                var data = new TooltipDesigner.TooltipDesignData();
                SetField(data, "_tooltipDesignType", design);
                ((List<TooltipDesigner.TooltipDesignData>)GetField(tooltips, "_tooltipDesigns")).Add(data);
            }
            ((List<TooltipDesigner.TooltipWidthSetting>)GetField(tooltips, "widthSettings")).Add(new TooltipDesigner.TooltipWidthSetting { width = 300 });
            var languages = ScriptableObject.CreateInstance<LanguageSourceAsset>();
            languages.mSource.mLanguages.Add(new LanguageData { Name = "English", Code = "en" });
            // The story event's choices, by the keys that their text in the master story makes.
            foreach (var (key, text) in new[] { ("EventChoice_Wreck_Salvage", "Salvage the wreck"), ("EventChoice_Wreck_Leave", "Leave it be") })
                languages.mSource.AddTerm(key, eTermType.Text, false).Languages = new[] { text };
            // A unit's stats: the number alone.
            foreach (string key in new[] { "CharacterUI_Health", "CharacterUI_Attack" })
                languages.mSource.AddTerm(key, eTermType.Text, false).Languages = new[] { "{0}" };
            EngineHost.RegisterAsset("I2Languages", languages);

            // The boot scene, in the order its objects start. Everything is deserialized before
            // anything awakes, as in a scene load.
            Add<AppManager>();
            Add<LoadingScreen>().gameObject.AddComponent<Canvas>();
            // The input manager's device drivers sit with it; the start scene's event system turns
            // the input into UI events through the game's input module.
            Beside<CoreInputDriverGamepad>(Beside<CoreInputDriverMouse>(Beside<CoreInputDriverKeyboard>(Add<InputManager>())));
            Beside<GameInputModuleBridge>(Beside<CustomStandaloneInputModule>(Add<UnityEngine.EventSystems.EventSystem>()));
            Add<PreferencesManager>();
            Add<LanguageManager>();
            // The save is a provider before the screen manager, so that a screen which registers
            // as the screen manager comes (the challenge overview) has the save already.
            Add<SaveManager>();
            Add<ScreenManager>();
            Beside<InkWriter>(Add<StoryManager>());
            Add<RunHistoryManager>();
            Add<GameStateManager>();
            Beside<CoreAudioSystem>(Add<SoundManager>());
            Add<FileCacheManager>();
            Add<GraphicsSettingsManager>();
            Add<AnalyticsManager>();
            Add<AchievementManager>();
            Add<StatusEffectManager>();
            Add<RelicManager>();
            Add<CardStatistics>();
            Add<PlayerManager>();
            Add<ReplayManager>();
            Add<TimeScaleManager>();
            // The card trails are drawn by a part of the effects manager.
            Beside<CardTrailManager>(Add<GameVFXManager>());
            // The battle's managers are the game screen's scene's (GameScene); the notifications
            // over the screen's middle, which relics show outside a battle too, stay here.
            Add<PopupNotificationManagerScreenSpace>();
            // The HUD, which registers as the loading screen does, with its manager of the rewards
            // that fly to it and its animator of the cards that rewards add or upgrade: parts that
            // stay loaded, as the boot does. Its canvas takes clicks, as a screen scene's does.
            Add<Hud>().gameObject.AddComponent<Canvas>().gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            Add<FloatingRewardManager>();
            Add<CardAnimator>();
            // The draft screens register once the asset loading manager is there (CanRegister), and
            // set up at once with the managers above.
            Add<AssetLoadingManager>();
            Add<AllGameManagers>();
            Add<StartGame>();

            Asset<GamepadLayout>();
            Asset<HandUITransformData>();
            foreach (UnityEngine.Object each in s_scene.Concat<UnityEngine.Object>(s_assets))
                Wire(each);
            // The gamepad driver reads pads through the configuration that the scene gives it.
            ((List<UnGamepadConfig>)GetField(Get<CoreInputDriverGamepad>(), "_unGamepadConfigs")).Add(new UnGamepadConfig());
            Placeholders(Get<LoadingScreen>());
            Placeholders(Get<CardTrailManager>());
            Placeholders(Get<PopupNotificationManagerScreenSpace>());
            Placeholders(Get<Hud>());
            // The HUD's buttons answer to their controls' keys, as its scene sets them: the deck's Z,
            // the minimap's M, the settings' Escape (the key of Settings and of Cancel, which come
            // together as Escape), the game speed's N, the hoard's H.
            AnswerTo(Get<Hud>(), ("deckButton", InputManager.Controls.Deck), ("minimapButton", InputManager.Controls.Minimap), ("settingsButton", InputManager.Controls.Escape), ("gameSpeedUI", InputManager.Controls.GameSpeedToggle), ("dragonsHoardButton", InputManager.Controls.DragonsHoard));
            Placeholders(Get<FloatingRewardManager>());
            Placeholders(Get<CardAnimator>());
            // The card animator starts cards from the edges of the HUD's rect that it sits in, and
            // keeps its pool of cards in a rect of its own there.
            Get<CardAnimator>().gameObject.AddComponent<RectTransform>();
            SetField(Get<CardAnimator>(), "cardPrefabPoolRoot", New<RectTransform>(Get<CardAnimator>().transform));
            BattleAssets(trainData, roomData);
            Content.Ship(allGameData, balanceData);
            SetScreenScenes(Get<ScreenManager>());
            SceneManager.sceneLoaded += LoadScreenScene;

            foreach (Component component in s_scene)
                component.gameObject.SetActive(true);
            // The canvas lays out the HUD's relic bar once the scene is up, which tells the bar its
            // size: room for a page of nine relics.
            ((RectTransform)((Component)GetField(Get<Hud>(), "blessingCollectionUI")).transform).sizeDelta = new Vector2(1000f, 100f);
            RunInitializeOnLoadMethods(RuntimeInitializeLoadType.AfterSceneLoad);
            s_frames = 0;
            s_clock.Restart();
        }

        /// <summary>
        /// The objects of the boot and of the screen scenes go, as the engine unloads them at the
        /// end, and tell the game's registry; so does the platform's provider. The thread gets its
        /// own context back.
        /// </summary>
        public static void Unload()
        {
            // The HUD goes first, while the managers it listens to are there to take its listeners
            // off (the relics' signal outlives the boot).
            UnityEngine.Object.DestroyImmediate(Get<Hud>()?.gameObject);
            foreach (GameObject go in s_objects)
                UnityEngine.Object.DestroyImmediate(go);
            if (AppManager.PlatformServices is IProvider platform)
                DepInjector.Remove(platform);
            SynchronizationContext.SetSynchronizationContext(s_outerContext);
            s_objects.Clear();
            s_scene.Clear();
            s_assets.Clear();
            ScreenSceneMade = null;
            // A static that the game's process would lose at its end (a coroutine cut off in the
            // first battle's tutorial leaves it set).
            GameStateManager.IsFtueSequenceActive = false;
            // The card states of abilities, kept for the process's life, hold the world they were made in.
            UnitOrRoomAbilityCardStateCache.Instance.Clear();
            // So does the tooltips' pool, which every tooltip container shares.
            foreach (string pooled in new[] { "poolInitialized", "tooltipPool", "tooltipPoolContainer" })
                typeof(TooltipContainer).GetField(pooled, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>One frame, then a wait that keeps frames to the engine's rate of 60 a second (the game's file tasks run on the clock).</summary>
        public static void Frame()
        {
            EngineHost.RunFrame(FrameTime);
            int ahead = (int)(++s_frames * FrameTime * 1000f - s_clock.ElapsedMilliseconds);
            if (ahead > 0)
                Thread.Sleep(ahead);
        }

        /// <summary>
        /// The files a build ships in its StreamingAssets folder (the backend's address and the
        /// like), where the engine reads them; a file already in the data folder stays.
        /// </summary>
        static void ShipStreamingAssets()
        {
            string shipped = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
            if (!Directory.Exists(shipped))
                return;
            foreach (string file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(Application.streamingAssetsPath, Path.GetRelativePath(shipped, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!File.Exists(target))
                    File.Copy(file, target);
            }
        }

        public static T Get<T>() where T : Component => s_scene.OfType<T>().FirstOrDefault();

        /// <summary>An asset that the scene references, that game data refers to as well.</summary>
        public static T Shared<T>() where T : ScriptableObject => s_assets.OfType<T>().FirstOrDefault();

        static T Add<T>() where T : Component => (T)Add(typeof(T));

        static Component Add(Type type)
        {
            var go = new GameObject(type.Name);
            go.SetActive(false);
            s_objects.Add(go);
            return Beside(go.transform, type);
        }

        /// <summary>A component on the same object as another one of the scene.</summary>
        static T Beside<T>(Component other) where T : Component => (T)Beside(other, typeof(T));

        static Component Beside(Component other, Type type)
        {
            Component component = other.gameObject.AddComponent(type);
            s_scene.Add(component);
            return component;
        }

        static T Asset<T>(string id = null) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            Deserialize(asset);
            if (id != null)
                SetField(asset, "id", id);
            s_assets.Add(asset);
            return asset;
        }

        /// <summary>
        /// The scene's references: a serialized field of one of the game's types that the scene
        /// holds, or of one of the assets above, points at it.
        /// </summary>
        public static void Wire(UnityEngine.Object target, bool assetsOnly = false)
        {
            Deserialize(target);
            foreach (FieldInfo field in SerializedFields(target.GetType()))
            {
                if (field.FieldType.Assembly != GameAssembly || field.GetValue(target) is UnityEngine.Object set && set != null)
                    continue;
                UnityEngine.Object found = (assetsOnly ? new List<Component>() : s_scene).Concat<UnityEngine.Object>(s_assets).FirstOrDefault(o => field.FieldType.IsInstanceOfType(o));
                if (found != null)
                    field.SetValue(target, found);
            }
        }

        /// <summary>The parts that a screen's scene holds as a subclass of the type that their field names.</summary>
        static readonly Dictionary<(Type owner, string field), Type> PartTypes = new Dictionary<(Type, string), Type>
        {
            { (typeof(MainMenuScreen), "startRunOptionsDialog"), typeof(StartRunOptionsDialog) },
            { (typeof(Dialog), "transition"), typeof(ScreenFadeTransition) },
            { (typeof(UIScreen), "screenTransition"), typeof(ScreenFadeTransition) },
            { (typeof(GameModeOptionsDialog), "screenTransition"), typeof(ScreenFadeTransition) },
            // A floor's attachment is a button of the game's, whose clicks the hand hears.
            { (typeof(TrainRoomAttachmentDisplay), "selectable"), typeof(LansaLix.GameUISelectableButton) },
        };

        /// <summary>The prefabs that a screen's scene references: a template (kept inactive) of the game's class that the field names.</summary>
        static readonly HashSet<(Type owner, string field)> Prefabs = new HashSet<(Type, string)>
        {
            (typeof(DialogScreen), "dialogPrefab"),
            (typeof(HandUI), "cardPrefab"),
            (typeof(DeckScreen), "cardPrefab"),
            (typeof(CompendiumSectionCards), "cardPrefab"),
            (typeof(PopupNotificationManagerBase), "notificationPrefab"),
            (typeof(TooltipContainer), "tooltipsPrefab"),
            (typeof(FloatingRewardManager), "floatingRewardPrefab"),
            (typeof(CardAnimator), "cardPrefab"),
        };

        /// <summary>The prefabs and parts that a field names as a GameObject, by the component of the game's that they carry.</summary>
        static readonly Dictionary<(Type owner, string field), Type> GameObjectParts = new Dictionary<(Type, string), Type>
        {
            { (typeof(HandUI), "cardPrefab"), typeof(CardUI) },
            { (typeof(CardUI), "cardBack"), typeof(UnityEngine.UI.Image) },
            { (typeof(TooltipContainer), "tooltipsPrefab"), typeof(TooltipUI) },
            { (typeof(Chatter), "expressionExampleObject"), typeof(ChatterExpression) },
        };

        /// <summary>The parts that the scene keeps hidden until the screen shows them.</summary>
        static readonly HashSet<(Type owner, string field)> HiddenParts = new HashSet<(Type, string)>
        {
            (typeof(GameScreen), "victoryUI"),
            (typeof(Chatter), "expressionExampleObject"),
            (typeof(ChallengeDetailsAndLaunchUI), "challengeRewardsUI"),
            (typeof(TrainCosmeticsScreen), "roomSelectionDialog"),
            (typeof(ChallengeOverviewScreen), "enterSharecodeDialog"),
            // The run setup's dialogs, which their dialog shows with it.
            (typeof(RunSetupScreen), "clanSelectionDialog"),
            (typeof(RunSetupScreen), "pyreHeartSelectionDialog"),
            (typeof(RunSetupScreen), "mutatorSelectionDialog"),
            (typeof(RunSetupScreen), "ftueCovenantSelectionDialog"),
            // A pyre heart's tile shows its lock only when its heart is locked.
            (typeof(RunSetupPyreHeartSelectionItemUI), "lockedRoot"),
            // The cheat screen's dialogs, which its cheats open.
            (typeof(CheatScreen), "_saveDataManipulationDialog"),
            (typeof(CheatScreen), "_eventCheatDialog"),
        };

        /// <summary>
        /// The parts of a screen's scene that the scene leaves empty: a reward slot's art for
        /// generic rewards (such a reward lands at once); a dialog's timeline, whose clips the
        /// scene doesn't hold, so that the dialog opens with its own tween to its full size (a
        /// dialog left at no size has its parts under the mouse wherever it is).
        /// </summary>
        static readonly HashSet<(Type owner, string field)> EmptyParts = new HashSet<(Type, string)>
        {
            (typeof(RewardDetailsUI), "genericRewardUI"),
            (typeof(ScreenDialog), "_timelineTransition"),
        };

        /// <summary>The parts of a screen's scene that provide for others and are the scene's own (the boot scene holds the managers).</summary>
        static readonly HashSet<(Type owner, string field)> OwnProviders = new HashSet<(Type, string)>
        {
            (typeof(ChampionUpgradeScreen), "merchantCharacterUI"),
        };

        /// <summary>The parts of a screen's scene that their owner's object carries itself: a tile, or a row of the run summary's deck, that is its own button.</summary>
        static readonly HashSet<(Type owner, string field)> OwnObjectParts = new HashSet<(Type, string)>
        {
            (typeof(RunSetupClanSelectionItemUI), "button"),
            (typeof(RunSetupPyreHeartSelectionItemUI), "button"),
            (typeof(CardSummaryItem), "button"),
            // A card's canvas holds all that the card shows: the hand hides a card by turning it off.
            (typeof(CardUI), "cardCanvas"),
        };

        /// <summary>The parts of a screen's scene that one field holds and another field uses as well.</summary>
        static readonly Dictionary<(Type owner, string field), string> SharedParts = new Dictionary<(Type, string), string>
        {
            { (typeof(SettingsScreen), "screenTransition"), "pauseDialog" },
        };

        /// <summary>The components that a part of a screen's scene has beside it, by the part's class.</summary>
        static readonly Dictionary<Type, Type[]> PartsBeside = new Dictionary<Type, Type[]>
        {
            { typeof(ProcessingSpinnerButton), new[] { typeof(GameUISelectableButton) } },
            { typeof(EndTurnUI), new[] { typeof(GameUISelectableButton) } },
            { typeof(UndoTurnUI), new[] { typeof(GameUISelectableButton) } },
            { typeof(CompendiumTab), new[] { typeof(GameUISelectableButton) } },
            { typeof(CardPileCountUI), new[] { typeof(GameUISelectableButton) } },
            { typeof(DeckCountUI), new[] { typeof(GameUISelectableButton) } },
            // The HUD's relic rows lay their icons out in a grid.
            { typeof(PaginatedRelicCollectionUI), new[] { typeof(UnityEngine.UI.GridLayoutGroup) } },
            { typeof(DelayedDisplayRelicCollectionUI), new[] { typeof(UnityEngine.UI.GridLayoutGroup) } },
            // A card is laid out in a rect, and is its own selectable.
            { typeof(CardUI), new[] { typeof(RectTransform), typeof(GameUISelectableButton) } },
            // The deck screen's card grid is the content of its scroll view.
            { typeof(UnityEngine.UI.GridLayoutGroup), new[] { typeof(UnityEngine.UI.ScrollRect) } },
            // The things that the player picks on the map and in the drafts are selectables.
            { typeof(MapNodeUI), new[] { typeof(GameUISelectableButton) } },
            { typeof(MapBattleNodeUI), new[] { typeof(GameUISelectableButton) } },
            // A story event's choice is a button that fades in.
            { typeof(StoryChoiceItem), new[] { typeof(GameUISelectableButton), typeof(CanvasGroup) } },
            { typeof(RelicInfoUI), new[] { typeof(GameUISelectableButton) } },
            { typeof(EndlessMutatorPairUI), new[] { typeof(GameUISelectableButton) } },
            // The overlay that cuts a hole around what a tutorial points at is an image.
            { typeof(CutoutOverlay), new[] { typeof(UnityEngine.UI.Image) } },
            // An effect plays its particles.
            { typeof(VFXData), new[] { typeof(ParticleSystem) } },
            // A panel that moves between places does so in its rect.
            { typeof(TransformResizer), new[] { typeof(RectTransform) } },
            // A label that fits its text is the text's, in a rect.
            { typeof(MultilineTextFitter), new[] { typeof(RectTransform), typeof(TMPro.TextMeshProUGUI) } },
            // The screens that animate their coming and going.
            { typeof(BattleIntroScreen), new[] { typeof(Animator) } },
            { typeof(StoryEventScreen), new[] { typeof(Animator) } },
        };

        /// <summary>
        /// The animator controllers of the screens that animate their coming and going: each
        /// state's trigger, its clip's length in seconds, and the screen's method that the clip's
        /// event calls at its end.
        /// </summary>
        static readonly Dictionary<Type, (string trigger, float length, string ended)[]> AnimatorStates = new Dictionary<Type, (string, float, string)[]>
        {
            // The intro opens (the fight button waits for its end) and closes into the battle.
            { typeof(BattleIntroScreen), new[] { ("Advance", 1f, "HandleOpenAnimationComplete"), ("Close", 1f, "HandleCloseAnimationComplete") } },
            // The event's door closes behind the leaving train.
            { typeof(StoryEventScreen), new[] { ("DoorClose", 1f, "AnimationEvent_DoorClosed") } },
        };

        /// <summary>The values that a part of a screen's scene has there, by its class, as JSON.</summary>
        static readonly Dictionary<Type, string> PartValues = new Dictionary<Type, string>
        {
            // The places that a panel moves between.
            { typeof(TransformResizer), "{\"storedDimensions\":[{\"name\":\"default\"},{\"name\":\"left\"},{\"name\":\"right\"}]}" },
            // A page of the run history, and of a challenge's leaderboard.
            { typeof(RunHistoryUI), "{\"maxRows\":10}" },
            { typeof(ChallengeDetailsLeaderboardUI), "{\"maxRows\":10}" },
            // A track of the map: a straight line up through its section.
            { typeof(PathCreation.PathCreator), "{\"points\":[{\"x\":0,\"y\":0,\"z\":0},{\"x\":0,\"y\":100,\"z\":0}]}" },
        };

        /// <summary>The values that a part of a screen's scene has there, by the field that holds it, as JSON.</summary>
        static readonly Dictionary<(Type owner, string field), string> FieldValues = new Dictionary<(Type, string), string>
        {
            // The run setup's panel of the main clan (the other is the sub clan's).
            { (typeof(RunSetupScreen), "mainClassInfo"), "{\"isMainClass\":true}" },
            // The HUD's relic bar shows the relics added to the player's team.
            { (typeof(Hud), "blessingCollectionUI"), $"{{\"team\":{(int)Team.Type.Monsters}}}" },
            // The main menu's outpost dialogue buttons, each at the slot that the menu asks for its dialogue.
            { (typeof(MainMenuScreen), "dialogueFirstButton"), $"{{\"dialogueSlotType\":{(int)DialogueSlotType.TheThirdRail}}}" },
            { (typeof(MainMenuScreen), "dialogueSecondButton"), $"{{\"dialogueSlotType\":{(int)DialogueSlotType.GatheringAtThePyre}}}" },
            { (typeof(MainMenuScreen), "dialogueThirdButton"), $"{{\"dialogueSlotType\":{(int)DialogueSlotType.TheDistantCliffs}}}" },
            { (typeof(MainMenuScreen), "dialogueFourthButton"), $"{{\"dialogueSlotType\":{(int)DialogueSlotType.AChanceEncounter}}}" },
            // A unit's health and attack, shown in its health bar and its ability display.
            { (typeof(CharacterUI), "healthBarUI"), "{\"healthStandardKey\":\"CharacterUI_Health\"}" },
            { (typeof(CharacterUI), "primaryAbilityDisplay"), "{\"attackStandardKey\":\"CharacterUI_Attack\"}" },
        };

        /// <summary>The parts of a screen's scene that the screen lays out by their rect.</summary>
        static readonly HashSet<(Type owner, string field)> RectParts = new HashSet<(Type, string)>
        {
            (typeof(CovenantRankMeter), "fillImage"),
            (typeof(MapTrain), "trainImage"),
            (typeof(MapTrain), "emoteImage"),
            (typeof(MeterUI), "meterFill"),
            (typeof(GameOverScreen), "battleScoresContainer"),
            (typeof(GameOverScreen), "battleScoresSlider"),
            (typeof(SoulforgeScreen), "unitSoulLayout"),
            (typeof(SoulforgeScreen), "spellSoulLayout"),
            (typeof(SoulforgeScreen), "globalSoulLayout"),
            (typeof(SoulSelectionDialog), "unitSoulLayout"),
            (typeof(SoulSelectionDialog), "spellSoulLayout"),
            (typeof(SoulSelectionDialog), "globalSoulLayout"),
            // The HUD's panels that the first battle's tips outline.
            (typeof(Hud), "lunaCovenUI"),
            (typeof(Hud), "forgePointsUI"),
            // The HUD's relic bar, which pages its relics by its width.
            (typeof(Hud), "blessingCollectionUI"),
            // A unit's health bar, whose preview the second battle's tip outlines.
            (typeof(CharacterUI), "healthBarUI"),
            // A tooltip, which its container lays out, and the layout of its text.
            (typeof(TooltipContainer), "tooltipsPrefab"),
            (typeof(TooltipUI), "contentLayout"),
        };

        /// <summary>The parts of a screen's scene that sit in a group of their own, which the screen shows and hides.</summary>
        static readonly HashSet<(Type owner, string field)> GroupedParts = new HashSet<(Type, string)>
        {
            (typeof(PauseDialog), "restartBattleButton"),
        };

        /// <summary>The lists of parts that a screen's scene fills, with how many it holds.</summary>
        static readonly Dictionary<(Type owner, string field), int> ListParts = new Dictionary<(Type, string), int>
        {
            { (typeof(CompendiumSectionChecklist), "checklistPages"), 2 },
            { (typeof(SpriteSwapper), "sprites"), 2 },
            { (typeof(RoomUI), "trainRoomAttachmentDisplays"), 1 },
            { (typeof(CovenantRankMeter), "labelTransforms"), 11 },
            // A reward's slot.
            { (typeof(RewardScreen), "rewardDetailsUIs"), 1 },
            // A section of the map: a track for each branch, and three places for nodes on each branch and shared.
            { (typeof(MapSection), "trainPaths"), 3 },
            { (typeof(MapSection), "leftMapNodes"), 3 },
            { (typeof(MapSection), "rightMapNodes"), 3 },
            { (typeof(MapSection), "sharedMapNodes"), 3 },
            // The soulforge's and the soul selection's tabs: units, spells and artifacts.
            { (typeof(SoulforgeScreen), "tabs"), 3 },
            { (typeof(SoulSelectionDialog), "tabs"), 3 },
        };

        /// <summary>The lists of a screen's scene that hold one view to copy, by the view's class.</summary>
        static readonly Dictionary<(Type owner, string field), Type[]> ListViews = new Dictionary<(Type, string), Type[]>
        {
            { (typeof(KeyMappingScreen), "layout"), new[] { typeof(KeyMappingRow) } },
            { (typeof(GameUISelectableDropdown), "dropdownList"), new[] { typeof(SettableLabel), typeof(GameUISelectableButton) } },
            { (typeof(CompendiumRelicCollection), "relicRoot"), new[] { typeof(CompendiumRelicUI) } },
            { (typeof(GameOverScreen), "battleScoresContainer"), new[] { typeof(BattleScoreUI) } },
            { (typeof(UnlockScreen), "progressDisplay"), new[] { typeof(SpriteSwapper) } },
            { (typeof(CardDraftScreen), "itemLayout"), new[] { typeof(CardUI) } },
            { (typeof(ElixirDraftScreen), "itemLayout"), new[] { typeof(CardUI) } },
            { (typeof(RelicDraftScreen), "itemLayout"), new[] { typeof(RelicInfoUI) } },
            { (typeof(EndlessMutatorDraftScreen), "itemLayout"), new[] { typeof(EndlessMutatorPairUI) } },
            { (typeof(ChampionUpgradeScreen), "optionsLayoutGroup"), new[] { typeof(UpgradeCardChoiceItem) } },
            { (typeof(RunSetupClanSelectionUI), "classSelectionIconItem"), new[] { typeof(RunSetupClanSelectionItemUI) } },
            { (typeof(RunSetupPyreHeartSelectionUI), "pyreHeartSelectionUI"), new[] { typeof(RunSetupPyreHeartSelectionItemUI) } },
            { (typeof(DragonsHoardScreen), "rewardsContainer"), new[] { typeof(RewardItemUI) } },
            { (typeof(RunHistoryUI), "rowsRoot"), new[] { typeof(RunHistoryEntryUI) } },
            { (typeof(StoryEventScreen), "choiceButtonContainer"), new[] { typeof(StoryChoiceItem) } },
            { (typeof(ChallengeDetailsLeaderboardUI), "rowsRoot"), new[] { typeof(LeaderboardRow) } },
            { (typeof(ChallengesSection), "layout"), new[] { typeof(ChallengeEntryUI) } },
            { (typeof(TrainCosmeticRoomSelectionUI), "roomLayoutGroup"), new[] { typeof(TrainCosmeticRoomSelectionItemUI) } },
            { (typeof(MinimapScreen), "sectionLayout"), new[] { typeof(MinimapSection) } },
            { (typeof(SoulforgeScreen), "unitSoulLayout"), new[] { typeof(SoulSelectionItemUI) } },
            { (typeof(SoulforgeScreen), "spellSoulLayout"), new[] { typeof(SoulSelectionItemUI) } },
            { (typeof(SoulforgeScreen), "globalSoulLayout"), new[] { typeof(SoulSelectionItemUI) } },
            { (typeof(MinimapSection), "leftNodeLayout"), new[] { typeof(MinimapNodeMarker) } },
            { (typeof(MinimapSection), "rightNodeLayout"), new[] { typeof(MinimapNodeMarker) } },
            // A card's row of upgrade icons.
            { (typeof(CardUI), "_cardUpgradeDisplayContainer"), new[] { typeof(CardUpgradeDisplayElement) } },
            // The HUD's relic bar: a relic's icon, which the player selects.
            { (typeof(Hud), "blessingCollectionUI"), new[] { typeof(RelicIconUI), typeof(GameUISelectableWithNavigation) } },
            // The HUD's relics toward the true final boss.
            { (typeof(Hud), "tfbUnlockCollectionUI"), new[] { typeof(RelicIconUI) } },
            // The run summary's deck, relics and battles.
            { (typeof(RunSummaryDetailsUI), "cardsLayout"), new[] { typeof(CardSummaryItem) } },
            { (typeof(RunSummaryDetailsUI), "blessingCollection"), new[] { typeof(RelicIconUI) } },
            { (typeof(RunSummaryDetailsUI), "battleHistoryLayout"), new[] { typeof(BattleHistoryItem) } },
        };

        /// <summary>
        /// The parts of a screen's scene that no field names (the screen finds them among its
        /// children), with their scene values as JSON and the one view that each holds to copy.
        /// </summary>
        static readonly Dictionary<Type, (Type part, string json, Type view)[]> ChildParts = new Dictionary<Type, (Type, string, Type)[]>
        {
            { typeof(CompendiumScreen), new[]
            {
                (typeof(CompendiumTab), "{\"section\":4}", (Type)null),
                (typeof(CompendiumSectionBlessings), "{\"_section\":4}", typeof(CompendiumRelicCollection)),
                (typeof(CompendiumTab), "{\"section\":2}", (Type)null),
                (typeof(CompendiumSectionCards), "{\"_section\":2,\"cardsPerPage\":12}", (Type)null),
            } },
        };

        /// <summary>
        /// The parts that the scene holds inside another part of their owner's, named by its field
        /// (made before them): an ability's icons in the object that its UI hides, the cooldown's
        /// count on the inactive icon only.
        /// </summary>
        static readonly Dictionary<(Type owner, string field), string> PartsInside = new Dictionary<(Type, string), string>
        {
            { (typeof(UnitAbilityUI), "unitAbilityInactive"), "unitAbilityParentGameObject" },
            { (typeof(UnitAbilityUI), "unitAbilityActive"), "unitAbilityParentGameObject" },
            { (typeof(UnitAbilityUI), "unitAbilityCooldownTextAmount"), "unitAbilityInactive" },
        };

        /// <summary>
        /// A UI object's parts, as blank placeholders: a child object with the component that each
        /// empty serialized reference of its class names (prefabs stay empty unless listed above),
        /// their own parts likewise. A prefab's template, and a navigation layer (a dialog that the
        /// screen opens itself), wait hidden.
        /// </summary>
        public static void Placeholders(Component owner, int depth = 0, Transform prefabRoot = null)
        {
            foreach (FieldInfo field in SerializedFields(owner.GetType()))
            {
                Type type = PartTypes.TryGetValue((owner.GetType(), field.Name), out Type partType) || PartTypes.TryGetValue((field.DeclaringType, field.Name), out partType) ? partType : field.FieldType;
                bool carrier = GameObjectParts.TryGetValue((owner.GetType(), field.Name), out Type carried) || GameObjectParts.TryGetValue((field.DeclaringType, field.Name), out carried);
                if (carrier)
                    type = carried;
                // A label that names the abstract text type is a UI text in the scene.
                if (type == typeof(TMPro.TMP_Text))
                    type = typeof(TMPro.TextMeshProUGUI);
                if (ListParts.TryGetValue((owner.GetType(), field.Name), out int count))
                {
                    var list = (IList)field.GetValue(owner);
                    Type itemType = field.FieldType.GetGenericArguments()[0];
                    for (int i = list.Count; i < count; i++)
                    {
                        // Missing art: a blank sprite.
                        if (itemType == typeof(Sprite))
                        {
                            list.Add(Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero));
                            continue;
                        }
                        var item = new GameObject(field.Name + i);
                        item.transform.SetParent(owner.transform);
                        Component itemPart = ScenePart(item, itemType);
                        list.Add(itemPart);
                        Placeholders(itemPart, depth + 1, prefabRoot);
                    }
                    continue;
                }
                if (field.GetValue(owner) is UnityEngine.Object set && set != null || EmptyParts.Contains((field.DeclaringType, field.Name)))
                    continue;
                if (OwnObjectParts.Contains((owner.GetType(), field.Name)))
                {
                    Component own = Deserialized(owner.gameObject.AddComponent(type));
                    field.SetValue(owner, own);
                    Wire(own);
                    continue;
                }
                if (SharedParts.TryGetValue((owner.GetType(), field.Name), out string shared))
                {
                    field.SetValue(owner, GetField(owner, shared));
                    continue;
                }
                // A part's reference to the object of the game's that holds it, of the class that
                // the field names, is that object (a card's tooltips name their card).
                if (field.FieldType.Assembly == GameAssembly && Enclosing(owner, field.FieldType, prefabRoot) is Component enclosing)
                {
                    field.SetValue(owner, enclosing);
                    continue;
                }
                bool prefab = field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) >= 0;
                if (prefab && !Prefabs.Contains((owner.GetType(), field.Name)) && !Prefabs.Contains((field.DeclaringType, field.Name)))
                    continue;
                // An abstract part (a text, a graphic) is the first kind of it that its library makes.
                if (type.IsAbstract && typeof(Component).IsAssignableFrom(type))
                    type = type.Assembly.GetTypes().FirstOrDefault(t => type.IsAssignableFrom(t) && !t.IsAbstract) ?? type;
                if (type != typeof(GameObject) && (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract))
                    continue;
                // A manager is the scene's own: a second one would register itself in its place.
                if (typeof(IProvider).IsAssignableFrom(type) && !OwnProviders.Contains((owner.GetType(), field.Name)))
                    continue;
                if (Effects.Contains((field.DeclaringType, field.Name)))
                {
                    field.SetValue(owner, Effect(owner.GetType(), field.Name));
                    continue;
                }
                var go = new GameObject(field.Name);
                go.transform.SetParent(owner.transform);
                if (PartsInside.TryGetValue((owner.GetType(), field.Name), out string inside))
                    go.transform.SetParent(GetField(owner, inside) is GameObject holder ? holder.transform : ((Component)GetField(owner, inside)).transform);
                // A prefab lies under a holder that keeps it asleep; its copies wake where they are put.
                if (prefab)
                {
                    var holder = new GameObject(field.Name + "Holder");
                    EngineHost.HoldPrefabs(holder);
                    holder.transform.SetParent(owner.transform);
                    go.transform.SetParent(holder.transform);
                }
                if (GroupedParts.Contains((owner.GetType(), field.Name)))
                {
                    var group = new GameObject(field.Name + "Group");
                    group.transform.SetParent(owner.transform);
                    go.transform.SetParent(group.transform);
                }
                if (type == typeof(GameObject))
                {
                    // An object of a UI is laid out in a rect, as its owner is.
                    if (owner.transform is RectTransform)
                        go.AddComponent<RectTransform>();
                    if (HiddenParts.Contains((owner.GetType(), field.Name)))
                        go.SetActive(false);
                    field.SetValue(owner, go);
                    ListView(owner, field, go, depth);
                    continue;
                }
                if (RectParts.Contains((owner.GetType(), field.Name)) || RectParts.Contains((field.DeclaringType, field.Name)))
                    go.AddComponent<RectTransform>();
                if (PartsBeside.TryGetValue(type, out Type[] besideTypes))
                    foreach (Type besideType in besideTypes)
                        Deserialize(go.AddComponent(besideType));
                Component part = typeof(Transform).IsAssignableFrom(type) ? go.AddComponent(typeof(RectTransform)) : go.AddComponent(type);
                // A scroll view shows its content through its own rect.
                if (part is UnityEngine.UI.ScrollRect scroll)
                    scroll.viewport = (RectTransform)scroll.transform;
                if (PartValues.TryGetValue(type, out string values))
                    JsonUtility.FromJsonOverwrite(values, part);
                if (FieldValues.TryGetValue((owner.GetType(), field.Name), out string fieldValues))
                    JsonUtility.FromJsonOverwrite(fieldValues, part);
                field.SetValue(owner, carrier ? (object)part.gameObject : part);
                // A prefab references assets only, and its own parts.
                Wire(part, prefab || prefabRoot != null);
                if (part is INavigationLayer || HiddenParts.Contains((owner.GetType(), field.Name)))
                    go.SetActive(false);
                if (depth < 4 && part.GetType().Assembly == GameAssembly)
                    Placeholders(part, depth + 1, prefab ? go.transform : prefabRoot);
                ListView(owner, field, go, depth);
            }
        }

        /// <summary>
        /// The effects that a screen's scene names for the effects manager to pool: prefabs of the
        /// project's, which outlive the scene as the manager's pools of their copies do (it keeps a
        /// pool by the prefab's name). Each screen's class has its own, made once under the holder of the battle's prefabs.
        /// </summary>
        static readonly HashSet<(Type owner, string field)> Effects = new HashSet<(Type, string)>
        {
            (typeof(DraftScreenBase), "itemRevealFX"),
            (typeof(DraftScreenBase), "itemFocusFX"),
        };

        static readonly Dictionary<(Type owner, string field), VFXData> s_effects = new Dictionary<(Type, string), VFXData>();

        static VFXData Effect(Type owner, string field)
        {
            if (!s_effects.TryGetValue((owner, field), out VFXData effect))
            {
                GameObject go = Prefab(owner.Name + "." + field);
                go.AddComponent<ParticleSystem>();
                s_effects[(owner, field)] = effect = Part(go.AddComponent<VFXData>());
            }
            return effect;
        }

        /// <summary>The object of the class that holds the part, within the part's prefab if it is in one.</summary>
        static Component Enclosing(Component part, Type type, Transform prefabRoot)
        {
            if (part.transform == prefabRoot)
                return null;
            for (Transform t = part.transform.parent; t != null; t = t.parent)
            {
                if (t.GetComponent(type) is Component found && found != null)
                    return found;
                if (t == prefabRoot)
                    break;
            }
            return null;
        }

        /// <summary>The one view that a list of the scene holds for the screen to copy.</summary>
        static void ListView(Component owner, FieldInfo field, GameObject list, int depth)
        {
            if (ListViews.TryGetValue((owner.GetType(), field.Name), out Type[] viewTypes))
                ListView(list, viewTypes, depth);
        }

        static void ListView(GameObject list, Type[] viewTypes, int depth)
        {
            var view = new GameObject(viewTypes[0].Name);
            view.transform.SetParent(list.transform);
            foreach (Type viewType in viewTypes)
                Placeholders(ScenePart(view, viewType), depth + 1);
        }

        /// <summary>
        /// A part that a list of a screen's scene holds: laid out in a rect, with the
        /// components that its class has beside it, its scene values, and its references.
        /// </summary>
        static Component ScenePart(GameObject go, Type type)
        {
            if (!(go.transform is RectTransform))
                go.AddComponent<RectTransform>();
            if (typeof(Transform).IsAssignableFrom(type))
                return go.transform;
            if (PartsBeside.TryGetValue(type, out Type[] besideTypes))
                foreach (Type besideType in besideTypes.Where(t => go.GetComponent(t) == null))
                    Deserialize(go.AddComponent(besideType));
            Component part = go.AddComponent(type);
            if (PartValues.TryGetValue(type, out string values))
                JsonUtility.FromJsonOverwrite(values, part);
            Wire(part);
            return part;
        }

        /// <summary>An animator controller whose states each play a clip that calls a method at its end.</summary>
        static RuntimeAnimatorController Controller((string trigger, float length, string ended)[] states)
        {
            var controller = new RuntimeAnimatorController();
            foreach (var (trigger, length, ended) in states)
                controller.AddState(trigger, trigger, new AnimationClip { length = length, events = new[] { new AnimationEvent { functionName = ended, time = length } } });
            return controller;
        }

        /// <summary>The screen scenes that ScreenManager loads by name, as its scene entry lists them.</summary>
        static void SetScreenScenes(ScreenManager screenManager)
        {
            FieldInfo field = typeof(ScreenManager).GetField("screenScenes", Fields);
            var list = (IList)Activator.CreateInstance(field.FieldType);
            Type entryType = field.FieldType.GetGenericArguments()[0];
            foreach (var (name, mode, _) in ScreenScenes)
            {
                object entry = Activator.CreateInstance(entryType, true);
                SetField(entry, "name", name);
                SetField(entry, "loadMode", mode);
                SetField(entry, "sceneName", name.ToString());
                SetField(entry, "alwaysUnload", UnloadedOnClose.Contains(name));
                list.Add(entry);
            }
            field.SetValue(screenManager, list);
        }

        /// <summary>
        /// What a test adds to a screen's scene beyond what the boot makes, before the scene wakes
        /// (the screen is handed on). The next boot clears it.
        /// </summary>
        public static event Action<Component> ScreenSceneMade;

        /// <summary>The parts of some screens' scenes that lie beyond the tables above, laid out as the scene lays them.</summary>
        static readonly Dictionary<Type, Action<Component>> SceneLayouts = new Dictionary<Type, Action<Component>>
        {
            { typeof(MapScreen), screen => MapSections((MapScreen)screen) },
            { typeof(SoulSaviorMapScreen), screen => MapSections((MapScreen)screen) },
            { typeof(MinimapScreen), screen => MinimapSections((MinimapScreen)screen) },
            { typeof(ChallengeProgressScreen), screen => ChallengeNodes((ChallengeProgressScreen)screen) },
            { typeof(TrainCosmeticsScreen), screen => RoomStyles() },
            { typeof(DragonsHoardScreen), screen => ((List<RewardNodeData>)GetField(screen, "dragonsHoardRewardsNodeList")).AddRange(Content.HoardLevels) },
            // The battle HUD's undo button answers to the Undo key (U), held as the button is.
            { typeof(GameScreen), screen => AnswerTo((Component)GetField(screen, "battleHud"), ("undoTurnButton", InputManager.Controls.Undo)) },
            // The height of a story event's choices, for one to four of them.
            { typeof(StoryEventScreen), screen => ((List<float>)GetField(screen, "choiceMinHeight")).AddRange(new[] { 80f, 160f, 240f, 320f }) },
            // The cheat button that the screen copies shows its label; the event cheat lists the run's story events.
            { typeof(CheatScreen), screen =>
            {
                New<TMPro.TextMeshProUGUI>(((Component)GetField(screen, "cheatButton")).transform);
                SetField(GetField(screen, "_eventCheatDialog"), "_eventData", Shared<AllGameData>().FindMapNodeData("EventNode"));
            } },
        };

        /// <summary>The buttons of a part, by the fields that hold them, each answering to its control as the scene sets it.</summary>
        static void AnswerTo(Component owner, params (string part, InputManager.Controls control)[] buttons)
        {
            foreach (var (part, control) in buttons)
                SetField(((Component)GetField(owner, part)).GetComponent<GameUISelectableButton>(), "inputType", unchecked((int)new CoreSymbol(control.ToString()).m_value));
        }

        /// <summary>A screen scene holds a canvas with the screen in it, laid out in the canvas's rect.</summary>
        static void LoadScreenScene(Scene scene, LoadSceneMode mode)
        {
            foreach (var (name, _, screen) in ScreenScenes)
            {
                if (scene.name != name.ToString())
                    continue;
                var go = new GameObject(name.ToString());
                go.SetActive(false);
                s_objects.Add(go);
                SceneManager.MoveGameObjectToScene(go, scene);
                go.AddComponent<Canvas>();
                go.AddComponent<UnityEngine.UI.CanvasScaler>();
                go.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                var screenObject = new GameObject(screen.Name);
                screenObject.AddComponent<RectTransform>();
                screenObject.transform.SetParent(go.transform);
                if (PartsBeside.TryGetValue(screen, out Type[] screenBeside))
                    foreach (Type besideType in screenBeside)
                        Deserialize(screenObject.AddComponent(besideType));
                if (AnimatorStates.TryGetValue(screen, out var states))
                    screenObject.GetComponent<Animator>().runtimeAnimatorController = Controller(states);
                Component component = screenObject.AddComponent(screen);
                if (component is GameScreen game)
                    GameScene(game);
                Wire(component);
                foreach (var (partType, json, viewType) in ChildParts.TryGetValue(screen, out var parts) ? parts : Array.Empty<(Type, string, Type)>())
                {
                    Component part = new GameObject(partType.Name).AddComponent(partType);
                    part.transform.SetParent(component.transform);
                    JsonUtility.FromJsonOverwrite(json, part);
                    Deserialize(part);
                    // A part's field that names the component beside it points at that one.
                    if (PartsBeside.TryGetValue(partType, out Type[] besideTypes))
                        foreach (Type besideType in besideTypes)
                            SerializedFields(partType).First(f => f.FieldType == besideType).SetValue(part, Deserialized(part.gameObject.AddComponent(besideType)));
                    Placeholders(part, 1);
                    if (viewType != null)
                        ListView(part.gameObject, new[] { viewType }, 1);
                }
                Placeholders(component);
                if (SceneLayouts.TryGetValue(screen, out var layout))
                    layout(component);
                // A video screen names the file that it plays (nothing is decoded).
                if (component is FmvScreen fmv)
                    fmv.SetFmv(name + ".mp4");
                ScreenSceneMade?.Invoke(component);
                // The scene's objects wake together, the screen last.
                foreach (GameObject root in scene.GetRootGameObjects().Where(root => root != go).Append(go))
                    root.SetActive(true);
            }
        }

        /// <summary>
        /// The managers that the game screen's scene holds beside the screen, in the order they
        /// start: the battle's, which AllGameManagers maps while that scene is loaded (its core set
        /// comes from it) and which go with it. They name the game's camera, the scene's effects
        /// and the hand, which the scene holds as well.
        /// </summary>
        static readonly Type[] GameSceneManagers = { typeof(ScenarioManager), typeof(SceneVFXManager), typeof(CameraControls), typeof(CombatManager), typeof(HeroManager), typeof(MonsterManager), typeof(RoomManager), typeof(CardManager), typeof(HandUI) };

        /// <summary>The combat managers of the game screen's scene; it holds the battle's parts that they name as well.</summary>
        static readonly Type[] CombatManagers = { typeof(CombatManager), typeof(HeroManager), typeof(MonsterManager), typeof(RoomManager), typeof(ScenarioManager) };

        /// <summary>The parts of the scene that hear of units added and removed, on the unit managers' lists of listeners.</summary>
        static readonly Type[] UnitListeners = { typeof(CardManager), typeof(Chatter), typeof(CommonSelectionBehavior), typeof(GameScreen) };

        /// <summary>The assets that the game screen's scene names, by the part that names them and its field: made once, each load of the scene points at them.</summary>
        static readonly Dictionary<(Type owner, string field), object> s_battleAssets = new Dictionary<(Type, string), object>();

        static Transform s_prefabs;

        /// <summary>
        /// The parts of the battle's scene that the combat managers name (the room UI, the messages,
        /// the chatter …): objects of the scene, wired with the rest before anything awakes.
        /// </summary>
        static List<Component> BattleParts()
        {
            var parts = new List<Component>();
            foreach (Component manager in s_scene.Where(c => CombatManagers.Contains(c.GetType())).ToList())
                foreach (FieldInfo field in SerializedFields(manager.GetType()))
                {
                    Type type = field.FieldType;
                    if (typeof(MonoBehaviour).IsAssignableFrom(type) && !type.IsAbstract
                        && field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0 && !s_scene.Any(type.IsInstanceOfType))
                        parts.Add(Add(type));
                }
            return parts;
        }

        /// <summary>
        /// The assets that the battle's scene names, made with the boot's: the prefabs that the
        /// managers and the train data name (the unit, its UI with blank art, the spawn points, the
        /// placement previews, and the train and its rooms, which the start registers as the assets
        /// that the data's references name), the rooms' boss effects, what units say, a card's
        /// blank art and the battle's music.
        /// </summary>
        static void BattleAssets(TrainData trainData, RoomData roomData)
        {
            var prefabs = new GameObject("Prefabs");
            EngineHost.HoldPrefabs(prefabs);
            s_objects.Add(prefabs);
            s_prefabs = prefabs.transform;
            s_battleAssets.Clear();
            s_effects.Clear();

            GameObject unit = Prefab("Character");
            CharacterUI characterUI = New<CharacterUI>(unit.transform, ui =>
            {
                // The unit's panels are canvases.
                foreach (string panel in new[] { "primaryAbilityDisplay", "healthBarUI", "statusEffectIconContainer" })
                    ((Component)GetField(ui, panel)).gameObject.AddComponent<Canvas>();
                // Its art: a blank sprite on a mesh, on the UI's own object (found there while a
                // preview hides the UI).
                ((SpriteRenderer)GetField(ui, "spriteRenderer")).sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0f, 0f, 100f, 100f), new Vector2(0.5f, 0f));
                GameObject mesh = ui.gameObject;
                mesh.AddComponent<MeshFilter>().mesh = new Mesh();
                mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
                mesh.AddComponent<CharacterUIMesh>();
            });
            SetField(unit.AddComponent<CharacterState>(), "charUI", characterUI);
            PointPartsAtTheirOwner(unit);
            // The unit's ability icon is on its ability's panel, which shows while the unit has an
            // ability: a selectable in a canvas that takes clicks, as a spawn point's area is.
            var abilityIcon = (Component)GetField(characterUI, "unitAbilityIconUI");
            abilityIcon.transform.SetParent(((GameObject)GetField(GetField(characterUI, "unitAbilityUI"), "unitAbilityParentGameObject")).transform);
            abilityIcon.gameObject.AddComponent<LansaLix.GameUISelectable>();
            abilityIcon.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            s_battleAssets[(typeof(HeroManager), "defaultCharacterPrefab")] = unit;
            s_battleAssets[(typeof(MonsterManager), "defaultCharacterPrefab")] = unit;
            // The art that a unit without art of its own shows: the blank unit's.
            var fallback = Asset<FallbackData>();
            SetField(fallback, "defaultCharacterPrefab", unit);

            // A spawn point's clickable area (its collider, which the game camera's raycaster hits) is a canvas that takes clicks:
            // drawn at the spawn point's place, the size of the prefab's collider, where the UI camera shows the unit that the keys target.
            s_battleAssets[(typeof(RoomManager), "spawnPointUIPrefab")] = New<SpawnPointUI>(Prefab("SpawnPointUI").transform, ui =>
            {
                ui.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                GameObject area = ((Component)GetField(ui, "selectable")).gameObject;
                (area.GetComponent<RectTransform>() ?? area.AddComponent<RectTransform>()).sizeDelta = ui.GetComponent<BoxCollider>().size;
                area.AddComponent<UnityEngine.UI.Image>();
            });
            s_battleAssets[(typeof(RoomManager), "trainRoomAttachmentPointUIPrefab")] = New<SpawnPointUI>(Prefab("AttachmentPointUI").transform);
            foreach (string preview in new[] { "placementPreviewUnselectedPrefab", "placementPreviewSelectedPrefab", "trainRoomAttachmentPlacementPreviewUnselectedPrefab", "trainRoomAttachmentPlacementPreviewSelectedPrefab" })
                s_battleAssets[(typeof(RoomManager), preview)] = Prefab(preview);
            GameObject train = Prefab("Train");
            Part(train.AddComponent<Ediface>());
            for (int i = 0; i < RoomManager.NumRooms; i++)
            {
                New<RoomAnchor>(train.transform).transform.position = new Vector3(0f, i * 10f, 0f);
                // The doors by which units enter and leave each floor.
                foreach (string doors in new[] { "_enterDoorAnchors", "_exitDoorAnchors" })
                    ((List<DoorAnchor>)GetField(train.GetComponent<Ediface>(), doors)).Add(New<DoorAnchor>(train.transform));
            }
            Registered(trainData, train);
            RoomData pyreRoom = Asset<RoomData>("PyreRoom");
            SetField(pyreRoom, "isPyreRoom", true);
            SetField(trainData, "pyreRoom", Registered(pyreRoom, RoomPrefab<PyreRoomState>("PyreRoom")));
            Registered(roomData, RoomPrefab<RoomState>("Room"));

            // The rooms' effects for a boss of each affinity.
            var bossRoomVfx = Asset<BossRoomVfxData>();
            foreach (TitanAffinity affinity in Enum.GetValues(typeof(TitanAffinity)))
            {
                var affinityVfx = Deserialized(new BossRoomAffinityVfxData());
                SetField(affinityVfx, "affinity", affinity);
                ((List<BossRoomAffinityVfxData>)GetField(bossRoomVfx, "affinityVfxDatas")).Add(affinityVfx);
            }
            SetField(Get<SaveManager>(), "bossRoomVfxData", bossRoomVfx);
            // What units without chatter of their own say: nothing, on either side.
            s_battleAssets[(typeof(Chatter), "defaultData")] = new[] { Team.Type.Heroes, Team.Type.Monsters }.Select(team => new DefaultChatterData { team = team, chatterData = Asset<CharacterChatterData>() }).ToArray();
            // The art that a card without art of its own shows: blank.
            var cardArt = Prefab("CardArt");
            cardArt.AddComponent<RectTransform>();
            SetField(fallback, "defaultCardPrefab", cardArt);
            // The music of a battle.
            ((List<SoundManager.BattleMusicTrack>)GetField(Get<SoundManager>(), "battleMusicTracks")).Add(new SoundManager.BattleMusicTrack());
        }

        /// <summary>
        /// The game screen's scene holds, beside the screen, the battle's managers and the parts
        /// that they name, the hand in a canvas of its own, and the notifications that pop up over
        /// the units, with their prefab: objects of the scene, wired and deserialized before they
        /// wake (with the screen), gone when it unloads. The battle's parts get their own, the game
        /// camera its camera, and the parts the assets above. The parts that hear of units are on
        /// the unit managers' lists.
        /// </summary>
        static void GameScene(GameScreen screen)
        {
            s_scene.RemoveAll(c => c == null);
            int firstObject = s_objects.Count, firstPart = s_scene.Count;
            foreach (Type type in GameSceneManagers)
                Add(type);
            // The hand is laid out in a canvas of its own, which the UI camera shows.
            Canvas handCanvas = Get<HandUI>().gameObject.AddComponent<Canvas>();
            handCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            handCanvas.worldCamera = new GameObject("UICamera").AddComponent<Camera>();
            handCanvas.worldCamera.transform.SetParent(handCanvas.transform);
            // The camera shows the canvas as the screen (a unit a pixel), and the canvas takes clicks.
            handCanvas.worldCamera.orthographic = true;
            handCanvas.worldCamera.orthographicSize = Screen.height / 2f;
            handCanvas.worldCamera.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, -100f);
            handCanvas.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            List<Component> parts = BattleParts();
            Beside<PopupNotificationManager>(screen);
            foreach (Component part in s_scene.Skip(firstPart).ToList())
                Wire(part);
            // The hands of a unit's ability and of the floors' room abilities (each its one card), in
            // the hand's canvas; their selection behaviours are the hand's.
            SetField(Get<HandUI>(), "unitAbilitySelectionBehavior", New<UnitAbilityHandUI>(Get<HandUI>().transform).GetSelectionBehaviour());
            SetField(Get<HandUI>(), "roomAbilitySelectionBehavior", New<RoomAbilityHandUI>(Get<HandUI>().transform).GetSelectionBehaviour());
            foreach (Component part in parts.Append(Get<HandUI>()).Append(Get<PopupNotificationManager>()))
                Placeholders(part);
            // A floor's attachment shows on the room UI's display: its button, in a canvas that takes
            // clicks, tells the hand of the floor's room ability, and the ability's state shows beside it.
            foreach (TrainRoomAttachmentDisplay display in Get<RoomUI>().GetComponentsInChildren<TrainRoomAttachmentDisplay>(true))
            {
                GameObject button = ((Component)GetField(display, "selectable")).gameObject;
                SetField(button.AddComponent<RoomAttachmentIconUI>(), "attachmentDisplay", display);
                button.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                New<UnitAbilityUI>(button.transform);
            }
            // The tower that the keys navigate to is one part of the scene, the screen's and its selection
            // behaviours' (the hand's and its ability hands'); so is the attachment that they select, the
            // button of the room UI's first display, which shows the chosen floor's attachment.
            var tower = (Component)GetField(Get<HandUI>().GetSelectionBehaviour(), "towerSelectable");
            SetField(screen, "towerSelectable", tower);
            Component attachment = ((List<TrainRoomAttachmentDisplay>)GetField(Get<RoomUI>(), "trainRoomAttachmentDisplays"))[0].Selectable;
            foreach (CommonSelectionBehavior behaviour in Get<HandUI>().GetComponentsInChildren<CommonSelectionBehavior>(true))
                foreach (var (field, part) in new[] { ("towerSelectable", tower), ("roomAttachmentTarget", attachment) })
                {
                    if (GetField(behaviour, field) is Component blank && blank != part)
                        UnityEngine.Object.DestroyImmediate(blank.gameObject);
                    SetField(behaviour, field, part);
                }

            CameraControls camera = Get<CameraControls>();
            Placeholders(camera);
            ((GameObject)GetField(camera, "_cameraGameObject")).AddComponent<Camera>();
            // The room UI's panels are canvases.
            foreach (RoomUIDisplayBase panel in Get<RoomUI>().GetComponentsInChildren<RoomUIDisplayBase>(true))
                panel.gameObject.AddComponent<Canvas>();
            foreach (var ((owner, field), asset) in s_battleAssets)
                foreach (Component part in s_scene.Skip(firstPart).Append(screen).Where(owner.IsInstanceOfType))
                    SetField(part, field, asset);
            BlankPrefabs(Get<RoomUI>());

            var listeners = UnitListeners.SelectMany(type => s_scene.Concat(Get<HandUI>().GetComponentsInChildren<Component>(true)).Append(screen).Where(type.IsInstanceOfType)).Distinct().ToList();
            foreach (Component manager in new Component[] { Get<HeroManager>(), Get<MonsterManager>() })
            {
                var list = (List<ICharacterNotificationsContainer>)GetField(manager, "charactersNotifications");
                foreach (Component listener in listeners)
                    list.Add(new ICharacterNotificationsContainer { Result = (ICharacterNotifications)listener });
            }
            // The parts that hear of the floor chosen, on the room UI's list: the rooms', the cards' and the
            // hand's (which tells its ability hands).
            SetField(Get<RoomUI>(), "roomSelectionNotifications", new Component[] { Get<RoomManager>(), Get<CardManager>(), Get<HandUI>() }
                .Select(part => new IRoomSelectionNotificationsContainer { Result = (IRoomSelectionNotifications)part }).ToArray());
            foreach (GameObject root in s_objects.Skip(firstObject))
                SceneManager.MoveGameObjectToScene(root, screen.gameObject.scene);
        }

        /// <summary>
        /// The map's sections, as its scene lays them out: one a distance of the run, and the last
        /// one (the true final boss), each with its tracks, its places for nodes and its battle
        /// nodes; the train on the map's path, and the hidden objects of the map's closing animations.
        /// </summary>
        static void MapSections(MapScreen map)
        {
            object finale = GetField(map, "vfxFinalBattleData");
            foreach (FieldInfo field in finale.GetType().GetFields())
                if (field.FieldType == typeof(GameObject))
                {
                    var animation = new GameObject(field.Name);
                    animation.SetActive(false);
                    animation.transform.SetParent(map.transform);
                    field.SetValue(finale, animation);
                }
            SetField(GetField(map, "playerTrain"), "path", GetField(map, "mapPath"));
            var root = (Transform)GetField(map, "sectionsRoot");
            for (int i = 0; i <= Shared<BalanceData>().GetRunData().GetNumDistances(); i++)
                New<MapSection>(root);
        }

        /// <summary>The minimap's layout of the run's sections: one for each section of the map, laying its nodes out in three slots on each branch.</summary>
        static void MinimapSections(MinimapScreen minimap)
        {
            var sections = (List<MapDisplayData.SectionDisplayData>)GetField(GetField(minimap, "mapDisplayData"), "sectionDisplayData");
            for (int i = sections.Count; i <= Shared<BalanceData>().GetRunData().GetNumDistances(); i++)
                sections.Add(JsonUtility.FromJson<MapDisplayData.SectionDisplayData>("{\"leftNodeSlotOrder\":\"1,2,3\",\"rightNodeSlotOrder\":\"1,2,3\"}"));
        }

        /// <summary>
        /// The challenge portal's nodes: one for each of the game's expert challenges, in the
        /// standard set (the echoes' set holds none); the first is open from the start.
        /// </summary>
        static void ChallengeNodes(ChallengeProgressScreen portal)
        {
            var nodes = (GameObject)GetField(GetField(portal, "challengeSelectionUI"), "challengeNodesContainer");
            var challenges = (List<SpChallengeData>)GetField(Shared<BalanceData>(), "spChallenges");
            for (int i = 0; i < challenges.Count; i++)
                New<ChallengeNode>(nodes.transform, node =>
                {
                    SetField(node, "challenge", challenges[i]);
                    SetField(node, "isAlwaysUnlocked", i == 0);
                });
        }

        /// <summary>The order of the train cosmetics screen's room styles holds each of the game's rooms.</summary>
        static void RoomStyles()
        {
            var styles = (List<RoomData>)GetField(Shared<TrainRoomCosmeticsSortData>(), "trainRoomCosmeticDatas");
            styles.AddRange(Shared<AllGameData>().GetAllRoomData().Except(styles).ToList());
        }

        /// <summary>The data's prefab, registered as the asset that its reference names (a key made from the data's id).</summary>
        static T Registered<T>(T data, GameObject prefab, string field = "prefabRef") where T : ScriptableObject
        {
            var reference = (UnityEngine.AddressableAssets.AssetReference)GetField(data, field);
            byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes((string)GetField(data, "id")));
            SetField(reference, "m_AssetGUID", string.Concat(hash.Select(b => b.ToString("x2"))));
            prefab.AddComponent<AddressableAssetPrefab>();
            EngineHost.RegisterAsset(reference.RuntimeKey.ToString(), prefab);
            return data;
        }

        static GameObject RoomPrefab<T>(string name) where T : RoomState
        {
            GameObject room = Prefab(name);
            T state = Part(room.AddComponent<T>());
            // Where an outer train boss stands in each of its phases, and how the camera shows it.
            var anchors = new List<BossAnchor>();
            foreach (BossState.AttackPhase phase in Enum.GetValues(typeof(BossState.AttackPhase)))
                anchors.Add(New<BossAnchor>(room.transform, anchor => SetField(anchor, "_attackPhase", phase)));
            SetField(state, "_bossAnchors", anchors.ToArray());
            // Where a floor's units stand: the player's to the left of the floor's middle, the front (the
            // first spawn point) nearest it, the invaders' to its right.
            foreach (var (team, range) in new[] { ("monsterPlacementFields", new Vector2(-1f, -7f)), ("heroPlacementFields", new Vector2(1f, 7f)) })
                foreach (string field in new[] { "defaultXRange", "extendedPlacementField1", "extendedPlacementField2", "extendedPlacementField3" })
                    SetField(GetField(GetField(state, "spawnPlacement"), team), field, range);
            foreach (SpawnPatternData.BossType boss in Enum.GetValues(typeof(SpawnPatternData.BossType)))
                ((List<RoomState.BossCameraInfo>)GetField(state, "_bossCameraInfo")).Add(new RoomState.BossCameraInfo { bossType = boss });
            return room;
        }

        /// <summary>A prefab: an object under the holder of prefabs, which its copies leave behind.</summary>
        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs);
            return go;
        }

        /// <summary>
        /// A component on its own object, as a scene or prefab holds it: its serialized values and
        /// its parts set before it wakes (under a prefab it stays asleep).
        /// </summary>
        public static T New<T>(Transform parent, Action<T> setUp = null) where T : Component => (T)New(typeof(T), parent, c => setUp?.Invoke((T)c));

        static Component New(Type type, Transform parent, Action<Component> setUp = null)
        {
            var go = new GameObject(type.Name);
            go.SetActive(false);
            // An object of a UI is laid out in a rect, as its parent is.
            if (parent is RectTransform)
                go.AddComponent<RectTransform>();
            go.transform.SetParent(parent);
            Component component = Part(go.AddComponent(type));
            setUp?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        static T Part<T>(T component) where T : Component
        {
            Wire(component);
            Placeholders(component);
            return component;
        }

        /// <summary>A prefab's parts refer to the prefab's own unit and its UI, where the placeholders made blank ones.</summary>
        static void PointPartsAtTheirOwner(GameObject prefab)
        {
            var owners = new Component[] { prefab.GetComponent<CharacterState>(), prefab.GetComponentInChildren<CharacterUI>(true) };
            foreach (Component part in prefab.GetComponentsInChildren<Component>(true))
                for (Type t = part.GetType(); t != null && t.Assembly == GameAssembly; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                        foreach (Component owner in owners)
                            if (field.FieldType == owner.GetType() && field.GetValue(part) is Component blank && blank != owner)
                            {
                                UnityEngine.Object.DestroyImmediate(blank.gameObject);
                                field.SetValue(part, owner);
                            }
        }

        /// <summary>The prefabs that the parts under this object name, as blank ones.</summary>
        static void BlankPrefabs(Component root)
        {
            foreach (Component part in root.GetComponentsInChildren<Component>(true))
                foreach (FieldInfo field in SerializedFields(part.GetType()))
                {
                    Type type = field.FieldType;
                    if (field.Name.IndexOf("prefab", StringComparison.OrdinalIgnoreCase) < 0 || field.GetValue(part) as UnityEngine.Object != null
                        || type != typeof(GameObject) && (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract))
                        continue;
                    GameObject prefab = Prefab(field.Name);
                    field.SetValue(part, type == typeof(GameObject) ? prefab : (object)Part(prefab.AddComponent(type)));
                }
        }

        static void RunInitializeOnLoadMethods(RuntimeInitializeLoadType loadType)
        {
            foreach (Type type in GameAssembly.GetTypes())
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attribute && attribute.loadType == loadType)
                        method.Invoke(null, null);
        }

        /// <summary>What the engine's deserializer gives a serialized field that the scene leaves empty: an empty list or array, a fresh serializable object.</summary>
        public static void Deserialize(object target, int depth = 0)
        {
            if (depth > 7)
                return;
            foreach (FieldInfo field in SerializedFields(target.GetType()))
            {
                if (field.GetValue(target) != null)
                    continue;
                Type type = field.FieldType;
                if (type.IsArray)
                    field.SetValue(target, Array.CreateInstance(type.GetElementType(), 0));
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    field.SetValue(target, Activator.CreateInstance(type));
                else if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && type != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(type) && type.GetConstructor(Fields, null, Type.EmptyTypes, null) != null)
                {
                    object value = Activator.CreateInstance(type, true);
                    field.SetValue(target, value);
                    Deserialize(value, depth + 1);
                }
            }
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t.Assembly == GameAssembly; t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && !field.IsDefined(typeof(NonSerializedAttribute)) && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
                        yield return field;
        }

        public static T Deserialized<T>(T target)
        {
            Deserialize(target);
            return target;
        }

        public static void SetField(object target, string name, object value) => Field(target, name).SetValue(target, value);

        public static object GetField(object target, string name) => Field(target, name).GetValue(target);

        static FieldInfo Field(object target, string name)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, Fields | BindingFlags.DeclaredOnly);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }
    }
}
