/*
 * Tests that play battles through CombatWorld. Each one boots with CombatWorld.Start, optionally
 * adding its own status effects to the game's list, then builds a battle from waves of heroes with
 * StartBattle. It places monsters on floors with SpawnMonster and advances with EndTurn, which
 * runs frames until the player has control again or the combat stops. Effects, statuses and damage
 * that are not driven by turns are run as game coroutines through CombatWorld.Run, which throws if
 * they do not finish. Assertions read HP, status stacks, floors and phases from the shared
 * managers, and Faults gathers any errors logged along the way.
 */
using System;
using System.Collections.Generic;
using Start;
using DamageType = TelleLin.Sts2.Core.Entities.Damage.Damage.Type;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The battle: it starts from the scenario, its turns run their phases, units fight, take
    /// damage through their statuses, fire their triggers, climb the floors, and the battle ends in
    /// victory or defeat. Each test plays a battle in the fixture's scene (<see cref="CombatWorld"/>).
    /// </summary>
    public class CombatTests : IDisposable
    {
        /// <summary>
        /// This is read through AllGameManagers on every access, so after Dispose and a new boot it
        /// refers to the next test's combat manager.
        /// </summary>
        static CombatManager Combat => CombatWorld.Combat;

        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so every test's
        /// boot is unloaded before the next test starts its own.
        /// </summary>
        public void Dispose() => Boot.Unload();

        [Fact]
        public void ABattleStartsWithThePyreHeartInItsRoomAndTheDeploymentTurn()
        {
            CombatWorld.Start();
            // One wave holding one hero with 5 health and 1 attack; Unit takes health first, then
            // attack.
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });

            Assert.True(Combat.GetIsRunningCombat());
            Assert.Equal(CombatManager.Phase.MonsterTurn, Combat.GetCombatPhase());
            // The deployment turn reports the MonsterTurn phase, with IsPlacementPhase telling it
            // apart from later turns.
            Assert.True(Combat.IsPlacementPhase);
            Assert.Equal(RoomManager.NumRooms, CombatWorld.Rooms.GetNumRooms());
            CharacterState pyre = CombatWorld.Rooms.GetPyreRoom().GetPyreHeart();
            // The pyre heart sits in the top room, index NumRooms - 1; floors count up from 0 at
            // the bottom, where the first wave enters.
            Assert.Equal(CombatWorld.Rooms.GetNumRooms() - 1, pyre.GetCurrentRoomIndex());
            Assert.Equal(CombatWorld.Save.GetTowerHP(), pyre.GetHP());
            BalanceData balance = CombatWorld.Save.GetBalanceData();
            // Only the deployment turn adds its bonus energy; after the first turn ends the player
            // has plain start-of-turn energy again, as the next test checks.
            Assert.Equal(balance.GetStartOfTurnEnergy() + balance.GetStartOfDeploymentPhaseEnergy(), CombatWorld.Player.GetEnergy());
            // No hero is on the tower yet; the first wave comes in only once the deployment turn
            // ends.
            Assert.Equal(0, CombatWorld.Heroes.GetNumCharacters());
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void EndingTheTurnRunsItsPhasesAndTheFirstWaveEntersTheBottomFloor()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });
            var phases = new List<CombatManager.Phase>();
            // Every phase the manager signals is recorded in order, so the expected list below
            // also pins how many phases run and how often HeroTurn repeats.
            Combat.combatPhaseSignal.AddListener(phases.Add);

            CombatWorld.EndTurn();

            Assert.Equal(1, Combat.GetTurnCount());
            Assert.Equal(new[]
            {
                CombatManager.Phase.MonsterTurnQueueClear, CombatManager.Phase.HeroTurn, CombatManager.Phase.Combat, CombatManager.Phase.HeroTurn,
                CombatManager.Phase.EndMonsterTurn, CombatManager.Phase.PreCombat, CombatManager.Phase.MonsterTurn,
            }, phases);
            Assert.Equal(1, CombatWorld.Heroes.GetNumCharacters());
            Assert.Equal(0, CombatWorld.Heroes.GetCharacter(0).GetCurrentRoomIndex());
            Assert.Equal(CombatWorld.Save.GetBalanceData().GetStartOfTurnEnergy(), CombatWorld.Player.GetEnergy());
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void UnitsOnAFloorFightAndTheLastHerosDeathWinsTheBattle()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 3) });
            // A 20-health, 10-attack monster on floor 0, placed during deployment before any hero
            // arrives.
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 10), 0);
            bool won = false;
            Combat.combatFinishedSignal.AddListener(() => won = true);

            CombatWorld.EndTurn();
            // The first turn end only brings the hero in. The fight happens on the second, so the
            // hero is looked up between the two calls, once it exists.
            Assert.False(won);
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);
            CombatWorld.EndTurn();

            // One exchange: the monster takes the hero's 3 and keeps 17. The 10 it deals back
            // kills the 5-health hero, and since the only wave is gone the battle is won and
            // combat stops.
            Assert.Equal(20 - 3, monster.GetHP());
            Assert.True(hero.IsDead);
            Assert.Equal(0, CombatWorld.Heroes.GetNumCharacters());
            Assert.True(won);
            Assert.False(Combat.GetIsRunningCombat());
        }

        [Fact]
        public void ACardPlayedOnceTheBattleIsOverFinishesItsPlay()
        {
            CombatWorld.Start();
            // With 0 attack and 5 health the hero dies in the first fight, so by the next line the
            // battle is already over.
            HeroAndMonster(CombatWorld.Unit(5, 0), CombatWorld.Unit(20, 10));
            CombatWorld.EndTurn();
            CardState card = CombatWorld.Save.AddCardToDeck(CombatWorld.Card("Nothing", "{\"nameKey\":\"Nothing\",\"targetsRoom\":true}"));
            CardManager cards = AllGameManagers.Instance.GetCardManager();
            CombatManager.ApplyEffectsAction effectsFired = null;
            // The callback captures the delegate that finishes the card's play; calling it by hand
            // replays the end of a play made after combat stopped.
            cards.OnCardPlayedCallback += (played, room, self, drop, fromPlayed, character, roomState, vfx, preEffects, onEffectsFired) => effectsFired = onEffectsFired;

            Assert.False(Combat.GetIsRunningCombat());
            Assert.True(cards.PlayAnyCard(card, out _));
            // The test passes when the finishing coroutine runs to its end; Run throws if it is
            // still going after its frame limit.
            CombatWorld.Run(effectsFired(null, new List<CharacterState>()));
        }

        [Fact]
        public void TheBattlePreviewForeseesTheRoomCombatWithoutChangingTheUnits()
        {
            CombatWorld.Start();
            var (hero, monster) = HeroAndMonster(CombatWorld.Unit(5, 3), CombatWorld.Unit(20, 10));

            // The preview is computed on later frames, so the test waits up to 120 frames for it
            // to turn on.
            Assert.True(EngineHost.RunUntil(() => Combat.CombatPreviewState == CharacterState.CombatPreviewState.On, 120));
            // The preview's numbers come from the coming fight: 20 - 3 = 17, a delta of -3, and a
            // 10-damage blow that kills the 5-health hero. The real values below must stay
            // unchanged.
            Assert.Equal(17, monster.PreviewHP());
            Assert.Equal(-3, monster.PreviewDamageDelta);
            Assert.True(hero.WillDieInPreview());
            Assert.Equal(20, monster.GetHP());
            Assert.Equal(5, hero.GetHP());
            Assert.False(CombatWorld.Save.PreviewMode);

            CombatWorld.EndTurn();

            Assert.Equal(17, monster.GetHP());
            Assert.True(hero.IsDead);
        }

        [Fact]
        public void AHeroClimbsAFloorEachTurnAndDestroyingThePyreLosesTheBattle()
        {
            CombatWorld.Start();
            // A hero with 100 attack and no monsters to stop it climbs unhindered.
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 100) });
            CombatWorld.EndTurn();
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);

            var floors = new List<int>();
            while (Combat.GetIsRunningCombat())
            {
                // The floor is recorded before each turn ends, so the list holds the floors the
                // hero stood on while the battle was still running.
                floors.Add(hero.GetCurrentRoomIndex());
                CombatWorld.EndTurn();
            }
            // The game-over sequence comes some frames after combat stops. The wait's result is
            // not checked here; the assertion on the game sequence below checks it.
            EngineHost.RunUntil(() => CombatWorld.Save.GetGameSequence() == SaveData.GameSequence.GameOver, 600);

            // The hero stands on floors 0, 1 and 2 and then reaches the pyre, which ends the
            // battle with tower HP 0.
            Assert.Equal(new[] { 0, 1, 2 }, floors);
            Assert.Equal(0, CombatWorld.Save.GetTowerHP());
            Assert.Equal(CombatManager.Phase.EndOfCombat, Combat.GetCombatPhase());
            Assert.Equal(SaveData.GameSequence.GameOver, CombatWorld.Save.GetGameSequence());
        }

        [Fact]
        public void AnOuterTrainBossFollowsTheWavesTurnsRelentlessWhenTheyAreSpentAndItsDeathWinsTheBattle()
        {
            CombatWorld.Start();
            // The boss's data in JSON: one action group whose single action uses
            // RandomBossActionBehavior and has no effects.
            string actions = "{\"isOuterTrainBoss\":true,\"bossActionGroups\":[{\"_actions\":[{\"_actionBehaviorName\":\"RandomBossActionBehavior\",\"_actionEffects\":[]}]}]}";
            // A 15-health, 2-attack boss follows a single wave holding one 3-health, 1-attack
            // hero.
            CombatWorld.StartBattle(CombatWorld.BossScenario(CombatWorld.Unit(15, 2, json: actions), new[] { CombatWorld.Unit(3, 1) }));
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(50, 20), 0);
            bool won = false;
            Combat.combatFinishedSignal.AddListener(() => won = true);

            CombatWorld.EndTurn();
            CharacterState boss = CombatWorld.Heroes.GetOuterTrainBossCharacter();
            Assert.NotNull(boss);
            Assert.Equal(monster.GetCurrentRoomIndex(), boss.GetCurrentRoomIndex());
            // The lone wave is spent on the first turn, so after that turn the boss is already in
            // its relentless phase and carries the status.
            Assert.Equal(BossState.AttackPhase.Relentless, boss.GetBossState().GetCurrentAttackPhase());
            Assert.True(boss.HasStatusEffect("relentless"));

            // The turn count bounds the loop, so a boss that never dies fails the assertions
            // instead of hanging the test. The 20-attack monster outmatches the boss's 15 health.
            while (!boss.IsDead && Combat.GetTurnCount() < 4)
                CombatWorld.EndTurn();

            Assert.True(boss.IsDead);
            Assert.True(won);
        }

        [Theory]
        [InlineData(3, true)]
        [InlineData(4, false)]
        public void AFloorTakesAUnitOnlyIfItsSizeStillFitsTheFloorsCapacity(int size, bool fits)
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });
            // A size-2 monster takes 2 of floor 1's capacity of 5.
            CombatWorld.SpawnMonster(CombatWorld.Unit(10, 1, size: 2), 1);
            Assert.Equal(5, CombatWorld.Save.GetCharacterCapacityPerFloor());

            SpawnPoint drop = CombatWorld.Rooms.GetFirstEmptyMonsterPoint(1);

            // With 2 used, size 3 still fits (2 + 3 = 5) and size 4 does not (2 + 4 = 6).
            Assert.Equal(fits, CombatWorld.Monsters.GetCanSpawnMonster(1, drop, size));
        }

        /// <summary>
        /// Each of these properties builds new data on every read; a test hands them to
        /// CombatWorld.Start so the status manager knows their ids. JsonUtility reads enums as
        /// their integer values, hence the casts.
        /// </summary>
        static StatusEffectData Poison => CombatWorld.Status("poison", "StatusEffectPoisonState", $"{{\"triggerStage\":{(int)StatusEffectData.TriggerStage.OnPostCombatPoison},\"paramInt\":1,\"removeStackAtEndOfTurn\":true}}");
        static StatusEffectData Spikes => CombatWorld.Status("spikes", "StatusEffectSpikesState", $"{{\"triggerStage\":{(int)StatusEffectData.TriggerStage.OnAttacked},\"paramInt\":1}}");
        static StatusEffectData Piercing => CombatWorld.Status("piercing", "StatusEffectPiercingState");

        /// <summary>A battle on its first turn with a hero, and a monster on the hero's floor.</summary>
        static (CharacterState hero, CharacterState monster) HeroAndMonster(CharacterData hero, CharacterData monster)
        {
            CombatWorld.StartBattle(new[] { hero });
            CharacterState spawned = CombatWorld.SpawnMonster(monster, 0);
            CombatWorld.EndTurn();
            return (CombatWorld.Heroes.GetCharacter(0), spawned);
        }

        /// <summary>Damage dealt to a unit as an effect deals it, by the attacker if one is given.</summary>
        static void Strike(int amount, CharacterState target, CharacterState attacker, DamageType type)
        {
            // The damage coroutine runs to its end before this returns. A null attacker is allowed
            // and is used below for damage with no source.
            CombatWorld.Run(Combat.ApplyDamageToTarget(amount, target, new CombatManager.ApplyDamageToTargetParameters { selfTarget = attacker, damageType = type }));
        }

        [Theory]
        [InlineData(3, false, 0, 2)]
        [InlineData(8, false, 3, 0)]
        [InlineData(3, true, 3, 5)]
        public void ArmorSoaksDamageAndSpendsTheStacksItUsesUnlessTheAttackPierces(int damage, bool piercing, int hpLost, int armorLeft)
        {
            // Piercing has to be registered at boot, because the hero is given it by id.
            CombatWorld.Start(Piercing);
            var (hero, monster) = HeroAndMonster(CombatWorld.Unit(30, 0), CombatWorld.Unit(20, 0));
            monster.AddStatusEffect("armor", 2);
            // Two additions of 2 and 3 stack to 5 armor.
            monster.AddStatusEffect("armor", 3);
            if (piercing)
                hero.AddStatusEffect("piercing", 1);

            // Traces: 3 damage is soaked by armor, leaving 0 HP lost and 2 armor. 8 damage uses
            // all 5 armor, and 3 gets through. A piercing 3 skips the armor, so the 5 stacks stay.
            Strike(damage, monster, hero, DamageType.DirectAttack);

            Assert.Equal(20 - hpLost, monster.GetHP());
            Assert.Equal(armorLeft, monster.GetStatusEffectStacks("armor"));
        }

        [Theory]
        [InlineData(DamageType.DirectAttack, 2)]
        [InlineData(DamageType.Trample, 2)]
        [InlineData(DamageType.Default, 0)]
        [InlineData(DamageType.Poison, 0)]
        public void SpikesHurtTheAttackerOnlyForBlowsThatStrikeTheUnit(DamageType type, int attackerHpLost)
        {
            CombatWorld.Start(Spikes);
            var (hero, monster) = HeroAndMonster(CombatWorld.Unit(30, 0), CombatWorld.Unit(20, 0));
            monster.AddStatusEffect("spikes", 2);

            // The monster takes 3 whatever the type. With 2 spike stacks the attacker loses 2 for
            // DirectAttack and Trample, and nothing for Default or Poison.
            Strike(3, monster, hero, type);

            Assert.Equal(17, monster.GetHP());
            Assert.Equal(30 - attackerHpLost, hero.GetHP());
        }

        [Theory]
        [InlineData(DamageType.DirectAttack, true, true)]
        [InlineData(DamageType.Splash, true, true)]
        [InlineData(DamageType.Trample, true, true)]
        [InlineData(DamageType.Default, true, false)]
        [InlineData(DamageType.Spikes, false, false)]
        [InlineData(DamageType.Poison, false, false)]
        [InlineData(DamageType.Corruption, true, false)]
        public void OnlyBlowsCountAsAttacksAndOnlySpikesAndPoisonSpareTheOnAttackedStatuses(DamageType type, bool triggersOnAttacked, bool isAnAttack)
        {
            // These checks call static methods on the damage type only, so this test does not boot
            // the game.
            Assert.Equal(triggersOnAttacked, TelleLin.Sts2.Core.Entities.Damage.Damage.CheckTypeTriggersOnAttackedStatuses(type));
            Assert.Equal(isAnAttack, TelleLin.Sts2.Core.Entities.Damage.Damage.CheckTypeCompatibleWithOnAttackingTrigger(type));
        }

        [Fact]
        public void PoisonStacksHurtsAfterEachCombatAndLosesAStackAtEachTurnsEnd()
        {
            CombatWorld.Start(Poison);
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(10, 0) });
            CombatWorld.EndTurn();
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);
            hero.AddStatusEffect("poison", 1);
            // Two additions of 1 give 2 stacks of poison.
            hero.AddStatusEffect("poison", 1);
            Assert.Equal(2, hero.GetStatusEffectStacks("poison"));

            CombatWorld.EndTurn();
            // Each turn's end both hurts and strips a stack: 10 - 2 = 8 with one stack left, then
            // 8 - 1 = 7 with none left.
            Assert.Equal(8, hero.GetHP());
            Assert.Equal(1, hero.GetStatusEffectStacks("poison"));

            CombatWorld.EndTurn();
            Assert.Equal(7, hero.GetHP());
            Assert.False(hero.HasStatusEffect("poison"));
        }

        [Fact]
        public void AStatusThatFiredStillCountsAsTriggeredWhenALaterOneOfTheStageDoesNot()
        {
            // Poison and regen share the OnPostCombatPoison stage, so one trigger call runs both
            // on the same unit.
            CombatWorld.Start(Poison, CombatWorld.Status("regen", "StatusEffectRegenState", $"{{\"triggerStage\":{(int)StatusEffectData.TriggerStage.OnPostCombatPoison},\"paramInt\":1}}"));
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 0) });
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(5, 0), 0);
            monster.AddStatusEffect("poison", 1);
            monster.AddStatusEffect("regen", 1);
            // The output parameters collect the stage's result, which the test reads after both
            // statuses have had their turn.
            var output = new StatusEffectState.OutputTriggerParams();

            // The poison fires; the regen after it does not on the deployment turn.
            CombatWorld.Run(AllGameManagers.Instance.GetStatusEffectManager().TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPostCombatPoison, monster, new StatusEffectState.InputTriggerParams { associatedCharacter = monster }, output));

            // The monster's 5 health drops to 4 from the poison, and the regen does not restore
            // it.
            Assert.Equal(4, monster.GetHP());
            Assert.True(output.statusTriggered);
        }

        [Theory]
        [InlineData("{}", 3)]
        [InlineData("{\"removeStackAtEndOfTurn\":true}", 2)]
        [InlineData("{\"removeAtEndOfTurn\":true}", 0)]
        public void AtTheTurnsEndAStatusLosesAStackOrAllOfThemOrNoneAsItsDataSays(string json, int stacksLeft)
        {
            CombatWorld.Start(CombatWorld.Status("buff", "StatusEffectBuffState", json));
            // The hero is discarded; only the monster's stacks are checked.
            var (_, monster) = HeroAndMonster(CombatWorld.Unit(30, 0), CombatWorld.Unit(20, 0));
            monster.AddStatusEffect("buff", 3);

            CombatWorld.EndTurn();

            // Three stacks go through one turn end: with neither flag all 3 stay,
            // removeStackAtEndOfTurn leaves 2, and removeAtEndOfTurn clears all of them.
            Assert.Equal(stacksLeft, monster.GetStatusEffectStacks("buff"));
        }

        [Fact]
        public void AUnitsTriggersFireWhenItIsHitAndWhenItDies()
        {
            CombatWorld.Start();
            // Triggers and effects are given as JSON with enum values written as integers. The
            // doubled braces are literal braces inside the interpolated string.
            string armorWhenHit = $"{{\"triggers\":[{{\"trigger\":{(int)CharacterTriggerData.Trigger.OnHit},\"effects\":[{{\"effectStateName\":\"CardEffectAddStatusEffect\",\"targetMode\":{(int)TargetMode.Self},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":2}}]}}]}}]}}";
            string damageWhenDying = $"{{\"triggers\":[{{\"trigger\":{(int)CharacterTriggerData.Trigger.OnDeath},\"effects\":[{{\"effectStateName\":\"CardEffectDamage\",\"targetMode\":{(int)TargetMode.Room},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramInt\":4}}]}}]}}";
            // The hero deals 3 and carries the death trigger; the monster, with 20 health and 10
            // attack, carries the on-hit armor trigger.
            var (hero, monster) = HeroAndMonster(CombatWorld.Unit(5, 3, json: damageWhenDying), CombatWorld.Unit(20, 10, json: armorWhenHit));

            CombatWorld.EndTurn();

            // The hero's blow (3) gives the monster 2 armor; the dying hero's 4 damage spends it
            // (2 get through) and, as a hit, gives 2 more.
            Assert.True(hero.IsDead);
            Assert.Equal(20 - 3 - 2, monster.GetHP());
            Assert.Equal(2, monster.GetStatusEffectStacks("armor"));
        }

        [Fact]
        public void AnEquipmentFromAPoolEffectRollsAFreshCardEachTimeItIsPlayed()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 0) });
            CharacterState first = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 0);
            CharacterState second = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 0);
            // The pool holds a single equipment card, so both rolls draw the same data, and any
            // difference between the results lies in the card instances.
            var pool = CombatWorld.Data<CardPool>("{}");
            ((IList<CardData>)Boot.GetField(pool, "cardDataList")).Add(CombatWorld.Card("Club", $"{{\"nameKey\":\"Club\",\"cardType\":{(int)CardType.Equipment}}}"));
            // The effect's data is built in code, with the pool set through reflection, and Setup
            // creates the effect from it.
            var data = new CardEffectData("CardEffectGrantEquipmentFromPool", null, Team.Type.Monsters);
            Boot.SetField(data, "paramCardPool", pool);
            var effect = new CardEffectState();
            effect.Setup(data);

            // The effect is applied once per unit, each time as its own coroutine run to
            // completion.
            foreach (CharacterState unit in new[] { first, second })
                CombatWorld.Run(effect.GetCardEffect().ApplyEffect(effect, new CardEffectParams { targets = { unit } }, AllGameManagers.Instance.GetCoreManagers(), null));

            // Each unit ends up holding a different card instance, not one shared between them.
            Assert.NotSame(first.GetEquipment()[0], second.GetEquipment()[0]);
        }

        [Fact]
        public void AnAdjustAllStatusesEffectWithAnEmptyListCanBeCastOnAUnitWithStatuses()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 0) });
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 0);
            monster.AddStatusEffect("armor", 2);
            var data = new CardEffectData("CardEffectAdjustAllStatusEffects", null, Team.Type.Monsters);
            // paramBool is set, and the status list is left empty.
            Boot.SetField(data, "paramBool", true);
            var effect = new CardEffectState();
            effect.Setup(data);

            // TestEffect must accept a target that carries armor even though the effect's own
            // status list is empty.
            Assert.True(effect.GetCardEffect().TestEffect(effect, new CardEffectParams { targets = { monster } }, AllGameManagers.Instance.GetCoreManagers()));
        }

        [Fact]
        public void AFloorPowerupGivesTheOwnersNeighbourItsStatusesConfiguredStacks()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CharacterState owner = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 0), 0);
            // Both monsters go onto floor 0 during deployment. No hero has entered, so the floor
            // holds just these two, the second one spawned after the owner.
            CharacterState neighbour = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 0), 0);
            var data = new RoomModifierData();
            JsonUtility.FromJsonOverwrite("{\"paramStatusEffects\":[{\"statusId\":\"armor\",\"count\":3}]}", data);
            var modifier = new RoomStateUnitPowerupModifier();
            // The modifier is set up from its data and attached to the owner before the order
            // change is run, as the game would do it.
            modifier.Initialize(data, CombatWorld.Save);
            modifier.OnRoomModifierAttachedToOwner(owner);

            CombatWorld.Run(modifier.OnUnitOrderPossiblyChanged(owner.GetCurrentRoom(), AllGameManagers.Instance.GetCoreManagers()));

            // A single neighbour takes the powerup twice, 3 armor each time.
            Assert.Equal(6, neighbour.GetStatusEffectStacks("armor"));
        }

        [Fact]
        public void AGraftOnlyEquipmentLimitRelicRaisesTheLimitOfAUnitOnlyOnceItCarriesAGraft()
        {
            // The grafted-equipment status has to be registered for the graft card's trait to use
            // it.
            CombatWorld.Start(CombatWorld.Status("unit_grafted_equipment", "StatusEffectUnitGraftedEquipmentState"));
            // The relic adds 1 to the equipment limit, with paramBool set, and is added before the
            // battle starts.
            CombatWorld.Save.AddRelic(RunWorld.Relic("GraftSlot", "{\"relicEffectClassName\":\"RelicEffectAddEquipmentLimit\",\"paramInt\":1,\"paramBool\":true}"));
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(20, 0) });
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 0), 0);
            CardState graft = CombatWorld.Save.AddCardToDeck(CombatWorld.Card("Graft", $"{{\"cardType\":{(int)CardType.Equipment},\"traits\":[{{\"traitStateName\":\"CardTraitGraftedEquipment\"}}]}}"));
            // Before the graft the monster's limit is still 1; the relic has not raised it.
            Assert.Equal(1, monster.GetEquipmentLimit());

            // The graft card is equipped through the game's own coroutine, and the limit is read
            // again once it has finished.
            CombatWorld.Run(monster.AddEquipment(graft, AllGameManagers.Instance.GetCoreManagers(), true));

            Assert.Equal(2, monster.GetEquipmentLimit());
        }

        [Fact]
        public void AnOnKillMaxHealthRelicLetsAHeroDieWithNoKiller()
        {
            CombatWorld.Start();
            // A relic triggered on kill that grows max health by 10 percent for the monsters'
            // team.
            CombatWorld.Save.AddRelic(RunWorld.Relic("GrowOnKill", $"{{\"relicEffectClassName\":\"RelicEffectModifyCharacterMaxHealthPercentage\",\"paramSourceTeam\":{(int)Team.Type.Monsters},\"paramInt\":10,\"paramTrigger\":{(int)CharacterTriggerData.Trigger.OnKill}}}"));
            var (hero, _) = HeroAndMonster(CombatWorld.Unit(5, 0), CombatWorld.Unit(20, 0));

            // Five damage with no attacker kills the 5-health hero with no killer for the on-kill
            // relic to act on.
            Strike(5, hero, null, DamageType.Default);

            Assert.True(hero.IsDead);
            // Faults holds every error or exception logged since the battle was ready, so an empty
            // list means the death went through cleanly.
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void AFirstSpawnRelicSkipsAUnitOutsideItsFloorAndGivesTheTurnsFirstUnitOnItsFloorTheStatus()
        {
            CombatWorld.Start();
            // A relic giving 2 armor on the first spawn, with paramBool set and paramInt 1, for
            // the monsters' team.
            CombatWorld.Save.AddRelic(RunWorld.Relic("ArmorFirstOnFloor1", $"{{\"relicEffectClassName\":\"RelicEffectAddStatusEffectOnFirstSpawn\",\"paramSourceTeam\":{(int)Team.Type.Monsters},\"paramBool\":true,\"paramInt\":1,\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":2}}]}}"));
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 0) });

            CharacterState outside = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 0);
            // One monster goes onto floor 0, then two onto floor 1, in this order.
            CharacterState first = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 1);
            CharacterState second = CombatWorld.SpawnMonster(CombatWorld.Unit(10, 0), 1);

            Assert.Equal(0, outside.GetStatusEffectStacks("armor"));
            Assert.Equal(2, first.GetStatusEffectStacks("armor"));
            // Only the first monster spawned on floor 1 gets the 2 armor. The one on floor 0 gets
            // none, and neither does the second one on floor 1.
            Assert.Equal(0, second.GetStatusEffectStacks("armor"));
        }
    }
}
