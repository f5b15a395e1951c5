/// <summary>
/// Defines the editor inspector labels for a card upgrade relic: the upgrade to grant, the card
/// type and character subtype it applies to, and an optional cost filter made of a toggle with
/// minimum and maximum cost. Only these labels are defined here; all other behaviour comes from the
/// base class and interface.
/// </summary>
public sealed class RelicEffectCardUpgrade : RelicEffectBase, ICardUpgradeRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Card Upgrade"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Applicable Card Type"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription("Applicable Card Character Subtype"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamUseIntRange)] = new PropDescription("Filter By Cost Range"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Min Cost"),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Cost")
		};
	}
}
