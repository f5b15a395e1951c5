/*
 * Purges a card from the deck once it has been played and then discarded, by handling the discard
 * event and waiting on the card manager's purge.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class CardTraitSelfPurge : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        // Discards that were not plays leave the card where it is.
        if (discardCardParams.wasPlayed)
        {
            CardManager cardManager = coreGameManagers.GetCardManager();
            yield return cardManager.PurgeCard(discardCardParams.discardCard);
        }
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitSelfPurge_CardText");
    }
}
