/// <summary>
/// Supplies an extra card upgrade, read from the relic effect data, that its inspector description
/// says is added to the default Forge upgrade and scaled by Forge points.
/// GetUpgradeDataModification returns that upgrade, or null when the effect data or its upgrade is
/// missing.
/// </summary>
public sealed class RelicEffectModifyForgeUpgrade : RelicEffectBase, IModifyForgeUpgradeRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();

        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Forge Upgrade Mod", "Upgrade applied additively to the default Forge Upgrade (and scaled by Forge Points)");

        return propDescriptions;
    }

    public CardUpgradeData GetUpgradeDataModification()
    {
        RelicEffectData data = SourceRelicEffectData;
        if (data != null)
        {
            CardUpgradeData upgradeData = data.GetParamCardUpgradeData();
            if (upgradeData != null)
            {
                return upgradeData;
            }
        }

        return null;
    }
}
