/*
 * Listener for relics added, given the full list, new relic and team, and for relic triggers and
 * trigger attempts.
 */
using System.Collections.Generic;

public interface IRelicNotifications
{
	void RelicAddedNotification(IReadOnlyList<RelicState> relics, RelicState newRelic, Team.Type team);

	void RelicTriggeredNotification(RelicState relic, IRelicEffect triggeredEffect);

	void RelicTriggerAttemptedNotification(RelicState relic, IRelicEffect triggeredEffect);
}
