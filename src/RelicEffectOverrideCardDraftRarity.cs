
/// <summary>
/// Forces a rarity on card drafts. The rarity is read from the source relic effect data on every
/// call rather than cached at Initialize.
/// </summary>
public sealed class RelicEffectOverrideCardDraftRarity : RelicEffectBase, IOverrideDraftRarityRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardRarityType), new PropDescription("Rarity Override", "The rarity level to force on drafts") }
        };
    }

    public CollectableRarity GetRarityOverride()
    {
        return SourceRelicEffectData.GetParamCardRarityType();
    }
}
