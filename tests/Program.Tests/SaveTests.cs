using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LansaLix.Loading;
using Start;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Saving and the meta game, through launches of the game on one data folder: what one launch
    /// writes, the next one loads.
    /// </summary>
    public sealed class SaveTests : IDisposable
    {
        private string dataPath = Path.Combine(Path.GetTempPath(), "save-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            RunWorld.Unload();
            // The game's log file stays open for the whole process, in the first launch's folder.
            if (LansaLix.Logging.Log.LogPath.StartsWith(dataPath))
                return;
            try
            {
                Directory.Delete(dataPath, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// A run of the run world's game data: the next launches are on its data folder.
        /// </summary>
        private void StartRunWorld()
        {
            RunWorld.Start();
            dataPath = Directory.GetParent(Application.persistentDataPath).FullName;
        }

        /// <summary>A launch: the boot scene, run until the user's saves are loaded and what the load wrote is on disk.</summary>
        private SaveManager Launch()
        {
            Boot.Start(dataPath);
            SaveManager save = Boot.Get<SaveManager>();
            Assert.True(Frames(() => save.UserState == SaveManager.SaveManagerUserState.UserLoaded && Boot.Get<RunHistoryManager>().HasData()));
            Settle();
            return save;
        }

        private static bool Frames(Func<bool> done, int max = 600)
        {
            for (int frame = 0; frame < max; frame++)
            {
                if (done())
                    return true;
                Boot.Frame();
            }
            return done();
        }

        /// <summary>Frames until the game's queued file tasks have run (the metagame is saved in the frame after it changes).</summary>
        private static void Settle()
        {
            for (int i = 0; i < 3; i++)
            {
                Boot.Frame();
                Assert.True(Frames(() => !LoadingScreen.HasTask<SaveDataFileTaskBase>()));
            }
        }

        private static string SaveFolder => Path.Combine(Application.persistentDataPath, "development-save");

        private static string MetagamePath => Path.Combine(SaveFolder, "metagameSave.json");

        private static string RunSavePath => Path.Combine(SaveFolder, "saves", "save-singlePlayer.json");

        private static T FromFile<T>(string path) where T : new()
        {
            var data = new T();
            JsonUtility.FromJsonOverwrite(File.ReadAllText(path), data);
            return data;
        }

        /// <summary>A clan as the balance data lists it: locked behind a tracked value, with level costs.</summary>
        private static ClassData AddClass(SaveManager save, string id, MetagameSaveData.TrackedValue unlockCondition, int unlockParam)
        {
            var unlock = new UnlockCriteria();
            Boot.SetField(unlock, "unlockCondition", unlockCondition);
            Boot.SetField(unlock, "paramInt", unlockParam);
            var classData = RunWorld.Asset<ClassData>(id);
            Boot.SetField(classData, "unlockData", unlock);
            BalanceData balance = save.GetBalanceData();
            RunWorld.List<ClassData>(balance, "classDatas").Add(classData);
            RunWorld.List<ClassData>(save.GetAllGameData(), "classDatas").Add(classData);
            Boot.SetField(balance, "xpRequiredPerClassLevel", new List<int> { 0, 100, 200, 300 });
            return classData;
        }

        [Fact]
        public void FirstLaunchCreatesAndSavesANewProfile()
        {
            SaveManager save = Launch();

            Assert.False(save.HasRun(RunType.Class));
            MetagameSaveData profile = FromFile<MetagameSaveData>(MetagamePath);
            Assert.Equal(SaveManager.SaveVersion, profile.saveVersion);
            // The default pyre heart that a new profile starts with is in the file.
            Assert.True(profile.HasUnlockedPyreHeart(save.GetDefaultPyreCharacterData().GetID()));
            Assert.True(File.Exists(Path.Combine(SaveFolder, "preferences.json")));
            Assert.True(File.Exists(Path.Combine(SaveFolder, "preferences-local.json")));
            Assert.Equal(SaveManager.SaveVersion, FromFile<SaveData>(RunSavePath).GetVersion());
        }

        [Fact]
        public void UnlocksAndClassProgressionPersistAcrossLaunches()
        {
            SaveManager save = Launch();
            ClassData clan = AddClass(save, "clan-a", MetagameSaveData.TrackedValue.KillEnemies, 3);
            save.ResetSave(RunType.Class);
            Assert.False(save.IsClassUnlockedInMetagame(clan));

            save.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.KillEnemies, 3);
            save.CheckForNewUnlocks();
            Assert.True(save.IsClassUnlockedInMetagame(clan));
            save.AddXPToClass("clan-a", 250, true);
            Assert.True(save.UnlockPyreHeart("pyre-b"));
            Settle();

            save = Launch();
            clan = AddClass(save, "clan-a", MetagameSaveData.TrackedValue.KillEnemies, 3);
            Assert.True(save.IsClassUnlockedInMetagame(clan));
            Assert.Equal(2, save.GetClassLevelInMetagame("clan-a"));
            Assert.Equal(50, save.GetClassXP("clan-a"));
            Assert.Equal(3, save.GetTrackedValue(MetagameSaveData.TrackedValue.KillEnemies));
            Assert.True(save.GetMetagameSave().HasUnlockedPyreHeart("pyre-b"));
        }

        /// <summary>Loads the single-player run as continuing it does, and says whether a run was there.</summary>
        private static bool LoadRun(SaveManager save)
        {
            bool? loaded = null;
            save.StartLoad(RunType.Class, "", ok => loaded = ok);
            Assert.True(Frames(() => loaded != null));
            return loaded.Value;
        }

        /// <summary>The window closed (the game saves first); at the next launch the main menu's run dialog offers the run to continue, and the player continues it.</summary>
        private void QuitAndContinue()
        {
            Application.Quit();
            Assert.True(Frames(() => EngineHost.QuitRequested));
            RunWorld.Start(dataPath: dataPath);
            Settle();
            Assert.True(RunWorld.Save.HasRun(RunType.Class));
            MainMenuScreen mainMenu = ScreenWorld.ShowMainMenu();
            TypedInput.Click(ScreenWorld.Part<MainMenuButton>(mainMenu, "startRunButton").Button);
            Assert.True(mainMenu.IsStartRunOptionsDialogOpen());
            var dialog = ScreenWorld.Part<StartRunOptionsDialog>(mainMenu, "startRunOptionsDialog");
            TypedInput.Click(ScreenWorld.Part<ProcessingSpinnerButton>(ScreenWorld.Part<ContinueGameOption>(dialog, "continueGameOption"), "playButton").Button);
        }

        [Fact]
        public void ARunQuitMidwayIsOfferedOnTheMainMenuAndContinuingRestoresIt()
        {
            StartRunWorld();
            RunWorld.StartRun();
            // On the map, the player takes the node of 10 gold, then closes the window: the game saves first.
            RunWorld.ChooseNode(RunWorld.GoldNode);
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Reward)));
            QuitAndContinue();
            SaveManager save = RunWorld.Save;
            ScreenManager screens = RunWorld.Screens;

            Assert.True(Frames(() => screens.GetTopFullScreen() == ScreenName.Map && !LoadingScreen.IsWorking(), 1200));
            Assert.Equal(new[] { "MainClanChampion", "MainClanStarter", "MainClanStarter", "Martyr", "Shield", "SubClanStarter", "SubClanStarter" },
                save.GetDeckState().ConvertAll(card => card.GetCardDataID()).OrderBy(id => id));
            Assert.Equal(110, save.GetGold());
            Assert.Equal(0, save.GetCurrentDistance());
            Assert.True(save.GetAllGameData().FindMapNodeData("GoldNode").HasBeenVisited(new RewardState.Location(0, 0, 0), save));
            Assert.Equal(new[] { "MainClanRelic", "SubClanRelic" }, save.GetCollectedRelics().Select(r => r.GetRelicDataID()).OrderBy(id => id));
        }

        /// <summary>
        /// A run quit at the player's turn in its first battle, the hand of the turn before discarded,
        /// and continued: the battle's replay plays its turns again at once, and the hand shows the
        /// cards held, none of those that the replay discarded.
        /// </summary>
        [Fact]
        public void ABattleQuitAtThePlayersTurnAndContinuedShowsTheCardsHeld()
        {
            StartRunWorld();
            ScreenWorld.ToMainMenu();
            RunWorld.StartRun();
            RunWorld.Click(RunWorld.Screen<RunOpeningScreen>(ScreenName.RunOpening), "confirmButton");
            RunWorld.ToBattle();
            ScreenWorld.Typed("wait 90\n" + ScreenWorld.FightPastTheFirstTips + ScreenWorld.ChampionPlayedAndTheTurnEnded + @"click Game/GameScreen/battleHud/endTurnButton
wait 700
", 6000);
            QuitAndContinue();

            string[] look = ScreenWorld.Typed("wait 1200\nlook\n");
            Assert.Equal(5, AllGameManagers.Instance.GetCardManager().GetNumCardsInHand());
            Assert.Equal(5, look.Count(line => line.StartsWith("[look]   HandUI/cardsRoot/CardUI:")));
            Assert.DoesNotContain(look, line => line.StartsWith("[look]   text HandUI/cardsRoot/"));
        }

        /// <summary>
        /// A battle quit after the Sentry's ability was used (its icon clicked) and continued: the
        /// replay uses it again by the keys' route, and look shows the Sentry's armor and cooldown as
        /// they stood at the quit, with no error logged.
        /// </summary>
        [Fact]
        public void ABattleQuitAfterAUnitsAbilityWasUsedAndContinuedShowsTheAbilityUsed()
        {
            GameScreenTests.ToTheFirstBattlesSecondTurn("SentryReward");
            dataPath = Directory.GetParent(Application.persistentDataPath).FullName;
            int place = AllGameManagers.Instance.GetHandUI().GetCardUIList().FindIndex(card => card.GetCardState().GetCardDataID() == "Sentry");
            string[] fielded = ScreenWorld.Typed($"key Alpha{place + 1}\nwait 20\nkey Return\nwait 300\nclick Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 120\nlook\n");
            string icon = fielded.Single(line => line.StartsWith("[look]   Room(") && line.EndsWith("/unitAbilityUI/unitAbilityParentGameObject/unitAbilityIconUI")).Substring("[look]   ".Length);
            ScreenWorld.Typed($"click {icon}\nwait 300\n");
            QuitAndContinue();
            List<string> errors = LoggedErrors();

            string[] look = ScreenWorld.Typed("wait 1200\nlook\n");
            string unit = icon.Substring(0, icon.IndexOf("/CharacterUI/"));
            Assert.Contains($"[look]   text {unit}/CharacterUI/healthBarUI/armorText \"3\"", look);
            Assert.Contains($"[look]   text {unit}/CharacterUI/unitAbilityUI/unitAbilityParentGameObject/unitAbilityInactive/unitAbilityCooldownTextAmount \"3\"", look);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
        }

        /// <summary>
        /// A battle quit after a floor's room ability was used (Barracks bought, played on the bottom
        /// floor, its Muster used) and continued: the replay uses the ability again as the keys do,
        /// through the floor's attachment, and the floor's armor and the attachment's cooldown show
        /// as at the quit, with no error.
        /// </summary>
        [Fact]
        public void ABattleQuitAfterARoomAbilityWasUsedAndContinuedShowsItUsed()
        {
            GameScreenTests.ToTheFirstBattlesSecondTurn("BarracksReward");
            dataPath = Directory.GetParent(Application.persistentDataPath).FullName;
            int barracks = AllGameManagers.Instance.GetHandUI().GetCardUIList().FindIndex(card => card.GetCardState().GetCardDataID() == "Barracks") + 1;
            ScreenWorld.Typed($"click Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 300\nkey Alpha{barracks}\nwait 30\nkey Return\nwait 300\nclick RoomUI/trainRoomAttachmentDisplays0/selectable\nwait 300\n");
            QuitAndContinue();
            List<string> errors = LoggedErrors();

            string[] look = ScreenWorld.Typed("wait 1200\nlook\n");
            Assert.Contains("[look]   RoomUI/trainRoomAttachmentDisplays0/selectable \"2\"", look);
            Assert.Contains("[look]   text Room(Clone)[0]/Character(Clone)[0]/CharacterUI/healthBarUI/armorText \"2\"", look);
            Assert.True(errors.Count == 0, string.Join("\n", errors));
        }

        /// <summary>The errors and exceptions that the game logs from now on, but the refused connections of the server that is down.</summary>
        private static List<string> LoggedErrors()
        {
            var errors = new List<string>();
            Application.logMessageReceived += (message, stack, type) =>
            {
                if ((type == LogType.Error || type == LogType.Exception) && !message.Contains("Connection refused"))
                    errors.Add(message + "\n" + stack);
            };
            return errors;
        }

        /// <summary>Quitting saves the run first (its 100 starting gold and 23 more); in a battle, only the run's time is saved.</summary>
        [Theory]
        [InlineData(SaveData.GameSequence.DestinationReached, 123)]
        [InlineData(SaveData.GameSequence.InBattle, 100)]
        public void QuittingSavesTheRunOutsideBattle(SaveData.GameSequence sequence, int goldAfter)
        {
            SaveManager save = Launch();
            save.ResetSave(RunType.Class);
            save.SetGameSequence(sequence);
            // The run is played: its time counts from here, as when the game starts it.
            save.RestartRunTimeAccumulator();
            Settle();
            // Some seconds of play (the run's time is kept in whole seconds).
            Frames(() => false, 90);
            save.AdjustGold(23);

            Application.Quit();
            Assert.True(Frames(() => EngineHost.QuitRequested));

            save = Launch();
            Assert.True(LoadRun(save));
            Assert.Equal(goldAfter, save.GetGold());
            Assert.True(save.GetRunTime() > TimeSpan.Zero);
        }

        /// <summary>The window closed again while the game saves before quitting: the saves are gathered once, and the game quits.</summary>
        [Fact]
        public void ASecondQuitWhileSavingBeforeQuitSavesOnce()
        {
            Launch();
            int quitSaves = 0;
            Action counted = () => quitSaves++;
            LansaLix.CoreSignals.QuittingApplicationSignal.AddListener(counted);
            Application.Quit();
            Boot.Frame();
            Application.Quit();
            Assert.True(Frames(() => EngineHost.QuitRequested));
            LansaLix.CoreSignals.QuittingApplicationSignal.RemoveListener(counted);
            Assert.Equal(1, quitSaves);
        }

        [Fact]
        public void RunSavedOnItsWayIntoASectionIsLoadedAtTheDestination()
        {
            SaveManager save = Launch();
            save.ResetSave(RunType.Class);
            save.SetGold(77);
            save.SetGameSequence(SaveData.GameSequence.TransitioningIntoSection);
            Settle();

            save = Launch();
            Assert.True(LoadRun(save));
            Assert.Equal(77, save.GetGold());
            Assert.Equal(SaveData.GameSequence.DestinationReached, save.GetGameSequence());
        }

        /// <summary>
        /// An unreadable profile falls back to the copy that its last save replaced, then to the
        /// copy that the last launch archived, then to a new profile.
        /// </summary>
        [Theory]
        [InlineData(new[] { "" }, "pyre-c")]
        [InlineData(new[] { "", ".backup" }, "pyre-b")]
        [InlineData(new[] { "", ".backup", ".1" }, null)]
        public void UnreadableProfileFallsBackToItsBackups(string[] unreadable, string lastUnlock)
        {
            SaveManager save = Launch();
            save.UnlockPyreHeart("pyre-b");
            Settle();
            save = Launch();
            save.UnlockPyreHeart("pyre-c");
            Settle();
            save.UnlockPyreHeart("pyre-d");
            Settle();
            foreach (string file in unreadable)
                File.WriteAllText(MetagamePath + file, "{\"saveVersion\":");

            save = Launch();
            string[] unlocks = { "pyre-b", "pyre-c", "pyre-d" };
            int count = lastUnlock == null ? 0 : Array.IndexOf(unlocks, lastUnlock) + 1;
            Assert.Equal(unlocks.Take(count), unlocks.Where(save.GetMetagameSave().HasUnlockedPyreHeart));
        }

        /// <summary>What a run save holds when the next launch reads it, and whether the run is kept.</summary>
        public static IEnumerable<object[]> RunSaveFiles => new[]
        {
            new object[] { "missing", false },
            new object[] { "empty", false },
            new object[] { "unreadable", false },
            // A version with no upgrade step is dropped; the one before the current one is upgraded.
            new object[] { "version 64", false },
            new object[] { "version 67", true },
            new object[] { "current", true },
        };

        [Theory]
        [MemberData(nameof(RunSaveFiles))]
        public void RunSaveIsKeptOrReplacedByANewRunAsItsFileAllows(string file, bool kept)
        {
            SaveManager save = Launch();
            save.ResetSave(RunType.Class);
            save.SetGold(77);
            save.Save();
            Settle();
            string json = File.ReadAllText(RunSavePath);
            switch (file)
            {
                case "missing": File.Delete(RunSavePath); break;
                case "empty": File.WriteAllText(RunSavePath, ""); break;
                case "unreadable": File.WriteAllText(RunSavePath, json.Substring(0, json.Length / 2)); break;
                case "version 64": File.WriteAllText(RunSavePath, json.Replace("\"saveVersion\":68", "\"saveVersion\":64")); break;
                case "version 67": File.WriteAllText(RunSavePath, json.Replace("\"saveVersion\":68", "\"saveVersion\":67")); break;
            }

            save = Launch();
            Assert.True(LoadRun(save));
            int startingGold = save.GetBalanceData().GetStartingGold();
            Assert.Equal(kept ? 77 : startingGold, save.GetGold());
            if (!kept)
            {
                // The run that wasn't kept is replaced by a new one, on disk at the current version.
                SaveData onDisk = FromFile<SaveData>(RunSavePath);
                Assert.Equal(SaveManager.SaveVersion, onDisk.GetVersion());
                Assert.Equal(startingGold, onDisk.GetGold());
            }
        }

        private static RunAggregateData[] RunHistory(SaveManager save)
        {
            RunAggregateDatas runs = null;
            save.RunHistoryManager.GetGameRuns(1, 10, onSuccess: found => runs = found);
            Assert.True(Frames(() => runs != null));
            return runs.GetRuns();
        }

        /// <summary>A run that ends is sent to the run history; one with no score is left out unless it's endless.</summary>
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, false, false)]
        [InlineData(false, true, true)]
        public void FinishedRunGoesIntoTheRunHistoryOfTheNextLaunches(bool wonABattle, bool endless, bool inHistory)
        {
            StartRunWorld();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            if (wonABattle)
            {
                RunWorld.ToBattle();
                RunWorld.WinBattle();
            }
            if (endless)
                save.SetEndlessRun();
            // The gold is spent: only a battle won scores.
            save.SetGold(0);
            string runId = save.GetRunId();
            RunWorld.GameState.EndGame(GameStateManager.EndGameReason.Defeat);
            Settle();

            save = Launch();
            RunAggregateData[] runs = RunHistory(save);
            Assert.Equal(inHistory ? new[] { runId } : new string[0], Array.ConvertAll(runs, run => run.GetID()));
            if (wonABattle)
                Assert.Equal(100, runs[0].GetScore());
        }

        private static ReplayEntryType[] EntryTypes(IEnumerable<string> entries) =>
            entries.Select(entry => (ReplayEntryType)Convert.FromBase64String(entry)[0]).ToArray();

        /// <summary>
        /// A run's save, written in its first battle at the player's turn, played as the replay
        /// that -replay names once the main menu has been up: the run plays back fast into the
        /// battle and on to its end, and passes its verification.
        /// </summary>
        [Fact]
        public void ARunsSavePlayedAsAReplayPlaysToItsEndAndPassesItsVerification()
        {
            StartRunWorld();
            ScreenWorld.ToMainMenu();
            RunWorld.StartRun();
            RunWorld.Click(RunWorld.Screen<RunOpeningScreen>(ScreenName.RunOpening), "confirmButton");
            RunWorld.ToBattle();
            ScreenWorld.Typed("wait 90\n" + ScreenWorld.FightPastTheFirstTips);
            Assert.Equal(CombatManager.Phase.MonsterTurn, AllGameManagers.Instance.GetCombatManager().GetCombatPhase());
            Settle();
            string replay = Path.Combine(dataPath, "replay.json");
            File.Copy(RunSavePath, replay);

            LansaLix.AppManager.ReplayFilePath = replay;

            Assert.True(Frames(() => EngineHost.QuitRequested, 1200));
            Assert.Equal("True", File.ReadAllLines(Path.Combine(Application.persistentDataPath, "ReplayVerificationResult.txt"))[0]);
        }

        [Fact]
        public void RunIsRecordedIntoItsSaveAndItsBattleSetApartForReplayWhenLoaded()
        {
            SaveManager save = Launch();
            ReplayManager replay = Boot.Get<ReplayManager>();
            save.ResetSave(RunType.Class);
            save.SetGameSequence(SaveData.GameSequence.DestinationReached);
            replay.RecordEntry(new ReplayEntryClickBattleNode(0));
            save.SetGameSequence(SaveData.GameSequence.InBattle);
            replay.RecordEntry(new ReplayEntryEndTurn());
            replay.RecordEntry(new ReplayEntryEndTurn());
            Settle();
            // Each battle action is written at once; the language the run is played in comes first.
            Assert.Equal(new[] { ReplayEntryType.Language, ReplayEntryType.ClickBattleNode, ReplayEntryType.EndTurn, ReplayEntryType.EndTurn },
                EntryTypes(FromFile<SaveData>(RunSavePath).GetReplayData().GetReplayEntries()));

            save = Launch();
            Assert.True(LoadRun(save));
            ReplayData.IExternalAccess loaded = save.GetReplayData();
            // Continuing replays the battle from its start: what came before it is skipped.
            Assert.Equal(2, loaded.GetNumEntriesUpUntilBattle());
            Assert.Equal(new[] { ReplayEntryType.Language, ReplayEntryType.ClickBattleNode }, EntryTypes(loaded.GetReplayEntries()));
            Assert.Equal(new[] { ReplayEntryType.EndTurn, ReplayEntryType.EndTurn }, EntryTypes(loaded.GetDuringBattleEntries()));
        }

        /// <summary>An action that needs a follow-up is held until it comes, and dropped when something else comes instead.</summary>
        [Theory]
        [InlineData(ReplayEntryType.ChooseCardPurge, new[] { ReplayEntryType.MerchantButtonPurge, ReplayEntryType.ChooseCardPurge })]
        [InlineData(ReplayEntryType.MerchantButtonReroll, new[] { ReplayEntryType.MerchantButtonReroll })]
        public void ActionWaitingForItsFollowUpIsRecordedOnlyWithIt(ReplayEntryType next, ReplayEntryType[] recorded)
        {
            SaveManager save = Launch();
            ReplayManager replay = Boot.Get<ReplayManager>();
            save.ResetSave(RunType.Class);
            save.SetGameSequence(SaveData.GameSequence.DestinationReached);
            replay.RecordEntry(new ReplayEntryMerchantButtonPurge());
            Assert.Equal(new[] { ReplayEntryType.Language }, EntryTypes(save.GetReplayData().GetReplayEntries()));

            replay.RecordEntry(next == ReplayEntryType.ChooseCardPurge ? new ReplayEntryChooseCardPurge(1, "card") : new ReplayEntryMerchantButtonReroll());
            Assert.Equal(new[] { ReplayEntryType.Language }.Concat(recorded), EntryTypes(save.GetReplayData().GetReplayEntries()));
        }

        /// <summary>A run's record as the backend and the run history hold it.</summary>
        private static RunAggregateData Run(int number, bool full = true)
        {
            var run = new RunAggregateData();
            JsonUtility.FromJsonOverwrite($"{{\"id\":\"run{number:D3}\",\"score\":{number + 1},\"saveDate\":\"2024-01-01 00:{number / 60:D2}:{number % 60:D2}.000000\",\"isFull\":{(full ? "true" : "false")},\"replayData\":{{}}}}", run);
            return run;
        }

        [Fact]
        public void RunHistoryKeepsTheNewestRunsAndTheStarredOnes()
        {
            SaveManager save = Launch();
            RunHistoryManager history = save.RunHistoryManager;
            for (int i = 0; i < 100; i++)
                history.AddRun(Run(i));
            history.SetStarred("run000", true);
            // A full history makes room by dropping its oldest run that isn't starred.
            history.AddRun(Run(100));
            // A partial record of a run doesn't replace its full one.
            history.AddRun(Run(2, full: false));
            Settle();

            save = Launch();
            RunAggregateDatas runs = null;
            save.RunHistoryManager.GetGameRuns(1, 200, HadesNetworkCaller.SortFieldName.SaveDate, HadesNetworkCaller.SortDirection.Asc, found => runs = found);
            Assert.True(Frames(() => runs != null));
            string[] ids = Array.ConvertAll(runs.GetRuns(), run => run.GetID());
            Assert.Equal(100, ids.Length);
            Assert.Equal(new[] { "run000", "run002" }, ids.Take(2));
            Assert.Equal("run100", ids.Last());
            Assert.True(save.RunHistoryManager.IsStarred("run000"));
            Assert.True(runs.GetRuns()[1].IsFull());
        }

        /// <summary>The device's preferences from before they kept the UI scale take it from the player's.</summary>
        [Theory]
        [InlineData("{\"uiScaleMode\":0}", PreferencesManager.UIScaleMode.Large)]
        [InlineData("{\"uiScaleMode\":1,\"version\":1}", PreferencesManager.UIScaleMode.Default)]
        public void DevicePreferencesFromAnOlderVersionTakeThePlayersUIScale(string localPreferences, PreferencesManager.UIScaleMode scale)
        {
            Launch();
            File.WriteAllText(Path.Combine(SaveFolder, "preferences.json"), "{\"uiScaleMode\":2,\"version\":1}");
            File.WriteAllText(Path.Combine(SaveFolder, "preferences-local.json"), localPreferences);

            Launch();
            Assert.Equal(scale, Boot.Get<PreferencesManager>().GetUIScaleMode());
        }

        private static float MusicMixerLevel()
        {
            var audio = (LansaLix.Audio.CoreAudioSystemData)Boot.GetField(Boot.Get<LansaLix.Audio.CoreAudioSystem>(), "AudioSystemData");
            Assert.True(audio.MainMixer.GetFloat("MusicVolume", out float level));
            return level;
        }

        [Fact]
        public void ResettingAllProgressStartsTheNextLaunchOnANewProfile()
        {
            SaveManager save = Launch();
            save.UnlockPyreHeart("pyre-b");
            save.ResetSave(RunType.Class);
            save.SetGold(77);
            save.SetGameSequence(SaveData.GameSequence.DestinationReached);
            Settle();

            bool done = false;
            save.StartResetAll(false, () => done = true);
            Assert.True(Frames(() => done));
            Settle();

            save = Launch();
            Assert.False(save.GetMetagameSave().HasUnlockedPyreHeart("pyre-b"));
            Assert.True(save.GetMetagameSave().HasUnlockedPyreHeart(save.GetDefaultPyreCharacterData().GetID()));
            Assert.True(LoadRun(save));
            Assert.Equal(SaveData.GameSequence.Initial, save.GetGameSequence());
        }

        [Fact]
        public void PreferencesAreSavedAndRestoredAtTheNextLaunch()
        {
            Launch();
            PreferencesManager preferences = Boot.Get<PreferencesManager>();
            float defaultLevel = MusicMixerLevel();
            preferences.MusicAudioVolume = 0.25f;
            preferences.GameSpeedMode = SaveManager.GameSpeed.Ultra;
            preferences.ColorblindMode = PreferencesManager.AccessibilityColorMode.BlueYellow;
            preferences.GraphicsQuality = GraphicsSettingsManager.GraphicsQuality.CreateLowQuality();
            float level = MusicMixerLevel();
            Assert.NotEqual(defaultLevel, level);
            Settle();

            SaveManager save = Launch();
            preferences = Boot.Get<PreferencesManager>();
            Assert.Equal(0.25f, preferences.MusicAudioVolume);
            Assert.Equal(SaveManager.GameSpeed.Ultra, save.GetActiveGameSpeed());
            Assert.Equal(PreferencesManager.AccessibilityColorMode.BlueYellow, preferences.ColorblindMode);
            Assert.False(preferences.HighGraphicsQuality);
            // The sound takes the restored volume.
            Assert.Equal(level, MusicMixerLevel());
        }
    }
}
