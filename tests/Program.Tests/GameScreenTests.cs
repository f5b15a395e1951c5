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
            CombatWorld.Save.AdjustDragonsHoardOutOfCombat(2);
            CombatWorld.EndTurn();

            Assert.True(Play(0, CombatWorld.Heroes.GetCharacter(0)));

            VictoryUI victory = AllGameManagers.Instance.GetGameScreen().GetVictoryUI();
            Assert.True(UnityEngine.EngineHost.RunUntil(() => victory.gameObject.activeSelf, 600));
            Assert.False(CombatWorld.Combat.GetIsRunningCombat());
            Assert.Equal(1, CombatWorld.Save.GetCurrentDistance());
            Assert.True(victory.HasReward<GoldRewardData>(true));
            // The hoard, above 0, is collected after the rewards.
            Assert.True(victory.HasReward<DragonsHoardCollectionRewardData>());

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

        /// <summary>A floor that draws consumed spells before combat draws as many different ones as it asks for.</summary>
        [Fact]
        public void AFloorDrawingConsumedSpellsBeforeCombatDrawsAsManyAsItAsks()
        {
            CombatWorld.Start();
            List<CardState> deck = Deck(5);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            foreach (CardState card in deck)
                CombatWorld.Run(Cards.ConsumeCardWithoutPlaying(new CardManager.DiscardCardParams { discardCard = card }));
            var data = new RoomModifierData();
            JsonUtility.FromJsonOverwrite("{\"paramInt\":5}", data);
            var modifier = new RoomStateDrawRandomConsumedCardsPreCombatModifier();
            modifier.Initialize(data, CombatWorld.Save);

            CombatWorld.Run(modifier.PreCombat(CombatWorld.Rooms.GetRoom(0), AllGameManagers.Instance.GetCoreManagers()));

            Assert.Empty(Cards.GetExhaustedPile());
            Assert.Equal(deck.OrderBy(card => card.GetID()), Cards.GetHand().OrderBy(card => card.GetID()));
        }

        [Fact]
        public void ACardThatLowersThePyresMaxHealthLowersThePyreHeartsToo()
        {
            CombatWorld.Start();
            Deck(5, "{\"cost\":0,\"cardType\":0,\"targetless\":true,\"effects\":[{\"effectStateName\":\"CardEffectPermanentlyAdjustMaxPyreHealth\",\"paramInt\":-5}]}");
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CombatWorld.EndTurn();
            int maxHealth = CombatWorld.Save.GetMaxTowerHP();

            Assert.True(Play(0, 0));

            // The save's pyre loses 5 max health, and the pyre heart shows the same health and max.
            CharacterState pyre = CombatWorld.Rooms.GetPyreRoom().GetPyreHeart();
            Assert.Equal(maxHealth - 5, CombatWorld.Save.GetMaxTowerHP());
            Assert.Equal(CombatWorld.Save.GetTowerHP(), pyre.GetHP());
            Assert.Equal(CombatWorld.Save.GetMaxTowerHP(), pyre.GetMaxHP());
            Assert.Empty(CombatWorld.Faults);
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

        [Fact]
        public void ACardThatLowersAllStatusesByOneTakesOneStackOffTheUnit()
        {
            CombatWorld.Start();
            Deck(5, $"{{\"cost\":0,\"cardType\":0,\"targetsRoom\":true,\"effects\":[{{\"effectStateName\":\"CardEffectAdjustAllStatusEffects\",\"paramInt\":-1,\"targetMode\":{(int)TargetMode.Room},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":1}}]}}]}}");
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 0), 0);
            CombatWorld.EndTurn();
            monster.AddStatusEffect("armor", 3);

            Assert.True(Play(0, 0));

            Assert.Equal(2, monster.GetStatusEffectStacks("armor"));
        }

        /// <summary>The README's session of a new player's first run, from the title to its first battle won, line for line.</summary>
        const string FirstBattle = @"wait 120
