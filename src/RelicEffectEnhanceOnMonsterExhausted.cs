/*
 * Relic effect that applies a configured card upgrade to monster cards that reach the discard path
 * after being played. It builds a new upgrade state per card, dispatches the upgrade animation,
 * and then adds the upgrade to the card's temporary modifiers.
 */
using System.Collections;
using System.Collections.Generic;

using LansaLix;

[RelicEffectAttribute(typeof(RelicEffectEnhanceOnMonsterExhausted))]
public sealed class RelicEffectEnhanceOnMonsterExhausted : RelicEffectBase, IOnDiscardRelicEffect
{

    CardUpgradeData upgradeData;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        upgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public bool TestEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Both conditions are required: the card must be a monster card and the discard must
        // report wasPlayed, so monster cards discarded unplayed are ignored.
        return relicEffectParams.discardCardParams.discardCard.IsMonsterCard() && relicEffectParams.discardCardParams.wasPlayed;
    }

    public IEnumerator ApplyEffectOnCardDiscarded(CardDiscardedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        NotifyRelicTriggered(relicEffectParams.relicManager);

        // Each qualifying card gets its own upgrade state, built from the shared upgrade data.
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(upgradeData, false, false);

        CardAnimator.CardUpgradeAnimationInfo info = new CardAnimator.CardUpgradeAnimationInfo(relicEffectParams.discardCardParams.discardCard, cardUpgradeState, CardPile.None, CardPile.DeckPileTop);
        CardAnimator.DoAddRecentCardUpgrade.Dispatch(info);

        relicEffectParams.discardCardParams.discardCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
        yield break;
    }
}
