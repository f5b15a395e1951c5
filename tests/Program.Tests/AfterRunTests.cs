using System.Collections.Generic;
using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    /// <summary>What comes after and around a run: the game over screen, its summary, unlocks, history and the meta screens.</summary>
    public class AfterRunTests : System.IDisposable
    {
        public void Dispose() => RunWorld.Unload();

        /// <summary>The run world with the screens that follow a run.</summary>
        static void Start()
        {
            RunWorld.Start();
        }

        /// <summary>The run is won at its last battle; the game over screen comes up.</summary>
        static GameOverScreen WinRun()
        {
            // A player past the first run, who has seen the tip on endless runs.
            RunWorld.Save.GetMetagameSave().SetHasSeenFtueScenario();
            RunWorld.Save.MarkOneTimeMessageComplete(OneTimeMessage.StartEndless);
            RunWorld.StartRun();
            RunWorld.WinRun();
            return RunWorld.Screen<GameOverScreen>(ScreenName.GameOver);
        }

        /// <summary>
        /// The game over screen plays on: the player collects each unlock that the unlock screen
        /// shows and closes the checklist; returns the unlocks shown.
        /// </summary>
        static List<UnlockScreen.UnlockDisplayData> PlayOn(GameOverScreen screen)
        {
            var shown = new List<UnlockScreen.UnlockDisplayData>();
            // A click off the buttons fast-forwards the score's animation.
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), null, InputManager.Controls.Clicked);
            while (RunWorld.RunFrames(() => Boot.GetField(screen, "animationCoroutine") == null
                || RunWorld.Screens.GetScreenActive(ScreenName.Unlock) || RunWorld.Screens.GetScreenActive(ScreenName.Compendium), 3000)
                && Boot.GetField(screen, "animationCoroutine") != null)
            {
                if (RunWorld.Screens.GetScreenActive(ScreenName.Compendium))
                {
                    var compendium = (IScreen)RunWorld.Screen<UnityEngine.Component>(ScreenName.Compendium);
                    compendium.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), null, InputManager.Controls.Cancel);
                    RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Compendium));
                    continue;
                }
                var unlock = RunWorld.Screen<UnlockScreen>(ScreenName.Unlock);
                var batch = (List<UnlockScreen.UnlockDisplayData>)Boot.GetField(unlock, "unlockedItems");
                var items = new List<UnlockScreen.UnlockDisplayData>(batch);
                shown.AddRange(items);
                foreach (var _ in items)
                    RunWorld.Click(unlock, "collectButton");
                // The screen closes, or shows the next batch at once.
                Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Unlock) || Boot.GetField(unlock, "unlockedItems") != batch));
            }
            return shown;
        }

        [Fact]
        public void TheGameOverScreenShowsTheRunsScoreAndLeadsToItsSummary()
        {
            Start();
            var screen = WinRun();
            PlayOn(screen);
            Assert.Equal("350", ((TMPro.TextMeshProUGUI)Boot.GetField(screen, "finalScoreStatLabel")).text);
            var exceptions = ScreenWorld.LoggedExceptions();

            RunWorld.Submit(screen, (LansaLix.GameUISelectableButton)Boot.GetField(screen, "runSummaryButton"));

            var summary = RunWorld.Screen<RunSummaryScreen>(ScreenName.RunSummary);
            var details = Boot.GetField(summary, "summaryDetailsUI");
            Assert.Equal("350", ((TMPro.TextMeshProUGUI)Boot.GetField(details, "scoreLabel")).text);
            // It lists the run's cards (one row a card), its relics and its two battles.
            var run = (RunAggregateData)Boot.GetField(summary, "runData");
            Assert.Equal(run.GetCards().Select(card => card.GetCardDataID()).Distinct().OrderBy(id => id),
                summary.GetComponentsInChildren<CardSummaryItem>().Select(item => item.CardState.GetCardDataID()).OrderBy(id => id));
            Assert.Equal(new[] { "MainClanRelic", "SubClanRelic" }, summary.GetComponentsInChildren<RelicIconUI>().Select(icon => icon.GetRelicState().GetRelicDataID()).OrderBy(id => id));
            Assert.Equal(2, summary.GetComponentsInChildren<BattleHistoryItem>().Length);
            // Each battle won shows as won.
            Assert.All(summary.GetComponentsInChildren<BattleHistoryItem>(), item => Assert.Equal(ScoringData.BATTLE_WON_KEY, ((TMPro.TMP_Text)Boot.GetField(item.ScoreEventUI, "eventLabel")).text));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            // It covers the game over screen, to which it closes.
            Assert.Equal(ScreenName.RunSummary, RunWorld.Screens.GetTopFullScreen());
        }

        /// <summary>
        /// From the main menu, with typed lines: a run set up and started, its first battle, where
        /// the player abandons the run from the pause menu at their turn (a defeat); the game over
        /// screen shows each clan's next level and its card, and leads to the run's summary; the
        /// run goes into the run history.
        /// </summary>
        [Fact]
        public void ADefeatLeadsToTheGameOverItsSummaryTheClansNextLevelAndTheRunHistory()
        {
            ScreenWorld.ToTitle();
            var exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.ToMainMenu();
            ScreenWorld.Typed(ScreenWorld.StandardRunToTheMap);
            string runId = RunWorld.Save.GetRunId();

            // The battle's first tips are clicked away; at the player's turn, the pause menu's abandon, confirmed.
            string[] output = ScreenWorld.Typed(@"click Map/MapScreen/sectionsRoot/MapSection[1]/previousBattleNode
wait 60
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 600
" + ScreenWorld.FightPastTheFirstTips + ScreenWorld.AbandonFromThePauseMenu + @"look
click Unlock/UnlockScreen/collectButton
wait 300
look
click Unlock/UnlockScreen/collectButton
wait 300
click GameOver/GameOverScreen/runSummaryButton
wait 300
", 6000);

            // Half the 100 gold scores 50, which pays for each clan's second level and its card.
            Assert.Contains(output, line => line.Contains("Unlock/UnlockScreen/rewardDetailsUI/CardUI") && line.Contains("Iron Clan Blade"));
            Assert.Contains(output, line => line.Contains("Unlock/UnlockScreen/rewardDetailsUI/CardUI") && line.Contains("Ash Clan Blade"));
            Assert.Equal(2, RunWorld.Save.GetClassLevelInMetagame("MainClan"));
            Assert.Equal(2, RunWorld.Save.GetClassLevelInMetagame("SubClan"));
            Assert.Equal(ScreenName.RunSummary, RunWorld.Screens.GetTopFullScreen());
            var summary = RunWorld.Screen<RunSummaryScreen>(ScreenName.RunSummary);
            Assert.Equal("50", ((TMPro.TextMeshProUGUI)Boot.GetField(Boot.GetField(summary, "summaryDetailsUI"), "scoreLabel")).text);

            RunAggregateDatas runs = null;
            RunWorld.Save.RunHistoryManager.GetGameRuns(1, 10, onSuccess: found => runs = found);
            Assert.True(RunWorld.RunFrames(() => runs != null));
            Assert.Equal(new[] { runId }, runs.GetRuns().Select(run => run.GetID()));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void TheRunsScoreLevelsItsClanUpAndTheUnlockScreenShowsTheLevelsCard()
        {
            Start();
            // The main clan alone gets the score as xp.
            Boot.SetField(RunWorld.Balance, "subClanXpFactor", 0f);
            var screen = WinRun();

            var shown = PlayOn(screen);

            var levelUp = Assert.Single(shown, u => u.source == UnlockScreen.UnlockSource.ClanLevelUp && u.unlockedCardData != null);
            Assert.Equal("MainClanLevelTwo", levelUp.unlockedCardData.GetID());
            Assert.Equal(2, levelUp.headerLevel);
            // The score's 350 xp is capped at what the last level (100, then 200) takes.
            Assert.Equal(3, RunWorld.Save.GetClassLevelInMetagame("MainClan"));
            Assert.Equal(1, RunWorld.Save.GetClassLevelInMetagame("SubClan"));
        }

        /// <summary>Each of the game over screen's ways on: back to the main menu, or a new run of the same kind from its setup.</summary>
        [Theory]
        [InlineData("backButton", ScreenName.MainMenu)]
        [InlineData("restartButton", ScreenName.RunSetup)]
        public void TheGameOverScreenLeadsOnWhereItsButtonSays(string button, ScreenName next)
        {
            Start();
            var screen = WinRun();
            PlayOn(screen);

            RunWorld.Submit(screen, (LansaLix.GameUISelectableButton)Boot.GetField(screen, button));

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == next && !LansaLix.Loading.LoadingScreen.IsWorking(), 1200));
        }

        [Fact]
        public void TheRunHistoryListsAPastRunAndOpensItsSummary()
        {
            Start();
            RunWorld.StartRun();
            RunWorld.Save.SetGold(80);
            // The run ends: it goes into the local history (as SendToNetwork does before its upload, which has no server here).
            Assert.True(RunWorld.Save.RunHistoryManager.AddRun(RunWorld.Save.CreateRunAggregateData(), false));

            // The pause menu's run history button.
            RunWorld.Screens.ShowScreen(ScreenName.RunHistory, screen => ((RunHistoryScreen)screen).Setup(RunWorld.Save));
            var history = RunWorld.Screen<RunHistoryScreen>(ScreenName.RunHistory);
            var rows = history.GetComponentsInChildren<RunHistoryEntryUI>();
            Assert.True(RunWorld.RunFrames(() => (rows = history.GetComponentsInChildren<RunHistoryEntryUI>()).Length == 1));
            string runId = rows[0].GetRunData().GetID();
            Assert.Equal(RunWorld.Save.CreateRunAggregateData().GetID(), runId);

            // The controller's submit on the row's info button.
            var info = (LansaLix.GameUISelectableButton)Boot.GetField(rows[0], "infoButton");
            history.ApplyScreenInput(new LansaLix.CoreInputControlMapping(new LansaLix.MappingID(InputManager.Controls.Submit)), info, InputManager.Controls.Submit);

            var summary = RunWorld.Screen<RunSummaryScreen>(ScreenName.RunSummary);
            Assert.Equal(runId, ((RunAggregateData)Boot.GetField(summary, "runData")).GetID());
        }

        [Fact]
        public void CancellingTheWaitForALeaderboardsNextRunKeepsItsPage()
        {
            Start();
            RunWorld.StartRun();
            var run = RunWorld.Save.CreateRunAggregateData();
            var page = new RunSummaryScreen.RunSummaryLeaderboardData { maxRows = 2, currentPage = 1, lastPage = 1 };
            foreach (string runId in new[] { run.GetID(), "NextRun" })
                page.currentEntries.Add(UnityEngine.JsonUtility.FromJson<ChallengeLeaderboardData.LeaderEntry>("{\"runId\":\"" + runId + "\"}"));
            RunWorld.Screens.ShowScreen(ScreenName.RunSummary, screen => ((RunSummaryScreen)screen).Setup(run, page));
            var summary = RunWorld.Screen<RunSummaryScreen>(ScreenName.RunSummary);

            // The next run is asked for; the player cancels the wait before the server answers.
            summary.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), (LansaLix.IGameUIComponent)Boot.GetField(summary, "nextEntryButton"), InputManager.Controls.Submit);
            var waiting = (Dialog)Boot.GetField(summary, "waitingDialog");
            waiting.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), (LansaLix.IGameUIComponent)Boot.GetField(waiting, "button1"), InputManager.Controls.Submit);

            Assert.Equal(0, Boot.GetField(summary, "currentEntryIndex"));
            Assert.Equal(new[] { run.GetID(), "NextRun" }, page.currentEntries.Select(entry => entry.GetRunId()));
        }

        /// <summary>
        /// A story event on the map tells the master story's knot, with typed lines: the player's
        /// click opens the door, the line shows with its two choices, and the choice to salvage gives
        /// the gold of its command line; the event is recorded as seen on the way back to the map.
        /// </summary>
        [Fact]
        public void AStoryEventOnTheMapTellsItsStoryAndItsChoiceGivesItsReward()
        {
            Start();
            StoryEventData storyEvent = RunWorld.Data.FindStoryEventData("Wreck");
            RunWorld.StartRun();
            int gold = RunWorld.Save.GetGold();
            var exceptions = ScreenWorld.LoggedExceptions();

            RunWorld.ChooseNode(RunWorld.EventNode);
            RunWorld.Screen<StoryEventScreen>(ScreenName.StoryEvent);
            string[] printed = ScreenWorld.Typed(@"click StoryEvent/StoryEventScreen
wait 300
look
click StoryEvent/StoryEventScreen/choiceButtonContainer/StoryChoiceItem
wait 300
");

            Assert.Contains("[look]   text StoryEvent/StoryEventScreen/contentLabel \"A wrecked supply train lies across the line. Your Iron Clan Champion climbs down to search it.\"", printed);
            Assert.Contains("[look]   StoryEvent/StoryEventScreen/choiceButtonContainer/StoryChoiceItem \"Salvage the wreck\"", printed);
            Assert.Contains("[look]   StoryEvent/StoryEventScreen/choiceButtonContainer/StoryChoiceItem(Clone) \"Leave it be\"", printed);
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == ScreenName.Map && !LansaLix.Loading.LoadingScreen.IsWorking()));
            Assert.Equal(gold + 25, RunWorld.Save.GetGold());
            Assert.Equal(1, RunWorld.Save.GetStoryRecord().GetTotalTimesSeen(storyEvent));
            Assert.True(RunWorld.EventNode.HasBeenVisited(new RewardState.Location(0, 0, 0), RunWorld.Save));
            Assert.Empty(exceptions);
        }

        /// <summary>The map hears that the story event's node is done once the event closes, not before.</summary>
        [Fact]
        public void TheMapHearsThatTheStoryEventsNodeIsDoneOnceTheEventCloses()
        {
            Start();
            RunWorld.StartRun();
            bool done = false;
            ((MapScreen)RunWorld.Screens.GetScreen(ScreenName.Map)).GetComponentsInChildren<MapSection>()[0].NodeVisitedSignal.AddListener(() => done = true);

            RunWorld.ChooseNode(RunWorld.EventNode);
            RunWorld.Screen<StoryEventScreen>(ScreenName.StoryEvent);
            Assert.False(done);
            ScreenWorld.Typed(@"click StoryEvent/StoryEventScreen
wait 300
click StoryEvent/StoryEventScreen/choiceButtonContainer/StoryChoiceItem
wait 300
");

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == ScreenName.Map && !LansaLix.Loading.LoadingScreen.IsWorking()));
            Assert.True(done);
        }

        [Fact]
        public void TheMinimapShowsEachSectionOfTheRunWithItsNodesAndCloses()
        {
            Start();
            RunWorld.StartRun();

            // The HUD's minimap button.
            RunWorld.Screens.ShowScreen(ScreenName.Minimap, null);
            var screen = RunWorld.Screen<MinimapScreen>(ScreenName.Minimap);

            var sections = (List<MinimapSection>)Boot.GetField(screen, "sections");
            Assert.Equal(4, sections.Count);
            // The first distance's section (its single track) shows its three nodes.
            var first = sections.Single(s => ((UnityEngine.GameObject)Boot.GetField(s, "singleTrack")).activeSelf);
            var shown = first.GetComponentsInChildren<MinimapNodeMarker>().Select(m => (MapNodeData)Boot.GetField(m, "mapNodeData"));
            Assert.Equal(new MapNodeData[] { RunWorld.GoldNode, RunWorld.Merchant, RunWorld.EventNode }.OrderBy(n => n.name), shown.Where(n => n != null).Distinct().OrderBy(n => n.name));

            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), null, InputManager.Controls.Cancel);
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Minimap)));
            Assert.True(RunWorld.Screens.GetScreenActive(ScreenName.Map));
        }

        /// <summary>The train's screen, from the main menu's train button, with the fancy room style unlocked.</summary>
        static TrainCosmeticsScreen OpenTrainWithTheFancyStyle()
        {
            Start();
            Assert.True(RunWorld.Save.UnlockRoomCosmetic("FancyRoom"));
            RunWorld.Screens.ShowScreen(ScreenName.TrainCosmetics);
            return RunWorld.Screen<TrainCosmeticsScreen>(ScreenName.TrainCosmetics);
        }

        /// <summary>The Submit input on a part of the train's screen; whether the screen took it.</summary>
        static bool Submit(TrainCosmeticsScreen screen, LansaLix.IGameUIComponent part) =>
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(new LansaLix.MappingID(InputManager.Controls.Submit)), part, InputManager.Controls.Submit);

        /// <summary>The style's item in the open style dialog is picked; whether the screen took it.</summary>
        static bool PickStyle(TrainCosmeticsScreen screen, RoomData style)
        {
            Boot.Frame();
            var item = screen.GetComponentsInChildren<TrainCosmeticRoomSelectionItemUI>().Single(i => i.RoomData == style);
            return Submit(screen, (LansaLix.IGameUIComponent)Boot.GetField(item, "button"));
        }

        [Fact]
        public void ARoomStyleChosenForTheTrainStaysEquipped()
        {
            var screen = OpenTrainWithTheFancyStyle();
            var defaultRoom = RunWorld.Save.GetDefaultRoomData();
            var fancy = RunWorld.Data.FindRoomData("FancyRoom");

            // The top room's edit button, then the fancy style.
            var top = (TrainCosmeticsSelectionUI)Boot.GetField(screen, "topRoomSelectionUI");
            Assert.True(Submit(screen, top.EditCosmeticButton));
            Assert.True(PickStyle(screen, fancy));

            Assert.Equal(fancy, RunWorld.Save.GetCurrentRoomData(2));
            Assert.Equal(defaultRoom, RunWorld.Save.GetCurrentRoomData(1));
            Assert.Equal(fancy, Boot.GetField(screen, "topRoomData"));
        }

        [Fact]
        public void AnotherRoomsEditButtonDoesNotReopenTheOpenStyleDialog()
        {
            var screen = OpenTrainWithTheFancyStyle();
            var fancy = RunWorld.Data.FindRoomData("FancyRoom");
            var top = (TrainCosmeticsSelectionUI)Boot.GetField(screen, "topRoomSelectionUI");
            var mid = (TrainCosmeticsSelectionUI)Boot.GetField(screen, "midRoomSelectionUI");

            // The top room's dialog is open when the middle room's edit button is triggered.
            Submit(screen, top.EditCosmeticButton);
            Submit(screen, mid.EditCosmeticButton);
            PickStyle(screen, fancy);

            Assert.Equal(fancy, RunWorld.Save.GetCurrentRoomData(2));
            Assert.Equal(RunWorld.Save.GetDefaultRoomData(), RunWorld.Save.GetCurrentRoomData(1));
            Assert.True(top.EditCosmeticButton.interactable);
        }

        [Fact]
        public void ACharactersDialoguePlaysPhraseByPhraseAndIsRecordedAsHeard()
        {
            Start();
            var phrases = RunWorld.List<LansaLix.DialoguePhrase>(RunWorld.Data.FindDialogueData("Greeting"), "phrases");
            // The dialogue that the game rolled for the outpost's third rail.
            RunWorld.List<MetagameSaveData.RolledDialogue>(RunWorld.Save.GetMetagameSave(), "currentRolledDialogues").Add(new MetagameSaveData.RolledDialogue
            {
                triggerType = LansaLix.DialogueTriggerType.OptionalOutpostAppearance,
                slotType = LansaLix.DialogueSlotType.TheThirdRail,
                dialogueDataId = "Greeting",
            });

            // The main menu's third rail.
            RunWorld.Screens.TryShowCharacterDialogueScreen(LansaLix.DialogueTriggerType.OptionalOutpostAppearance, LansaLix.DialogueSlotType.TheThirdRail, LansaLix.DLC.None);
            var screen = RunWorld.Screen<CharacterDialogueScreen>(ScreenName.CharacterDialogue);
            var label = (TMPro.TextMeshProUGUI)Boot.GetField(screen, "phraseLabel");
            Assert.Equal(phrases[0].GetLocalizedText(), label.text);
            var click = new LansaLix.CoreInputControlMapping(new LansaLix.MappingID(InputManager.Controls.Clicked));
            screen.ApplyScreenInput(click, null, InputManager.Controls.Clicked);
            Assert.Equal(phrases[1].GetLocalizedText(), label.text);
            Assert.False(RunWorld.Save.GetMetagameSave().IsDialogueCompleted("Greeting", LansaLix.DLC.None));
            screen.ApplyScreenInput(click, null, InputManager.Controls.Clicked);

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.CharacterDialogue)));
            Assert.True(RunWorld.Save.GetMetagameSave().IsDialogueCompleted("Greeting", LansaLix.DLC.None));
            Assert.Null(RunWorld.Save.FindDialogueToShow(LansaLix.DialogueTriggerType.OptionalOutpostAppearance, LansaLix.DialogueSlotType.TheThirdRail, LansaLix.DLC.None));
        }
    }
}
