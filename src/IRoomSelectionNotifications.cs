/// <summary>
/// Listener for room selection changes with old and new index and mode.
/// </summary>
public interface IRoomSelectionNotifications
{
	void RoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode);
}
