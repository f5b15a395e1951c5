/*
 * At the start of the player's turn, before the draw, raises or lowers the monster capacity of one
 * room. It runs only on turn count 0 and only when a room exists at the configured index. The room
 * UI is held on that room with scrolling disabled while capacity changes, the relic notifies, and
 * the post-fire delay elapses; scrolling is re-enabled only at the end.
 */
using System.Collections;

public sealed class RelicEffectChangeSingleFloorCapacity : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect
{
    private int floorIndex;
    private int adjustAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat), new PropDescription("Floor Index", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Capacity Amount", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        // The floor index is read from the float parameter and truncated, so 2.7 becomes 2.
        floorIndex = (int)relicEffectData.GetParamFloat();
        adjustAmount = relicEffectData.GetParamInt();
    }

    public override string GetActivatedDescription()
    {
        // The base description is used as a format string with the adjust amount as its argument.
        return string.Format(base.GetActivatedDescription(), this.adjustAmount);
    }

    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return coreGameManagers.GetCombatManager().GetTurnCount() == 0 && coreGameManagers.GetRoomManager().GetRoom(floorIndex) != null;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(floorIndex);
        // The room lookup is repeated here and exits early if it is null, even though the test
        // already checked it.
        if (roomState == null)
        {
            yield break;
        }

        RoomUI roomUI = coreGameManagers.GetRoomManager().GetRoomUI();
        roomUI.DisableScrolling();
        yield return roomUI.SetSelectedRoom(roomState.GetRoomIndex(), false);
        yield return roomState.AdjustCapacity(Team.Type.Monsters, adjustAmount, true);
        NotifyRoomRelicTriggered(coreGameManagers);
        yield return CoreUtil.WaitForSecondsOrBreak(coreGameManagers.GetSaveManager().GetActiveTiming().CharacterTriggerPostFire);
        roomUI.EnableScrolling();
    }
}
