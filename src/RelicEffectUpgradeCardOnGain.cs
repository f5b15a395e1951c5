/// <summary>
/// Relic giving class that applies an upgrade to cards matching its filters.
/// </summary>
public sealed class RelicEffectUpgradeCardOnGain : RelicEffectBase, ICardModifierRelicEffect {
    override public PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade", "") }
        };
    }

    public override void Initialize( RelicState relicState, RelicData relicData, RelicEffectData relicEffectData ) {
        base.Initialize(relicState, relicData, relicEffectData);
        upgradeData = relicEffectData.GetParamCardUpgradeData();
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager) {
        // Without upgrade data the card is left unchanged, and false reports that nothing was
        // applied.
        if (upgradeData == null) return false;

        // Every filter must accept the card; the first one that rejects it ends the method before
        // any upgrade is made.
        foreach (CardUpgradeMaskData filter in upgradeData.GetFilters()) {
            if (!filter.FilterCard(cardState, relicManager)) {
                return false;
            }
        }
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(upgradeData, false, false);
        cardState.ApplyPermanentUpgrade( cardUpgradeState, saveManager );
        // The card manager may be null, in which case the upgrade is still applied but no in-hand
        // card view is refreshed.
        cardManager?.RefreshCardInHand(cardState, true, false, false);
        return true;
    }

    /// <summary>
    /// This effect supplies no tooltip: both strings are empty and false is returned.
    /// </summary>
    public bool GetTooltip(out string title, out string body) {
        title = string.Empty;
        body = string.Empty;

        return false;
    }

    private CardUpgradeData upgradeData;
}
