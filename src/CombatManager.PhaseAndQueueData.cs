/*
 * Declares the combat phase values and two value structs that bundle the arguments for one queued
 * character trigger or one queued batch of card effects. An extension method groups three of the
 * phases as hero movement phases.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{

    /// <summary>
    /// Each phase has an explicit integer value, so renumbering members changes what any stored or
    /// cast integer means.
    /// </summary>
    public enum Phase
    {
        Start = 0,
        UNUSED = 1,
        PreCombat = 2,
        MonsterTurn = 3,
        MonsterTurnQueueClear = 4,
        BossActionPreCombat = 5,
        Combat = 6,
        HeroTurn = 7,
        EndMonsterTurn = 8,
        BossActionPostCombat = 9,
        EndOfCombat = 10
    }

    /// <summary>
    /// As a struct, each queued entry is copied on assignment, so editing one copy leaves the
    /// others unchanged.
    /// </summary>
    public struct TriggerQueueData
    {
        public CharacterState character;
        public CharacterState dyingCharacter;
        public CharacterTriggerData.Trigger trigger;
        public bool canAttackOrHeal;
        public bool canFireTriggers;
        public CharacterState.FireTriggersData fireTriggersData;
        public int triggerCount;
        public CharacterTriggerState exclusiveTrigger;
    }

    public struct EffectQueueData
    {
        /// <summary>
        /// The list is a reference, so every copy of this struct shares it, and changes to it show
        /// through all copies.
        /// </summary>
        public List<CardEffectState> effects;
        public int selectedRoom;
        public CardState playedCard;
        public bool fromPlayedCard;
        public RelicState sourceRelic;
        public CharacterState selfTarget;
        public SpawnPoint dropLocation;
        public bool ignoreDeadInTargeting;
        public ApplyPreEffectsVfxAction onPreEffectsFiredVfx;
        public ApplyPreEffectsAction onPreEffectsFired;
        public ApplyEffectsAction onEffectsFired;
        public bool alwaysFirePostEffects;
        public CharacterState characterThatActivatedAbility;
        public RoomState roomThatActivatedAbility;
    }
}

public static class PhaseExtensions
{
    /// <summary>
    /// For example, HeroTurn, PreCombat and BossActionPreCombat return true, while Combat and
    /// MonsterTurn return false.
    /// </summary>
    public static bool IsHeroMovement(this CombatManager.Phase phase)
    {
        return phase == CombatManager.Phase.HeroTurn || phase == CombatManager.Phase.PreCombat || phase == CombatManager.Phase.BossActionPreCombat;
    }
}
