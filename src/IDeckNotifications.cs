/*
 * Listener given the deck list along with a separate visible deck count.
 */
using System.Collections.Generic;

public interface IDeckNotifications
{
	void DeckChangedNotification(List<CardState> deck, int visibleDeckCount);
}
