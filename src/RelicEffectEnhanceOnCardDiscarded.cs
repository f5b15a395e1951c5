/*
 * Relic effect that applies a configured card upgrade to each discarded card of a given type. The
 * test compares the discarded card's type with the filter. The apply step builds a fresh upgrade
 * state, plays the upgrade animation and then adds the upgrade to the card's temporary modifiers.
 */
using System.Collections;
using System.Collections.Generic;

using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectEnhanceOnCardDiscarded))]
public sealed class RelicEffectEnhanceOnCardDiscarded : RelicEffectBase, IOnDiscardRelicEffect
{

    CardUpgradeData upgradeData;
    CardType filterCardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade")},
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType), new PropDescription("Discarded Card Type Filter")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        upgradeData = relicEffectData.GetParamCardUpgradeData();
        filterCardType = relicEffectData.GetParamCardType();
    }

    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The types must be exactly equal; there is no wildcard value for the filter.
        return relicEffectParams.discardCardParams.discardCard.GetCardType() == filterCardType;
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(relicEffectParams.relicManager);

        // A new upgrade state is built on every discard, so each card gets its own instance from
        // the shared upgrade data.
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(upgradeData, false, false);

        CardAnimator.CardUpgradeAnimationInfo info = new CardAnimator.CardUpgradeAnimationInfo(relicEffectParams.discardCardParams.discardCard, cardUpgradeState, CardPile.None, CardPile.DeckPileTop);
        CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);
        
        // The upgrade goes into the temporary modifiers after the animation event has been
        // dispatched.
        relicEffectParams.discardCardParams.discardCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
        
        yield break;
    }
}
