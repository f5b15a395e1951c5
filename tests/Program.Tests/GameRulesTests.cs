/*
 * Unit tests of single game rules that build their objects directly, without a running scene. They
 * cover a battle record's score event, which replay entries a click on a merchant node allows
 * next, the two-way mapping between card triggers and unit triggers, and how silence filters
 * triggers. No test shares state with another.
 */
using System;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class GameRulesTests
    {
        [Fact]
        public void BattleWonWithPyreDamageIsRecordedAsAWin()
        {
            var save = new SaveData();
            // Two checkpoints are set, and the second argument drops from 100 to 90 between them;
            // the test expects that drop to count as damage during the battle, which turns a hard
            // win into HardBattleWithDamage.
            save.SetHPGoldCheckpoint(100, 100, 0);
            save.SetHPGoldCheckpoint(100, 90, 0);
            save.RecordBattleComplete(0, 1, 0, 3, 3, ScenarioDifficulty.Hard, null);

            // The record is read back under 1, and the win must survive the damage: WonBattle
            // stays true even though the score event is the damaged one.
            CompletedBattleRecord record = save.GetBattleRecord(1);
            Assert.Equal(ScoreEvent.HardBattleWithDamage, record.scoreEvent);
            Assert.True(record.WonBattle());
        }

        [Fact]
        public void EveryServiceTheMerchantRecordsMayFollowAClickOnItsNode()
        {
            // A click on a map node at location (2, 0, 0) that holds merchant data; the list of
            // entry types it requires next is what every merchant service is checked against.
            var click = new ReplayEntryClickMapNode(new RewardState.Location(2, 0, 0), ScriptableObject.CreateInstance<MerchantData>());
            ReplayEntry[] services =
            {
                new ReplayEntryMerchantButtonReroll(), new ReplayEntryMerchantButtonPurge(), new ReplayEntryMerchantButtonMerge(),
                new ReplayEntryMerchantButtonDeployableUpgrade(), new ReplayEntryMerchantButtonDuplicate(),
                new ReplayEntryMerchantButtonBuyEnhancer(0, "e"), new ReplayEntryMerchantButtonBuyCard(0, "c"), new ReplayEntryMerchantButtonBuyRelic(0, "r"),
            };

            foreach (ReplayEntry service in services)
            {
                // Each service's entry type must be among the types the click allows next, so a
                // replay that records any service straight after the click matches it.
                Assert.Contains(service.GetEntryType(), click.GetRequiredNextEntryTypes());
            }
        }

        [Fact]
        public void CardTriggersAndTheirUnitTriggersMapBothWays()
        {
            // Every card trigger value is walked, and any that has a unit counterpart must map
            // back to itself, so the mapping round-trips from the card side.
            foreach (CardTriggerType cardTrigger in Enum.GetValues(typeof(CardTriggerType)))
            {
                CharacterTriggerData.Trigger? unitTrigger = cardTrigger.GetAssociatedCharacterTrigger();
                if (unitTrigger.HasValue)
                {
                    Assert.Equal(cardTrigger, unitTrigger.Value.GetAssociatedCardTrigger());
                }
            }
            // The unit side is only spot-checked: OnDeath maps to OnMonsterDeath, and OnSpawn has
            // no card trigger, so the mapping is partial in that direction.
            Assert.Equal(CardTriggerType.OnMonsterDeath, CharacterTriggerData.Trigger.OnDeath.GetAssociatedCardTrigger());
            Assert.Null(CharacterTriggerData.Trigger.OnSpawn.GetAssociatedCardTrigger());
        }

        [Fact]
        public void SilenceStopsUnitTriggersButLetsItsOwnChangesThrough()
        {
            var silenced = new StatusEffectSilencedState();

            var attack = new StatusEffectState.InputTriggerParams { triggerType = CharacterTriggerData.Trigger.OnAttacking };
            var attackOut = new StatusEffectState.OutputTriggerParams();
            // For an ordinary trigger, TestTrigger returns true and clears canFireTriggers, which
            // blocks the unit's triggers.
            Assert.True(silenced.TestTrigger(attack, attackOut, null));
            Assert.False(attackOut.canFireTriggers);

            var silenceLost = new StatusEffectState.InputTriggerParams { triggerType = CharacterTriggerData.Trigger.OnSilenceLost };
            var silenceLostOut = new StatusEffectState.OutputTriggerParams();
            // OnSilenceLost is the exception: TestTrigger returns false and leaves canFireTriggers
            // true, so the trigger that reports silence ending can still fire.
            Assert.False(silenced.TestTrigger(silenceLost, silenceLostOut, null));
            Assert.True(silenceLostOut.canFireTriggers);
        }
    }
}
