/// <summary>
/// Reads three integers from the effect data in Initialize: an adjustment to each mix's number, a
/// count of follow-up mixes, and the mix amount used for those follow-ups. It hands them out
/// through plain getters. Callers use CheckConditionsAndNotifyTriggered to decide whether the
/// effect applies: it tests the conditions the base class copied against the card statistics and
/// notifies the relic manager only when all of them hold. Before Initialize runs, every getter
/// returns 0.
/// </summary>
public class RelicEffectAdjustMixAmount : RelicEffectBase, IAdjustMixAmountRelicEffect
{
	private int additionalAmount;
	private int additionalMixes;
	private int mixAmountsForAdditionalMixes;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Add or Remove Amount", "Whenever mix is performed, the number for the mix will be adjusted by this amount.", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Additional Mixes", "Whenever a mix is performed, follow-up mixes may happen.", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamMinInt)] = new PropDescription("Mix amounts for additional mixes", "For additional mixexs, how much to mix.", null, false)
		};
	}

	public override void Initialize
	(
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		//
		// add or remove amount
		//
		additionalAmount = relicEffectData.GetParamInt();

		//
		// Additional mixes
		//
		additionalMixes = relicEffectData.GetParamInt2();

		//
		// mix amounts for additional mixes
		//
		mixAmountsForAdditionalMixes = relicEffectData.GetParamMinInt();
	}

	/// <summary>
	/// Returns false without notifying when any condition fails. With no conditions it always
	/// notifies and returns true.
	/// </summary>
	public bool CheckConditionsAndNotifyTriggered(ICoreGameManagers coreGameManagers)
	{
		if
		(
			AreConditionsTrue
			(
				coreGameManagers.GetCardStatistics()
			)
		)
		{
			NotifyRelicTriggered
			(
				coreGameManagers.GetRelicManager()
			);

			return true;
		}

		return false;
	}

	public int GetAdditionalMixAmount()
	{
		return additionalAmount;
	}

	public int GetAdditionalMixes()
	{
		return additionalMixes;
	}

	public int GetMixAmountsForAdditionalMixes()
	{
		return mixAmountsForAdditionalMixes;
	}
}
