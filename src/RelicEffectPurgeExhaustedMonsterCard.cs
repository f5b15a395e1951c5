/*
 * Purges a returned monster card when it is in the deck, isn't a champion and came back from the
 * exhausted pile. It shows a notification first and notifies the relic manager once the purge
 * finishes.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectPurgeExhaustedMonsterCard : RelicEffectBase, IOnMonsterCardReturnedRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public IEnumerator OnMonsterCardReturned(OnMonsterCardReturnedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // All three conditions must hold; otherwise the coroutine ends without doing anything.
        if (relicEffectParams.saveManager.IsPresentInDeck(relicEffectParams.card) 
            && !relicEffectParams.card.IsChampionCard() 
            && relicEffectParams.cardPile == CardPile.ExhaustedPile)
        {
            // The notification is skipped when there is no character or in preview mode, but the
            // purge below still happens.
            if (relicEffectParams.character != null && !relicEffectParams.saveManager.PreviewMode)
            {
                relicEffectParams.character.ShowNotification("RelicEffectPurgeExhaustedMonsterCard_NotificationText".Localize(), PopupNotificationUI.Source.General, _srcRelicState);
            }

            yield return coreGameManagers.GetCardManager().PurgeCard(relicEffectParams.card);
            NotifyRelicTriggered(relicEffectParams.relicManager);
        }
    }
}
