/*
 * Action group holding a single room-destroy action. It ignores its group data and always reports
 * itself valid.
 */
using System.Collections.Generic;

public class RoomDestroyActionGroup : ActionGroupState
{
    public override bool IsValid()
    {
        return true;
    }

    protected override void SetupActions(ActionGroupData groupData)
    {
        _actions = new List<BossActionState>();

        BossActionState action = new BossActionState();

        action.SetupRoomDestroy();

        _actions.Add(action);
    }
}
