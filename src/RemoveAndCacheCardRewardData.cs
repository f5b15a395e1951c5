/*
 * When a purge target is chosen, stores that card as the event's cached card. Then, when the core
 * managers exist, it runs the on-purge relic effects through a coroutine that receives the
 * callback.
 */
using System;
using UnityEngine;

public class RemoveAndCacheCardRewardData : PurgeRewardData {
    protected override void PurgeTargetChosen(CardState chosenCard, Action callback) {
        saveManager.SetEventCachedCardState(chosenCard);
        var coreGameManagers = AllGameManagers.Instance.OrNull()?.GetCoreManagers();
        if (coreGameManagers != null) {
            RelicManager relicManager = coreGameManagers?.GetRelicManager();
            saveManager.StartCoroutine(relicManager.ApplyOnPurgeRelicEffectsInCombat(chosenCard, coreGameManagers, callback.Invoke));
        }
    }
}
