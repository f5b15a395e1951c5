/*
 * Updates the HUD card counter from each deck-change notification, using the visible deck count.
 */
using System.Collections.Generic;
using LansaLix;

public class DeckCountUI : HudCountUI, IGameUISubComponent, IDeckNotifications
{
	public override RewardType rewardType => RewardType.Card;

	public void DeckChangedNotification(List<CardState> deck, int visibleDeckCount)
	{
		trueCount = visibleDeckCount;
		Refresh();
	}
}
