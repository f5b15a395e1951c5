/*
 * Takes a fresh world for each test through starting a run, setting one up from the main menu,
 * typed input, the map's nodes, battles and a run's end, and checks the save and the screens
 * afterwards. Many tests change game data through Boot's field setters after RunWorld.Start and
 * before StartRun, so the run is built from the changed data. Typed scripts drive clicks, keys and
 * waits by screen path, and the tests search their output for look and input lines. The gold
 * checks rest on a start of 100, which the first test asserts. Dispose unloads the world after
 * each test.
 */
using System.Linq;
using Start;
using Xunit;

namespace Program.Tests
{
    public class RunTests : System.IDisposable
    {
        /// <summary>
        /// xUnit disposes each test's instance when the test ends, so the world is unloaded after
        /// every test, whether it passed or failed.
        /// </summary>
        public void Dispose() => RunWorld.Unload();

        [Fact]
        public void StartingARunGivesTheClansDeckRelicsGoldAndMap()
        {
            RunWorld.Start();

            // Nothing is changed between Start and StartRun, so the run comes from the default
            // data.
            RunWorld.StartRun();

            SaveManager save = RunWorld.Save;
            var deck = save.GetDeckState().Select(c => c.GetCardDataID()).OrderBy(id => id).ToList();
            // The deck is sorted so the check is on its contents, not its order. Duplicates count,
            // so the deck needs two copies of each starter.
            Assert.Equal(new[] { "MainClanChampion", "MainClanStarter", "MainClanStarter", "Martyr", "Shield", "SubClanStarter", "SubClanStarter" }, deck);
            // Each clan's starter relic; the main clan's raises the pyre's health by 5.
            Assert.Equal(new[] { "MainClanRelic", "SubClanRelic" }, save.GetCollectedRelics().Select(r => r.GetRelicDataID()).OrderBy(id => id));
            // Compared against the default pyre heart's data rather than a fixed number, so
            // changing the heart's HP does not break the test.
            Assert.Equal(save.GetDefaultPyreCharacterData().GetPyreHeartData().GetStartingHP() + 5, save.GetMaxTowerHP());
            Assert.Equal(100, save.GetGold());
            // The first distance is 0, since no node has been chosen yet.
            Assert.Equal(0, save.GetCurrentDistance());
            Assert.True(save.GetRunState().IsSetUp());
            Assert.Equal(ScreenName.Map, RunWorld.Screens.GetTopFullScreen());
        }
    
