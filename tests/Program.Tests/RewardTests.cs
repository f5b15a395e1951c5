/*
 * Drives a run through the reward paths that follow battles and merchant visits, then checks the
 * save's deck, relics and gold, and in one test the HUD. Each test starts its own world and
 * Dispose unloads it, so every test begins fresh; the static helpers all read the current world's
 * save through Save. Preload brings a screen's scene up before Collect shows the reward screen.
 * Collect, PickService and CollectAtTheSecondDistance each end on a screen that the test then
 * looks up. Most tests wait for a screen's animatingIn or waitingForAnimation field to clear
 * before clicking, so the click comes after the screen has opened.
 */
using System.Collections.Generic;
using System.Linq;
using Start;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>What the player takes and changes between battles: rewards, drafts, upgrades and the merchant's card services.</summary>
    public class RewardTests : System.IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the world is
        /// unloaded after every test, including one that fails an assertion.
        /// </summary>
        public void Dispose() => RunWorld.Unload();

        /// <summary>
        /// An expression-bodied getter, read on each access rather than cached, so it follows
        /// whichever save the current world holds after Start and StartRun.
        /// </summary>
        static SaveManager Save => RunWorld.Save;

        /// <summary>The screens that the battle preloads before its victory (GameScreen), each once its scene is up.</summary>
        static void Preload(params ScreenName[] screens)
        {
            // Several screens can be queued before any waiting, and the single wait below then
            // covers all of them.
            foreach (ScreenName screen in screens)
                LansaLix.Loading.LoadingScreen.AddTask(new LansaLix.Loading.PreloadAdditiveScreen(screen), true);
            // The wait's result is not asserted, so this helper itself never fails on a slow load.
            RunWorld.RunFrames(() => !LansaLix.Loading.LoadingScreen.IsWorking());
        }

        /// <summary>The reward screen shows the rewards, as the victory screen hands them on, and the player collects.</summary>
        static void Collect(params GrantableRewardData[] rewards)
        {
            // Each reward data is wrapped in a fresh RewardState bound to the current save, in the
            // order given. The states are built before the screen is shown, so the callback only
            // hands them on.
            var states = rewards.Select(r => new RewardState(r, Save)).ToList();
            // The callback gets the shown screen and casts it to RewardScreen. The source is
            // always Battle here, whatever the rewards are.
            RunWorld.Screens.ShowScreen(ScreenName.Reward, screen => ((RewardScreen)screen).Show(states, GrantableRewardData.Source.Battle));
            // Clicking collect is what grants the rewards. Tests that pass the card draft find the
            // draft screen open afterwards.
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
        }

        /// <summary>The merchant on the map, and the buy button of its service for this reward, which the player clicks.</summary>
        static void PickService(string reward)
        {
            // Choosing the merchant's node opens the merchant screen, which the next line looks
            // up.
            RunWorld.ChooseNode(RunWorld.Merchant);
            var merchant = RunWorld.Screen<MerchantScreen>(ScreenName.Merchant);
            // Single throws unless exactly one service offers this reward id. A service with no
            // good state is skipped by the null-conditional rather than causing an exception.
            var service = merchant.GetComponentsInChildren<MerchantServiceUI>().Single(s => s.GoodState?.RewardData.GetID() == reward);
            // The click goes to the service's selectable component, not to the service object
            // itself.
            TypedInput.Click(service.SelectableUI.component);
        }

        /// <summary>The first battle is won (with what the player does after it); on the map the player picks the node of the next distance, and collects its reward.</summary>
        static void CollectAtTheSecondDistance(string node, System.Action afterBattle = null)
        {
            // The optional action runs after the battle is reached and before it is won, so
            // whatever it does happens while the battle is still current.
            RunWorld.ToBattle();
            afterBattle?.Invoke();
            RunWorld.WinBattle();
            // The node is looked up by id in the game data. Winning the battle is what lets the
            // player move on to a node of the next distance.
            RunWorld.ChooseNode(RunWorld.Data.FindMapNodeData(node));
            // Collecting here opens the node's own screen (relic draft, champion upgrade), which
            // the caller looks up next.
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
        }

        /// <summary>On the deck screen, the player clicks the card and then confirms.</summary>
        static void ChooseOnDeckScreen(string cardId)
        {
            var deck = RunWorld.Screen<DeckScreen>(ScreenName.Deck);
            // The wait is capped at 120 frames and its result is not checked, so the click goes
            // ahead even if the flag is still set.
            RunWorld.RunFrames(() => !(bool)Boot.GetField(deck, "waitingForAnimation"), 120);
            // First rather than Single, because the deck can hold several copies of the card, as
            // with the two starters in the purge test. Any one of them serves as the choice.
            var card = deck.GetComponentsInChildren<CardUI>().First(c => c.GetCardState()?.GetCardDataID() == cardId);
            TypedInput.Click(card);
            // Clicking the card only selects it; the confirm button is what applies the merchant's
            // service.
            RunWorld.Click(deck, "confirmButton");
        }

        [Fact]
        public void PickingACardOfTheDraftAddsItToTheDeck()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // The draft is preloaded here because this test collects the draft directly, with no
            // battle to preload it.
            Preload(ScreenName.Draft);

            // A battle's draft: a card of each clan.
            Collect(RunWorld.Data.FindRewardData("CardDraft"));
            var screen = RunWorld.Screen<CardDraftScreen>(ScreenName.Draft);
            // Single fails unless the draft shows exactly one Brute.
            var card = screen.GetComponentsInChildren<CardUI>().Single(c => c.GetCardState()?.GetCardDataID() == "Brute");
            // The click waits until the draft has finished animating in.
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            TypedInput.Click(card);

            // The draft screen closing marks the pick as taken, so the deck is read only after
            // that.
            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Draft)));
            // The start deck holds no Brute, so exactly one Brute means the pick added one card.
            Assert.Single(Save.GetDeckState(), c => c.GetCardDataID() == "Brute");
        }

        [Fact]
        public void SkippingTheCardDraftGivesItsGold()
        {
            RunWorld.Start();
            // The skip gold is read, changed and written back. Writing it back keeps the change
            // even when the field holds a struct, in which case only a boxed copy would otherwise
            // be changed.
            var skipGold = Boot.GetField(RunWorld.Balance, "goldForSkippingRewards");
            Boot.SetField(skipGold, "cardDraft", 15);
            Boot.SetField(RunWorld.Balance, "goldForSkippingRewards", skipGold);
            // The balance is set before StartRun, so the run uses the changed value.
            RunWorld.StartRun();

            Collect(RunWorld.Data.FindRewardData("CardDraft"));
            var screen = RunWorld.Screen<CardDraftScreen>(ScreenName.Draft);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            RunWorld.Click(screen, "skipButton");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Draft)));
            // The run starts with 100 gold; adding the 15 set above gives 115.
            Assert.Equal(115, Save.GetGold());
            // Neither draft card reached the deck, so skipping took no card.
            Assert.DoesNotContain(Save.GetDeckState(), c => c.GetCardDataID() == "Brute" || c.GetCardDataID() == "Firebolt");
        }

        [Fact]
        public void AFlattenedDraftOffersCardsOfItsCeilingRarity()
        {
            RunWorld.Start();
            var draft = RunWorld.Data.FindRewardData("CardDraft");
            // With flattening on and the ceiling set to Uncommon, Brute and Firebolt are made
            // Uncommon, so at least one card of each clan sits at the ceiling rarity.
            Boot.SetField(draft, "flattenRarityForDraftRate", true);
            Boot.SetField(draft, "rarityCeilingOverride", CollectableRarity.Uncommon);
            foreach (string id in new[] { "Brute", "Firebolt" })
                Boot.SetField(RunWorld.Data.FindCardData(id), "rarity", CollectableRarity.Uncommon);
            RunWorld.StartRun();

            Collect(draft);
            var screen = RunWorld.Screen<CardDraftScreen>(ScreenName.Draft);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            // Contains rather than Equal: the draft only has to offer at least one of the two
            // cards at the ceiling rarity.
            Assert.Contains(screen.GetComponentsInChildren<CardUI>(), c => c.GetCardState()?.GetCardDataID() == "Brute" || c.GetCardState()?.GetCardDataID() == "Firebolt");
        }

        [Fact]
        public void PickingARelicOfTheRelicDraftGivesIt()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // The list is taken before the steps and checked only at the end.
            List<string> exceptions = ScreenWorld.LoggedExceptions();

            // The battle's card draft reveals its cards; its scene goes with the battle's.
            CollectAtTheSecondDistance("RelicDraftNode", () =>
            {
                Preload(ScreenName.Draft);
                Collect(RunWorld.Data.FindRewardData("CardDraft"));
                RunWorld.RunFrames(() => !(bool)Boot.GetField(RunWorld.Screen<CardDraftScreen>(ScreenName.Draft), "animatingIn"));
            });
            var screen = RunWorld.Screen<RelicDraftScreen>(ScreenName.RelicChoice);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            // Slots that have no relic data are dropped before the comparison.
            var relics = screen.GetComponentsInChildren<RelicInfoUI>().Where(r => r.relicData != null).ToList();
            // The ids are sorted so that the check does not depend on the order in which the draft
            // lays the relics out.
            Assert.Equal(new[] { "Bulwark", "Ember", "Hoardstone" }, relics.Select(r => r.relicData.GetID()).OrderBy(id => id));
            // The first shown relic is picked, whichever it is; the checks below go by its id.
            TypedInput.Click(relics[0]);

            // The relic stands among the run's relics, and in the HUD's relic bar beside the starter relics.
            RunWorld.RunFrames(() => false, 60);
            Assert.Single(Save.GetCollectedRelics(), r => r.GetRelicDataID() == relics[0].relicData.GetID());
            var bar = (PaginatedRelicCollectionUI)Boot.GetField(Boot.Get<Hud>(), "blessingCollectionUI");
            // Equal compares the two sequences in order, so the bar's icons must match the
            // collected relics one for one, starter relics included.
            Assert.Equal(Save.GetCollectedRelics().Select(r => r.GetRelicDataID()), bar.GetComponentsInChildren<RelicIconUI>().Select(icon => icon.CurrentRelicId));
            // The logged exceptions are joined into the failure message, so a failure shows what
            // was logged.
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void TheMerchantsEnhancerUpgradesTheCardChosenOnTheDeckScreen()
        {
            RunWorld.Start();
            RunWorld.StartRun();

            PickService("WhetstoneReward");
            // The start deck holds two SubClanStarter copies, and the deck screen's choice picks
            // one of them.
            ChooseOnDeckScreen("SubClanStarter");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Deck)));
            // Any card that carries the Sharpened upgrade is counted, so the next assertion
            // requires exactly one upgraded card, and requires it to be SubClanStarter.
            var upgraded = Save.GetDeckState().Where(c => c.GetCardStateModifiers().GetCardUpgrades().Any(u => u.GetCardUpgradeDataId() == "Sharpened"));
            Assert.Equal(new[] { "SubClanStarter" }, upgraded.Select(c => c.GetCardDataID()));
            // 100 start gold with 70 left, so the service cost 30.
            Assert.Equal(70, Save.GetGold());
        }

        [Fact]
        public void TheMerchantsPurgeTakesTheCardChosenOnTheDeckScreenOutOfTheDeck()
        {
            RunWorld.Start();
            RunWorld.StartRun();
            // The count is read first so the check below does not rest on how many starters the
            // deck starts with.
            int copies = Save.GetDeckState().Count(c => c.GetCardDataID() == "MainClanStarter");

            PickService("Purge");
            ChooseOnDeckScreen("MainClanStarter");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Deck)));
            // Only one copy is removed, even though the card was chosen by id among several
            // copies.
            Assert.Equal(copies - 1, Save.GetDeckState().Count(c => c.GetCardDataID() == "MainClanStarter"));
            // 100 start gold with 75 left, so the purge cost 25.
            Assert.Equal(75, Save.GetGold());
        }

        /// <summary>
        /// The elixir node's card, played in a battle: the elixir screen offers the elixir, which
        /// the player clicks, and it comes into the hand.
        /// </summary>
        [Fact]
        public void TheElixirNodesCardMixesTheElixirThatThePlayerPicksIntoTheHand()
        {
            CombatWorld.Start();
            // The elixir reward's card data is the card added to the deck and played below.
            var mix = (CardRewardData)CombatWorld.Save.GetAllGameData().FindRewardData("ElixirReward");
            // The copies are added before the battle starts, so they are in the deck the battle
            // draws from.
            for (int i = 0; i < 5; i++)
                CombatWorld.Save.AddCardToDeck(mix.GetCardData());
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            HandUI hand = AllGameManagers.Instance.GetHandUI();
            // Waits at most 300 frames for every card in the hand to be playable. The result is
            // not checked, and All is true on an empty hand.
            EngineHost.RunUntil(() => hand.GetCardUIList().All(card => card.IsCardInteractable()), 300);
            // PlayCard runs as a coroutine on the combat object, targets the selected room and has
            // an empty completion callback. The test waits on the screen that the card opens, not
            // on the coroutine.
            CombatWorld.Combat.StartCoroutine(hand.PlayCard(0, CombatWorld.Rooms.GetSelectedRoom(), null, () => { }));

            var screen = RunWorld.Screen<ElixirDraftScreen>(ScreenName.Elixir);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            // Single requires the elixir screen to offer exactly one Elixir card.
            TypedInput.Click(screen.GetComponentsInChildren<CardUI>().Single(c => c.GetCardState()?.GetCardDataID() == "Elixir"));

            // The chosen Elixir must reach the hand within 600 frames.
            Assert.True(EngineHost.RunUntil(() => AllGameManagers.Instance.GetCardManager().GetHand().Any(c => c.GetCardDataID() == "Elixir"), 600));
            // The faults must stay empty as well, so the card arriving is not enough on its own.
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void ChoosingAChampionUpgradeGivesItToTheChampionCard()
        {
            RunWorld.Start();
            RunWorld.StartRun();

            // No after-battle action is passed; only the champion upgrade node's screen is needed.
            CollectAtTheSecondDistance("ChampionUpgradeNode");
            var screen = RunWorld.Screen<ChampionUpgradeScreen>(ScreenName.ChampionUpgrade);
            // The first upgrade choice is clicked, whichever it is; the assertion below expects it
            // to be MainClanEmpowered.
            TypedInput.Click(screen.GetComponentInChildren<UpgradeCardChoiceItem>().SelectableUI.component);

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.ChampionUpgrade)));
            // Single requires the deck to hold exactly one champion card.
            var card = Save.GetDeckState().Single(c => c.IsChampionCard());
            // Equal on the whole list: the champion must carry exactly this one upgrade and no
            // other.
            Assert.Equal(new[] { "MainClanEmpowered" }, card.GetCardStateModifiers().GetCardUpgrades().Select(u => u.GetCardUpgradeDataId()));
        }
    }
}
