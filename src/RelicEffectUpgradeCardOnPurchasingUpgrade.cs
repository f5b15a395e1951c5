/*
 * Offers one extra card upgrade, taken from the effect data, to callers that gather additional
 * upgrades, but only while the top full screen is the merchant or a story event. Nothing is added
 * when no upgrade is configured or no screen manager is available.
 */
using System.Collections.Generic;

/// <summary>
/// Relic giving class that offers an additional card upgrade at the merchant and in story events.
/// </summary>
public sealed class RelicEffectUpgradeCardOnPurchasingUpgrade : RelicEffectBase, IAddAdditionalCardUpgradesRelicEffect {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade", "") }
        };
    }

    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, relicData, relicEffectData);
        cardUpgradeData_ = relicEffectData.GetParamCardUpgradeData();
    }

    public void GetAdditionalCardUpgrades( ISystemManagers systemManagers, List<DeckScreen.AdditionalUpgrade> cardUpgradeDatas ) {
        if (cardUpgradeData_ != null) {
            ScreenManager screenManager = systemManagers.GetScreenManager();
            // The property pattern matches only a non-null screen manager.
            if ( screenManager is {} ) {
                ScreenName topFullScreen = screenManager.GetTopFullScreen();
                if ( topFullScreen == ScreenName.Merchant || topFullScreen == ScreenName.StoryEvent ) {
                    // The entry pairs the upgrade with this effect instance.
                    cardUpgradeDatas.Add( new DeckScreen.AdditionalUpgrade(cardUpgradeData_, this) );
                }
            }
        }
    }

    private CardUpgradeData cardUpgradeData_;
}