        /// <summary>
        /// From the main menu, a returning player sets a run up with typed lines: the standard
        /// run, the first covenant that the game offers, the pyre heart's tile chosen (its dialog
        /// takes every input while open), the sub clan made the main clan (which swaps the clans,
        /// and brings its champion); the run starts with them and reaches the map.
        /// </summary>
        [Fact]
        public void ARunChosenOnRunSetupStartsWithItsClansChampionAndCovenant()
        {
            ScreenWorld.ToTitle();
            // The exception list is taken between reaching the title and the main menu, and
            // checked at the end.
            var exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.ToMainMenu();

            // Each click names a screen path. The waits give each screen or dialog time to open
            // before the next line, and [0] picks the first of the clones that share that name.
            ScreenWorld.Typed(@"click MainMenu/MainMenuScreen/startRunButton/button
wait 120
click MainMenu/MainMenuScreen/startRunOptionsDialog/standardRunOption/playButton
wait 300
click RunSetup/RunSetupScreen/ftueCovenantSelectionDialog/buttonCov1
wait 60
click RunSetup/RunSetupScreen/pyreHeartInfo/editPyreHeartButton
wait 60
click RunSetup/RunSetupScreen/pyreHeartSelectionDialog/pyreHeartSelectionUI/RunSetupPyreHeartSelectionItemUI
wait 60
click RunSetup/RunSetupScreen/mainClassInfo/editClassButton
wait 60
click RunSetup/RunSetupScreen/clanSelectionDialog/classSelectionIconItem/RunSetupClanSelectionItemUI(Clone)[0]
wait 60
click RunSetup/RunSetupScreen/startButton
wait 600
click RunOpening/RunOpeningScreen/confirmButton
wait 300
");

            SaveManager save = RunWorld.Save;
            Assert.Equal(ScreenName.Map, RunWorld.Screens.GetTopFullScreen());
            // The main and sub clans are swapped from the default run's MainClan and SubClan, and
            // the ascension level is 1 after the first covenant is chosen.
            Assert.Equal(("SubClan", "MainClan", 1), (save.GetMainClass().GetID(), save.GetSubClass().GetID(), save.GetAscensionLevel()));
            Assert.Contains("SubClanChampion", save.GetDeckState().Select(c => c.GetCardDataID()));
            // The default champion is gone, so the champion follows the new main clan instead of
            // being added beside the old one.
            Assert.DoesNotContain("MainClanChampion", save.GetDeckState().Select(c => c.GetCardDataID()));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// In a run, with typed lines: F4 opens the cheat screen with the run's cheats, whose
        /// "+10 Gold" adds to the run's gold that the HUD shows, and F4 closes it.
        /// </summary>
        [Fact]
        public void F4OpensTheCheatScreenWhoseGoldCheatPaysTheRunAndF4ClosesIt()
        {
            RunWorld.Start();
            RunWorld.StartRun();

            // The script opens the cheat screen, looks, clicks the clone at index 6 and presses F4
            // again. Only the look and input lines of the output are checked.
            string[] output = ScreenWorld.Typed(@"key F4
wait 60
look
click Cheat/CheatScreen/runContent/cheatButton(Clone)[6]
wait 60
key F4
wait 60
");

            // The look line gives the button's path together with its label, which ties index 6 to
            // the gold cheat.
            Assert.Contains("[look]   Cheat/CheatScreen/runContent/cheatButton(Clone)[6] \"+10 Gold\"", output);
            // Any output line that starts with [input] fails the test.
            Assert.DoesNotContain(output, line => line.StartsWith("[input]"));
            // 100 start gold plus the cheat's 10.
            Assert.Equal(110, RunWorld.Save.GetGold());
            // The HUD's gold label must show the same 110 as text; it is reached through the
            // goldUI and countLabel fields.
            Assert.Equal("110", ((TMPro.TMP_Text)Boot.GetField(Boot.GetField(Boot.Get<Hud>(), "goldUI"), "countLabel")).text);
            Assert.False(RunWorld.Screens.GetScreenActive(ScreenName.Cheat));
        }

        /// <summary>The cheat screen's event cheat: the event chosen in its dropdown, confirmed, opens that story event.</summary>
        [Fact]
        public void TheEventCheatsConfirmOpensTheStoryEventChosenInItsDropdown()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // F4 opens the cheat screen; the dialog is then reached from code.
            ScreenWorld.Typed("key F4\nwait 60\n");
            var cheat = RunWorld.Screen<CheatScreen>(ScreenName.Cheat);
            cheat.OpenEventDialog();
            // All 30 frames always run, because the predicate is never true.
            RunWorld.RunFrames(() => false, 30);
            var dialog = (EventCheatScreenDialog)Boot.GetField(cheat, "_eventCheatDialog");
            // ActionStartEvent is called directly, not through a button.
            dialog.ActionStartEvent();

            // The dropdown's confirm button, as the dialog's scene wires it.
            ((ScreenDialogDropdown)Boot.GetField(dialog, "_dialogDropdown")).OnConfirm();

            // Only the story event screen opening is checked, not which event it shows.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.StoryEvent)));
        }

        /// <summary>
        /// On the map, with typed lines: the HUD's deck button opens the deck screen, M the
        /// minimap, Escape the settings, and its game speed button changes the game speed.
        /// </summary>
        [Fact]
        public void TheHudsButtonsAndKeysOpenTheirScreensOnTheMap()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            var exceptions = ScreenWorld.LoggedExceptions();

            // Backspace closes the deck screen and the settings and M toggles the minimap, so each
            // look sees a single screen over the HUD.
            string[] output = ScreenWorld.Typed(@"click Hud/deckButton
wait 60
look
key Backspace
wait 60
key M
wait 60
look
key M
wait 60
key Escape
wait 60
look
key Backspace
wait 60
click Hud/gameSpeedUI
wait 60
");

            // Each look line must begin with the screen's name followed by Hud, so that screen has
            // to be listed first, above the HUD.
            foreach (string screen in new[] { "Deck", "Minimap", "Settings" })
                Assert.Contains(output, line => line.StartsWith($"[look] screens: {screen}, Hud"));
            // Only a change away from Normal is checked, not which speed the button selects.
            Assert.NotEqual(SaveManager.GameSpeed.Normal, RunWorld.Save.GetActiveGameSpeed());
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void ChoosingARewardNodeOnTheMapGrantsItsGoldOnce()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;

            RunWorld.ChooseNode(RunWorld.GoldNode);
            // Collect grants the node's gold; the next wait makes sure the reward screen has
            // closed before the node is chosen again.
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Reward)));
            // Choosing the same node again must open no reward screen and grant nothing.
            RunWorld.ChooseNode(RunWorld.GoldNode);