key Space
wait 120
click FirstTimeSettings/FirstTimeSettingsScreen/confirmButton
wait 300
click Unlock/UnlockScreen/collectButton
wait 240
look
click Map/MapScreen/sectionsRoot/MapSection[1]/previousBattleNode
wait 60
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 300
click BattleIntro/BattleIntroScreen/fightButton
wait 600
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 200
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 200
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 200
look
key Alpha1
wait 60
key Return
wait 300
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 100
click Game/GameScreen/battleHud/endTurnButton
wait 700
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 100
look
key Alpha5
wait 20
key Return
wait 100
key Alpha4
wait 20
key Return
wait 100
key Alpha3
wait 20
key Return
wait 100
click Game/GameScreen/battleHud/endTurnButton
wait 700
key Alpha5
wait 20
key Return
wait 100
key Alpha4
wait 20
key Return
wait 100
key Alpha3
wait 20
key Return
wait 100
click Game/GameScreen/battleHud/endTurnButton
wait 900
click Game/GameScreen/victoryUI/collectButton
wait 300
look
";

        [Fact]
        public void TheRunsFirstBattleIsWonWithTheStarterDeckAndLeadsToItsRewards()
        {
            // A new player: the intro leads into the first run, whose map leads to its first battle.
            List<string> played = NewPlayersPlayedCards();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            string[] printed = ScreenWorld.Typed(FirstBattle, 12000);

            // The champion and the units took the bottom floor, the spell struck the heroes; the
            // wave and the boss fell, and the victory's rewards came up with the battle's draft.
            Assert.Equal("MainClanChampion", played.FirstOrDefault());
            Assert.Contains("SubClanStarter", played);
            Assert.Contains("MainClanStarter", played);
            Assert.True(CombatWorld.Heroes.GetOuterTrainBossCharacter()?.IsDead ?? true);
            Assert.Equal(0, CombatWorld.Heroes.GetNumCharacters());
            Assert.Equal(new[] { "Hud, Map", "Hud, Game", "Hud, Game", "Hud, Draft, Reward, Game" },
                printed.Where(line => line.StartsWith("[look] screens: ")).Select(line => line.Substring(16)));
            // Each card of the hand prints its own name only, a card shown again for another card as well.
            string[] names = { "Iron Clan Champion", "Guard", "Strike", "Martyr", "Shield" };
            Assert.All(printed.Where(line => line.StartsWith("[look]   HandUI/cardsRoot/CardUI")), line => Assert.Single(names, name => line.Contains(name)));
            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        [Fact]
        public void TheFirstBattlesChampionIsPlayedWithTwoClicksOfTheMouse()
        {
            List<string> played = NewPlayersPlayedCards();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.Typed(FirstBattle.Substring(0, FirstBattle.IndexOf("key Alpha1")), 4000);

            // The card clicked in the hand stays selected; a click on a spawn point of the bottom floor plays it there.
            string[] printed = ScreenWorld.Typed("click HandUI/cardsRoot/CardUI:\nwait 30\nclick Room(Clone)[0]/SpawnPointUI (0,0)[1]/selectable\nwait 120\n");

            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            Assert.Equal(new[] { "MainClanChampion" }, played.Distinct());
            Assert.Equal(0, Cards.GetNumCardsInHand());
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A new player's first run, its first battle won: in the second battle, once the champion
        /// stands on the floor that the heroes climb to, the battle preview's hint points at a
        /// hero's health preview.
        /// </summary>
        [Fact]
        public void TheFirstRunsSecondBattleShowsTheHintOnTheBattlePreview()
        {
            RunWorld.Start();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            RunWorld.GameState.StartNewRun(RunType.Class, "", autoConfirm: true);
            RunWorld.ToBattle();
            RunWorld.WinBattle();
            // The hints that the first battle showed its player.
            foreach (OneTimeMessage seen in new[] { OneTimeMessage.PyreIntro, OneTimeMessage.DeploymentPhase, OneTimeMessage.FirstMonsterPlayed, OneTimeMessage.Capacity, OneTimeMessage.EndTurnWithoutPlayingChampion, OneTimeMessage.EnemyMovementIntro })
                RunWorld.Save.MarkOneTimeMessageComplete(seen);
            RunWorld.ToBattle();

            string[] printed = ScreenWorld.Typed(@"wait 90
click BattleIntro/BattleIntroScreen/fightButton
wait 600
key Alpha1
wait 60
key Return
wait 300
click Game/GameScreen/battleHud/endTurnButton
");

            Assert.True(ScreenWorld.Until(() => RunWorld.Screens.GetScreenActive(ScreenName.Dialog), 1200));
            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            Assert.True(RunWorld.Save.IsFtueRun);
            Assert.Equal(1, RunWorld.Save.GetCurrentDistance());
            var hint = ScreenWorld.Part<List<Dialog>>(RunWorld.Screens.GetScreen(ScreenName.Dialog), "activeDialogStack").Single();
            Assert.Equal(OneTimeMessage.BattlePreviewIntro.GetLocalizedText(), ScreenWorld.Part<TMPro.TextMeshProUGUI>(hint, "contentLabel").text);
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's first battle, with typed lines: the champion played, the Undo key
        /// held for the balance's hold time (a press alone undoes nothing) restarts the turn: the
        /// card back in the hand, the energy back, the unit gone from the floor.
        /// </summary>
        [Fact]
        public void HoldingUndoRestartsTheTurnWithThePlayedCardBackInTheHand()
        {
            ScreenWorld.ToTitle();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.ToMainMenu();
            ScreenWorld.Typed(ScreenWorld.StandardRunToTheMap + @"click Map/MapScreen/sectionsRoot/MapSection[1]/previousBattleNode
wait 60
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 600
" + ScreenWorld.FightPastTheFirstTips, 6000);
            var turn = (Cards.GetNumCardsInHand(), CombatWorld.Player.GetEnergy(), CombatWorld.Monsters.GetNumCharacters());
            ScreenWorld.Typed("key Alpha1\nwait 60\nkey Return\nwait 300\nclick Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 100\n");
            Assert.Equal(turn.Item3 + 1, CombatWorld.Monsters.GetNumCharacters());

            string[] printed = ScreenWorld.Typed("hold U 90\nwait 300\n");

            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            Assert.Equal(turn, (Cards.GetNumCardsInHand(), CombatWorld.Player.GetEnergy(), CombatWorld.Monsters.GetNumCharacters()));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's first battle, with typed lines: the champion played and the turns
        /// ended until the pyre heart's ability has spent its cooldown at spawn (the third turn);
        /// the HUD's pyre button then plays it, an ember gained, and a second click is refused
        /// while the cooldown that the use set runs.
        /// </summary>
        [Fact]
        public void ThePyreButtonPlaysThePyreHeartsAbilityAndItsCooldownRefusesASecondUse()
        {
            List<string> exceptions = ToTheFirstBattlesSecondTurn();
            List<string> played = PlayedCards();
            // The turns ended, with the tips that they show: the boss's relentless phase, abilities.
            ScreenWorld.Typed(@"click Game/GameScreen/battleHud/endTurnButton
wait 700
click Game/GameScreen/battleHud/endTurnButton
wait 700
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 300
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 100
", 3000);
            int energy = CombatWorld.Player.GetEnergy();

            string[] printed = ScreenWorld.Typed("click Hud/towerHPUI/pyreButton\nwait 120\nclick Hud/towerHPUI/pyreButton\nwait 120\nlook\n");

            Assert.DoesNotContain(printed, line => line.StartsWith("[input]"));
            Assert.Contains("PyreSurge", played);
            // Played once: the second click gained no ember.
            Assert.Contains($"[look]   text Game/GameScreen/battleHud/energyUI/count \"{energy + 1}\"", printed);
            Assert.Contains("[look]   text Hud/unitAbilityUI/unitAbilityParentGameObject/unitAbilityInactive/unitAbilityCooldownTextAmount \"1\"", printed);
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's run: the equipment card bought from the merchant, drawn in the
        /// first battle, is refused on a floor with no unit (the hand's message, the energy and
        /// the card kept), and played on the champion, whose attack and health `look` shows raised
        /// and which kills with it.
        /// </summary>
        [Fact]
        public void AnEquipmentCardBoughtFromTheMerchantIsRefusedWithNoUnitAndRaisesTheChampionsStats()
        {
            List<string> exceptions = ToTheFirstBattlesSecondTurn("LongswordReward");
            // The card's tip, read.
            ScreenWorld.Typed("click Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 300\n");
            int sword = Hand.GetCardUIList().FindIndex(card => Id(card.GetCardState()) == "Longsword") + 1;
            int energy = CombatWorld.Player.GetEnergy();

            // The champion's stats show while its floor is the one chosen.
            int[] stats = Stats(ScreenWorld.Typed("look\n"));
            string[] refused = ScreenWorld.Typed($"key PageUp\nwait 60\nkey Alpha{sword}\nwait 30\nkey Return\nwait 30\nlook\n");
            Assert.Contains("[look]   text HandUI/selectionErrorMessage \"SelectionError_InvalidTarget\"", refused);
            Assert.Equal(energy, CombatWorld.Player.GetEnergy());
            Assert.Contains(Hand.GetCardUIList(), card => Id(card.GetCardState()) == "Longsword");

            string[] played = ScreenWorld.Typed($"key PageDown\nwait 60\nkey Alpha{sword}\nwait 30\nkey Return\nwait 300\nlook\n");
            Assert.Equal(energy - 1, CombatWorld.Player.GetEnergy());
            // The champion's attack and health, as look prints them, each 4 more.
            Assert.Equal(stats.Select(stat => stat + 4), Stats(played));
            // The equipped champion fights: it kills the raider.
            ScreenWorld.Typed("click Game/GameScreen/battleHud/endTurnButton\nwait 700\n");
            Assert.Equal(1, CombatWorld.Save.GetRunStat(RunStat.StatType.EnemiesKilledFirstFloor));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's room card, bought from the merchant and drawn in the first battle:
        /// taken up on the pyre's floor it is refused with the game's message, nothing spent; played
        /// on the bottom floor it shows there as the floor's attachment, whose room ability, clicked,
        /// gives the floor's units 2 armor and cools down for two turns; its card stays with the floor,
        /// out of the discard pile and the draws.
        /// </summary>
        [Fact]
        public void ARoomCardPlayedOnAFloorGivesItsRoomAbilityThatTheFloorUses()
        {
            List<string> exceptions = ToTheFirstBattlesSecondTurn("BarracksReward");
            // The card's tip, read.
            ScreenWorld.Typed("click Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 300\n");
            int barracks = Hand.GetCardUIList().FindIndex(card => Id(card.GetCardState()) == "Barracks") + 1;
            int energy = CombatWorld.Player.GetEnergy();

            string[] refused = ScreenWorld.Typed($"click PyreRoom(Clone)/SpawnPointUI (0,0)[1]/selectable\nwait 100\nkey Alpha{barracks}\nwait 30\nlook\n");
            Assert.Contains("[look]   text HandUI/selectionErrorMessage \"SelectionError_TrainRoomRoomFurnace\"", refused);
            Assert.Equal((5, energy), (Cards.GetNumCardsInHand(), CombatWorld.Player.GetEnergy()));

            string[] attached = ScreenWorld.Typed($"click Room(Clone)[0]/SpawnPointUI (0,0)[1]/selectable\nwait 100\nkey Alpha{barracks}\nwait 30\nkey Return\nwait 300\nlook\n");
            Assert.Contains("[look]   RoomUI/trainRoomAttachmentDisplays0/selectable", attached);
            Assert.Equal("Barracks", CombatWorld.Rooms.GetRoom(0).Attachments.Single().CardState.GetCardDataID());

            string[] used = ScreenWorld.Typed("click RoomUI/trainRoomAttachmentDisplays0/selectable\nwait 300\nclick RoomUI/trainRoomAttachmentDisplays0/selectable\nwait 60\nlook\n");
            Assert.Contains("[look]   RoomUI/trainRoomAttachmentDisplays0/selectable \"2\"", used);
            Assert.Contains("[look]   text HandUI/selectionErrorMessage \"SelectionError_Cooldown\"", used);
            Assert.Contains("[look]   text Room(Clone)[0]/Character(Clone)[0]/CharacterUI/healthBarUI/armorText \"2\"", used);
            // Muster stays with the floor: the discard pile doesn't count it, and no pile holds it for a later draw.
            Assert.Equal(attached.Single(line => line.Contains("battleHud/discardUI")), used.Single(line => line.Contains("battleHud/discardUI")));
            Assert.DoesNotContain(Cards.GetAllCards(new List<CardState>()), card => Id(card) == "Muster");
            Assert.DoesNotContain(refused.Concat(attached).Concat(used), line => line.StartsWith("[input]"));
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's battle, with typed lines: the Sentry bought from the merchant and
        /// played shows its ability's icon, which look lists; a click on it plays the ability
        /// (Brace: the Sentry gains 3 armor), and the icon shows the cooldown that follows.
        /// </summary>
        [Fact]
        public void AUnitsAbilityIconPlaysItsAbilityOnAClick()
        {
            List<string> exceptions = ToTheFirstBattlesSecondTurn("SentryReward");
            List<string> played = PlayedCards();
            int place = Hand.GetCardUIList().FindIndex(card => Id(card.GetCardState()) == "Sentry");
            // The Sentry's card is played on the floor; the ability's tip is read.
            string[] fielded = ScreenWorld.Typed($"key Alpha{place + 1}\nwait 20\nkey Return\nwait 300\nclick Dialog/DialogScreen/dialogPrefab(Clone)/button1\nwait 120\nlook\n");
            string icon = fielded.Single(line => line.StartsWith("[look]   Room(") && line.EndsWith("/unitAbilityUI/unitAbilityParentGameObject/unitAbilityIconUI")).Substring("[look]   ".Length);
            string unit = icon.Substring(0, icon.IndexOf("/CharacterUI/"));

            string[] printed = ScreenWorld.Typed($"click {icon}\nwait 300\nlook\n");

            Assert.DoesNotContain(fielded.Concat(printed), line => line.StartsWith("[input]"));
            Assert.Equal(new[] { "Sentry", "Brace" }, played.Distinct());
            Assert.Contains($"[look]   text {unit}/CharacterUI/healthBarUI/armorText \"3\"", printed);
            Assert.Contains($"[look]   text {unit}/CharacterUI/unitAbilityUI/unitAbilityParentGameObject/unitAbilityInactive/unitAbilityCooldownTextAmount \"3\"", printed);
            Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
        }

        /// <summary>
        /// A returning player's standard run, to its first battle's second turn with typed lines: the
        /// merchant's good of this id bought, where one is named, the champion played and the turn
        /// ended; the exceptions that the game logs from the boot on.
        /// </summary>
        internal static List<string> ToTheFirstBattlesSecondTurn(string bought = null)
        {
            ScreenWorld.ToTitle();
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            ScreenWorld.ToMainMenu();
            ScreenWorld.Typed(ScreenWorld.StandardRunToTheMap);
            if (bought != null)
            {
                ScreenWorld.Typed("click Map/MapScreen/sectionsRoot/MapSection[0]/leftMapNodes0\nwait 300\n");
                var good = ((Component)ScreenWorld.Screens.GetScreen(ScreenName.Merchant)).GetComponentsInChildren<MerchantGoodDetailsUI>().Single(g => g.GoodState.RewardData.GetID() == bought);
                TypedInput.Click(good.SelectableUI.component);
                ScreenWorld.Typed("click Merchant/MerchantScreen/contentRoot/MerchantContent(Clone)/backButton\nwait 300\n");
            }
            ScreenWorld.Typed(@"click Map/MapScreen/sectionsRoot/MapSection[1]/previousBattleNode
wait 60
click Dialog/DialogScreen/dialogPrefab(Clone)/button1
wait 600
" + ScreenWorld.FightPastTheFirstTips + ScreenWorld.ChampionPlayedAndTheTurnEnded + "wait 200\n", 6000);
            return exceptions;
        }

        /// <summary>A new player's boot; the cards that the battle logs as played from now on.</summary>
        static List<string> NewPlayersPlayedCards()
        {
            Boot.Start(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "battle-test-" + Guid.NewGuid().ToString("N")));
            return PlayedCards();
        }

        /// <summary>The cards that the battle logs as played from now on.</summary>
        static List<string> PlayedCards()
        {
            var played = new List<string>();
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (message.StartsWith("Played card "))
                    played.Add(message.Split(' ')[2]);
            };
            return played;
        }

        static string Id(CardState card) => card.GetCardDataID();

        /// <summary>The attack and health of the champion (the bottom floor's first unit) that look printed.</summary>
        static int[] Stats(string[] printed) => new[] { "primaryAbilityDisplay/abilityLabel", "healthBarUI/currentHealthText" }
            .Select(part => int.Parse(printed.Single(line => line.StartsWith("[look]   text Room(Clone)[0]/Character(Clone)[0]/CharacterUI/" + part)).Split('"')[1])).ToArray();
    }
}
