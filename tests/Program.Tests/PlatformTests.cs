/*
 * Drives the game's platform layer end to end: environment config and build number, command-line
 * parsing, error and warning reports, token refresh, run caching, console commands, achievements,
 * presence, DLC gating, feedback replies, analytics and run uploads. Each test gives the game a
 * fresh data folder pointed at a local backend, then starts either the bare AppManager (StartApp)
 * or the full boot scene (BootGame or RunWorld.Start). Backend replies arrive on another thread,
 * so WaitFor keeps running frames until their callbacks have landed. Results the server keeps are
 * read back from its .jsonl files through Kept. The constructor and Dispose reset the shared
 * static state around every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using LansaLix;
using LansaLix.Analytics;
using LansaLix.Logging;
using LansaLix.Networking;
using Start;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the constructor and
    /// Dispose bracket every test; the state they reset is static and shared by all tests in this
    /// class.
    /// </summary>
    public class PlatformTests : IDisposable
    {
        public PlatformTests()
        {
            // Clears the backend session a previous test may have left, before anything in this
            // test signs in.
            BackendSession.Reset();
        }

        /// <summary>
        /// The first scene's AppManager, awake, with the environment config and build number that
        /// a build ships.
        /// </summary>
        private static AppManager StartApp(string dataPath, string environmentConfigJson, string buildNumber = "1234,abcdef")
        {
            // The config must be written after this reset, because Application.streamingAssetsPath
            // is read from the host that was just reset to dataPath.
            EngineHost.Reset(dataPath);
            Directory.CreateDirectory(Application.streamingAssetsPath);
            // The file has to exist before the component is added: the first test asserts the
            // config values straight after StartApp returns, so AppManager reads them while it is
            // being created.
            File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "EnvironmentConfig.json"), environmentConfigJson);
            // The build string is split at the comma. "1234, abcdef" gives BuildNumber "1234" and
            // commitHash "abcdef", so any space after the comma is dropped.
            EngineHost.RegisterAsset("build_number", new TextAsset(buildNumber));
            // Kept in the static field so that Dispose can destroy this game object.
            app = new GameObject("AppManager").AddComponent<AppManager>();
            return app;
        }

        /// <summary>
        /// Only the AppManager started last is kept. Dispose destroys it and sets the field back to
        /// null, so a second StartApp in the same test first needs a Dispose.
        /// </summary>
        private static AppManager app;

        /// <summary>
        /// The game from its start (the boot scene), with its backend at apiRoot, once the first
        /// screen is up.
        /// </summary>
        private static void BootGame(string apiRoot = "http://127.0.0.1:1", string dataPath = null)
        {
            // Boot.Start is given the whole data folder; the config it reads sits at
            // data/StreamingAssets inside that folder.
            Boot.Start(DataFolder(apiRoot, dataPath));
            // The boot counts as finished when IntroStart is the top full screen; if it is not up
            // within WaitFor's frame limit, the test fails here.
            Assert.True(WaitFor(() => Boot.Get<ScreenManager>().GetTopFullScreen() == ScreenName.IntroStart));
        }

        /// <summary>The game's data folder (a new one unless given), with the config that points it at its backend at apiRoot.</summary>
        private static string DataFolder(string apiRoot, string dataPath = null)
        {
            // Passing an existing folder lets a second boot reuse the first boot's saves; the
            // console-history and feedback tests rely on this to simulate a relaunch.
            dataPath ??= TempDir();
            Directory.CreateDirectory(Path.Combine(dataPath, "data", "StreamingAssets"));
            File.WriteAllText(Path.Combine(dataPath, "data", "StreamingAssets", "EnvironmentConfig.json"), ConfigFor(apiRoot));
            return dataPath;
        }

        /// <summary>What the server stand-in keeps of a kind (runs, feedback ...), once it has kept what the test waits for.</summary>
        private static JsonObject[] Kept(Backend.BackendServer server, string kind, string waitFor = "")
        {
            // One file per kind: "runs" is read from runs.jsonl and "feedback" from feedback.jsonl
            // in the server's folder.
            string file = Path.Combine(server.Folder, kind + ".jsonl");
            // Tests wait for a value such as the player id or a daily id, not just for the file,
            // so that the line they need has been appended before the file is parsed.
            Assert.True(WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains(waitFor)));
            // Each line is parsed as one JSON object. Every object in the file is returned in file
            // order, not only the matching one, so callers use Assert.Single to require that
            // exactly one was kept.
            return File.ReadAllLines(file).Select(line => JsonNode.Parse(line).AsObject()).ToArray();
        }

        /// <summary>What a store's platform services would be handed achievements and presence as.</summary>
        private sealed class PlatformReceiver : IProvider, IAchievementReceiver, IRichPresenceReceiver
        {
            public readonly List<string> achievements = new List<string>();
            public readonly List<RichPresenceManager.RichPresenceData> presence = new List<RichPresenceManager.RichPresenceData>();

            /// <summary>
            /// Only the key's sKey string is kept, so tests compare against plain strings such as
            /// "ACH_TRUE_FINAL_BOSS_UNLOCK".
            /// </summary>
            public void FireAchievement(AchievementManager.AchievementPlatformKey achievementKey) => achievements.Add(achievementKey.sKey);

            /// <summary>
            /// Every update is appended, so the newest state is the last entry.
            /// </summary>
            public void UpdatePresence(RichPresenceManager.RichPresenceData data) => presence.Add(data);
        }

        /// <summary>
        /// Builds the config JSON by string interpolation, with doubled braces giving literal
        /// braces. apiRoot is inserted unescaped, so it must contain no quote or backslash. The
        /// "v9" apiVersion is why the tests expect request paths under /v9/.
        /// </summary>
        private static string ConfigFor(string apiRoot, string environment = "Development") =>
            $"{{\"apiRoot\":\"{apiRoot}\",\"apiVersion\":\"v9\",\"environment\":\"{environment}\",\"environmentAuthenticationKey\":\"env-key\"}}";

        /// <summary>Frames, as the start runs them, until done; the backend answers on its own thread.</summary>
        private static bool WaitFor(Func<bool> done)
        {
            // Each pass checks first and only then runs a frame, so a condition that is already
            // true costs no frame. The limit is 3000 passes, each sleeping at least 1 ms.
            for (int frame = 0; frame < 3000; frame++)
            {
                if (done())
                    return true;
                // Running a frame lets the game pick up replies from the backend thread and run
                // their callbacks; the short sleep gives that thread time to answer.
                Boot.Frame();
                Thread.Sleep(1);
            }
            // One last check after the final frame, so a condition met on that frame still counts
            // as a pass.
            return done();
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every call yields a new path. The
        /// folder is not created here; DataFolder, or the engine reset, works with the path.
        /// </summary>
        private static string TempDir() => Path.Combine(Path.GetTempPath(), "platform-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Also called directly by the first test to end its first launch before starting the
        /// second on the same folder.
        /// </summary>
        public void Dispose()
        {
            if (app != null)
                UnityEngine.Object.DestroyImmediate(app.gameObject);
            app = null;
            // Unloads any run world a test started, so later tests boot from nothing.
            RunWorld.Unload();
            // Error collection is switched off again; the error-report test depends on errors
            // logged before it is enabled not being sent.
            AppManager.EnableErrorCollection(false);
            // Analytics is off again, as the game leaves it when the player has none.
            Analytics.EnableTracking(false, false);
            // Leaves analytics with no provider, so the file output of one test cannot carry over
            // into the next test's analytics folder.
            Analytics.InitNone();
            // Console commands set this flag, and a set flag stops tracking, so it is cleared for
            // the tests that follow.
            SaveManager.WasDevCheatUsed = false;
            // The services are removed from the injector only when they are a provider, so the
            // next start can register its own.
            if (AppManager.PlatformServices is IProvider services)
                DepInjector.Remove(services);
        }

        [Fact]
        public void AppStartReadsItsConfigAndBuildAndKeepsThePlayerIdAcrossLaunches()
        {
            string dataPath = TempDir();
            // "1234, abcdef" has a space after the comma, which shows that BuildNumber and the
            // commit hash are trimmed apart.
            StartApp(dataPath, ConfigFor("http://127.0.0.1:1", "Staging"), "1234, abcdef");

            Assert.Equal("http://127.0.0.1:1", AppManager.EnvironmentConfig.ApiRoot);
            Assert.Equal(EnvironmentConfig.NetworkEnvironment.Staging, AppManager.EnvironmentConfig.Environment);
            Assert.Equal("1234", AppManager.BuildNumber);
            Assert.Equal("abcdef", AppManager.BuildVersion.commitHash);
            // The standalone id has the "SSGuid-" prefix, and it is written to the save folder of
            // the Staging environment.
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();
            Assert.StartsWith("SSGuid-", playerId);
            // The id is kept in the environment's own save folder.
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "staging-save", "standalone-uid.txt")));

            // Tears down the first launch exactly as the end of a test would. The second start, on
            // the same folder, can then only match the id by reading it back from the file, not
            // from memory.
            Dispose();
            StartApp(dataPath, ConfigFor("http://127.0.0.1:1", "Staging"));
            Assert.Equal(playerId, AppManager.PlatformServices.GetPlayerUniquePlatformID());
        }

        [Fact]
        public void CommandLineTakesQuotedValuesBareFlagsAndEnumsAsTheAppReadsThem()
        {
            // The first token is the executable. The quoted value keeps its space and slash, -fast
            // has no value, and -runId appears twice.
            var args = new CommandLineArgs("Game.exe -replay \"my runs/a b.rep\" -gameIntent daily -fast -runId r1 -runId r2");

            Assert.Equal("my runs/a b.rep", args.GetArgValue("-replay"));
            // "daily" in lower case still maps to RunType.Daily.
            Assert.Equal(RunType.Daily, args.GetArgValueEnum("-gameIntent", RunType.None));
            Assert.True(args.GetArgValueBool("-fast"));
            // When a flag is repeated, the later value wins: r2 rather than r1.
            Assert.Equal("r2", args.GetArgValue("-runId"));
            Assert.Null(args.GetArgValue("-missing"));
            // A value that names no enum member falls back to the default passed in, here
            // RunType.None.
            Assert.Equal(RunType.None, new CommandLineArgs("-gameIntent nonsense").GetArgValueEnum("-gameIntent", RunType.None));
        }

        [Fact]
        public void LoggedErrorIsReportedToTheBackendOnceCollectionIsEnabled()
        {
            using var backend = new BackendListener();
            // Queues the reply this path gets; the hash in it is what the game records once the
            // report is accepted.
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"hash-1\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));

            // Logged while collection is still off; the last assertion checks that no request body
            // ever carries it.
            Log.Error(LogGroups.Engine, "before collection");
            AppManager.EnableErrorCollection(true);
            Log.Error(LogGroups.Engine, "reported error");

            // The report is sent asynchronously. It counts as done once the hash from the reply
            // appears in CollectedErrorHashes.
            Assert.True(WaitFor(() => AppManager.CollectedErrorHashes.Contains("hash-1")));
            BackendListener.Request report = Assert.Single(backend.To("/v9/errors"));
            Assert.Contains("reported error", report.Body);
            Assert.Contains(AppManager.PlatformServices.GetPlayerUniquePlatformID(), report.Body);
            // "1234" comes from StartApp's default build string "1234,abcdef", and the auth key is
            // the one ConfigFor writes into the config.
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
            // One frame runs before anything is logged, so the two warnings arrive at an app that
            // is already running.
            EngineHost.RunFrame();
            // The same message is logged twice; the batch later reports it once, with a count of
            // 2.
            Log.Warning(LogGroups.Engine, "low on memory");
            Log.Warning(LogGroups.Engine, "low on memory");
            // Three frames pass with collection still off; no warnings request may go out during
            // them.
            EngineHost.RunFrames(3);
            Assert.Empty(backend.To("/v9/errors/warnings"));

            AppManager.EnableErrorCollection(true);

            // Enabling collection is what sends the held warnings, as a single request.
            Assert.True(WaitFor(() => backend.To("/v9/errors/warnings").Any()));
            BackendListener.Request batch = Assert.Single(backend.To("/v9/errors/warnings"));
            Assert.Contains("low on memory", batch.Body);
            Assert.Contains("\"count\":2", batch.Body);
        }

        [Fact]
        public void CallWithAnExpiredTokenFetchesANewTokenAndIsRetriedOnce()
        {
            using var backend = new BackendListener();
            // Replies to one path are handed out in queue order: the first call gets 401, the
            // retry gets 200 with the hash.
            backend.Reply("/v9/errors", 401, "{\"message\":\"Token expired\"}");
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"hash-retried\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            Assert.True(WaitFor(() => AppManager.CollectedErrorHashes.Contains("hash-retried")));
            // For example, the paths "/v9/errors", "/v9/access/authenticate", "/v9/errors" pass:
            // two error calls, and an authenticate call between them, because TakeWhile stops at
            // the second error call.
            string[] paths = backend.Requests.Select(r => r.Path).ToArray();
            int first = Array.IndexOf(paths, "/v9/errors");
            Assert.Equal(2, paths.Count(p => p == "/v9/errors"));
            Assert.Contains("/v9/access/authenticate", paths.Skip(first + 1).TakeWhile(p => p != "/v9/errors"));
        }

        [Fact]
        public void ATokenForcedAgainByACallerThatTheFetchAnswersIsFetchedAfresh()
        {
            using var backend = new BackendListener();
            // The two authenticate replies are handed out in order, "first" and then "second".
            backend.Reply("/v9/access/authenticate", 200, "{\"token\":\"first\"}");
            backend.Reply("/v9/access/authenticate", 200, "{\"token\":\"second\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            // Stays null until the nested fetch's callback runs.
            string again = null;

            // Two forced fetches are made back to back; the second one's callback forces a third.
            // Expecting "second", the next queued reply, shows that the call made from inside the
            // callback goes out as a new fetch instead of getting the token that just answered.
            TitanAuthorization.ForceRefetchAuthorizationToken(false, _ => { }, null);
            TitanAuthorization.ForceRefetchAuthorizationToken(false, _ => TitanAuthorization.ForceRefetchAuthorizationToken(false, token => again = token, null), null);

            Assert.True(WaitFor(() => again != null));
            Assert.Equal("second", again);
        }

        /// <summary>
        /// With caching on (false, 1), the second fetch is served from the cache and the server
        /// sees one request; with caching off (true, 2), both fetches reach it.
        /// </summary>
        [Theory]
        [InlineData(false, 1)]
        [InlineData(true, 2)]
        public void FetchedRunIsServedFromTheCacheUnlessCachingIsOff(bool disableCaching, int requests)
        {
            using var backend = new BackendListener();
            StartApp(TempDir(), ConfigFor(backend.Url));
            string runId = Guid.NewGuid().ToString("N");
            string path = "/v9/gameruns/" + runId;
            // The same reply is queued twice, so the uncached case has an answer for each of its
            // calls.
            backend.Reply(path, 200, $"{{\"id\":\"{runId}\"}}");
            backend.Reply(path, 200, $"{{\"id\":\"{runId}\"}}");
            var fetched = new List<RunAggregateData>();

            // The second fetch starts only after the first result has arrived, so in the cached
            // case the cache is already filled.
            HadesNetworkCaller.GetGameRun(runId, fetched.Add, null, disableCaching);
            Assert.True(WaitFor(() => fetched.Count == 1));
            HadesNetworkCaller.GetGameRun(runId, fetched.Add, null, disableCaching);
            Assert.True(WaitFor(() => fetched.Count == 2));

            Assert.All(fetched, run => Assert.Equal(runId, run.GetID()));
            // Counts how many requests actually reached the path, which tells a cache hit apart
            // from a second call.
            Assert.Equal(requests, backend.To(path).Count());
        }

        [Fact]
        public void FailedReportMarksTheGameOfflineAndIsNotReportedAgain()
        {
            using var backend = new BackendListener();
            // A 503 answer, unlike the 401 in the token test, fails the report and puts the game
            // into offline mode.
            backend.Reply("/v9/errors", 503, "{\"message\":\"unavailable\"}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            Assert.True(WaitFor(() => HadesNetworkCaller.IsNetworkOffline()));
            // Thirty more frames run while offline; the single recorded request shows that the
            // failed report is not sent again.
            EngineHost.RunFrames(30);
            Assert.Single(backend.To("/v9/errors"));
        }

        [Fact]
        public void ReplyListingPlayerMessagesMakesThemTheNewMessages()
        {
            using var backend = new BackendListener();
            // The reply carries a PlayerMessages list with one entry marked IsNew, alongside the
            // usual hash.
            backend.Reply("/v9/errors", 200, "{\"hashText\":\"h\",\"PlayerMessages\":[{\"Message\":\"Thanks, fixed.\",\"IsNew\":true}]}");
            StartApp(TempDir(), ConfigFor(backend.Url));
            AppManager.EnableErrorCollection(true);

            AppManager.SendErrorTracking("report");

            // The method group is passed as the condition, so it is checked again on every frame
            // until the message arrives.
            Assert.True(WaitFor(NetworkCaller.HasNewPlayerMessage));
            Assert.Equal("Thanks, fixed.", Assert.Single(NetworkCaller.PlayerMessages).Message);
        }

        [Fact]
        public void ConsoleCommandRunsOnceTheGameIsUpAndMarksADevCheat()
        {
            BootGame();
            // The frame rate is set to a known value, and the flag is cleared, so both assertions
            // can only pass through the command.
            Application.targetFrameRate = 60;
            SaveManager.WasDevCheatUsed = false;

            CheatManager.SubmitCommand("targetframerate 500");

            // Asking for 500 leaves 240, so the command caps the frame rate at 240 rather than
            // taking any value it is given.
            Assert.Equal(240, Application.targetFrameRate);
            Assert.True(SaveManager.WasDevCheatUsed);
        }

        [Fact]
        public void ConsoleHistoryIsKeptAcrossLaunches()
        {
            string dataPath = TempDir();
            BootGame(dataPath: dataPath);
            CheatManager.SubmitCommand("targetframerate 30");
            // Ends the first launch; the second boot on the same folder must get the command back
            // from disk.
            Boot.Unload();

            BootGame(dataPath: dataPath);
            Assert.Contains("targetframerate 30", SickDev.CommandSystem.DevConsole.singleton.history.GetMostRecentCommands(10));
            CheatManager.SubmitCommand("targetframerate 40");

            // The history file holds one command per line, oldest first: the command from the
            // earlier launch, then the new one.
            Assert.Equal(new[] { "targetframerate 30", "targetframerate 40" },
                File.ReadAllLines(Path.Combine(Application.persistentDataPath, "DebugConsoleHistory.txt")));
        }

        [Fact]
        public void AutorunScriptRunsItsCommandsWhenTheGameHasLoaded()
        {
            string dataPath = TempDir();
            // Scripts are looked up under persistent/editor-save/run-scripts in the data folder,
            // and _autorun.txt is the one run automatically.
            string scripts = Path.Combine(dataPath, "persistent", "editor-save", "run-scripts");
            Directory.CreateDirectory(scripts);
            // The script has a "#" line and then one command; only the command's effect is
            // checked.
            File.WriteAllLines(Path.Combine(scripts, "_autorun.txt"), new[] { "# frame rate for this machine", "targetframerate 45" });
            // Set first, so that reaching 45 can only come from the script.
            Application.targetFrameRate = 60;

            BootGame(dataPath: dataPath);

            // Waited for over frames, because the script runs only once the game has loaded, after
            // BootGame has returned.
            Assert.True(WaitFor(() => Application.targetFrameRate == 45));
        }

        [Fact]
        public void UnlockedFeatureGrantsItsAchievementToThePlatformReceiver()
        {
            BootGame();
            var receiver = new PlatformReceiver();
            // Registered after boot, so only what the command triggers is recorded.
            DepInjector.AddProvider(receiver);
            try
            {
                CheatManager.SubmitCommand("UnlockFeature TrueFinalBoss");

                // Exactly one key, so unlocking the feature fires no other achievement.
                Assert.Equal(new[] { "ACH_TRUE_FINAL_BOSS_UNLOCK" }, receiver.achievements);
            }
            finally
            {
                DepInjector.Remove(receiver);
            }
        }

        [Fact]
        public void RichPresenceTellsThePlatformReceiverThePlayerIsInNoRunAtTheMenu()
        {
            BootGame();
            var receiver = new PlatformReceiver();
            DepInjector.AddProvider(receiver);
            // The presence manager as its scene sets it: a line for each state.
            var go = new GameObject("RichPresenceManager");
            // The object is inactive, so the component's Unity start-up is held back until the
            // private fields below have been set.
            go.SetActive(false);
            var richPresenceManager = go.AddComponent<RichPresenceManager>();
            var states = new List<RichPresenceManager.StateData>();
            // One StateData per enum value. Each state's description key is its own name, and
            // every details key is "at {0}".
            foreach (RichPresenceManager.RichPresenceState state in Enum.GetValues(typeof(RichPresenceManager.RichPresenceState)))
            {
                var stateData = new RichPresenceManager.StateData();
                Boot.SetField(stateData, "state", state);
                Boot.SetField(stateData, "stateDescriptionKey", state.ToString());
                Boot.SetField(stateData, "detailsDescriptionKey", "at {0}");
                states.Add(stateData);
            }
            Boot.SetField(richPresenceManager, "_stateData", states);
            // With "{0}, {1}", the one-line text joins the state text and the details text. For
            // NoRun that is "NoRun" and "at 0", giving "NoRun, at 0".
            Boot.SetField(richPresenceManager, "oneLineDescriptionKey", "{0}, {1}");
            try
            {
                // Activating the object starts the manager; one frame lets it send its first
                // presence update.
                go.SetActive(true);
                Boot.Frame();

                RichPresenceManager.RichPresenceData presence = receiver.presence.Last();
                Assert.Equal(RichPresenceManager.RichPresenceState.NoRun, presence.state);
                Assert.Equal("NoRun, at 0", presence.oneLineDescription);
            }
            finally
            {
                DepInjector.Remove(receiver);
                UnityEngine.Object.DestroyImmediate(go);
            }
        }

        [Fact]
        public void DlcContentStaysRefusedWithoutOwnershipEvenWhenEnabled()
        {
            BootGame();
            SaveManager saveManager = Boot.Get<SaveManager>();
            var dlcClass = ScriptableObject.CreateInstance<ClassData>();
            // The class requires the Railforged DLC, which no store in this test reports as owned.
            Boot.SetField(dlcClass, "requiredDlc", DLC.Railforged);
            // The balance data's private list is changed in place, so the save manager sees the
            // added class.
            var classDatas = (List<ClassData>)Boot.GetField(saveManager.GetBalanceData(), "classDatas");
            // The start's clans, and one of the add-on.
            var baseClasses = classDatas.ToArray();
            classDatas.Add(dlcClass);

            // The cheat switches the DLC on in the metagame save, which the next assertion
            // confirms.
            CheatManager.SubmitCommand("DLC Railforged");

            Assert.True(saveManager.GetMetagameSave().IsDlcEnabled(DLC.Railforged));
            // Both the run-start list and the installed list exclude the class, even though the
            // DLC is enabled.
            Assert.Equal(baseClasses, saveManager.GetClassDatasWithDlcAvailableWhenStartingRun());
            Assert.Equal(baseClasses, saveManager.GetClassDatasWithDlcInstalled());
        }

        [Fact]
        public void FeedbackFromTheConsoleIsKeptByTheServerAndItsReplyIsTheNewMessageAtTheNextStart()
        {
            // The server keeps what it receives as .jsonl files in its folder and answers with
            // replies read from replies.json.
            using var server = BackendListener.StandIn();
            string dataPath = TempDir();
            BootGame(server.Url, dataPath);
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();

            CheatManager.SubmitCommand("Feedback");

            // Waiting for the player id picks out the line this player's feedback wrote.
            JsonObject feedback = Assert.Single(Kept(server, "feedback", playerId));
            Assert.Equal("Feedback sent from cheat menu", (string)feedback["text"]);
            Assert.Contains("screenshot", feedback["attachments"].AsArray().Select(name => (string)name));
            Assert.Contains("logFile", feedback["attachments"].AsArray().Select(name => (string)name));
            // No reply exists yet, so there is no new player message before the relaunch.
            Assert.False(NetworkCaller.HasNewPlayerMessage());
            // The team answers it; the player's next start hears the reply.
            File.WriteAllText(Path.Combine(server.Folder, "replies.json"),
                $"[{{\"PlatformUserId\":\"{playerId}\",\"ThreadReference\":\"{feedback["threadReference"]}\",\"Message\":\"Fixed, thanks.\"}}]");
            // The relaunch unloads the boot and resets the session as the constructor does, then
            // boots on the same folder, so the player id is unchanged and the new session's
            // sign-in fetches the reply.
            Boot.Unload();
            BackendSession.Reset();
            BootGame(server.Url, dataPath);

            // The reply is matched to this player through PlatformUserId and to the feedback
            // through ThreadReference.
            Assert.True(WaitFor(NetworkCaller.HasNewPlayerMessage));
            Assets.Scripts.Networking.PlayerMessage reply = Assert.Single(NetworkCaller.PlayerMessages);
            Assert.Equal("Fixed, thanks.", reply.Message);
            // The reply brings back the text of the feedback it answers.
            Assert.Equal("Feedback sent from cheat menu", reply.OriginalFeedbackMessage);
        }

        [Fact]
        public void FeedbackTypedAtTheMenuIsKeptByTheServerAndItsReplyShowsOnTheMenuAtTheNextStart()
        {
            using var server = BackendListener.StandIn();
            string dataPath = TempDir();
            BootGame(server.Url, dataPath);
            // The list fills as exceptions are logged during this boot; it is checked at the end
            // of the test.
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            // Sets up the save as a returning player's before any input is sent.
            ScreenWorld.ReturningPlayer();

            // From the title to the menu; F8 opens the feedback window, the text is typed into it and sent with Ctrl+Enter.
            ScreenWorld.Typed("key Space\nwait 120\nclick FirstTimeSettings/FirstTimeSettingsScreen/confirmButton\nwait 300\n"
                + "key F8\nwait 30\ntype The train stalls at the second ring.\nkey LeftControl+Return\nwait 30\n");
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();
            // The wait picks out the feedback line by a phrase of the typed text.
            JsonObject feedback = Assert.Single(Kept(server, "feedback", "second ring"));
            Assert.Equal(("The train stalls at the second ring.", playerId), ((string)feedback["text"], (string)feedback["platformUserId"]));
            // The team answers it; at the next start the menu shows the reply over it.
            File.WriteAllText(Path.Combine(server.Folder, "replies.json"),
                $"[{{\"PlatformUserId\":\"{playerId}\",\"ThreadReference\":\"{feedback["threadReference"]}\",\"Message\":\"Fixed, thanks.\"}}]");
            Boot.Unload();
            BackendSession.Reset();
            BootGame(server.Url, dataPath);
            // A second list for the relaunched boot; both lists are joined before the final check.
            List<string> laterExceptions = ScreenWorld.LoggedExceptions();
            // Space gets past the title screen; the menu and the reply window then have to appear
            // on their own.
            ScreenWorld.Typed("key Space\n");

            ScreenManager screens = Boot.Get<ScreenManager>();
            string[] texts = null;
            // The condition needs the reply screen to exist, the main menu to be active and the
            // reply text among its labels. texts is assigned inside the condition, so it holds the
            // labels from the last check for the next assertion.
            Assert.True(WaitFor(() => screens.GetScreen(ScreenName.FeedbackReply) is Component reply && screens.GetScreenActive(ScreenName.MainMenu)
                && (texts = reply.GetComponentsInChildren<FeedbackReplyItem>().SelectMany(item => item.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true)).Select(label => label.text).ToArray()).Contains("Fixed, thanks.")));
            Assert.Contains("The train stalls at the second ring.", texts);
            exceptions.AddRange(laterExceptions);
            // Joining the messages makes the failure show every exception from both boots.
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        private static string[] AnalyticsLines()
        {
            // Shut down first, so that the file provider has finished writing. Single then
            // requires exactly one .txt file in the analytics folder.
            Analytics.Shutdown();
            string file = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "analytics"), "*.txt").Single();
            return File.ReadAllLines(file);
        }

        [Fact]
        public void TrackedEventsAreWrittenByTheFileProviderOnceTheBackendEnablesTracking()
        {
            EngineHost.Reset(TempDir());
            // Cleared because a set flag stops every event from being written.
            SaveManager.WasDevCheatUsed = false;
            Analytics.Init();
            Analytics.SetCommonProperties(new AnalyticsEvent.CommonProperties { buildNumber = "1234", producerId = "player-1" });

            // Tracked before the backend's configuration turns tracking on, so this event is not
            // written.
            Analytics.Track(new AnalyticsEvent.BootEvent());
            // The backend's configuration turns tracking on; its stream goes to the Firehose
            // stand-in, and the file gets the events as well.
            AnalyticsHelper.Configure(new HadesNetworkCaller.AnalyticsConfiguration { isEnabled = true, streamName = "stream" });
            Analytics.Track(new AnalyticsEvent.BootEvent());
            Analytics.Flush().Wait();

            // One line, not two: only the event tracked after Configure reaches the file.
            string line = Assert.Single(AnalyticsLines());
            Assert.Contains("\"commonTrackingEvent\":\"Boot\"", line);
            Assert.Contains("\"commonProducerId\":\"player-1\"", line);
        }

        /// <summary>
        /// Neither option set writes both events (2); boot-only keeps just BootEvent (1); a dev
        /// cheat drops everything (0).
        /// </summary>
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
            // Set after Configure and before tracking, so the flag is checked when an event is
            // tracked.
            SaveManager.WasDevCheatUsed = devCheatUsed;

            Analytics.Track(new AnalyticsEvent.BootEvent());
            // A second event that is not a boot event, so boot-only has something to drop.
            Analytics.Track(new AnalyticsEvent.RunStartEvent(default));
            Analytics.Flush().Wait();

            Assert.Equal(written, AnalyticsLines().Length);
        }

        [Fact]
        public void AFinishedRunIsUploadedToTheServerWhichGivesBackItsSummaryAndThePlayersStats()
        {
            using var server = BackendListener.StandIn();
            RunWorld.Start(dataPath: DataFolder(server.Url));
            RunWorld.StartRun();
            RunWorld.WinRun();
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.GameOver));
            // The score is read from the save before the upload is checked, so the server copy can
            // be compared against it.
            int score = RunWorld.Save.GetScore();
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();

            // Waiting for the player id picks out the uploaded run; its score must match the local
            // save's score.
            JsonObject run = Assert.Single(Kept(server, "runs", playerId));
            Assert.Equal(score, (int)run["score"]);
            var summaries = new List<RunAggregateData>();
            // The summary is fetched by the id the server gave the run, which links the uploaded
            // record to what the server serves back.
            HadesNetworkCaller.GetGameRunSummary((string)run["id"], summaries.Add, null);
            Assert.True(WaitFor(() => summaries.Count == 1));
            Assert.Equal(score, summaries[0].GetScore());
            Assert.True(summaries[0].GetVictory());
            // The only player with stats is this one, so the friends list holds exactly one entry,
            // the player's own.
            AppManager.PlayerStatsManager.RefreshFriendStats();
            Assert.True(WaitFor(() => AppManager.PlayerStatsManager.AllStatsDownloaded));
            Assert.Equal(playerId, Assert.Single(AppManager.PlayerStatsManager.GetFriendsPlayerStats()).PlayerId);
        }

        /// <summary>
        /// The player abandons a run from the map's pause menu and opens the run history from the
        /// main menu: the history waits for the run's upload, which the server keeps, and lists it.
        /// </summary>
        [Fact]
        public void ARunAbandonedFromTheMapIsUploadedAndTheRunHistoryOpenedFromTheMenuListsIt()
        {
            using var server = BackendListener.StandIn();
            RunWorld.Start(dataPath: DataFolder(server.Url));
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.ReturningPlayer();
            RunWorld.StartRun();

            // After the run opening is confirmed, the run is abandoned through the pause menu, and
            // the run history is then opened from the settings dialog. The final look prints the
            // screens and the paths of the elements on them.
            string[] printed = ScreenWorld.Typed(@"wait 300
click RunOpening/RunOpeningScreen/confirmButton
wait 120
" + ScreenWorld.AbandonFromThePauseMenu + @"click MainMenu/MainMenuScreen/settingsButton/button
wait 60
click Settings/SettingsScreen/pauseDialog/runHistoryButton
wait 300
look
");

            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();
            JsonObject run = Assert.Single(Kept(server, "runs", playerId));
            Assert.False((bool)run["victory"]);
            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            // Lines under "[look]" list the open screens, then the element paths indented below
            // them.
            Assert.Contains("[look] screens: RunHistory", printed);
            Assert.Contains("[look]   RunHistory/RunHistoryScreen/runHistoryUI/rowsRoot/RunHistoryEntryUI/infoButton", printed);
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// The main menu's start-run options, with typed lines: the daily challenge opens the
        /// details of the server's daily, whose run starts there and, abandoned, is ranked on its
        /// leaderboard; the custom challenges list its featured ones, the first of which opens its
        /// details and starts its run.
        /// </summary>
        [Fact]
        public void TheMenusChallengeOptionsShowTheServersDailyAndListItsFeaturedChallenges()
        {
            using var server = BackendListener.StandIn();
            RunWorld.Start(dataPath: DataFolder(server.Url));
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            // Starts from the main menu, so every typed path begins with its start-run button.
            ScreenWorld.ToMainMenu();

            // Play on the daily option brings up a dialog; its button1 is clicked to go on to the
            // challenge details.
            string[] daily = ScreenWorld.Typed(@"click MainMenu/MainMenuScreen/startRunButton/button
wait 120
click MainMenu/MainMenuScreen/startRunOptionsDialog/dailyChallengeOption/playButton
wait 200
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 300
look
");
            Assert.Contains("[look] screens: ChallengeDetails", daily);
            // The leaderboard just shown is the game's own cache for a minute (its cache policy).
            DateTime leaderboardCached = DateTime.UtcNow;
            var details = RunWorld.Screen<ChallengeDetailsScreen>(ScreenName.ChallengeDetails);
            // The id is generated locally; it must equal the id of the challenge the details
            // screen was given by the server.
            string dailyId = ChallengeData.GenerateLatestDailyChallengeId();
            Assert.Equal(dailyId, ((ChallengeData)Boot.GetField(details, "challengeData")).GetID());

            // The daily's run starts from its details, is abandoned from the pause menu and comes
            // back to the details; once the cache is old, the daily opened again from the menu
            // ranks the run.
            string[] played = ScreenWorld.Typed(@"click ChallengeDetails/ChallengeDetailsScreen/submitButton/newRunButton
wait 600
click RunOpening/RunOpeningScreen/confirmButton
wait 120
" + ScreenWorld.AbandonFromThePauseMenu);
            // The abandoned daily run is kept under the daily's id, with runType "Daily".
            JsonObject run = Assert.Single(Kept(server, "runs", dailyId));
            Assert.Equal("Daily", (string)run["runType"]);
            // Frames keep running, with no frame limit, until 61 seconds have passed since the
            // leaderboard was shown, which is past the one-minute cache, so reopening the daily
            // fetches a fresh leaderboard.
            ScreenWorld.Until(() => DateTime.UtcNow > leaderboardCached.AddSeconds(61), int.MaxValue);
            // Backspace backs out of the details; the daily is then opened again through the same
            // menu path.
            played = played.Concat(ScreenWorld.Typed(@"key Backspace
wait 300
click MainMenu/MainMenuScreen/startRunButton/button
wait 120
click MainMenu/MainMenuScreen/startRunOptionsDialog/dailyChallengeOption/playButton
wait 300
look
")).ToArray();
            Assert.DoesNotContain(played, line => line.StartsWith("[input]"));
            Assert.Contains("[look]   ChallengeDetails/ChallengeDetailsScreen/leaderboard/rowsRoot/LeaderboardRow/leaderboardRunSummaryButton/infoButton", played);
            LeaderboardRow row = Assert.Single(RunWorld.Screen<ChallengeDetailsScreen>(ScreenName.ChallengeDetails).GetComponentsInChildren<LeaderboardRow>());
            // The single row is the player's own run, ranked 1, with the score the server kept.
            Assert.Equal((AppManager.PlatformServices.GetPlayerUniquePlatformID(), 1, (int)run["score"]), (row.GetEntryData().GetPlayerId(), row.GetEntryData().GetRank(), row.GetEntryData().GetScore()));
            Assert.Contains(((int)run["score"]).ToString(), row.GetComponentsInChildren<TMPro.TMP_Text>().Select(label => label.text));

            // The custom challenges option opens the overview, whose featured section lists the
            // server's challenges.
            string[] custom = ScreenWorld.Typed(@"key Backspace
wait 300
click MainMenu/MainMenuScreen/startRunButton/button
wait 120
click MainMenu/MainMenuScreen/startRunOptionsDialog/customChallengeOption/playButton
wait 300
look
");
            Assert.DoesNotContain(custom, line => line.StartsWith("[input]"));
            Assert.Contains("[look]   ChallengeOverview/ChallengeOverviewScreen/featuredChallengesSection/layout/ChallengeEntryUI/button", custom);
            var entry = Assert.Single(RunWorld.Screen<ChallengeOverviewScreen>(ScreenName.ChallengeOverview).GetComponentsInChildren<ChallengeEntryUI>());
            // "TRAIN1" is the share code of the featured challenge the server lists.
            Assert.Equal("TRAIN1", entry.ChallengeData.GetInitiatorData().ShareCode);
            ScreenWorld.Typed(@"click ChallengeOverview/ChallengeOverviewScreen/featuredChallengesSection/layout/ChallengeEntryUI/button
wait 300
click ChallengeDetails/ChallengeDetailsScreen/submitButton/newRunButton
wait 600
");
            // Starting the featured challenge makes a Share run whose challenge id is its code,
            // and stops on the run opening screen.
            Assert.Equal((RunType.Share, "TRAIN1"), (RunWorld.Save.GetRunType(), RunWorld.Save.GetChallengeOrShareId()));
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.RunOpening));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void TheServersDailyChallengeIsPlayedAndItsRunRankedOnItsLeaderboard()
        {
            using var server = BackendListener.StandIn();
            RunWorld.Start(dataPath: DataFolder(server.Url));
            ChallengeData daily = null;
            // The daily is fetched directly rather than through the menu; its id must match the
            // one generated locally.
            HadesNetworkCaller.GetDailyChallenge(challenge => daily = challenge);
            Assert.True(WaitFor(() => daily != null));
            Assert.Equal(ChallengeData.GenerateLatestDailyChallengeId(), daily.GetID());

            RunWorld.GameState.StartChallengeRun(RunType.Daily, daily);
            // Runs up to 1200 frames until the map is showing and the loading screen has finished.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.Map) && !LansaLix.Loading.LoadingScreen.IsWorking(), 1200));
            RunWorld.WinRun();
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.GameOver));
            int score = RunWorld.Save.GetScore();

            // The run is picked out by the daily's id and must carry the Daily run type.
            JsonObject run = Assert.Single(Kept(server, "runs", daily.GetID()));
            Assert.Equal("Daily", (string)run["runType"]);
            ChallengeLeaderboardData leaderboard = null;
            string playerId = AppManager.PlatformServices.GetPlayerUniquePlatformID();
            HadesNetworkCaller.GetChallengeLeaderboard(RunType.Daily, daily.GetID(), playerId, new string[0], false, 0, 10, board => leaderboard = board, null);
            Assert.True(WaitFor(() => leaderboard != null));
            ChallengeLeaderboardData.LeaderEntry entry = Assert.Single(leaderboard.GetLeaderboardEntries());
            Assert.Equal((playerId, 1, score), (entry.GetPlayerId(), entry.GetRank(), entry.GetScore()));
            // Besides the single entry, the target player's own rank is also 1.
            Assert.Equal(1, leaderboard.GetTargetPlayerInfo().rank);
        }

        [Fact]
        public void ASharedChallengeIsKeptUnderItsCodeAndListedAfterTheFeaturedOnes()
        {
            using var server = BackendListener.StandIn();
            BootGame(server.Url);
            var conditions = new StartingConditions();
            // Seed 77 and class "MainClan" are the values later read back from the challenge found
            // by its code.
            conditions.SetSeed(77);
            conditions.SetMainClass("MainClan");
            var shareCodeData = new ShareCodeData();
            shareCodeData.Initialize(AppManager.PlatformServices.GetPlayerUniquePlatformID(), "Player", null, conditions, AppManager.BuildVersion);
            ChallengeData shared = null;
            // Saving the share code returns a challenge that carries the code the server assigned.
            HadesNetworkCaller.SaveShareCodeData(shareCodeData, null, challenge => shared = challenge);
            Assert.True(WaitFor(() => shared != null));
            string code = shared.GetInitiatorData().ShareCode;

            ChallengeData found = null;
            HadesNetworkCaller.GetChallenge(RunType.Share, code, challenge => found = challenge, null);
            Assert.True(WaitFor(() => found != null));
            Assert.Equal((code, 77, "MainClan"), (found.GetSharecodeOrID(), found.GetStartingConditions().Seed, found.GetStartingConditions().ClassId));
            ChallengeDataArray listed = null;
            // Asked with the new code, the list puts the featured TRAIN1 first and the shared code
            // after it, as Recent.
            HadesNetworkCaller.GetFeaturedChallenges(new[] { code }, challenges => listed = challenges, null);
            Assert.True(WaitFor(() => listed != null));
            Assert.Equal(new[] { ("TRAIN1", "Featured"), (code, "Recent") }, listed.GetChallengeDatas().Select(c => (c.GetSharecodeOrID(), c.GetCategory())));
            NetworkErrorInformation? missing = null;
            // An unknown code gets no success callback; the error callback gets an error that
            // reports data not found.
            HadesNetworkCaller.GetChallenge(RunType.Share, "NOCODE", null, error => missing = error);
            Assert.True(WaitFor(() => missing != null));
            Assert.True(missing.Value.IsDataNotFound());
        }

        [Fact]
        public void ARunsAnalyticsEventsArriveInTheDeliveryStreamThatTheServerNames()
        {
            using var server = BackendListener.StandIn();
            RunWorld.Start(dataPath: DataFolder(server.Url));
            // Tracking as the analytics manager starts it on a platform that sends analytics (the
            // standalone build sends none); the server's answer to the next sign-in configures it.
            SaveManager.WasDevCheatUsed = false;
            // Init and the common properties come before the sign-in, so the configuration from
            // the server's answer applies to a tracker that is already set up.
            Analytics.Init();
            Analytics.SetCommonProperties(new AnalyticsEvent.CommonProperties { buildNumber = AppManager.BuildNumber, producerId = AppManager.PlatformServices.GetPlayerUniquePlatformID() });
            string token = null;
            // The forced sign-in is what carries the server's analytics configuration; the test
            // waits until it has answered.
            TitanAuthorization.ForceRefetchAuthorizationToken(false, signedIn => token = signedIn, null);
            Assert.True(WaitFor(() => token != null));

            RunWorld.StartRun();
            RunWorld.WinRun();
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.GameOver));
            // Flushed so that every event tracked during the run has been delivered before the
            // stream file is read.
            Analytics.Flush().Wait();

            // The delivery stream's records are a .jsonl file named after the server's stream,
            // under the persistent data path.
            string[] records = File.ReadAllLines(Path.Combine(Application.persistentDataPath, "firehose", Backend.BackendServer.AnalyticsStream + ".jsonl"));
            Assert.Contains(records, record => record.Contains("\"commonTrackingEvent\":\"RunStart\""));
            Assert.Contains(records, record => record.Contains("\"commonTrackingEvent\":\"RunEnd\""));
        }

        [Fact]
        public void ARunFinishedWhileTheServerIsDownIsKeptAndUploadedWhenTheCacheIsNextProcessed()
        {
            // A URL with no server behind it yet; the same URL is used later for the server.
            string url = BackendListener.FreeUrl();
            RunWorld.Start(dataPath: DataFolder(url));
            RunWorld.StartRun();
            RunWorld.WinRun();
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.GameOver));

            // The upload finds no server: the game is offline and keeps the run to send again.
            Assert.True(WaitFor(() => RunWorld.Save.HasCachedSaveFilesToUpload));
            // The failed upload has also put the game offline.
            Assert.True(HadesNetworkCaller.IsNetworkOffline());
            // Started on the same URL the game already uses, so no reconfiguration is needed.
            using var server = BackendListener.StandIn(url);
            // Processing the cache re-sends the kept run; the wait below ends when processing
            // stops.
            RunWorld.Save.ProcessSaveFileCache();

            Assert.True(WaitFor(() => !RunWorld.Save.ProcessingSaveFileCache));
            // The cache is empty once the upload succeeds, and the server has kept exactly one run
            // for the player.
            Assert.False(RunWorld.Save.HasCachedSaveFilesToUpload);
            Assert.Single(Kept(server, "runs", AppManager.PlatformServices.GetPlayerUniquePlatformID()));
        }
    }
}