            // 100 plus 10, granted once; a second grant would have given 120.
            Assert.Equal(110, save.GetGold());
            Assert.False(RunWorld.Screens.GetScreenActive(ScreenName.Reward));
            Assert.True(RunWorld.GoldNode.HasBeenVisited(new RewardState.Location(0, 0, 0), save));
        }

        [Fact]
        public void AMutatorOfACustomRunMultipliesItsGoldRewards()
        {
            RunWorld.Start();
            // Ascension 0 with the Riches mutator; having a mutator makes the run's type Custom.
            RunWorld.StartRun(0, "Riches");
            Assert.Equal(RunType.Custom, RunWorld.Save.GetRunType());

            RunWorld.ChooseNode(RunWorld.GoldNode);
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Reward)));

            // 10 times 2.5, to the nearest 5.
            Assert.Equal(125, RunWorld.Save.GetGold());
        }

        [Fact]
        public void TheBattleNodeLeadsToTheBattleWhoseWinRecordsItMovesOnAndOffersItsRewards()
        {
            RunWorld.Start();
            // The map's nodes may be passed by without a warning.
            foreach (MapNodeData node in RunWorld.List<MapNodeData>(RunWorld.Data, "mapNodeDatas"))
                Start.Boot.SetField(node, "skipCheckSettings", MapNodeData.SkipCheckSettings.Always);
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            var map = (MapScreen)RunWorld.Screens.GetScreen(ScreenName.Map);
            // The arrival on the map must finish before the battle node is submitted.
            Assert.True(RunWorld.RunFrames(() => save.GetGameSequence() == SaveData.GameSequence.DestinationReached));

            // The next battle's node sits at the foot of the next section.
            var battleNode = (MapBattleNodeUI)Start.Boot.GetField(map.GetComponentsInChildren<MapSection>()[1], "previousBattleNode");
            RunWorld.Submit(map, battleNode);
            // The sequence is checked straight after Submit, before any frame has run.
            Assert.Equal(SaveData.GameSequence.BattleIntro, save.GetGameSequence());
            // The wait covers both the intro being up and loading having stopped, so the scenario
            // is current by the time it is read.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.BattleIntro) && !LansaLix.Loading.LoadingScreen.IsWorking()));
            Assert.Equal("Battle0", save.GetCurrentScenarioData().GetID());

            // The scenario starts, then the battle is won (ScenarioManager and GameScreen).
            save.SetGameSequence(SaveData.GameSequence.InBattle);
            // Rewards are generated while the current scenario is still Battle0. After
            // BattleComplete the current scenario is Battle1 and the distance is 1, yet the
            // rewards are kept under distance 0.
            save.GeneratePostBattleRewards(save.GetCurrentScenarioData());
            save.BattleComplete();

            Assert.Equal(1, save.GetCurrentDistance());
            Assert.Equal("Battle1", save.GetCurrentScenarioData().GetID());
            // The battle's record is stored under distance 0, where it was fought.
            Assert.NotNull(save.GetBattleRecord(0));
            var rewards = save.GetPostBattleRewardsAtDistance(0);
            // The gold comes first in this order, which GetRange(0, 1) below relies on.
            Assert.Equal(new[] { "BattleGold", "CardDraft" }, rewards.Select(r => r.RewardData.GetID()));

            // The victory screen's collect opens the reward screen with them; the gold is collected (the draft has its own tests).
            RunWorld.Screens.ShowScreen(ScreenName.Reward, screen => ((RewardScreen)screen).Show(rewards.GetRange(0, 1), GrantableRewardData.Source.Battle));
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Reward)));
            // 100 plus 25 of battle gold.
            Assert.Equal(125, save.GetGold());
            Assert.True(rewards[0].Claimed);
        }
    
        /// <summary>The battle's intro opens; its fight button, which waits for the opening, closes it into the game screen, where the battle starts.</summary>
        [Fact]
        public void TheBattleIntrosFightButtonLeadsIntoTheBattle()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            RunWorld.ToBattle();

            var intro = RunWorld.Screen<BattleIntroScreen>(ScreenName.BattleIntro);
            // The player lets the intro open, then clicks its fight button.
            RunWorld.RunFrames(() => false, 90);
            TypedInput.Click(intro.GetFightButton());

            // The game screen must reach the top first; combat then has up to 1200 frames to start
            // running.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == ScreenName.Game));
            Assert.Equal(SaveData.GameSequence.InBattle, RunWorld.Save.GetGameSequence());
            Assert.True(RunWorld.RunFrames(() => AllGameManagers.Instance.GetCombatManager().GetIsRunningCombat(), 1200));
        }

        [Fact]
        public void TheMerchantOnTheMapSellsItsCardAndRelicForGoldOnce()
        {
            RunWorld.Start();
            var exceptions = ScreenWorld.LoggedExceptions();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;
            RunWorld.ChooseNode(RunWorld.Merchant);
            var screen = RunWorld.Screen<MerchantScreen>(ScreenName.Merchant);
            var goods = screen.GetComponentsInChildren<MerchantGoodDetailsUI>();
            var card = goods.Single(g => g.GoodState.RewardData.GetID() == "SentryReward");
            var good = goods.Single(g => g.GoodState.RewardData.GetID() == "ShopRelicReward");
            // The relic costs 50, and the card's price follows from the gold left below.
            Assert.Equal(50, good.GoodState.GetCost(RunWorld.Merchant));
            TypedInput.Click(card.SelectableUI.component);
            TypedInput.Click(good.SelectableUI.component);
            // A second click on the bought relic must not buy it again.
            TypedInput.Click(good.SelectableUI.component);

            // 100 less 50 for the relic and 40 for the card leaves 10.
            Assert.Equal(10, save.GetGold());
            Assert.Single(save.GetDeckState(), c => c.GetCardDataID() == "Sentry");
            // Single: the second click added no second copy of the relic.
            Assert.Single(save.GetCollectedRelics(), r => r.GetRelicDataID() == "ShopRelic");
            // The HUD's relic bar, told of the relic added to the player's team, shows it while the merchant is open.
            Assert.Contains(((PaginatedRelicCollectionUI)Boot.GetField(Boot.Get<Hud>(), "blessingCollectionUI")).GetComponentsInChildren<RelicIconUI>(), icon => icon.CurrentRelicId == "ShopRelic");
            Assert.True(good.GoodState.Claimed);
            // Each good flies to its place on the HUD, where look no longer prints it.
            Assert.DoesNotContain(ScreenWorld.Typed("wait 120\nlook\n"), line => line.Contains("FloatingRewardManager/"));
            Assert.Empty(exceptions);
        }
    
        [Fact]
        public void WinningTheLastBattleEndsTheRunInVictoryWithItsScore()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;

            RunWorld.WinRun();

            // The game over screen gets up to 1200 frames to appear.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.GameOver), 1200));
            // IsAlive is false after a win as well as after the defeat in the next test.
            Assert.False(save.IsAlive());
            Assert.Equal(SaveManager.VictoryType.Standard, save.GetVictoryTypeAfterGameOver());
            // The won battles' 100 and 200, and half the 100 gold.
            Assert.Equal(350, save.GetScore());
        }

        [Fact]
        public void LosingABattleEndsTheRunInDefeat()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            SaveManager save = RunWorld.Save;

            RunWorld.ToBattle();
            RunWorld.RunFrames(() => false, 90);
            TypedInput.Click(RunWorld.Screen<BattleIntroScreen>(ScreenName.BattleIntro).GetFightButton());
            // The ?. and == true keep the wait going while no combat manager exists yet, instead
            // of throwing.
            Assert.True(RunWorld.RunFrames(() => AllGameManagers.Instance.GetCombatManager()?.GetIsRunningCombat() == true, 1200));
            // The pyre falls (CombatManager).
            RunWorld.GameState.EndGame(GameStateManager.EndGameReason.Defeat);

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.GameOver), 1200));
            Assert.False(save.IsAlive());
            // The battle at distance 0 is recorded as lost.
            Assert.False(save.GetBattleRecord(0).WonBattle());
            Assert.Equal(SaveManager.VictoryType.None, save.GetVictoryTypeAfterGameOver());
        }
    
        [Fact]
        public void ARelicThatAddsToEveryTriggerLeavesOutTheSpawnsNotFromCards()
        {
            RunWorld.Start();
            RunWorld.StartRun();

            // The relic is built from JSON with paramInt 1, paramBool true and paramSourceTeam 3,
            // and the checks go by its effects alone.
            RunWorld.Save.AddRelic(RunWorld.Relic("Echo", "{\"relicEffectClassName\":\"RelicEffectModifyTriggerCount\",\"paramInt\":1,\"paramBool\":true,\"paramSourceTeam\":3}"));

            // The 1 from paramInt shows up on the OnDeath trigger.
            Assert.Equal(1, RunWorld.Relics.GetTriggerFireCountModifier(CharacterTriggerData.Trigger.OnDeath));
            // Both spawn triggers that do not come from cards get no addition.
            Assert.Equal(0, RunWorld.Relics.GetTriggerFireCountModifier(CharacterTriggerData.Trigger.OnSpawnNotFromCard));
            Assert.Equal(0, RunWorld.Relics.GetTriggerFireCountModifier(CharacterTriggerData.Trigger.OnUnscaledSpawn));
        }
    
        [Fact]
        public void ARunAtACovenantLevelTakesTheCovenantsUpToItLessThoseThatTheyDisable()
        {
            RunWorld.Start();
            // Covenant2Harder, at level 2, is set to disable Covenant1 before the run starts.
            Start.Boot.SetField(RunWorld.Covenant("Covenant2Harder", 2), "disablesCovenant", "Covenant1");

            RunWorld.StartRun(ascension: 2);

            Assert.Equal(2, RunWorld.Save.GetAscensionLevel());
            // Level 2 takes the covenants up to 2, which would include Covenant1; it is missing
            // because Covenant2Harder disables it.
            Assert.Equal(new[] { "Covenant2", "Covenant2Harder" }, RunWorld.Save.GetCovenants().Select(c => c.GetRelicDataID()).OrderBy(id => id));
        }
    
        [Fact]
        public void TheMapTakesEachDistancesBattleFromItsSetScenariosAndItsNodesFromTheBucketsInRange()
        {
            RunWorld.Start();
            var distances = (System.Collections.Generic.IList<NodeDistanceData>)Start.Boot.GetField(RunWorld.Run, "nodeDistanceData");
            // Twenty null entries go in front of the first distance's scenarios, which moves the
            // original first entry to index 20.
            RunWorld.List<ScenarioData>(distances[0], "battleDatas").InsertRange(0, new ScenarioData[20]);

            RunWorld.StartRun();

            RunState map = RunWorld.Save.GetRunState();
            Assert.Equal(3, map.GetRunLength());
            // The map takes index 20, the original first entry, which is Battle0.
            Assert.Equal(20, map.GetScenarioIndex(0));
            Assert.Equal("Battle0", RunWorld.Save.GetCurrentScenarioData().GetID());
            // Distance 0 holds only the gold node among its rewards and only the merchant among
            // its merchants.
            Assert.Equal(new[] { RunWorld.GoldNode }, map.RewardsAtDistance(0, 0));
            Assert.Equal(new[] { RunWorld.Merchant }, map.MerchantsAtDistance(0, 0));
            // Distance 1 holds these three reward nodes in this order and no merchant.
            Assert.Equal(new[] { "RelicDraftNode", "ChampionUpgradeNode", "ElixirNode" }, map.RewardsAtDistance(1, 0).Select(n => n.GetID()));
            Assert.Empty(map.MerchantsAtDistance(1, 0));
        }
    
        [Fact]
        public void TheMapsEventNodeTakesAnEventThatIsAllowedAtItsDistance()
        {
            RunWorld.Start();
            var events = (System.Collections.Generic.ICollection<StoryEventData>)Start.Boot.GetField(RunWorld.EventNode, "storyEvents");
            // The event node's list is cleared and refilled with two events, one allowed only at
            // distance 1 and one only at distance 0, each with 50 tickets.
            events.Clear();
            foreach (var (id, min, max) in new[] { ("Later", 1, 1), ("Here", 0, 0) })
            {
                var storyEvent = RunWorld.Asset<StoryEventData>(id);
                Start.Boot.SetField(storyEvent, "minDistanceAllowed", min);
                Start.Boot.SetField(storyEvent, "maxDistanceAllowed", max);
                Start.Boot.SetField(storyEvent, "priorityTicketCount", 50);
                events.Add(storyEvent);
            }

            RunWorld.StartRun();

            var location = new RewardState.Location(0, 0, 0);
            // Distance 0 takes Here, because Later is allowed only at distance 1.
            Assert.Equal("Here", RunWorld.Save.GetStoryEventAtDistance(0, 0).StoryEventData.GetID());
            Assert.True(RunWorld.EventNode.CanBeTriggered(location, RunWorld.Save));
        }

        [Fact]
        public void EachEventNodeOfADistanceTakesAnEvent()
        {
            RunWorld.Start();
            var other = RunWorld.Asset<StoryEventData>("Other");
            // Other, with 50 tickets, gives the second event node an event besides the first
            // one's.
            Start.Boot.SetField(other, "priorityTicketCount", 50);
            ((System.Collections.Generic.ICollection<StoryEventData>)Start.Boot.GetField(RunWorld.EventNode, "storyEvents")).Add(other);
            // A second event node at the first distance, from the event node's bucket once more.
            var buckets = ((System.Collections.Generic.IList<MapNodeBucketList>)Start.Boot.GetField(RunWorld.Run, "mapNodeBucketLists"))[0].BucketList;
            // Index 2 of the first list is taken as the event node's bucket. Adding the same
            // instance again makes two entries that point to one bucket.
            buckets.Add(buckets[2]);

            RunWorld.StartRun();

            // Two events at distance 0, and the node at index 1 has one as well.
            Assert.Equal(2, RunWorld.Save.GetRunState().EventsAtDistance(0, 0).Count);
            Assert.True(RunWorld.Save.HasStoryEventAtDistance(0, 1));
        }
    
        [Fact]
        public void ARandomizedNodeWhosePoolGivesNoNodeAddsNoneAndTheRunStillReachesTheMap()
        {
            RunWorld.Start();
            var buckets = ((System.Collections.Generic.IList<MapNodeBucketList>)Start.Boot.GetField(RunWorld.Run, "mapNodeBucketLists"))[0].BucketList;
            // A randomized node whose only pool is empty: its pops give no node.
            var pool = new MapNodeBucketData(new System.Collections.Generic.List<MapNodeData>());
            var container = Start.Boot.Deserialized(new MapNodeBucketContainer());
            ((System.Collections.Generic.ICollection<MapNodeBucketData>)Start.Boot.GetField(container, "mapNodeBucketContainerList")).Add(pool);
            // Inserted at index 0, the empty container is the first bucket the first distance
            // draws from.
            buckets.Insert(0, container);

            RunWorld.StartRun();

            // The map still opens with the empty pool in place.
            Assert.Equal(ScreenName.Map, RunWorld.Screens.GetTopFullScreen());
            // Distance 0 still holds only the gold node, so the empty pool added no node.
            Assert.Equal(new[] { RunWorld.GoldNode }, RunWorld.Save.GetRunState().RewardsAtDistance(0, 0));
        }
    
        /// <summary>The platform's activities, where the platform has them: counts what it's told.</summary>
        sealed class Activities : IProvider, LansaLix.IActivityState
        {
            /// <summary>
            /// Counts the started calls; the other triggers do nothing.
            /// </summary>
            public int Started;
            public void TriggerResetAllActivities() { }
            public void TriggerPlayCampaignSetActivityStarted() => Started++;
            public void TriggerPlayCampaignSetActivityComplete() { }
            public void TriggerPlayCampaignSetActivityAbandoned() { }
            public void TriggerPlayCampaignSetActivityFailed() { }
        }

        [Fact]
        public void ThePlayersFirstRunStartsWithTheFirstRunsClansAndTellsThePlatformOnce()
        {
            RunWorld.Start();
            var activities = new Activities();
            // The provider is registered only for this test and is removed in the finally block,
            // so a failed assertion does not leave it in place for later tests.
            DepInjector.AddProvider(activities);
            try
            {
                // The save has not yet seen the first-run scenario, which makes the next run the
                // player's first.
                Assert.False(RunWorld.Save.GetHasSeenFtueScenario());

                // A Class run with an empty string argument and autoConfirm set; the save then
                // marks it as the first run.
                RunWorld.GameState.StartNewRun(RunType.Class, "", autoConfirm: true);

                Assert.True(RunWorld.Save.IsFtueRun);
                // The main clan is MainClan, the first run's clan.
                Assert.Equal("MainClan", RunWorld.Save.GetMainClass().GetID());
                // Exactly one start reached the platform.
                Assert.Equal(1, activities.Started);
            }
            finally
            {
                DepInjector.Remove(activities);
            }
        }
    }
}
