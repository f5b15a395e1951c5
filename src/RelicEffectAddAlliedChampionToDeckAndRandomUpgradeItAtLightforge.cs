/// <summary>
/// Relic effect that, when a soul is attached, adds the current sub-class champion card to the deck
/// if no card with the same ID is there yet. Detaching does nothing.
/// </summary>
public sealed class RelicEffectAddAlliedChampionToDeckAndRandomUpgradeItAtLightforge : RelicEffectBase, IAttachSoulRelicEffect
{
    private int _upgradeCount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Upgrade Count")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        // Stores the int parameter, which UpgradeCount exposes for other code to read.
        _upgradeCount = relicEffectData.GetParamInt();
    }
    
    #region IAttachSoulRelicEffect

    public int UpgradeCount => _upgradeCount;

    public void OnSoulAttached(SoulState soulState, bool playerInitiated, RelicManager relicManager, SaveManager saveManager)
    {
        ClassData classData = saveManager.GetSubClass();
        int subChampionIndex = saveManager.GetSubChampionIndex();

        // Picks the champion from the save's sub-class at the saved sub-champion index; a missing
        // sub-class or card adds nothing.
        var championCardData = classData.OrNull()?.GetChampionCard(subChampionIndex);

        if (championCardData != null)
        {
            bool foundChampionIndex = false;
            
            // Compares card data IDs, so any copy of the champion already in the deck prevents
            // adding another.
            foreach (CardState cardState in saveManager.GetDeckState())
            {
                if (cardState.GetCardDataID() == championCardData.GetID())
                {
                    foundChampionIndex = true;
                    break;
                }
            }

            if (!foundChampionIndex)
            {
                saveManager.AddCardToDeck(championCardData);
            }
        }
    }

    public void OnSoulDetached(SoulState soulState, SaveManager saveManager)
    {
        
    }

    #endregion
}
