/*
 * Plays a spell card when it is discarded other than by a normal play or a whole-hand discard. It
 * then waits for the combat effects queue so that the play's effects resolve.
 */
using System.Collections;
using LansaLix.Logging;

public sealed class CardTraitTreasure : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
    
    public override IEnumerator OnCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers coreGameManagers)
    {
        CardState card = discardCardParams.discardCard;

        // Non-spell cards only log a warning and do nothing.
        if (card.GetCardType() != CardType.Spell)
        {
            Log.Warning(LogGroups.Gameplay, "Preventing triggering of CardTraitTreasure on '" + card.GetTitle() + "', this trait is supported for spell cards only.");
            yield break;
        }

        CardManager cardManager = coreGameManagers.GetCardManager();
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        // A play triggered by a card still continues; a normal play or a whole-hand discard stops
        // here.
        if ((discardCardParams.wasPlayed && !discardCardParams.triggeredByCard) || discardCardParams.handDiscarded)
        {
            yield break;
        }
        
        cardManager.PlayAnyCard(card, out _);
        // Waits for the combat manager to process the queued effects before this discard handler
        // finishes.
        yield return combatManager.ManuallyProcessEffectsQueue();
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitTreasure_CardText");
    }
}
