/// <summary>
/// Room modifier told about card events: drawn, pre-played, played, discarded and updated. The
/// nested CardAction enum names the same five events, and the two play hooks also get the room
/// index and drop spawn point.
/// </summary>
public interface IRoomStateCardManagerModifier
{
	public enum CardAction
	{
		Drawn,
		PrePlayed,
		Played,
		Discarded,
		Updated
	}

	void CardDrawn(CardState cardState, ICoreGameManagers coreGameManagers);

	void PreCardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation, ICoreGameManagers coreGameManagers);

	void CardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation, ICoreGameManagers coreGameManagers);

	void CardDiscarded(CardState cardState, ICoreGameManagers coreGameManagers);

	void CardUpdated(CardState cardState, ICoreGameManagers coreGameManagers);
}
