/// <summary>
/// A temporary-only variant of CardEffectAddCardUpgradeToUnits: it restricts the editor's lifetime
/// choice to UnitUpgradeLifetimeTempOnly and feeds that choice to the base class.
/// </summary>
[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddTempCardUpgradeToUnits : CardEffectAddCardUpgradeToUnits
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade")
			},
			{
				CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1),
				new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeTempOnlyEditorTooltip, typeof(UnitUpgradeLifetimeTempOnly))
			}
		};
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		// The temp-only value from AdditionalParamInt1 is cast straight to the base
		// UnitUpgradeLifetime, so each option is matched to the base enum by its numeric value.
		base.upgradeLifetime = (UnitUpgradeLifetime)cardEffectState.GetAdditionalParamInt1();
	}
}
