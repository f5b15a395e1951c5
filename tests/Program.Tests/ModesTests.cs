/*
 * Tests of the game's modes beyond a plain run: the Dragon's Hoard, the first-time run, expert
 * challenges, Soul Savior, endless runs and their mutator drafts, and new elixirs. Most tests
 * start the RunWorld harness, set up save state, act through a screen's button, a reward's state
 * or a direct save call, then run frames until a condition holds and assert on the save. The Soul
 * Savior tests use ScreenWorld and unload Boot in their own finally blocks, and the elixir test
 * uses CardWorld. Grant and OfferEndlessDraft hand a reward to a RewardState the way a battle or
 * the map would, so the reward's own screens and callbacks run.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using Start;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Program.Tests
{
    /// <summary>The game's modes beyond the plain run: the first run, endless, the Dragon's Hoard, Soul Savior.</summary>
    public class ModesTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so RunWorld is
        /// unloaded after every test in this class, even when an assertion throws; the ScreenWorld
        /// tests also unload Boot themselves.
        /// </summary>
        public void Dispose() => RunWorld.Unload();

        /// <summary>
        /// Shorthand for the run world's save. The ScreenWorld tests read ScreenWorld.Save instead,
        /// because they never start RunWorld.
        /// </summary>
        static SaveManager Save => RunWorld.Save;

        /// <summary>
        /// Grants a reward through a fresh RewardState over the save, marked as coming from a
        /// battle; done becomes the interaction-complete callback and is left null when the caller
        /// does not wait on it.
        /// </summary>
        static void Grant(GrantableRewardData reward, System.Action done = null)
        {
            new RewardState(reward, Save).GrantReward(Save, Boot.Get<PlayerManager>(), RunWorld.Screens, Boot.Get<AllGameManagers>(),
                interactionCompleteCallback: done, source: GrantableRewardData.Source.Battle);
        }

        [Fact]
        public void LootingTheDragonsHoardGrantsItsLevelsRewardsAndEmptiesIt()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // Puts 2 into the hoard before looting, so the test can check below that looting
            // drains it back to 0.
            Save.AdjustDragonsHoardOutOfCombat(2);
            // The hoard's first-time hint has been seen.
            Save.MarkOneTimeMessageComplete(OneTimeMessage.DragonHoardRewards);
            bool done = false;

            // The shared hoard reward's callback sets done, which shows that the whole grant flow
            // reached its end.
            Grant(Boot.Shared<DragonsHoardCollectionRewardData>(), () => done = true);
            // The player loots the hoard's level (of the three that its scene names) and collects it.
            ScreenWorld.Typed(@"wait 60
click DragonsHoard/DragonsHoardScreen/confirmButton
wait 120
click Reward/RewardScreen/collectButton
");

            // RunFrames returns whether the condition held within its frame limit; asserting on it
            // keeps a timeout from passing silently.
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.DragonsHoard)));
            Assert.True(done);
            // The gold comes only from the looted level's rewards, because the run starts with
            // none of its own in this world.
            Assert.Equal(120, Save.GetGold());
            Assert.Equal(0, Save.GetDragonsHoardAmount());
        }

        [Fact]
        public void APlayerWhoLeavesTheFirstRunIsSentBackIntoItFromTheMainMenu()
        {
            RunWorld.Start();
            // A Class run started on a save that has not seen the first run becomes the first-time
            // run, as the assertion two lines down checks.
            RunWorld.GameState.StartNewRun(RunType.Class, "", autoConfirm: true);
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.Map) && !LoadingScreen.IsWorking()));
            Assert.True(Save.IsFtueRun);

            // Leaving mid-run for the main menu, as a player would from the pause menu.
            RunWorld.Screens.ShowScreen(ScreenName.MainMenu);

            // The menu must come up first; the next line then waits for the game to send the
            // player back to the map.
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.MainMenu), 1200));
            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetTopFullScreen() == ScreenName.Map && !LoadingScreen.IsWorking(), 1200));
            Assert.True(Save.IsFtueRun);
            // The run that resumes is the same first run, with its main clan, and the scenario is
            // still not marked as seen.
            Assert.Equal("MainClan", Save.GetMainClass().GetID());
            Assert.False(Save.GetHasSeenFtueScenario());
        }

        [Fact]
        public void AnExpertChallengeStartedAtThePortalRunsWithItsClansMutatorsAndCovenants()
        {
            RunWorld.Start();
            SpChallengeData challenge = RunWorld.Data.FindSpChallengeData("Challenge");
            // Opens the ChallengeProgress screen set to this challenge; the start button is a
            // private field of its launch UI, so it is reached through two reflected fields.
            RunWorld.Screens.ReturnToDimensionalPortal(challenge);
            var portal = RunWorld.Screen<ChallengeProgressScreen>(ScreenName.ChallengeProgress);
            RunWorld.Submit(portal, (Component)Boot.GetField(Boot.GetField(portal, "challengeDetailsAndLaunchUI"), "startButton"));

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.Map) && !LoadingScreen.IsWorking(), 1200));
            Assert.Equal(RunType.MalickaChallenge, Save.GetRunType());
            Assert.Equal("Challenge", Save.GetSpChallengeId());
            Assert.Equal("SubClan", Save.GetMainClass().GetID());
            // The ascension level, mutators and clan all come from the challenge's data and not
            // from the player's choices.
            Assert.Equal(2, Save.GetAscensionLevel());
            Assert.Contains(Save.GetMutators(), m => m.GetRelicDataID() == "ChallengeMutator");

        }

        [Fact]
        public void SoulSaviorStaysShutWithoutItsAddOn()
        {
            ScreenWorld.ToTitle();
            try
            {
                MainMenuScreen menu = ScreenWorld.ToMainMenu();
                // The button is clicked as a player would click it, and 30 frames pass before
                // anything is checked.
                TypedInput.Click(ScreenWorld.Part<MainMenuButton>(menu, "soulSaviorButton").Button);
                ScreenWorld.Frames(30);

                // Guards the precondition: without the add-on installed, the click must leave the
                // main menu on top and open no Soul Savior screen.
                Assert.False(ScreenWorld.Save.IsDlcInstalled(DLC.Railforged));
                Assert.False(ScreenWorld.Screens.GetScreenActive(ScreenName.SoulSavior));
                Assert.Equal(ScreenName.MainMenu, ScreenWorld.Screens.GetTopFullScreen());
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void TheSoulsDialogOpenedWithAGamepadAndNoUnitSoulsGoesOnToItsIntro()
        {
            ScreenWorld.ToTitle();
            // Collects the exceptions logged while the test runs, and the last assertion requires
            // that there are none.
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            try
            {
                ScreenWorld.ToMainMenu();
                // Opening the run setup shows its tips in dialogs first, so the test waits for a
                // dialog with loading finished.
                ScreenWorld.Screens.ShowScreen(ScreenName.SoulSaviorRunSetup);
                Assert.True(ScreenWorld.Until(() => ScreenWorld.Screens.GetScreenActive(ScreenName.Dialog) && !LoadingScreen.IsWorking(), 1200));
                // The setup's tips read, the player takes up the gamepad.
                while (ScreenWorld.Screens.GetScreenActive(ScreenName.Dialog))
                    ScreenWorld.Typed("click Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 120\n");
                // A gamepad press switches the input mode, which is the case this test covers.
                ScreenWorld.Typed("pad Down\nwait 10\n");
                var souls = ScreenWorld.Part<SoulSelectionDialog>(ScreenWorld.Screens.GetScreen(ScreenName.SoulSaviorRunSetup), "soulSelectionDialog");

                // As the setup's edit button opens it; the start's content holds no souls, so its units' tab is empty.
                souls.Open(new List<string>(), ScreenWorld.Save, ScreenWorld.Screens);

                // The souls menu's intro shows and is read.
                Assert.True(ScreenWorld.Until(() => ScreenWorld.Screens.GetScreenActive(ScreenName.Dialog)));
                // Reading the intro must record it as a one-time message that has been seen.
                ScreenWorld.Typed("click Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 120\n");
                Assert.True(ScreenWorld.Save.HasSeenOneTimeMessage(OneTimeMessage.SoulsMenuIntro));
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void AfterAWonRunTheEndlessButtonLoopsTheRunAsAnEndlessOne()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // The endless button is offered only on the game-over screen of a run that was won.
            RunWorld.WinRun();
            var gameOver = RunWorld.Screen<GameOverScreen>(ScreenName.GameOver);

            RunWorld.Submit(gameOver, (Component)Boot.GetField(gameOver, "endlessButton"));

            Assert.True(RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.BattleIntro) && !LoadingScreen.IsWorking(), 1200));
            Assert.True(Save.IsEndlessRun);
            // The loop index goes from 0 to 1, and the distance and scenario restart at the first
            // battle.
            Assert.Equal(1, Save.GetRunState().GetLoopIndex());
            Assert.Equal(0, Save.GetCurrentDistance());
            Assert.Equal("Battle0", Save.GetCurrentScenarioData().GetID());
        }

        /// <summary>An endless draft's reward of the test's own: pools of boons and banes, each a mutator's reward.</summary>
        static EndlessMutatorPairRewardData EndlessDraft(int boons, int banes)
        {
            // Builds a draft asset whose two pools get count mutator rewards each. For boons = 2,
            // the positive pool holds TestBoon0 and TestBoon1, whose mutator data are
            // TestBoonMutator0 and TestBoonMutator1.
            var reward = RunWorld.Asset<EndlessMutatorPairRewardData>("TestDraft");
            foreach ((string pool, string kind, int count) in new[] { ("positiveMutatorsPool", "TestBoon", boons), ("negativeMutatorsPool", "TestBane", banes) })
            {
                // A new unnamed pool; its reward list is filled through reflection, then the pool
                // is set on the draft's field.
                var rewards = RunWorld.Asset<RewardPool>(null);
                for (int i = 0; i < count; i++)
                {
                    var mutator = RunWorld.Asset<MutatorRewardData>(kind + i);
                    Boot.SetField(mutator, "_mutatorData", RunWorld.Mutator(kind + "Mutator" + i));
                    RunWorld.List<RewardData>(rewards, "rewardDataList").Add(mutator);
                }
                Boot.SetField(reward, pool, rewards);
            }
            return reward;
        }

        /// <summary>As the map offers the endless run's first draft: through the reward's state.</summary>
        static void OfferEndlessDraft(GrantableRewardData reward, System.Action granted, System.Action done)
        {
            // Marked as coming from the map. The granted callback's argument is ignored, and done
            // is the completion callback.
            new RewardState(reward, Save).GrantReward(Save, Boot.Get<PlayerManager>(), RunWorld.Screens, Boot.Get<AllGameManagers>(),
                _ => granted(), done, GrantableRewardData.Source.Map);
        }

        [Fact]
        public void PickingAPairOfTheEndlessDraftGivesBothItsMutators()
        {
            RunWorld.Start();
            // The shared draft from the boot's data is taken before the run starts.
            var reward = Boot.Shared<EndlessMutatorPairRewardData>();
            RunWorld.StartRun();
            bool granted = false;

            // done is null because this test waits for the draft screen to close instead.
            OfferEndlessDraft(reward, () => granted = true, null);
            var screen = RunWorld.Screen<EndlessMutatorDraftScreen>(ScreenName.EndlessMutatorDraft);
            // Waits until the screen has finished animating in, so the pair can be chosen.
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            // Takes the first pair UI that holds a pair, skipping any slot that has none.
            var pair = System.Linq.Enumerable.First(screen.GetComponentsInChildren<EndlessMutatorPairUI>(), p => p.MutatorPair != null);
            RunWorld.Submit(screen, pair);

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.EndlessMutatorDraft)));
            Assert.True(granted);
            // An endless mutator goes with the run's relics.
            foreach (RewardData half in new[] { pair.MutatorPair.positive, pair.MutatorPair.negative })
                Assert.Contains(Save.GetCollectedRelics(), r => r.GetRelicDataID() == ((MutatorRewardData)half).GetRelicData().GetID());
        }

        /// <summary>An endless draft offers two pairs of unobtained boons and banes; short of either, it is skipped and the flow goes on.</summary>
        [Theory]
        [InlineData(1, 2, 0)]
        [InlineData(2, 1, 0)]
        [InlineData(2, 2, 1)]
        public void AnEndlessDraftShortOfTwoUnobtainedPairsIsSkipped(int boons, int banes, int obtainedBoons)
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // Cases: (1,2,0) has one boon, (2,1,0) has one bane, and (2,2,1) has two boons, but
            // TestBoon0 is marked obtained, leaving one unobtained boon. Each case is short of two
            // unobtained pairs.
            var reward = EndlessDraft(boons, banes);
            for (int i = 0; i < obtainedBoons; i++)
                Save.MarkEndlessRewardAsObtained("TestBoon" + i);
            bool done = false, granted = false;

            // No frames are run: the skip must finish inside this call, with done set and granted
            // left false.
            OfferEndlessDraft(reward, () => granted = true, () => done = true);

            Assert.True(done);
            Assert.False(granted);
            Assert.False(RunWorld.Screens.GetScreenActive(ScreenName.EndlessMutatorDraft));
        }

        /// <summary>The hoard holds from none up to its cap, and its cap from none up to the balance's greatest hoard.</summary>
        [Theory]
        [InlineData(3, 2, 5, 3)]
        [InlineData(3, 2, -5, 0)]
        [InlineData(3, 0, 2, 2)]
        public void TheHoardStaysWithinItsCap(int cap, int amount, int adjust, int expected)
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // The cap is set first, because adding to the hoard is clamped to it.
            Save.SetDragonsHoardCap(cap);
            Save.AdjustDragonsHoardOutOfCombat(amount);

            // Traced: cap 3 and 2 held, +5 gives 7, clamped to 3; -5 gives -3, clamped to 0; 0
            // held, +2 gives 2.
            Save.AdjustDragonsHoardOutOfCombat(adjust);

            Assert.Equal(expected, Save.GetDragonsHoardAmount());
        }

        [Fact]
        public void AChangeOfTheHoardIsToldOnceWithTheAmountBeforeIt()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            Save.SetDragonsHoardCap(5);
            Save.AdjustDragonsHoardOutOfCombat(1);
            var told = new List<(int, int)>();
            // The listener is added after the setup, so the earlier adjustment of 1 is not
            // recorded.
            Save.dragonsHoardChangedSignal.AddListener(data => told.Add((data.prevAmount, data.newAmount)));

            Save.AdjustDragonsHoardOutOfCombat(2);

            // A single signal carries the amount before the change and after it: 1 + 2 = 3.
            Assert.Equal(new[] { (1, 3) }, told);
        }

        /// <summary>The hoard's cap stays between none and the balance's greatest hoard (10).</summary>
        [Theory]
        [InlineData(5, 2, 7)]
        [InlineData(8, 5, 10)]
        [InlineData(2, -5, 0)]
        public void TheHoardsCapStaysWithinTheGreatestHoard(int cap, int raise, int expected)
        {
            RunWorld.Start();
            RunWorld.StartRun();
            Save.SetDragonsHoardCap(cap);

            // Traced: 5 + 2 = 7; 8 + 5 = 13, clamped to 10; 2 - 5 = -3, clamped to 0.
            Save.AdjustDragonsHoardCap(raise);

            Assert.Equal(expected, Save.GetDragonsHoardCap());
        }

        /// <summary>The first run counts as seen once the player is past its first battle, or when forced at its start; never from another run type.</summary>
        [Theory]
        [InlineData(RunType.Class, false, false, false)]
        [InlineData(RunType.Class, true, false, true)]
        [InlineData(RunType.Class, false, true, true)]
        [InlineData(RunType.Custom, true, true, false)]
        public void TheFirstRunCountsAsSeenOnceAdvanced(RunType runType, bool pastFirstBattle, bool force, bool seen)
        {
            RunWorld.Start();
            // The starting conditions are built by hand so that the same setup can start either a
            // Class run or a Custom run.
            var conditions = new StartingConditions();
            conditions.SetMainClass(RunWorld.MainClass.GetID());
            conditions.SetSubClass(RunWorld.SubClass.GetID());
            conditions.SetClassLevelsAndUnlocks(Save.CreateStartingConditionClassLevelsAndUnlocks());
            conditions.SetPyreCharacterId(Save.GetDefaultPyreCharacterData().GetID());
            RunWorld.GameState.StartRun(runType, null, conditions, runType == RunType.Class);
            RunWorld.RunFrames(() => RunWorld.Screens.GetScreenActive(ScreenName.Map) && !LoadingScreen.IsWorking());
            if (pastFirstBattle)
            {
                // Winning one battle puts the player past the first battle of the run.
                RunWorld.ToBattle();
                RunWorld.WinBattle();
            }

            // force counts the run as seen even at its start, but only for a Class run, as the
            // Custom case shows.
            Save.SetFtueScenarioSeenIfAdvanced(force);

            Assert.Equal(seen, Save.GetHasSeenFtueScenario());
        }

        /// <summary>
        /// A new elixir of the draft starts with its configured base upgrade; without one, with an
        /// upgrade of its own list that this draft hasn't used yet, which it then counts as used.
        /// </summary>
        [Theory]
        [InlineData(true, 0, "Base")]
        [InlineData(false, 1, "Second")]
        [InlineData(false, 2, null)]
        public void ANewElixirStartsWithItsBaseOrAnUnusedUpgrade(bool hasBase, int used, string expected)
        {
            CardWorld.Start();
            var elixir = CardWorld.Card("{\"id\":\"Elixir\"}");
            var upgrades = new[] { CardWorld.Upgrade("{\"upgradeTitleKey\":\"First\"}"), CardWorld.Upgrade("{\"upgradeTitleKey\":\"Second\"}") };
            upgrades[0].name = "First";
            upgrades[1].name = "Second";
            var data = Boot.Deserialized(new ElixirData());
            Boot.SetField(data, "elixir", elixir);
            RunWorld.List<CardUpgradeData>(data, "upgrades").AddRange(upgrades);
            if (hasBase)
            {
                var baseUpgrade = CardWorld.Upgrade("{}");
                baseUpgrade.name = "Base";
                Boot.SetField(data, "baseUpgrade", baseUpgrade);
            }
            var configuration = Boot.Deserialized(ScriptableObject.CreateInstance<ElixirConfigurationData>());
            RunWorld.List<ElixirData>(configuration, "elixirs").Add(data);
            // The first used upgrades of the elixir's list count as already used by this draft.
            var usedUpgrades = new List<CardUpgradeData>(System.Linq.Enumerable.Take(upgrades, used));

            // Traced: with a base upgrade, Base is the initial upgrade. Without one, and First
            // used, Second is picked and added to the used list. With both used, there is none:
            // initial is null and the card gets no upgrade.
            CardState made = ElixirHelper.GenerateNewElixir(elixir, configuration, CardWorld.Save, Boot.Get<RelicManager>(), usedUpgrades, out CardUpgradeData initial);

            Assert.Equal(expected, initial?.name);
            Assert.Equal("Elixir", made.GetCardDataID());
            Assert.Equal(expected == null ? 0 : 1, made.GetCardStateModifiers().GetCardUpgrades().Count);
            // Only an upgrade picked from the list is counted as used; the base upgrade is never
            // added.
            Assert.Equal(!hasBase && expected != null, usedUpgrades.Contains(initial));
        }
    }
}
