/*
 * Raises starting hand size by a configured amount while any character with the "relentless"
 * status is in a non-pyre room. The condition is rechecked at start of battle and at the
 * player-turn timing. Both tests only refresh Value and return false, and both apply methods are
 * empty. The effect acts only through Value, read as an additive change to starting hand size.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

public sealed class RelicEffectAdditionalDrawDuringRelentless
  : RelicEffectBase, IBalanceEditingRelicEffect, IRelicEffect, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, ITurnPhaseStartOfBattleRelicEffect
{
    private int _cardsToDraw;

    public MutableRules.Type Type { get { return MutableRules.Type.Additive; } }

    public MutableRules.Condition Condition
    {
        get { return MutableRules.Condition.ChangeStartingHandSize; }
    }

    /// <summary>
    /// Either the configured card count or 0, set by the latest test call.
    /// </summary>
    public float Value { get; private set; }
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        string fieldName = RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt);
        PropDescription propDescription = new PropDescription("Cards to Draw");
        propDescriptions[fieldName] = propDescription;

        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _cardsToDraw = relicEffectData.GetParamInt();
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool inRelentlessState = IsRelentless(coreGameManagers);
        // With 2 cards to draw, Value is 2 while any relentless character is present and 0
        // otherwise.
        Value = inRelentlessState ? _cardsToDraw : 0;
        return false;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool inRelentlessState = IsRelentless(coreGameManagers);
        Value = inRelentlessState ? _cardsToDraw : 0;
        return false;
    }

    public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    /// <summary>
    /// Checks both teams in every room except the pyre room and stops at the first room with a
    /// match.
    /// </summary>
    private bool IsRelentless(ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();

        bool result = false;

        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            RoomState roomState = roomManager.GetRoom(i);
            if (!roomState.GetIsPyreRoom())
            {
                // The team types are combined as flags, so one query covers heroes and monsters.
                roomState.GetCharactersWithStatus(Team.Type.Heroes | Team.Type.Monsters, "relentless", out List<CharacterState> characters);
                if (characters.Count > 0)
                {
                    result = true;
                    break;
                }
            }
        }

        return result;
    }

}
