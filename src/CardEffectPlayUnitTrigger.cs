/*
 * Fires the chosen character trigger on every target. Where a unit's spawner card has the matching
 * card trigger, it also runs that card trigger. Unit triggers are only queued in the loop, while
 * card triggers are awaited one target at a time, and the queue runs once after all targets.
 * Before a card trigger runs, a localized notification is shown if both the key and the localized
 * text are non-empty.
 */
using System.Collections;

[SearchWindowPath("Triggers")]
public sealed class CardEffectPlayUnitTrigger : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamTrigger),
                new PropDescription("Trigger")
            }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var combatManager = coreGameManagers.GetCombatManager();
        var trigger = cardEffectState.GetParamTrigger();

        foreach (var target in cardEffectParams.targets)
        {
            combatManager.QueueTrigger(target, trigger);

            // also trigger card trigger if unit owns card and that card has a trigger type that matches our trigger
            var associatedCardTrigger = trigger.GetAssociatedCardTrigger();
            if (target.GetSpawnerCard() != null && associatedCardTrigger != null && target.GetSpawnerCard().HasTriggerType(associatedCardTrigger.Value))
            {
                var notificationStringKey = coreGameManagers.GetAllGameData().GetBalanceData().GetStatusEffectsDisplayData().GetNotificationTriggeredKey(trigger);
                if (!string.IsNullOrEmpty(notificationStringKey))
                {
                    var localizedNotificationString = notificationStringKey.Localize();
                    if (!string.IsNullOrEmpty(localizedNotificationString))
                    {
                        target.ShowNotification(localizedNotificationString, PopupNotificationUI.Source.Trigger);
                    }
                }
                // Awaited in place, so the card triggers for one target finish before the next
                // target is handled.
                yield return combatManager.ApplyCardTriggers(associatedCardTrigger.Value, target.GetSpawnerCard(), false, -1, true, target);
            }
        }
        // Runs every unit trigger queued above, after all card triggers have completed.
        yield return combatManager.RunTriggerQueue();
    }
}
