/// <summary>
/// Holds draft-skip settings read from the effect data: whether the skip button is hidden, whether
/// skipping costs pyre health rather than gold, and the gold and pyre health amounts tied to
/// skipping. It has no behavior of its own beyond exposing these values.
/// </summary>
public sealed class RelicEffectModifyDraftSkip : RelicEffectBase, IModifyDraftSkipRelicEffect, IRelicEffect
{
	public int GoldForSkipping { get; private set; }

	public int PyreHealthCostForSkipping { get; private set; }

	public bool CostsPyreHealthInsteadOfGold { get; private set; }

	public bool HideSkipButton { get; private set; }

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
				new PropDescription("Hide Skip Button")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2),
				new PropDescription("Costs Pyre Health Instead of Gold")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Gold For Skipping")
			},
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2),
				new PropDescription("Pyre Health For Skipping")
			}
		};
	}

	/// <summary>
	/// Each setting is copied from one param slot: the first and second bools, then the first and
	/// second ints, matching the inspector entries.
	/// </summary>
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		HideSkipButton = relicEffectData.GetParamBool();
		CostsPyreHealthInsteadOfGold = relicEffectData.GetParamBool2();
		GoldForSkipping = relicEffectData.GetParamInt();
		PyreHealthCostForSkipping = relicEffectData.GetParamInt2();
	}
}
