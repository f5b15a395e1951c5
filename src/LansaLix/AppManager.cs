using System.Collections.Generic;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The program's entry, on the first scene's root. Awake reads the command line, the
    /// environment config and the build version, starts the platform services and the error
    /// reporting, and keeps this object across scene loads. The rest of the game reaches what it
    /// set up through the static members.
    /// </summary>
    public sealed class AppManager : MonoBehaviour, IClient
    {
        [SerializeField]
        private CrossScenePrefabList crossScenePrefabList;

        /// <summary>
        /// Warnings are collected as they are logged and sent to the backend in one batch this
        /// often.
        /// </summary>
        private const float WarningFlushIntervalSeconds = 60f;

        private static bool errorCollectionEnabled;
        private readonly ExpirationTimer warningFlushTimer = new ExpirationTimer(true);
        private SaveManager saveManager;

        public static IPlatformServices PlatformServices { get; private set; }
        public static PlayerStatsManager PlayerStatsManager { get; private set; }
        public static EnvironmentConfig EnvironmentConfig { get; private set; }
        public static BuildVersion BuildVersion { get; private set; }
        public static string BuildNumber => BuildVersion?.number;

        /// <summary>
        /// What the backend sent at sign-in; null until then.
        /// </summary>
        public static StartUpData StartUpData { get; private set; }

        /// <summary>
        /// A replay to play back, from -replay on the command line; null without it.
        /// </summary>
        public static string ReplayFilePath { get; set; }

        /// <summary>
        /// The run to open, from -runId on the command line; null without it.
        /// </summary>
        public static string RunId { get; set; }

        /// <summary>
        /// The kind of run the player launched the game into, from -gameIntent on the command
        /// line; None without it.
        /// </summary>
        public static RunType GameIntent { get; private set; } = RunType.None;

        /// <summary>
        /// The hashes the backend gave back for the errors sent this session, for feedback
        /// reports.
        /// </summary>
        public static List<string> CollectedErrorHashes { get; } = new List<string>();

        public static void SetStartupData(StartUpData startUpData)
        {
            StartUpData = startUpData;
        }

        /// <summary>
        /// The backend decides at sign-in whether errors and warnings are sent to it; until then
        /// none is.
        /// </summary>
        public static void EnableErrorCollection(bool enable)
        {
            errorCollectionEnabled = enable;
        }

        public static void SendErrorTracking(string customData)
        {
            if (!errorCollectionEnabled || PlatformServices == null)
                return;

            var data = new ErrorTrackingData();
            data.Initialize(PlatformServices.GetPlayerUniquePlatformID(), customData, BuildVersion ?? BuildVersion.CreateUnknownVersion());
            HadesNetworkCaller.SaveErrorTracking(data, null, hash =>
            {
                if (!string.IsNullOrEmpty(hash) && !CollectedErrorHashes.Contains(hash))
                    CollectedErrorHashes.Add(hash);
            });
        }

        private void Awake()
        {
            Log.Info(LogGroups.Engine, "AppManager.Awake()");
            DontDestroyOnLoad(gameObject);

            CommandLineArgs args = CommandLineArgs.GetRuntimeArgs();
            ReplayFilePath = args.GetArgValue("-replay");
            RunId = args.GetArgValue("-runId");
            GameIntent = args.GetArgValueEnum("-gameIntent", RunType.None);

            EnvironmentConfig = EnvironmentConfig.LoadFromFile();
            BuildVersion = BuildVersion.LoadBuildVersion(true);

            Log.SetErrorReporter(new BackendAssertReporter());
            Log.SetWarningCollector(new BackendWarningCollector());

            PlatformServices = new StandalonePlatformServices();
            PlatformServices.InitializePlatform();
            PlayerStatsManager = new PlayerStatsManager();

            DepInjector.AddClient(this);
        }

        private void Start()
        {
            if (crossScenePrefabList == null)
                return;
            foreach (CrossScenePrefabList.PrefabItem item in crossScenePrefabList.toList)
            {
                if (item.prefab != null && crossScenePrefabList.ShouldInstantiatePrefab(item))
                    DontDestroyOnLoad(Instantiate(item.prefab));
            }
        }

        private void Update()
        {
            PlatformServices?.UpdatePlatform();

            if (errorCollectionEnabled && warningFlushTimer.IsTimerExpired())
            {
                Log.FlushCollectedWarnings();
                warningFlushTimer.SetExpireDuration(WarningFlushIntervalSeconds);
            }
        }

        private void OnDestroy()
        {
            DepInjector.Remove(this);
        }

        public void NewProviderAvailable(IProvider newProvider)
        {
            if (DepInjector.MapProvider(newProvider, ref saveManager))
                PlayerStatsManager.Initialize(saveManager, PlatformServices);

            if (newProvider is GameStateManager gameStateManager)
                PlatformServices.SetGameStateManager(gameStateManager);

            if (newProvider is ScreenManager screenManager)
                PlatformServices.SetScreenManager(screenManager);
        }

        public void NewProviderFullyInstalled(IProvider newProvider)
        {
        }

        public void ProviderRemoved(IProvider removeProvider)
        {
            DepInjector.UnmapProvider(removeProvider, ref saveManager);
        }
    }
}
