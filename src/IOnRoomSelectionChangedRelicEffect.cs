/// <summary>
/// Relic effect told of room selection changes with old and new index.
/// </summary>
public interface IOnRoomSelectionChangedRelicEffect : IRelicEffect
{
	void OnRoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode, ICoreGameManagers coreGameManagers);
}
