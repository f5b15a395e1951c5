/*
 * Relic effect that, after the opening draw, tops the hand up by the gap between the maximum and
 * the starting hand size. Its test always passes, so the apply step runs on every opening draw.
 */
using System.Collections;
using System.Collections.Generic;

[RelicEffectAttribute(typeof(RelicEffectDrawToMaxStartOfCombat))]
public sealed class RelicEffectDrawToMaxStartOfCombat : RelicEffectBase, IPostOpeningDrawRelicEffect
{
    int numberCardsToDraw;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
    }

    public bool TestEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectOnPostOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The relic is announced before the gap is checked, so it shows even when no cards are
        // drawn.
        NotifyRoomRelicTriggered(coreGameManagers);
        int startingCardCount = coreGameManagers.GetCardManager().GetStartingHandSize();
        // Example: a max hand of 10 and a starting hand of 5 give 5 extra draws; a gap of zero or
        // less draws nothing.
        int cardsToDraw = coreGameManagers.GetCardManager().GetMaxHandSize() - startingCardCount;
        if (cardsToDraw > 0)
        {
            coreGameManagers.GetCardManager().DrawCards(cardsToDraw, null, CardType.Invalid, -1);
        }
        yield break;
    }
}
