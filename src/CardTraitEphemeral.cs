/*
 * Purges the card through CardManager.PurgeCard whenever it is played or discarded. After a purge
 * caused by playing the card, it also runs the card manager's exhausted-card character triggers if
 * the card has the Exhaust trait.
 */
using System.Collections;
using UnityEngine;

// Discard and Exhaust
public sealed class CardTraitEphemeral : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;

    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        yield return PurgeCard(coreGameManagers, discardCardParams.discardCard, cardPlayed: false);
    }

    public override IEnumerator OnCardPlayed(CardState thisCard, ICoreGameManagers coreGameManagers)
    {
        yield return PurgeCard(coreGameManagers, thisCard, cardPlayed: true);
    }

    private IEnumerator PurgeCard(ICoreGameManagers coreGameManagers, CardState cardState, bool cardPlayed)
    {
        // Read before the purge, so the check reflects the card as it stood when played.
        bool cardHasExhaust = cardState.HasTrait<CardTraitExhaustState>();

        var cardManager = coreGameManagers.GetCardManager();
        yield return cardManager.PurgeCard(cardState, true);

        // Discards skip the exhausted triggers even when the card has Exhaust.
        if (cardPlayed && cardHasExhaust)
        {
            yield return coreGameManagers.GetCardManager().RunCardExhaustedCharacterTriggers();
        }
    }

    public override string GetCardTooltipText()
    {
        return LocalizationExtensions.Localize("CardTraitEphemeral_TooltipText");
    }

    public override string GetCardTooltipId() => "CardTraitEphemeral";

    /// <summary>
    /// Gives an empty string when the key has no usable translation, through LocalizeTraitKey.
    /// </summary>
    public override string GetCardText() => LocalizeTraitKey("CardTraitEphemeral_CardText");
}
