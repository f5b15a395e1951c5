/// <summary>
/// Grants one extra card upgrade slot to Monster cards, limited to the subtype set in the effect
/// data, or to SubtypeData.None when there is no effect data or the subtype is null.
/// </summary>
public sealed class RelicEffectAddUnitUpgradeSlot : RelicEffectBase, IModifyCardUpgradeSlotCountRelicEffect
{

    public int Value => 1;
    public CardType CardType => CardType.Monster;
    public SubtypeData Subtype => SourceRelicEffectData?.GetParamCharacterSubtype() ?? SubtypeData.None;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        var paramList = new PropDescriptions();
        paramList[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Subtype", "Optional: Only for this subtype");
        return paramList;
    }
}
