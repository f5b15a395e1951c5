/*
 * Raises starting hand size by 1 for each non-pyre room that holds a living Heroes-team character.
 * The count is rebuilt at end of turn, at the player-turn timing, and when a Heroes-team character
 * is added or killed during the monster turn. Each recount dispatches the combat manager's
 * card-draw-next-turn signal. No test returns true and every apply method is empty. Value is the
 * effect's only output.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectAdditionalDrawForEnemyOccupiedFloors
    : RelicEffectBase, IBalanceEditingRelicEffect, IRelicEffect, ITurnPhaseEndOfTurnRelicEffect, ICharacterKilledRelicEffect, ITurnPhaseStartOfPlayerTurnAfterDrawRelicEffect
{
    public MutableRules.Type Type { get { return MutableRules.Type.Additive; } }

    public MutableRules.Condition Condition
    {
        get { return MutableRules.Condition.ChangeStartingHandSize; }
    }

    public float Value { get; private set; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public bool TestEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        UpdateValue(coreGameManagers);
        // The signal is dispatched after Value is updated, so anything it reaches sees the new
        // count.
        coreGameManagers.GetCombatManager().DispatchCardDrawNextTurnSignal();
        return false;
    }

    public IEnumerator ApplyEffectEndOfTurn(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        // Base handling runs first, before the team and phase filters.
        yield return base.OnCharacterAdded(character, fromCard, coreGameManagers);

        if (character.GetTeamType() != Team.Type.Heroes)
        {
            yield break;
        }

        // Additions in other phases do not recount here; the next end-of-turn or timing test does.
        if (combatManager.GetCombatPhase() != CombatManager.Phase.MonsterTurn)
        {
            yield break;
        }

        UpdateValue(coreGameManagers);
        coreGameManagers.GetCombatManager().DispatchCardDrawNextTurnSignal();
    }

    public IEnumerator OnCharacterKilled(CharacterState character, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        if (character.GetTeamType() != Team.Type.Heroes)
        {
            yield break;
        }

        if (combatManager.GetCombatPhase() != CombatManager.Phase.MonsterTurn)
        {
            yield break;
        }

        UpdateValue(coreGameManagers);
        coreGameManagers.GetCombatManager().DispatchCardDrawNextTurnSignal();
        yield break;
    }

    /// <summary>
    /// Example: three non-pyre rooms with living Heroes-team characters in two of them gives Value
    /// 2. The pyre room never counts.
    /// </summary>
    private void UpdateValue(ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        int value = 0;
        for (int roomIndex = 0; roomIndex < roomManager.GetNumRooms(); roomIndex++)
        {
            RoomState room = roomManager.GetRoom(roomIndex);
            if (!room.GetIsPyreRoom())
            {
                if (room.HasLivingCharacters(Team.Type.Heroes))
                {
                    value++;
                }
            }
        }

        Value = value;
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        UpdateValue(coreGameManagers);
        coreGameManagers.GetCombatManager().DispatchCardDrawNextTurnSignal();
        return false;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }
}
