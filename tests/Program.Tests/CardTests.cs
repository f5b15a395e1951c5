/*
 * Tests of a deck's cards: each test starts CardWorld, builds cards into the save's deck with Deck
 * from a JSON template, often sets up the piles, then acts through the card manager, the upgrade
 * helper or card statistics and checks piles, costs, effect values or text. Tests change the
 * template by text replacement, so the exact spelling of the Strike string matters to them.
 * Dispose unloads Boot after each test, so no deck, pile or statistic carries over to the next.
 */
using System.Collections.Generic;
using System.Linq;
using I2.Loc;
using Start;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class CardTests : System.IDisposable
    {
        public void Dispose() => Boot.Unload();

        /// <summary>
        /// The base card costs 2 and has one damage effect of 5. Tests rewrite it with Replace on
        /// the literal "\"cost\":2" or "\"cost\"", so changing its cost or key order silently stops
        /// those replacements from matching.
        /// </summary>
        const string Strike = "{\"nameKey\":\"Strike\",\"cost\":2,\"cardType\":0,\"effects\":[{\"effectStateName\":\"CardEffectDamage\",\"paramInt\":5,\"targetMode\":0}]}";

        static ICoreGameManagers Core => AllGameManagers.Instance.GetCoreManagers();

        /// <summary>
        /// Every "Strike" in the JSON becomes "Strike" plus the card's index, so Deck(3) gives
        /// Strike0, Strike1 and Strike2. Distinct title keys let tests match cards by title; the
        /// list keeps the order the cards were added to the deck.
        /// </summary>
        static List<CardState> Deck(int count, string json = Strike)
        {
            var cards = new List<CardState>();
            for (int n = 0; n < count; n++)
                cards.Add(CardWorld.Save.AddCardToDeck(CardWorld.Card(json.Replace("Strike", "Strike" + n))));
            return cards;
        }

        [Fact]
        public void DeckIsShuffledIntoTheDrawPile()
        {
            CardWorld.Start();
            List<CardState> deck = Deck(8);
            var shuffles = new List<bool>();
            CardWorld.Cards.deckShuffledSignal.AddListener(shuffles.Add);

            CardWorld.Cards.SetupCards();

            List<CardState> drawPile = CardWorld.Cards.GetDrawPile();
            // Ordered by title, both lists must hold the same cards; the unordered NotEqual then
            // requires the draw pile's order to differ from the deck's.
            Assert.Equal(deck.OrderBy(c => c.GetTitleKey()), drawPile.OrderBy(c => c.GetTitleKey()));
            Assert.NotEqual(deck, drawPile);
            // Exactly one shuffle signal is expected, carrying true.
            Assert.Equal(new[] { true }, shuffles);
        }

        [Fact]
        public void ConsumedCardIsExhaustedAndCanBeRestoredToTheDrawPile()
        {
            CardWorld.Start();
            List<CardState> deck = Deck(3);
            CardWorld.Cards.SetupCards();

            // Of three cards, consuming deck[0] exhausts it, so two stay in the draw pile.
            CombatWorld.Run(CardWorld.Cards.ConsumeCardWithoutPlaying(new CardManager.DiscardCardParams { discardCard = deck[0] }));

            Assert.Equal(CardPile.ExhaustedPile, CardWorld.Cards.GetCardPileLocation(deck[0]));
            Assert.False(CardWorld.Cards.IsCardInStandByPile(deck[0]));
            Assert.Equal(2, CardWorld.Cards.GetDrawPile().Count);

            // Only one card is exhausted, so the first restore succeeds and the second finds none.
            Assert.True(CardWorld.Cards.RestoreNextExhaustedCard());
            Assert.Equal(CardPile.DeckPile, CardWorld.Cards.GetCardPileLocation(deck[0]));
            Assert.False(CardWorld.Cards.RestoreNextExhaustedCard());
        }

        [Fact]
        public void PermanentUpgradeRaisesDamageAndLowersCost()
        {
            CardWorld.Start();
            CardState card = Deck(1)[0];

            // A damage bonus of 3 on the effect's 5 gives 8; a cost reduction of 1 on cost 2 gives
            // 1.
            bool applied = CardUpgradeHelper.TryApplyUpgradeToCard(card, null, CardWorld.Upgrade("{\"bonusDamage\":3,\"costReduction\":1}"), false, false, Core, out _);

            Assert.True(applied);
            Assert.Equal(8, card.GetEffectStates()[0].GetParamInt());
            Assert.Equal(1, card.GetCost(null, null, null));
            Assert.Single(card.GetCardStateModifiers().GetCardUpgrades());
        }

        /// <summary>
        /// Cost 3 with a reduction of 99 ends at 0, not below; cost 1 with a reduction of -2 ends
        /// at 1 + 2 = 3.
        /// </summary>
        [Theory]
        [InlineData(3, 99, 0)] // a full cost reduction
        [InlineData(1, -2, 3)] // a negative reduction raises the cost
        public void UpgradeCostReductionStaysInTheCostRange(int cost, int reduction, int expected)
        {
            CardWorld.Start();
            CardState card = Deck(1, Strike.Replace("\"cost\":2", $"\"cost\":{cost}"))[0];

            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, CardWorld.Upgrade($"{{\"costReduction\":{reduction}}}"), false, false, Core, out _);

            Assert.Equal(expected, card.GetCost(null, null, null));
            // Only the reduction of 99 counts as a full cost reduction here.
            Assert.Equal(reduction >= 99, card.GetCardStateModifiers().HasFullCostReduction());
        }

        [Fact]
        public void TemporaryUpgradeGoesWhenTheCardIsDiscarded()
        {
            CardWorld.Start();
            CardState card = Deck(1)[0];
            var upgrade = new CardUpgradeState();
            upgrade.Setup(CardWorld.Upgrade("{\"bonusDamage\":4}"));
            // The upgrade is marked to be removed on discard before it is applied, so discarding
            // takes the effect from 9 back to 5.
            upgrade.SetRemoveOnDiscard(true);

            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, upgrade, true, false, Core);
            Assert.Equal(9, card.GetEffectStates()[0].GetParamInt());
            card.OnCardDiscarded();

            Assert.Equal(5, card.GetEffectStates()[0].GetParamInt());
            Assert.Empty(card.GetCardStateModifiers().GetCardUpgrades());
        }

        [Fact]
        public void CardTextShowsTheUpgradedDamage()
        {
            CardWorld.Start();
            // "[effect0.power]" is filled from the first effect's value;
            // "TextFormat_ModifiedPower" passes the value through unchanged.
            Term("Hit_Desc", "Deal [effect0.power] damage.");
            Term("TextFormat_ModifiedPower", "{0}");
            // The description key is inserted just before the cost key, so the card's text comes
            // from the "Hit_Desc" term.
            CardState card = Deck(1, Strike.Replace("\"cost\"", "\"overrideDescriptionKey\":\"Hit_Desc\",\"cost\""))[0];
            Assert.Equal("Deal 5 damage.", CardTextHelper.RemoveBold(card.GetCardText()));

            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, CardWorld.Upgrade("{\"bonusDamage\":3}"), false, false, Core, out _);

            // The tooltips show the text with its upgrade highlight turned to bold.
            Assert.Equal("Deal <nobr>8</nobr> damage.", CardTextHelper.RemoveBold(CardTextHelper.ScrubUpgradeHighlights(card.GetCardText())));
        }

        /// <summary>
        /// The term goes into the first localization source, with its text set in that source's
        /// first language.
        /// </summary>
        static void Term(string key, string english)
        {
            TermData term = LocalizationManager.Sources[0].AddTerm(key, eTermType.Text, false);
            term.Languages[0] = english;
        }

        [Fact]
        public void AnUpgradeTriggerWithNoPlayedCardUpgradesNoCard()
        {
            CardWorld.Start();
            var trigger = new CardTriggerState();
            trigger.Setup(new CardTriggerData { cardTriggerEffect = "CardTriggerUpgradeEffect", buffEffectType = "", paramUpgrade = CardWorld.Upgrade("{\"bonusDamage\":3}") });

            // The trigger's event parameters name no played card, so the upgrade must not land on
            // CardState.None.
            CombatWorld.Run(trigger.GetCardTriggerEffect().ApplyTriggerEffect(trigger, new CardTriggerEventParams(), Core));

            Assert.Empty(CardState.None.GetCardStateModifiers().GetCardUpgrades());
        }

        [Theory]
        [InlineData(3, 1, 0)] // three spells in the draw pile take 3 off a cost of 3
        [InlineData(5, 1, 2)]
        [InlineData(1, -1, 4)] // a negative amount raises the cost
        public void ScalingTraitLowersCostPerSpellInTheDrawPile(int cost, int perCard, int expected)
        {
            CardWorld.Start();
            // The scaling trait is spliced in after the cost; the deck's three cards each carry
            // it.
            string json = Strike.Replace("\"cost\":2", $"\"cost\":{cost},\"traits\":[{{\"traitStateName\":\"CardTraitScalingReduceCost\",\"paramInt\":{perCard},\"paramTrackedValue\":19,\"paramCardType\":1}}]");
            List<CardState> deck = Deck(3, json);
            CardWorld.Cards.SetupCards();

            // With one off per card and three cards counted: 3 - 3 = 0, 5 - 3 = 2, and with -1 per
            // card 1 + 3 = 4.
            Assert.Equal(expected, deck[0].GetCost(Boot.Get<CardStatistics>(), null, null));
        }

        [Fact]
        public void ScalingUpgradeTraitMultipliesTheUpgradesStatusStacks()
        {
            CardWorld.Start();
            string json = Strike.Replace("\"cost\":2", "\"cost\":2,\"traits\":[{\"traitStateName\":\"CardTraitScalingTempCardUpgradeToCard\",\"paramInt\":1,\"paramTrackedValue\":19,\"paramCardType\":1}]");
            CardState card = Deck(3, json)[0];
            CardWorld.Cards.SetupCards();

            // Three spells in the draw pile scale the upgrade three times.
            CardUpgradeHelper.TryApplyUpgradeToCard(card, null, CardWorld.Upgrade("{\"statusEffectUpgrades\":[{\"statusId\":\"armor\",\"count\":2}]}"), false, false, Core, out _);

            CardUpgradeState applied = card.GetCardStateModifiers().GetCardUpgrades()[0];
            // The upgrade's 2 stacks of armor, scaled three times, give 6.
            Assert.Equal(6, applied.GetStatusEffectUpgrades()[0].count);
        }

        [Theory]
        [InlineData(0, 1, 3)] // this turn's plays count until the turn ends
        [InlineData(1, 3, 1)] // the previous turn's plays count once the turn has ended
        public void PlayedCardsLowerTheCostForTheirTurn(int duration, int costThisTurn, int costNextTurn)
        {
            CardWorld.Start();
            string json = Strike.Replace("\"cost\":2", $"\"cost\":3,\"traits\":[{{\"traitStateName\":\"CardTraitScalingReduceCost\",\"paramInt\":1,\"paramTrackedValue\":12,\"paramCardType\":0,\"paramEntryDuration\":{duration}}}]");
            CardState scaling = Deck(1, json)[0];
            List<CardState> played = Deck(2);
            var statistics = Boot.Get<CardStatistics>();

            // Two plays are recorded; with one off each, the cost of 3 drops to 1 while they
            // count.
            foreach (CardState card in played)
                statistics.IncrementStat(card, CardStatistics.TrackedValueType.TimesPlayed);
            Assert.Equal(costThisTurn, scaling.GetCost(statistics, null, null));

            // With duration 0 the plays stop counting once the turn moves on, so the cost returns
            // to 3; with duration 1 they count only after the turn has moved on, so the cost goes
            // from 3 to 1.
            statistics.UpdateStatsForNextTurn();
            Assert.Equal(costNextTurn, scaling.GetCost(statistics, null, null));
        }

        [Fact]
        public void PurgedCardLeavesTheDeckAndThePiles()
        {
            CardWorld.Start();
            List<CardState> deck = Deck(3);
            CardWorld.Cards.SetupCards();

            // PurgeCard is a coroutine, started on the card manager; Boot.Frame lets it run before
            // the deck and piles are checked.
            CardWorld.Cards.StartCoroutine(CardWorld.Cards.PurgeCard(deck[1]));
            Boot.Frame();

            Assert.DoesNotContain(deck[1], CardWorld.Save.GetDeckState());
            Assert.DoesNotContain(deck[1], CardWorld.Cards.GetDrawPile());
            Assert.Contains(deck[1], CardWorld.Cards.GetPurgedPile());
        }
    }
}
