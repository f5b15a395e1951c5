/// <summary>
/// Lets the card be played, from hand or from play, only when the selected room is the pyre room or
/// the room whose index is one below the pyre room's. Any other room gives an Unplayable selection
/// error. Both checks use the same rule and ignore the card manager and the source room index. For
/// example, with the pyre room at index 3, rooms 2 and 3 are accepted.
/// </summary>
public sealed class CardTraitLimitedRange : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = PropDescriptions.DisplayNone;
		return editorInspectorDescriptions;
	}

	public override bool GetIsPlayableFromHand(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
	{
		int selectedRoom = roomManager.GetSelectedRoom();
		if (roomManager.GetRoom(selectedRoom) == roomManager.GetPyreRoom() || selectedRoom == roomManager.GetPyreRoom().GetRoomIndex() - 1)
		{
			selectionError = CommonSelectionBehavior.SelectionError.None;
			return true;
		}
		selectionError = CommonSelectionBehavior.SelectionError.Unplayable;
		return false;
	}

	public override bool GetIsPlayableFromPlay(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
	{
		int selectedRoom = roomManager.GetSelectedRoom();
		if (roomManager.GetRoom(selectedRoom) == roomManager.GetPyreRoom() || selectedRoom == roomManager.GetPyreRoom().GetRoomIndex() - 1)
		{
			selectionError = CommonSelectionBehavior.SelectionError.None;
			return true;
		}
		selectionError = CommonSelectionBehavior.SelectionError.Unplayable;
		return false;
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitLimitedRange_CardText");
	}
}
