using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A collection of actions for a CharacterState
/// </summary>
[Serializable]
public class ActionGroupData
{
    [SerializeField]
    private List<BossActionData> _actions;

    [SerializeField]
    private int _numRepeats = 1;

    public int GetNumRepeats()
    {
        return _numRepeats;
    }

    public List<BossActionData> GetActions()
    {
        return _actions;
    }
}

/// <summary>
/// Instantiated data of action group that exists on a CharacterState
/// </summary>
public class ActionGroupState
{
    private int _numRepeats;
    /// <summary>
    /// One state per action, built from the group data in the same order.
    /// </summary>
    protected List<BossActionState> _actions;

    /// <summary>
    /// Wraps to zero at the end of the list, and each wrap uses up one repeat.
    /// </summary>
    private int _currentActionIndex;

    //The action that has been decided to be executed this cycle
    //It will be executed at the start of turn, presenting a hint of if the action will be executed or not.
    protected BossActionState _currentBossAction;

    // instantiate action group state before we need to setup
    public ActionGroupState()
    {
    }
    
    /// <summary>
    /// Takes the group data as is; SetupActions reads its action list, so null data is not
    /// supported.
    /// </summary>
    public ActionGroupState(ActionGroupData groupData)
    {
        Setup(groupData);
    }

    public void Setup(ActionGroupData groupData)
    {
        if(groupData != null)
        {
            _numRepeats = groupData.GetNumRepeats();
        }
        SetupActions(groupData);
    }

    public int GetNumRepeats()
    {
        return _numRepeats;
    }

    public List<BossActionState> GetActions()
    {
        return _actions;
    }

    public void DecideNextAction(RoomManager roomManager)
    {
        // Marks the start so the search stops after one full pass with no valid action.
        var startingIndex = _currentActionIndex;

        var bossActionState = _actions[_currentActionIndex];
        while (!bossActionState.CanExecute(roomManager))
        {
            // Each skipped action moves the counter, and wrapping past the end uses up a repeat,
            // so a failed search can drain repeats.
            IncrementActionCounter();
            bossActionState = _actions[_currentActionIndex];
            
            //We looped around and did not find a valid action for the boss. end.
            if (startingIndex == _currentActionIndex)
            {
                Log.Debug(LogGroups.Gameplay, "Could not find a valid action for the boss");
                // No action is chosen this cycle, so GetNextAction returns null.
                _currentBossAction = null;
                return;
            }
        }

        _currentBossAction = bossActionState;
    }

    public BossActionState GetNextAction()
    {
        return _currentBossAction;
    }

    public void PerformCurrentAction()
    {
        if (_currentBossAction == null)
        {
            Log.Error(LogGroups.Gameplay, "Current Action is null. Cannot perform action.");
            return;
        }

        // Moves to the next action only after one was chosen; the action is performed elsewhere.
        IncrementActionCounter();
    }

    public virtual bool IsValid()
    {
        // Stays valid at zero repeats and turns invalid only once a wrap takes it below zero, e.g.
        // 1 repeat lasts two full passes.
        return _numRepeats >= 0;
    }

    protected virtual void SetupActions(ActionGroupData groupData)
    {
        _actions = new List<BossActionState>();
        var actions = groupData.GetActions();
        for (int i = 0; i < actions.Count; i++)
        {
            // Always builds the base BossActionState; subclasses override this method for other
            // action types.
            var actionState = Activator.CreateInstance<BossActionState>();
            actionState.Setup(actions[i]);
            _actions.Add(actionState);
        }
    }

    private void IncrementActionCounter()
    {
        _currentActionIndex++;
        if (_currentActionIndex >= _actions.Count)
        {
            _numRepeats--;
            _currentActionIndex = 0;
        }
    }
}
