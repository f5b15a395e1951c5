/// <summary>
/// Declares only the editor inspector labels for a card mask and a card upgrade. It defines no
/// runtime behaviour beyond what the base class provides.
/// </summary>
public sealed class RelicEffectPurify : RelicEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter),
				new PropDescription("Card Mask", "")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData),
				new PropDescription("Card Upgrade", "")
			}
		};
	}
}
