/*
 * Applies a card upgrade to cards whose data ID is in a configured card pool. When the relic is
 * acquired, it asks the save manager to add the upgrade to matching cards. If the Upgrade New
 * Cards flag is set, each card later added to the deck is checked against the pool and the
 * upgrade's filters, and upgraded on the spot. The tooltip override builds entries by creating
 * each effect named in the upgrade's trigger upgrades.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;

/// <summary>
/// Relic giving class that upgrade cards matching a card pool when first acquired, without replacement.
/// </summary>
public class RelicEffectUpgradeMatchingCards : RelicEffectBase, IRelicAcquireRelicEffect, IRelicEffectOnCardAddedToDeck {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool), new PropDescription("Card Pool", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Upgrade New Cards", "") }
        };
    }

    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, relicData, relicEffectData);
        _upgradeData = relicEffectData.GetParamCardUpgradeData();
        _cardPool = relicEffectData.GetParamCardPool();
        _upgradeNewCards = relicEffectData.GetParamBool();
    }

    public void OnCardAddedToDeck(CardAddedToDeckRelicEffectParams relicEffectParams, SaveManager saveManager, RelicManager relicManager, CardManager cardManager) {
        // Missing upgrade data, a missing pool or the flag being off each make this call do
        // nothing.
        if (_upgradeData == null || _cardPool == null || !_upgradeNewCards) { return; }
       
        // The pool check comes first, then every filter of the upgrade must accept the card; a
        // card in the pool that fails one filter is left unchanged.
        if (!_cardPool.Contains(relicEffectParams.cardState.GetCardDataID())) {
            return;
        }
       
        CardState cardState = relicEffectParams.cardState;
        foreach (CardUpgradeMaskData filter in _upgradeData.GetFilters()) {
            if (!filter.FilterCard(cardState, relicManager)) {
                return;
            }
        }
       
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(_upgradeData, false, false);
        cardState.ApplyPermanentUpgrade( cardUpgradeState, saveManager );
        cardManager?.RefreshCardInHand(cardState, true, false, false);
    }

    public void OnRelicAcquired( RelicEffectParams relicEffectParams ) {
        // Without a save manager in the parameters this call does nothing.
        relicEffectParams.saveManager?.AddUpgradeToMatchingCards( _upgradeData, _cardPool);
    }

    public void OnRelicRemoved(RelicEffectParams relicEffectParams) { }

    public override bool CreateAdditionalDynamicTooltips( List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager) { 
		if ( _upgradeData == null ) {return false;}
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup( _upgradeData, false, false);
        foreach ( CardTriggerEffectData effectTriggerData in _upgradeData.GetCardTriggerUpgrades() ) {
            foreach ( CardEffectData effectData in effectTriggerData.GetCardEffects() ) {
                string cardEffectStateString = effectData.GetEffectStateName();
                // Effect states not supported in tooltips are skipped silently, while names that
                // resolve to no type are logged and skipped.
                if ( TooltipContainer.StateSupportedInTooltips( cardEffectStateString ) == false ) {
                    continue;
                }
                System.Type type = TypeNameCache.GetType( cardEffectStateString );
                if ( type == null ) {
                    Log.Error(LogGroups.Engine, $"Cannot get CardEffectState with name: '{effectData.GetEffectStateName()}', for CardUpgradeData: '{_upgradeData?.GetDebugName() ?? "(null)"}' - the CardEffectState class may have been deleted or renamed");
                    continue;
                }
                // A fresh effect instance is created from the resolved type and set up from a new
                // CardEffectState built without a card, then asked to append its tooltips to
                // content.
                ICardEffect cardStateEffect = (ICardEffect)Activator.CreateInstance( type );
                CardEffectState cardEffectState = new CardEffectState();
                cardEffectState.Setup( effectData, null, saveManager );
                cardStateEffect.Setup( cardEffectState );
                cardStateEffect.CreateAdditionalTooltips( effectData, content, saveManager );
            }
        }
		// True is returned whenever upgrade data exists, even if no tooltip was added.
		return true; 
	}

    private CardUpgradeData _upgradeData;
    private CardPool _cardPool;
    private bool _upgradeNewCards;
}
