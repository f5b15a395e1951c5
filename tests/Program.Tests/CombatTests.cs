using System;
using System.Collections;
using System.Collections.Generic;
using Start;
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
        static CombatManager Combat => CombatWorld.Combat;

        public void Dispose() => Boot.Unload();

        [Fact]
        public void ABattleStartsWithThePyreHeartInItsRoomAndTheDeploymentTurn()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });

            Assert.True(Combat.GetIsRunningCombat());
            Assert.Equal(CombatManager.Phase.MonsterTurn, Combat.GetCombatPhase());
            Assert.True(Combat.IsPlacementPhase);
            Assert.Equal(RoomManager.NumRooms, CombatWorld.Rooms.GetNumRooms());
            CharacterState pyre = CombatWorld.Rooms.GetPyreRoom().GetPyreHeart();
            Assert.Equal(CombatWorld.Rooms.GetNumRooms() - 1, pyre.GetCurrentRoomIndex());
            Assert.Equal(CombatWorld.Save.GetTowerHP(), pyre.GetHP());
            BalanceData balance = CombatWorld.Save.GetBalanceData();
            Assert.Equal(balance.GetStartOfTurnEnergy() + balance.GetStartOfDeploymentPhaseEnergy(), CombatWorld.Player.GetEnergy());
            Assert.Equal(0, CombatWorld.Heroes.GetNumCharacters());
            Assert.Empty(CombatWorld.Faults);
        }

        [Fact]
        public void EndingTheTurnRunsItsPhasesAndTheFirstWaveEntersTheBottomFloor()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 1) });
            var phases = new List<CombatManager.Phase>();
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
            CharacterState monster = CombatWorld.SpawnMonster(CombatWorld.Unit(20, 10), 0);
            bool won = false;
            Combat.combatFinishedSignal.AddListener(() => won = true);
            var listener = new NoMoreHeroesListener();
            CombatWorld.Heroes.AddCharactersNotification(listener);

            CombatWorld.EndTurn();
            Assert.False(won);
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);
            CombatWorld.EndTurn();

            Assert.Equal(20 - 3, monster.GetHP());
            Assert.True(hero.IsDead);
            Assert.Equal(0, CombatWorld.Heroes.GetNumCharacters());
            Assert.True(won);
            Assert.Equal(1, listener.Calls);
        }

        [Fact]
        public void AHeroClimbsAFloorEachTurnAndDestroyingThePyreLosesTheBattle()
        {
            CombatWorld.Start();
            CombatWorld.StartBattle(new[] { CombatWorld.Unit(5, 100) });
            CombatWorld.EndTurn();
            CharacterState hero = CombatWorld.Heroes.GetCharacter(0);

            var floors = new List<int>();
            while (Combat.GetIsRunningCombat())
            {
                floors.Add(hero.GetCurrentRoomIndex());
                CombatWorld.EndTurn();
            }
            EngineHost.RunUntil(() => CombatWorld.Save.GetGameSequence() == SaveData.GameSequence.GameOver, 600);

            Assert.Equal(new[] { 0, 1, 2 }, floors);
            Assert.Equal(0, CombatWorld.Save.GetTowerHP());
            Assert.Equal(CombatManager.Phase.EndOfCombat, Combat.GetCombatPhase());
            Assert.Equal(SaveData.GameSequence.GameOver, CombatWorld.Save.GetGameSequence());
        }

        sealed class NoMoreHeroesListener : ICharacterNotifications
        {
            public int Calls;
            public IEnumerator CharacterAdded(CharacterState character, CardState fromCard) { yield break; }
            public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint) { yield break; }
            public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect) { }
            public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current) { }
            public IEnumerator NoMoreHeroes() { Calls++; yield break; }
        }
    }
}
