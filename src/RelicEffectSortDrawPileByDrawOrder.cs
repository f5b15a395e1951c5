/*
 * In draw-pile mode, reorders the deck screen's card list to follow the card manager's draw pile;
 * other modes get their list back unchanged.
 */
using System.Linq;

public sealed class RelicEffectSortDrawPileByDrawOrder : RelicEffectBase, ISortDeckRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public System.Collections.Generic.List<DeckScreen.CardInfo> SortDeck(DeckSortingRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams.deckScreenMode == DeckScreen.Mode.DrawPile)
        {
            var drawPile = coreGameManagers.GetCardManager().GetDrawPile();
            // Sorting ascending by draw-pile index and then reversing puts the highest index
            // first. Example: indexes 0, 1, 2 come out as 2, 1, 0; cards not found get −1 and end
            // up last.
            return relicEffectParams.sortedDeck.OrderBy(cardInfo =>
            {
                return FindIndex(cardInfo, drawPile);
            }).Reverse().ToList();
        }

        return relicEffectParams.sortedDeck;
    }

    private int FindIndex(DeckScreen.CardInfo cardInfo, System.Collections.Generic.List<CardState> drawPile)
    {
        for (int i = 0; i < drawPile.Count; ++i)
        {
            // Compared by reference, so each CardState maps to its own slot even among copies of
            // the same card.
            if (drawPile[i] == cardInfo.cardState)
            {
                return i;
            }
        }

        return -1;
    }
}
