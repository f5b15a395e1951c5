using System.Collections;

/// <summary>
/// Unlike the base class, type 2 cards only fill the shortfall of type 1; for example, wanting 3
/// type 1 with 1 found draws up to 2 type 2, and the type 2 count is ignored.
/// </summary>
public sealed class RelicEffectDrawOnPreOpeningDrawCascade : RelicEffectDrawOnPreOpeningDraw
{
    public override IEnumerator ApplyEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        int numDrawnType1 = AddCardsToHand(cardFilter1, countToDrawType1, relicEffectParams, coreGameManagers, cardManager);
        
        // if we didn't manage to draw the max number of type-1 cards, fill up the remaining draw count with type-2s
        int remainingCount = countToDrawType1 - numDrawnType1;
        if (remainingCount > 0)
        {
            AddCardsToHand(cardFilter2, remainingCount, relicEffectParams, coreGameManagers, cardManager);
        }
        yield break;
    }
}
