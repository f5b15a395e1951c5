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

        /// <summary>The card draft's screen, with one card view in its row for the screen to copy.</summary>
        static void DraftScreen()
        {
            RunWorld.ScreenScene<CardDraftScreen>(ScreenName.Draft, parts: draft =>
            {
                foreach (string fx in new[] { "itemRevealFX", "itemFocusFX" })
                    Boot.SetField(draft, fx, RunWorld.Part<VFXData>(draft));
                RunWorld.Part<CardUI>((Component)Boot.GetField(draft, "itemLayout"), typeof(LansaLix.GameUISelectableButton));
            });
        }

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

        [Fact]
        public void PickingACardOfTheDraftAddsItToTheDeck()
        {
            RunWorld.Start();
            DraftScreen();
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
    }
}
