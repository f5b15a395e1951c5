using System;
using System.IO;
using System.Linq;
using System.Threading;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using LansaLix.Networking;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class PlatformTests : IDisposable
    {
        /// <summary>
        /// The first scene's AppManager, awake, with the environment config and build number that
        /// a build ships.
        /// </summary>
        private static AppManager StartApp(string dataPath, string environmentConfigJson, string buildNumber = "1234,abcdef")
        {
            EngineHost.Reset(dataPath);
            Directory.CreateDirectory(Application.streamingAssetsPath);
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "EnvironmentConfig.json"), environmentConfigJson);
            EngineHost.RegisterAsset("build_number", new TextAsset(buildNumber));
            return new GameObject("AppManager").AddComponent<AppManager>();
        }

        private static string ConfigFor(string apiRoot, string environment = "Development") =>
            $"{{\"apiRoot\":\"{apiRoot}\",\"apiVersion\":\"v9\",\"environment\":\"{environment}\",\"environmentAuthenticationKey\":\"env-key\"}}";

        private static bool WaitFor(Func<bool> done) =>
            EngineHost.RunUntil(() => { Thread.Sleep(2); return done(); }, 3000);

        private static string TempDir() => Path.Combine(Path.GetTempPath(), "platform-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            AppManager.EnableErrorCollection(false);
            Analytics.EnableTracking(false, false);
            if (AppManager.PlatformServices is IProvider services)
                DepInjector.Remove(services);
        }

        [Fact]
        public void AppStartReadsItsConfigAndBuildAndKeepsThePlayerIdAcrossLaunches()
        {
            string dataPath = TempDir();
            StartApp(dataPath, ConfigFor("http://127.0.0.1:1", "Staging"), "1234, abcdef");

            Assert.Equal("http://127.0.0.1:1", AppManager.EnvironmentConfig.ApiRoot);
            Assert.Equal(EnvironmentConfig.NetworkEnvironment.Staging, AppManager.EnvironmentConfig.Environment);
            Assert.Equal("1234", AppManager.BuildNumber);
            Assert.Equal("abcdef", AppManager.BuildVersion.commitHash);
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();
            Assert.StartsWith("SSGuid-", playerId);
            // The id is kept in the environment's own save folder.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "staging-save", "standalone-uid.txt")));

            Dispose();
            StartApp(dataPath, ConfigFor("http://127.0.0.1:1", "Staging"));
            Assert.Equal(playerId, AppManager.PlatformServices.GetPlayerUniquePlatformID());
        }

        [Fact]
        public void CommandLineTakesQuotedValuesBareFlagsAndEnumsAsTheAppReadsThem()
        {
            var args = new CommandLineArgs("Game.exe -replay \"my runs/a b.rep\" -gameIntent daily -fast -runId r1 -runId r2");

            Assert.Equal("my runs/a b.rep", args.GetArgValue("-replay"));
            Assert.Equal(RunType.Daily, args.GetArgValueEnum("-gameIntent", RunType.None));
            Assert.True(args.GetArgValueBool("-fast"));
            Assert.Equal("r2", args.GetArgValue("-runId"));
            Assert.Null(args.GetArgValue("-missing"));
            Assert.Equal(RunType.None, new CommandLineArgs("-gameIntent nonsense").GetArgValueEnum("-gameIntent", RunType.None));
        }

        [Fact]
        public void LoggedErrorIsReportedToTheBackendOnceCollectionIsEnabled()
        {
            using var backend = new BackendListener();
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"hash-1\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));

            Log.Error(LogGroups.Engine, "before collection");
            AppManager.EnableErrorCollection(true);
            Log.Error(LogGroups.Engine, "reported error");

            Assert.True(WaitFor(() => AppManager.CollectedErrorHashes.Contains("hash-1")));
            BackendListener.Request report = Assert.Single(backend.To("/v9/errors"));
            Assert.Contains("reported error", report.Body);
            Assert.Contains(AppManager.PlatformServices.GetPlayerUniquePlatformID(), report.Body);
            Assert.Equal("1234", report.Headers["LansaLix-BuildNumber"]);
            Assert.Equal("env-key", report.Headers["LansaLix-Environment-AuthKey"]);
            // No store answers for the DLC here, so the backend hears that none is owned.
            Assert.Equal("", report.Headers["LansaLix-Installed-DLCs"]);
            Assert.DoesNotContain(backend.Requests, r => r.Body.Contains("before collection"));
        }
    

        [Fact]
        public void CollectedWarningsGoToTheBackendInOneBatchOnceCollectionIsEnabled()
        {
            using var backend = new BackendListener();
            StartApp(TempDir(), ConfigFor(backend.Url));
            EngineHost.RunFrame();
            Log.Warning(LogGroups.Engine, "low on memory");
            Log.Warning(LogGroups.Engine, "low on memory");
            EngineHost.RunFrames(3);
            Assert.Empty(backend.To("/v9/errors/warnings"));

            AppManager.EnableErrorCollection(true);

            Assert.True(WaitFor(() => backend.To("/v9/errors/warnings").Any()));
            BackendListener.Request batch = Assert.Single(backend.To("/v9/errors/warnings"));
            Assert.Contains("low on memory", batch.Body);
            Assert.Contains("\"count\":2", batch.Body);
        }

        [Fact]
        public void CallWithAnExpiredTokenFetchesANewTokenAndIsRetriedOnce()
        {
            using var backend = new BackendListener();
            backend.Reply("/v9/errors", 401, "{\"message\":\"Token expired\"}");
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"hash-retried\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            Assert.True(WaitFor(() => AppManager.CollectedErrorHashes.Contains("hash-retried")));
            string[] paths = backend.Requests.Select(r => r.Path).ToArray();
            int first = Array.IndexOf(paths, "/v9/errors");
            Assert.Equal(2, paths.Count(p => p == "/v9/errors"));
            Assert.Contains("/v9/access/authenticate", paths.Skip(first + 1).TakeWhile(p => p != "/v9/errors"));
        }

        [Fact]
        public void FailedReportMarksTheGameOfflineAndIsNotReportedAgain()
        {
            using var backend = new BackendListener();
            backend.Reply("/v9/errors", 503, "{\"message\":\"unavailable\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            Assert.True(WaitFor(() => HadesNetworkCaller.IsNetworkOffline()));
            EngineHost.RunFrames(30);
            Assert.Single(backend.To("/v9/errors"));
        }

        [Fact]
        public void ReplyListingPlayerMessagesMakesThemTheNewMessages()
        {
            using var backend = new BackendListener();
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"h\",\"PlayerMessages\":[{\"Message\":\"Thanks, fixed.\",\"IsNew\":true}]}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            Assert.True(WaitFor(NetworkCaller.HasNewPlayerMessage));
            Assert.Equal("Thanks, fixed.", Assert.Single(NetworkCaller.PlayerMessages).Message);
        }

        private static string[] AnalyticsLines()
        {
            Analytics.Shutdown();
            string file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "analytics"), "*.txt").Single();
            return File.ReadAllLines(file);
        }

        [Fact]
        public void TrackedEventsAreWrittenByTheFileProviderOnceTheBackendEnablesTracking()
        {
            EngineHost.Reset(TempDir());
            SaveManager.WasDevCheatUsed = false;
            Analytics.Init();
            Analytics.SetCommonProperties(new AnalyticsEvent.CommonProperties { buildNumber = "1234", producerId = "player-1" });

            Analytics.Track(new AnalyticsEvent.BootEvent());
            // The backend's configuration turns tracking on; its stream goes to the Firehose
            // stand-in, which nothing reaches, and the file still gets the events.
            AnalyticsHelper.Configure(new HadesNetworkCaller.AnalyticsConfiguration { isEnabled = true, streamName = "stream" });
            Analytics.Track(new AnalyticsEvent.BootEvent());
            Analytics.Flush().Wait();

            string line = Assert.Single(AnalyticsLines());
            Assert.Contains("\"commonTrackingEvent\":\"Boot\"", line);
            Assert.Contains("\"commonProducerId\":\"player-1\"", line);
        }

        [Theory]
        [InlineData(false, false, 2)]
        [InlineData(true, false, 1)]
        [InlineData(false, true, 0)]
        public void TrackingKeepsOnlyBootWhenBootOnlyAndNothingAfterADevCheat(bool trackBootOnly, bool devCheatUsed, int written)
        {
            EngineHost.Reset(TempDir());
            Analytics.Init();
            Analytics.SetCommonProperties(new AnalyticsEvent.CommonProperties { buildNumber = "1234", producerId = "player-1" });
            AnalyticsHelper.Configure(new HadesNetworkCaller.AnalyticsConfiguration { isEnabled = true, trackBootOnly = trackBootOnly });
            SaveManager.WasDevCheatUsed = devCheatUsed;
            try
            {
                Analytics.Track(new AnalyticsEvent.BootEvent());
                Analytics.Track(new AnalyticsEvent.RunStartEvent(default));
                Analytics.Flush().Wait();
            }
            finally
            {
                SaveManager.WasDevCheatUsed = false;
            }

            Assert.Equal(written, AnalyticsLines().Length);
        }
    }
}
