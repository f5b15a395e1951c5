/*
 * Chooses the boss's next action from a list of action groups built from data, plus a separate
 * room-destroy group that destroy rounds use. DecideInitialAction must run first. It decides an
 * action and pins it, so DecideNextAction returns early and GetNextBossAction returns that action
 * until PerformCurrentAction clears it. After that, each turn runs DecideNextAction, then
 * GetNextBossAction, then PerformCurrentAction.
 */
using System.Collections.Generic;
using LansaLix.Logging;

public class BossActionController
{
    private List<ActionGroupState> _actionGroups;

    private RoomDestroyActionGroup _roomDestroyActionGroup;

    /// <summary>
    /// This index only moves forward and is clamped to the last group, so the order of groups in
    /// the data is the order the boss moves through them.
    /// </summary>
    private int _currentGroupIndex;

    private ActionGroupState _currentActionGroup;

    private BossActionState _initialAction;

    public BossActionController(List<ActionGroupData> actionGroups)
    {
        SetupGroups(actionGroups);

        _currentGroupIndex = 0;
    }

    public void DecideInitialAction(RoomManager roomManager)
    {
        DecideNextAction(roomManager, null, destroyRound: false);

        _initialAction = GetNextBossAction();
    }

    public void DecideNextAction(RoomManager roomManager, List<int> roomVisitedCount, bool destroyRound)
    {
        if (_initialAction != null)
        {
            return;
        }

        if (destroyRound)
        {
            _currentActionGroup = _roomDestroyActionGroup;
            _currentActionGroup.DecideNextAction(roomManager);

            return;
        }

        if (_actionGroups.Count == 0)
        {
            _currentActionGroup = null;

            return;
        }

        DecideNextActionGroup(roomManager);

        _currentActionGroup.DecideNextAction(roomManager);
    }

    public BossActionState GetNextBossAction()
    {
        if (_actionGroups.Count == 0)
        {
            return null;
        }

        if (_initialAction != null)
        {
            return _initialAction;
        }

        return _currentActionGroup.GetNextAction();
    }

    public void PerformCurrentAction()
    {
        if (_currentActionGroup == null)
        {
            Log.Error(LogGroups.Gameplay, "Current Action Group is null. Cannot perform action.");

            return;
        }

        _initialAction = null;

        _currentActionGroup.PerformCurrentAction();
    }

    private void SetupGroups(List<ActionGroupData> groupData)
    {
        _actionGroups = new List<ActionGroupState>();

        for (int g = 0; g < groupData.Count; ++g)
        {
            ActionGroupState group = new ActionGroupState();

            group.Setup(groupData[g]);

            _actionGroups.Add(group);
        }

        _roomDestroyActionGroup = new RoomDestroyActionGroup();

        _roomDestroyActionGroup.Setup(null);
    }

    private void DecideNextActionGroup(RoomManager roomManager)
    {
        // At or past the last index, the last group is reused every turn without an IsValid check.
        // For example, with 3 groups, an index of 2 always picks group 2.
        if (_currentGroupIndex >= _actionGroups.Count - 1)
        {
            _currentActionGroup = _actionGroups[_actionGroups.Count - 1];

            return;
        }

        // Each invalid group moves the index on by one, up to as many tries as there are groups.
        // With groups 0 and 1 invalid and the index at 0, group 2 is picked. If no group passes,
        // the error is logged and the previous group is kept.
        for (int i = 0; i < _actionGroups.Count; ++i)
        {
            ActionGroupState groupState = _actionGroups[_currentGroupIndex];

            if (!groupState.IsValid())
            {
                IncrementCurrentGroup();

                continue;
            }

            _currentActionGroup = groupState;

            return;
        }

        Log.Error(LogGroups.Gameplay, "Could not find a valid action group for the boss");
    }

    private void IncrementCurrentGroup()
    {
        _currentGroupIndex++;

        if (_currentGroupIndex >= _actionGroups.Count)
        {
            _currentGroupIndex = _actionGroups.Count - 1;
        }
    }
}
