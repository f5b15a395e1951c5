/*
 * Draws ParamInt cards whenever a card is purged during combat, optionally only when the purged
 * card is of the ParamCardType type; purges outside combat do nothing.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectDrawOnCardPurged : RelicEffectBase, IOnPurgeRelicEffect
{
    private int numCards;
    private CardType filterCardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions descriptions = new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Num Cards To Draw"),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Purged Card Type Filter"),
        };

        return descriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        this.numCards = relicEffectData.GetParamInt();
        this.filterCardType = relicEffectData.GetParamCardType();
    }

    public IEnumerator OnCardPurgedInCombat(CardPurgedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // CardType.Invalid means no filter, so any purged card triggers the draw; any other type
        // limits the draw to purges of that exact type.
        if (filterCardType == CardType.Invalid || relicEffectParams.purgedCardState.GetCardType() == filterCardType)
        {
            coreGameManagers.GetCardManager().DrawCards(numCards);
            // Reports the trigger back through the params object, and only on the branch that drew
            // cards.
            relicEffectParams.outRelicTriggered = true;
        }

        yield break;
    }

    public IEnumerator OnCardPurgedNotInCombat(CardPurgedRelicEffectParams relicEffectParams, RelicManager relicManager)
    {
        yield break;
    }
}
