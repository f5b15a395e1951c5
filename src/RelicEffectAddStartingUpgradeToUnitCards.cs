/*
 * Upgrades unit cards as they are added to the deck. Initialize reads a selection method, an
 * enhancer pool and an optional card filter from the effect data. OnCardAddedToDeck skips any card
 * that is not of type Monster or that fails the filter. It then passes the card, pool and method
 * to CardUpgradeHelper.TryApplyEnhancerPoolUpgrade, which does the actual upgrade.
 */
using UnityEngine;
using UnityEngine.Serialization;

public sealed class RelicEffectAddStartingUpgradeToUnitCards : RelicEffectBase,IRelicEffectOnCardAddedToDeck
{
    private UnitEnhancerPoolSelection selectionMethod;
    private EnhancerPool enhancerPool;
    private CardUpgradeMaskData cardFilter;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions {
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamEnhancerPool)] = new PropDescription ("Enhancer Rewards"),
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardFilter)] = new PropDescription ("Unit Card Filter"),
            [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt2)] = new PropDescription ("Upgrade Selection Method", CardUpgradeHelper.EnhancerPoolSelectionEditorTooltip, typeof(UnitEnhancerPoolSelection)),

        };
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        // The selection method is stored in the second int parameter, matching the ParamInt2
        // inspector entry. It is cast straight to the enum without a range check.
        selectionMethod = (UnitEnhancerPoolSelection)relicEffectData.GetParamInt2();
        enhancerPool = relicEffectData.GetParamEnhancerPool();
        cardFilter = relicEffectData.GetParamCardFilter();
    }

    public void OnCardAddedToDeck(CardAddedToDeckRelicEffectParams relicEffectParams, SaveManager saveManager, RelicManager relicManager, CardManager cardManager)
    {       
        CardState cardState = relicEffectParams.cardState;

        // early out - non-unit cards don't get an upgrade at all
        if (cardState.GetCardType() != CardType.Monster)
        {
            return;
        }

        // early out if lacking a filter pass
        if (cardFilter != null && !cardFilter.FilterCard(cardState, relicEffectParams.relicManager))
        {
            // Without a filter, every Monster card goes on to the upgrade attempt.
            return;
        }

        // ok, open for business, try to upgrade this card
        CardUpgradeHelper.TryApplyEnhancerPoolUpgrade(cardState, enhancerPool, selectionMethod, saveManager, relicManager);
    }    
}
