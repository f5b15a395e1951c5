/*
 * Holds a boss character's attack phase and its per-room visit counters, and passes action choice
 * and execution on to a BossActionController. DecideInitialAction sizes the counters.
 * DecideNextAction sends the Relentless phase to the room-destroy group. PerformBossAction applies
 * the next action's effects, if it has any, and then moves the controller on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix.Logging;

public sealed class BossState
{
    [Flags]
    public enum AttackPhase
    {
        Casting = 1 << 0,
        Relentless = 1 << 1
    }

    private CharacterState _characterState;

    private BossActionController _bossActionController;

    private AttackPhase _currentAttackPhase;

    /// <summary>
    /// Holds one counter per room except the last room index, counting turns since the boss last
    /// targeted that room. It stays empty until DecideInitialAction fills it.
    /// </summary>
    private List<int> _turnsSinceRoomLastVisit;

    public BossState(CharacterState character, List<ActionGroupData> bossActionData)
    {
        _characterState = character;

        _bossActionController = new BossActionController(bossActionData);

        _currentAttackPhase = AttackPhase.Casting;

        _turnsSinceRoomLastVisit = new List<int>();
    }

    public AttackPhase GetCurrentAttackPhase()
    {
        return _currentAttackPhase;
    }

    public void AdvanceToAttackPhase(AttackPhase attackPhase)
    {
        // Calling this with the current phase does nothing, so the Relentless status, sound and
        // animation happen only on the change.
        if (attackPhase == _currentAttackPhase)
        {
            return;
        }

        _currentAttackPhase = attackPhase;

        if (attackPhase == AttackPhase.Relentless)
        {
            var addEffectParams = new CharacterState.AddStatusEffectParams();
            addEffectParams.sourceIsHero = _characterState.GetTeamType() == Team.Type.Heroes;
            _characterState.PlayCharacterSound("Combat_BossTransition");
            _characterState.AddStatusEffect("relentless", 1, addEffectParams);
            _characterState.RemoveTriggersOnRelentlessChange();
            _characterState.GetCharacterUI().DoIdleAnimation();
        }
    }

    public IEnumerator PerformBossAction(CharacterState bossCharacter, CombatManager combatManager, CardState spawnerCard)
    {
        BossActionState action = GetNextBossAction();

        // Empty actions skip applying effects, but the cast sound still plays and the controller
        // still advances.
        if (!action.IsEmptyAction())
        {
            Log.Info(LogGroups.Determinism, $"Boss Action [{action.GetTooltipDescription()}]");

            yield return combatManager.ApplyEffects(
                action.GetEffects(), 
                bossCharacter.GetCurrentRoomIndex(), 
                spawnerCard, 
                false, 
                null, 
                _characterState, 
                null, 
                true);
        }

        _characterState.PlayCharacterSound("Combat_BossSpellCast");

        _bossActionController.PerformCurrentAction();
    }

    public BossActionState GetNextBossAction()
    {
        return _bossActionController.GetNextBossAction();
    }

    public List<int> GetVisitedRoomRecord()
    {
        return _turnsSinceRoomLastVisit;
    }

    public void UpdateVisitedRoomRecord(int chosenRoomIndex)
    {
        // The chosen room resets to 0 and every other counter grows by one, so [0,0,0] with room 1
        // chosen becomes [1,0,1]. An index outside the list only increments the counters.
        for (int it = 0; it < _turnsSinceRoomLastVisit.Count; it++)
        {
            if (it == chosenRoomIndex)
            {
                _turnsSinceRoomLastVisit[it] = 0;
            }
            else
            {
                _turnsSinceRoomLastVisit[it]++;
            }
        }
    }

    public void DecideNextAction(RoomManager roomManager)
    {
        _bossActionController.DecideNextAction(roomManager, _turnsSinceRoomLastVisit, GetCurrentAttackPhase() == AttackPhase.Relentless);
    }

    public void DecideInitialAction(RoomManager roomManager)
    {
        _bossActionController.DecideInitialAction(roomManager);

        // Appends one zero per room except the last, so 4 rooms give 3 counters. Each call appends
        // to any counters already present.
        for (int it = 0; it < roomManager.GetNumRooms() - 1; it++)
        {
            _turnsSinceRoomLastVisit.Add(0);
        }
    }
}
