using System;
using System.Collections.Generic;
using System.Linq;
using Start;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The game screen and the hand: a battle that the game screen starts draws the opening hand,
    /// the player plays cards from it, the turn's end discards it, and the battle's end leads to
    /// the rewards or to the game over. Each test plays a battle of the combat fixture
    /// (<see cref="CombatWorld"/>).
    /// </summary>
    public class GameScreenTests : IDisposable
    {
        public void Dispose() => Boot.Unload();

        static CardManager Cards => AllGameManagers.Instance.GetCardManager();
        static HandUI Hand => AllGameManagers.Instance.GetHandUI();

        /// <summary>A spell that deals 5 damage to the unit that the player drops it on.</summary>
        const string Strike = "{\"cost\":1,\"cardType\":0,\"targetsRoom\":true,\"effects\":[{\"effectStateName\":\"CardEffectDamage\",\"paramInt\":5,\"targetMode\":12,\"targetTeamType\":1}]}";

        /// <summary>The run's deck: this many copies of the card, each its own.</summary>
        static List<CardState> Deck(int count, string json = Strike)
        {
            var deck = new List<CardState>();
            for (int i = 0; i < count; i++)
                deck.Add(CombatWorld.Save.AddCardToDeck(CombatWorld.Card("Card" + i, json)));
            return deck;
        }

        /// <summary>
        /// The player plays the card at this place in the hand on the unit (with the keys, once the
        /// drawn cards have come into the hand), and the battle resolves it.
        /// </summary>
        static bool Play(int index, CharacterState target) => Play(index, target.GetCurrentRoomIndex(), target.GetSpawnPoint());

        static bool Play(int index, int room, SpawnPoint target = null)
        {
            UnityEngine.EngineHost.RunUntil(() => Hand.GetCardUIList().All(card => card.IsCardInteractable()), 300);
            bool played = false;
            CombatWorld.Run(Hand.PlayCard(index, room, target, () => played = true));
            // A played card waits aside until its effects have resolved.
            UnityEngine.EngineHost.RunUntil(() => Cards.GetDiscardBufferPile().Count == 0, 600);
            return played;
        }

        [Fact]
        public void TheFirstTurnAfterDeploymentDrawsTheOpeningHandIntoTheHand()
        {
            CombatWorld.Start();
            Deck(9);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });
            Assert.Equal(0, Cards.GetNumCardsInHand());

            CombatWorld.EndTurn();

            int handSize = CombatWorld.Save.GetBalanceData().GetStartOfTurnCards();
            Assert.Equal(handSize, Cards.GetNumCardsInHand());
            Assert.Equal(Cards.GetHand(), Hand.GetCardUIList().Select(ui => ui.GetCardState()));
            Assert.Equal(9 - handSize, Cards.GetDrawPile().Count);
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void APlayedCardPaysItsCostHitsTheUnitThatThePlayerChoseAndGoesToTheDiscardPile()
        {
            CombatWorld.Start();
            Deck(5);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);
            CardState card = Cards.GetHand()[0];
            int energy = CombatWorld.Player.GetEnergy();

            Assert.True(Play(0, hero));

            Assert.Equal(energy - 1, CombatWorld.Player.GetEnergy());
            Assert.Equal(15, hero.GetHP());
            Assert.Contains(card, Cards.GetDiscardPile());
            Assert.Equal(Cards.GetHand(), Hand.GetCardUIList().Select(ui => ui.GetCardState()));
            Assert.Equal(4, Cards.GetNumCardsInHand());
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void EndingTheTurnDiscardsTheHandAndTheNextTurnDrawsAFreshOne()
        {
            CombatWorld.Start();
            Deck(10);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            List<CardState> firstHand = Cards.GetHand(true);

            // The player presses the battle HUD's end turn button.
            GameScreen screen = AllGameManagers.Instance.GetGameScreen();
            Assert.True(UnityEngine.EngineHost.RunUntil(() => screen.IsInteractable() && ((Component)screen.GetEndTurnButton()).GetComponent<EndTurnUI>().Active, 600));
            TypedInput.Click(screen.GetEndTurnButton());
            Assert.True(UnityEngine.EngineHost.RunUntil(() => CombatWorld.Combat.GetTurnCount() == 2 && CombatWorld.Combat.ShouldShowEndTurnButton(), 3000));

            // The enemy's turn came between: the hero climbed a floor.
            Assert.Equal(1, CombatWorld.Heroes.GetCharacter(0).GetCurrentRoomIndex());
            Assert.Equal(firstHand.OrderBy(Id), Cards.GetDiscardPile().OrderBy(Id));
            Assert.Equal(5, Cards.GetNumCardsInHand());
            Assert.Empty(Cards.GetHand().Intersect(firstHand));
            Assert.Equal(Cards.GetHand(), Hand.GetCardUIList().Select(ui => ui.GetCardState()));
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void AnEmptyDrawPileTakesTheDiscardPileShuffledAndTheDrawGoesOn()
        {
            CombatWorld.Start();
            Deck(6);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            List<CardState> firstHand = Cards.GetHand(true);
            Assert.Single(Cards.GetDrawPile());
            var shuffles = new List<bool>();
            Cards.deckShuffledSignal.AddListener(shuffles.Add);

            CombatWorld.EndTurn();

            Assert.Equal(new[] { false }, shuffles);
            Assert.Equal(5, Cards.GetNumCardsInHand());
            Assert.Equal(4, Cards.GetHand().Intersect(firstHand).Count());
            Assert.Single(Cards.GetDrawPile());
            Assert.Empty(Cards.GetDiscardPile());
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void TheLastHerosDeathStopsTheBattleAndTheVictoryLeadsToItsRewards()
        {
            CombatWorld.Start();
            Deck(5);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 0) });
            CombatWorld.EndTurn();

            Assert.True(Play(0, CombatWorld.Heroes.GetCharacter(0)));

            VictoryUI victory = AllGameManagers.Instance.GetGameScreen().GetVictoryUI();
            Assert.True(UnityEngine.EngineHost.RunUntil(() => victory.gameObject.activeSelf, 600));
            Assert.False(CombatWorld.Combat.GetIsRunningCombat());
            Assert.Equal(1, CombatWorld.Save.GetCurrentDistance());
            Assert.True(victory.HasReward<GoldRewardData>(true));

            victory.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), victory.GetCollectButton(), InputManager.Controls.Clicked);

            Assert.True(UnityEngine.EngineHost.RunUntil(() => AllGameManagers.Instance.GetScreenManager().GetScreenActive(ScreenName.Reward), 600));
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void ThePyresDestructionLeadsToTheGameOverScreen()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 100) });

            while (CombatWorld.Combat.GetIsRunningCombat())
                CombatWorld.EndTurn();

            Assert.True(UnityEngine.EngineHost.RunUntil(() => AllGameManagers.Instance.GetScreenManager().GetScreenActive(ScreenName.GameOver), 1200));
            Assert.Equal(SaveData.GameSequence.GameOver, CombatWorld.Save.GetGameSequence());
        }

        [Fact]
        public void ACardThatCostsMoreThanTheEnergyLeftStaysInTheHand()
        {
            CombatWorld.Start();
            Deck(5, Strike.Replace("\"cost\":1", "\"cost\":9"));
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);
            int energy = CombatWorld.Player.GetEnergy();

            Assert.False(Play(0, hero));

            Assert.Equal(energy, CombatWorld.Player.GetEnergy());
            Assert.Equal(20, hero.GetHP());
            Assert.Equal(5, Cards.GetNumCardsInHand());
            Assert.Empty(Cards.GetDiscardPile());
        }

        [Fact]
        public void AConsumedCardGoesToTheConsumedPileInsteadOfTheDiscardPile()
        {
            CombatWorld.Start();
            Deck(5, Strike.Replace("\"effects\"", "\"traits\":[{\"traitStateName\":\"CardTraitExhaustState\"}],\"effects\""));
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            CardState card = Cards.GetHand()[0];

            Assert.True(Play(0, CombatWorld.Heroes.GetCharacter(0)));

            Assert.Equal(new[] { card }, Cards.GetExhaustedPile());
            Assert.Empty(Cards.GetDiscardPile());
        }

        [Fact]
        public void DrawingStopsAtTheMostCardsAHandHolds()
        {
            CombatWorld.Start();
            Deck(13, "{\"cost\":0,\"cardType\":0,\"targetless\":true,\"effects\":[{\"effectStateName\":\"CardEffectDraw\",\"paramInt\":20}]}");
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            Assert.Equal(8, Cards.GetDrawPile().Count);

            Assert.True(Play(0, 0));

            // Four cards left in the hand take six of the eight in the draw pile.
            Assert.Equal(CombatWorld.Save.GetBalanceData().GetMaxHandSize(), Cards.GetNumCardsInHand());
            Assert.Equal(2, Cards.GetDrawPile().Count);
        }

        /// <summary>
        /// The player drops the unit card at this place in the hand on the floor, as the hand's drop
        /// hands it to the card manager (the placement preview on the way shows the unit's art,
        /// which a prefab of the stand-in engine doesn't give), and the battle resolves it.
        /// </summary>
        static bool DropUnit(int index, int room)
        {
            UnityEngine.EngineHost.RunUntil(() => Hand.GetCardUIList().All(card => card.IsCardInteractable()), 300);
            var error = CommonSelectionBehavior.SelectionError.None;
            bool played = Cards.PlayCard(index, CombatWorld.Rooms.GetFirstEmptyMonsterPoint(room), ref error);
            UnityEngine.EngineHost.RunUntil(() => Cards.GetDiscardBufferPile().Count == 0, 600);
            return played;
        }

        [Fact]
        public void TheRunsFirstBattleIsWonWithTheStarterDeckAndLeadsToItsRewards()
        {
            CombatWorld.Start(true);
            CombatWorld.StartBattle(CombatWorld.Save.GetAllGameData().FindScenarioData("Battle0"));
            // The deployment turn deals the champion, who takes the bottom floor.
            Assert.Equal(new[] { "MainClanChampion" }, Cards.GetHand().Select(Id));
            Assert.True(DropUnit(0, 0));
            CombatWorld.EndTurn();
            Assert.Equal(CombatWorld.Save.GetBalanceData().GetStartOfTurnCards(), Cards.GetNumCardsInHand());

            // Each turn the player puts the units that the energy pays for on the bottom floor and
            // strikes the first hero; the units and the pyre fight the waves and the boss.
            var played = new List<string>();
            for (int turn = 0; turn < 10 && CombatWorld.Combat.GetIsRunningCombat(); turn++)
            {
                int index;
                while ((index = Cards.GetHand().FindIndex(card => card.GetCostWithoutAnyModifications() <= CombatWorld.Player.GetEnergy()
                    && (card.GetCardType() == CardType.Monster || Id(card) == "SubClanStarter" && CombatWorld.Heroes.GetNumCharacters() > 0))) >= 0)
                {
                    CardState card = Cards.GetHand()[index];
                    Assert.True(card.GetCardType() == CardType.Monster ? DropUnit(index, 0) : Play(index, CombatWorld.Heroes.GetCharacter(0)));
                    played.Add(Id(card));
                }
                if (CombatWorld.Combat.GetIsRunningCombat())
                    CombatWorld.EndTurn();
            }

            Assert.Contains("MainClanStarter", played);
            Assert.Contains("SubClanStarter", played);
            Assert.True(CombatWorld.Heroes.GetOuterTrainBossCharacter()?.IsDead ?? true);
            VictoryUI victory = AllGameManagers.Instance.GetGameScreen().GetVictoryUI();
            Assert.True(UnityEngine.EngineHost.RunUntil(() => victory.gameObject.activeSelf, 600));
            // The battle's gold and draft, and the hoard that the sub clan's relic filled.
            Assert.True(victory.HasReward<GoldRewardData>(true));
            Assert.Equal(2, CombatWorld.Save.GetDragonsHoardAmount());
            var collect = (LansaLix.GameUISelectableButton)victory.GetCollectButton();
            UnityEngine.EngineHost.RunUntil(() => collect.gameObject.activeInHierarchy && collect.interactable, 600);
            victory.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), collect, InputManager.Controls.Submit);
            Assert.True(UnityEngine.EngineHost.RunUntil(() => AllGameManagers.Instance.GetScreenManager().GetScreenActive(ScreenName.Reward), 600));
            Assert.Empty(CombatWorld.Faults);
        }

        static string Id(CardState card) => card.GetCardDataID();
    }
}
