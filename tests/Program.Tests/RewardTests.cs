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
        public void Dispose() => RunWorld.Unload();

        static SaveManager Save => RunWorld.Save;

        /// <summary>A common card of the main clan, in a draft reward's pool.</summary>
        static DraftRewardData CardDraft(params string[] ids)
        {
            var pool = RunWorld.Asset<CardPool>(null);
            var cards = (IList<CardData>)Boot.GetField(pool, "cardDataList");
            foreach (string id in ids)
            {
                CardData card = RunWorld.Card(id);
                Boot.SetField(card, "rarity", CollectableRarity.Common);
                Boot.SetField(card, "linkedClass", RunWorld.MainClass);
                cards.Add(card);
            }
            var draft = RunWorld.Asset<DraftRewardData>("CardDraft");
            Boot.SetField(draft, "draftPool", pool);
            Boot.SetField(draft, "classType", RunState.ClassType.MainClass);
            RunWorld.List<GrantableRewardData>(RunWorld.Data, "rewardDatas").Add(draft);
            return draft;
        }

        /// <summary>The screens that the battle preloads before its victory (GameScreen), each once its scene is up.</summary>
        static void Preload(params ScreenName[] screens)
        {
            foreach (ScreenName screen in screens)
                LansaLix.Loading.LoadingScreen.AddTask(new LansaLix.Loading.PreloadAdditiveScreen(screen), true);
            RunWorld.RunFrames(() => !LansaLix.Loading.LoadingScreen.IsWorking());
        }

        /// <summary>The reward screen shows the rewards, as the victory screen hands them on, and the player collects.</summary>
        static void Collect(params GrantableRewardData[] rewards)
        {
            var states = rewards.Select(r => new RewardState(r, Save)).ToList();
            RunWorld.Screens.ShowScreen(ScreenName.Reward, screen => ((RewardScreen)screen).Show(states, GrantableRewardData.Source.Battle));
            RunWorld.Click(RunWorld.Screen<RewardScreen>(ScreenName.Reward), "collectButton");
        }

        /// <summary>The merchant sells the given service alone, in its content's one service slot.</summary>
        static void MerchantService(GrantableRewardData service, int cost)
        {
            Boot.SetField(service, "_isServiceMerchantReward", true);
            Boot.SetField(service, "costs", new[] { cost });
            RunWorld.List<GrantableRewardData>(RunWorld.Data, "rewardDatas").Add(service);
            var goods = (ICollection<MerchantRewardData>)Boot.GetField(RunWorld.Merchant, "rewards");
            goods.Clear();
            goods.Add(new MerchantRewardData(service, null, true));
            var content = ((GameObject)Boot.GetField(RunWorld.Merchant, "merchantScreenContentPrefab")).GetComponent<MerchantScreenContent>();
            var slot = RunWorld.Part<MerchantServiceUI>(content);
            Boot.SetField(slot, "buyButton", RunWorld.Part<BuyButton>(slot));
            ((Component)Boot.GetField(slot, "buyButton")).gameObject.AddComponent<LansaLix.GameUISelectableButton>();
            content.ServiceUIs.Add(slot);
        }

        /// <summary>A click, as the input manager hands it to a screen.</summary>
        static void Click(IScreen screen, Component part)
        {
            var ui = part.GetComponentInChildren<LansaLix.IGameUIComponent>();
            var click = new LansaLix.CoreInputControlMapping(new LansaLix.MappingID(InputManager.Controls.Clicked), LansaLix.InputDeviceType.Mouse, LansaLix.InputType.Button, LansaLix.InputFilter.None, LansaLix.InputGesture.Pressed, LansaLix.MouseButton.Left);
            screen.ApplyScreenInput(click, ui, InputManager.Controls.Clicked);
            Boot.Frame();
        }

        /// <summary>On the deck screen, the player clicks the card and then confirms.</summary>
        static void ChooseOnDeckScreen(string cardId)
        {
            var deck = RunWorld.Screen<DeckScreen>(ScreenName.Deck);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(deck, "waitingForAnimation"), 120);
            var card = deck.GetComponentsInChildren<CardUI>().First(c => c.GetCardState()?.GetCardDataID() == cardId);
            Click(deck, card);
            Click(deck, (Component)Boot.GetField(deck, "confirmButton"));
        }

        [Fact]
        public void PickingACardOfTheDraftAddsItToTheDeck()
        {
            RunWorld.Start();
            var draft = CardDraft("Drafted");
            RunWorld.StartRun();
            Preload(ScreenName.Draft);

            Collect(draft);
            var screen = RunWorld.Screen<CardDraftScreen>(ScreenName.Draft);
            var card = screen.GetComponentsInChildren<CardUI>().Single(c => c.GetCardState()?.GetCardDataID() == "Drafted");
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            RunWorld.Submit(screen, card);

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Draft)));
            Assert.Single(Save.GetDeckState(), c => c.GetCardDataID() == "Drafted");
        }

        [Fact]
        public void SkippingTheCardDraftGivesItsGold()
        {
            RunWorld.Start();
            var draft = CardDraft("Drafted");
            var skipGold = Boot.GetField(RunWorld.Balance, "goldForSkippingRewards");
            Boot.SetField(skipGold, "cardDraft", 15);
            Boot.SetField(RunWorld.Balance, "goldForSkippingRewards", skipGold);
            RunWorld.StartRun();

            Collect(draft);
            var screen = RunWorld.Screen<CardDraftScreen>(ScreenName.Draft);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            RunWorld.Submit(screen, (Component)Boot.GetField(screen, "skipButton"));

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Draft)));
            Assert.Equal(115, Save.GetGold());
            Assert.DoesNotContain(Save.GetDeckState(), c => c.GetCardDataID() == "Drafted");
        }

        [Fact]
        public void PickingARelicOfTheRelicDraftGivesIt()
        {
            RunWorld.Start();
            var pool = RunWorld.Asset<RelicPool>(null);
            ((IList<CollectableRelicData>)Boot.GetField(pool, "relicDataList")).Add(RunWorld.Relic("Drafted"));
            var draft = RunWorld.Asset<RelicDraftRewardData>("RelicDraft");
            Boot.SetField(draft, "draftPool", pool);
            Boot.SetField(draft, "ignoreClassFilter", true);
            RunWorld.List<GrantableRewardData>(RunWorld.Data, "rewardDatas").Add(draft);
            RunWorld.StartRun();

            Collect(draft);
            var screen = RunWorld.Screen<RelicDraftScreen>(ScreenName.RelicChoice);
            RunWorld.RunFrames(() => !(bool)Boot.GetField(screen, "animatingIn"));
            RunWorld.Submit(screen, screen.GetComponentsInChildren<RelicInfoUI>().Single(r => r.relicData != null));

            // The relic flies to the HUD's relic bar, which isn't up here.
            Assert.Single(Save.GetCollectedRelics(), r => r.GetRelicDataID() == "Drafted");
        }

        [Fact]
        public void TheMerchantsEnhancerUpgradesTheCardChosenOnTheDeckScreen()
        {
            RunWorld.Start();
            var upgrade = RunWorld.Asset<CardUpgradeData>("Sharpened");
            Boot.SetField(upgrade, "bonusDamage", 3);
            var enhancer = RunWorld.Asset<EnhancerData>("Whetstone");
            var effect = Boot.Deserialized(JsonUtility.FromJson<RelicEffectData>("{\"relicEffectClassName\":\"RelicEffectCardUpgrade\"}"));
            Boot.SetField(effect, "paramCardUpgradeData", upgrade);
            RunWorld.List<RelicEffectData>(enhancer, "effects").Add(effect);
            RunWorld.List<EnhancerData>(RunWorld.Data, "enhancerDatas").Add(enhancer);
            var reward = RunWorld.Asset<EnhancerRewardData>("WhetstoneReward");
            Boot.SetField(reward, "_enhancerData", enhancer);
            MerchantService(reward, 30);
            RunWorld.StartRun();

            RunWorld.ChooseNode(RunWorld.Merchant);
            var merchant = RunWorld.Screen<MerchantScreen>(ScreenName.Merchant);
            var service = merchant.GetComponentInChildren<MerchantServiceUI>();
            RunWorld.Submit(merchant, service.SelectableUI.component);
            ChooseOnDeckScreen("SubClanStarter");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Deck)));
            var upgraded = Save.GetDeckState().Where(c => c.GetCardStateModifiers().GetCardUpgrades().Any(u => u.GetCardUpgradeDataId() == "Sharpened"));
            Assert.Equal(new[] { "SubClanStarter" }, upgraded.Select(c => c.GetCardDataID()));
            Assert.Equal(70, Save.GetGold());
        }

        [Fact]
        public void TheMerchantsPurgeTakesTheCardChosenOnTheDeckScreenOutOfTheDeck()
        {
            RunWorld.Start();
            MerchantService(RunWorld.Asset<PurgeRewardData>("Purge"), 25);
            RunWorld.StartRun();
            int copies = Save.GetDeckState().Count(c => c.GetCardDataID() == "MainClanStarter");

            RunWorld.ChooseNode(RunWorld.Merchant);
            var merchant = RunWorld.Screen<MerchantScreen>(ScreenName.Merchant);
            RunWorld.Submit(merchant, merchant.GetComponentInChildren<MerchantServiceUI>().SelectableUI.component);
            ChooseOnDeckScreen("MainClanStarter");

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.Deck)));
            Assert.Equal(copies - 1, Save.GetDeckState().Count(c => c.GetCardDataID() == "MainClanStarter"));
            Assert.Equal(75, Save.GetGold());
        }

        [Fact]
        public void ChoosingAChampionUpgradeGivesItToTheChampionCard()
        {
            RunWorld.Start();
            // The main clan's champion card spawns a champion unit, whose upgrade tree holds one upgrade.
            if (!SubtypeManager.AllData.Any(s => s.IsChampion))
            {
                var subtype = new SubtypeData();
                Boot.SetField(subtype, "_subtype", "Champion");
                Boot.SetField(subtype, "_isChampion", true);
                SubtypeManager.AllData.Add(subtype);
            }
            var unit = RunWorld.Asset<CharacterData>("MainClanChampionUnit");
            RunWorld.List<string>(unit, "subtypeKeys").Add(SubtypeManager.AllData.First(s => s.IsChampion).Key);
            RunWorld.List<CharacterData>(RunWorld.Data, "characterDatas").Add(unit);
            ChampionData champion = RunWorld.List<ChampionData>(RunWorld.MainClass, "champions")[0];
            Boot.SetField(champion.championCardData, "cardType", CardType.Monster);
            Boot.SetField(champion.championCardData, "linkedClass", RunWorld.MainClass);
            RunWorld.List<CardEffectData>(champion.championCardData, "effects").Add(new CardEffectData("CardEffectSpawnMonster", unit, Team.Type.Monsters));
            var branch = Boot.Deserialized(new CardUpgradeTreeData.UpgradeTree());
            RunWorld.List<CardUpgradeData>(branch, "cardUpgrades").Add(RunWorld.Asset<CardUpgradeData>("Empowered"));
            champion.upgradeTree = RunWorld.Asset<CardUpgradeTreeData>(null);
            champion.upgradeTree.GetUpgradeTrees().Add(branch);
            var reward = RunWorld.Asset<ChampionUpgradeRewardData>("ChampionUpgrade");
            RunWorld.List<GrantableRewardData>(RunWorld.Data, "rewardDatas").Add(reward);
            RunWorld.StartRun();

            Collect(reward);
            var screen = RunWorld.Screen<ChampionUpgradeScreen>(ScreenName.ChampionUpgrade);
            RunWorld.Submit(screen, (Component)screen.GetComponentInChildren<UpgradeCardChoiceItem>().SelectableUI);

            Assert.True(RunWorld.RunFrames(() => !RunWorld.Screens.GetScreenActive(ScreenName.ChampionUpgrade)));
            var card = Save.GetDeckState().Single(c => c.IsChampionCard());
            Assert.Equal(new[] { "Empowered" }, card.GetCardStateModifiers().GetCardUpgrades().Select(u => u.GetCardUpgradeDataId()));
        }
    }
}
