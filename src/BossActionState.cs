/*
 * Runtime form of one boss action: a room-choosing behavior, its effects and its tooltip text. It
 * is built either from BossActionData through Setup or as a room-destroy action through
 * SetupRoomDestroy. Before the action runs, InitialSetup or TriggerSetup picks the targeted room
 * and the room the boss ends in, and records the target in the boss's visit counters.
 */
using System.Collections.Generic;
using System.Text;
using LansaLix;

public class BossActionState
{
    private IBossActionBehavior _actionBehavior;

    private string _tooltipOverrideKey;

    private int _targetedRoomIndex = 0;

    private int _postActionRoomIndex = 0;

    private const string ROOM_DESTROY_TOOLTIP_KEY = "Tooltip_BossRoomDestroy";

    private bool _destroyRoomAction = false;

    /// <summary>
    /// Set by InitialSetup so that the next TriggerSetup keeps the room picked at the start of
    /// combat. Only Reset clears it.
    /// </summary>
    private bool _setupAsInitialAction = false;

    private readonly List<CardEffectState> _actionEffects = new List<CardEffectState>();

    /// <summary>
    /// Holds the finished tooltip text, rebuilt by SetupTooltipDescription or SetupRoomDestroy.
    /// </summary>
    private StringBuilder stringBuilder = new StringBuilder(200);

    public BossActionState()
    {
    }

    public BossActionState(BossActionData actionData)
    {
        Reset();

        Setup(actionData);
    }

    public void Setup(BossActionData actionData)
    {
        // The behavior type is looked up by name and created through its parameterless
        // constructor. The cast throws if the type does not implement IBossActionBehavior.
        var actionBehaviorType = TypeNameCache.GetType(actionData.GetActionBehaviorName());

        _actionBehavior = (IBossActionBehavior) System.Activator.CreateInstance(actionBehaviorType);

        _actionBehavior.Setup(actionData);

        _tooltipOverrideKey = actionData.GetTooltipOverrideKey();

        _destroyRoomAction = false;

        SetupEffects(actionData);

        SetupTooltipDescription();
    }

    public void SetupRoomDestroy()
    {
        _actionBehavior = new RoomDestroyActionBehavior();

        _destroyRoomAction = true;

        stringBuilder.Clear();

        stringBuilder.Append(ROOM_DESTROY_TOOLTIP_KEY.Localize());
    }

    public List<CardEffectState> GetEffects()
    {
        return _actionEffects;
    }

    public void Reset()
    {
        // A room-destroy action keeps its flag and room indices, so it stays a destroy action
        // across resets.
        if (_destroyRoomAction)
        {
            return;
        }

        _targetedRoomIndex = 0;

        _postActionRoomIndex = 0;

        _destroyRoomAction = false;

        _setupAsInitialAction = false;
    }

    public void TriggerSetup(CharacterState bossCharacter, RoomManager roomManager, int currentRoomIndex)
    {
        if (_setupAsInitialAction)
        {
            return;
        }

        List<int> visitedRoomRecord = bossCharacter.GetBossState().GetVisitedRoomRecord();

        _targetedRoomIndex = _actionBehavior.SelectRoom(roomManager, visitedRoomRecord, false, currentRoomIndex);

        _postActionRoomIndex = _targetedRoomIndex;

        int movementSpeed = bossCharacter.GetMovementSpeed();

        // A boss that cannot move acts on its current room. A boss that can move but picked its
        // own room moves to a random other room afterwards. For example, with speed 0, current
        // room 1 and selected room 2, both the target and the post-action room become 1.
        if (movementSpeed <= 0 && currentRoomIndex != _targetedRoomIndex)
        {
            _targetedRoomIndex = currentRoomIndex;

            _postActionRoomIndex = currentRoomIndex;
        }
        else if (movementSpeed > 0 && currentRoomIndex == _targetedRoomIndex)
        {
            _postActionRoomIndex = RandomBossActionBehavior.SelectRandomRoom(roomManager, visitedRoomRecord, false, currentRoomIndex);
        }

        bossCharacter.GetBossState().UpdateVisitedRoomRecord(_targetedRoomIndex);
    }

    public void InitialSetup(CharacterState bossCharacter, RoomManager roomManager)
    {
        // No visit record and a current room of -1 are passed, so no room is excluded and the
        // behavior's first-selection rules apply.
        _targetedRoomIndex = _actionBehavior.SelectRoom(roomManager, null, true, -1);

        _postActionRoomIndex = _targetedRoomIndex;

        _setupAsInitialAction = true;

        bossCharacter.GetBossState().UpdateVisitedRoomRecord(_targetedRoomIndex);
    }

    public int GetTargetedRoomIndex()
    {
        return _targetedRoomIndex;
    }

    public int GetPostActionRoomIndex()
    {
        return _postActionRoomIndex;
    }

    public bool IsRoomDestroyAction()
    {
        return _destroyRoomAction;
    }

    public string GetTooltipDescription()
    {
        // Trim drops the newline left after the last effect line.
        return stringBuilder.ToString().Trim();
    }

    public bool CanExecute(RoomManager roomManager)
    {
        return _actionBehavior.CanExecute(roomManager);
    }

    public bool IsEmptyAction()
    {
        if (IsRoomDestroyAction())
        {
            return false;
        }

        if (_actionEffects.Count == 0)
        {
            return true;
        }

        return false;
    }

    private void SetupEffects(BossActionData actionData)
    {
        List<CardEffectData> actionEffects = actionData.GetActionEffectData();

        for (int i = 0; i < actionEffects.Count; ++i)
        {
            CardEffectState state = new CardEffectState();

            state.Setup(actionEffects[i], Team.Type.Monsters, null);

            _actionEffects.Add(state);
        }
    }

    private void SetupTooltipDescription()
    {
        stringBuilder.Clear();

        if (_tooltipOverrideKey.HasTranslation())
        {
            stringBuilder.Append(_tooltipOverrideKey.Localize());

            return;
        }

        foreach (CardEffectState cardEffectState in _actionEffects)
        {
            string namePrefix = cardEffectState.GetCardText().Trim();

            if (string.IsNullOrEmpty(namePrefix))
            {
                continue;
            }

            stringBuilder.Append(namePrefix);

            stringBuilder.Append(System.Environment.NewLine);
        }
    }
}
