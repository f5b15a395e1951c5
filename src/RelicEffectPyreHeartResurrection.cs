/*
 * Gives the pyre a once-per-run resurrection with a configurable health fraction. The fraction is
 * read from ParamFloat at Initialize. The once-per-run rule is a flag in relic persistent state,
 * which IsResurrectionAllowed reads and MarkResurrected sets, so the rule does not depend on this
 * instance.
 */
using LansaLix;

public sealed class RelicEffectPyreHeartResurrection : RelicEffectBase, IPyreDeathResurrect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat),
				new PropDescription("Health Restore Percentage", "A value between 0 and 1 (0.5 is 50%)")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		// The value is not clamped here. Per the editor text, 0.5 restores half health.
		HealthResurrectionPercentage = relicEffectData.GetParamFloat();
	}

	public float HealthResurrectionPercentage { get; private set; }

	public bool IsResurrectionAllowed(SaveManager saveManager)
	{
		return !saveManager.GetRelicPersistentState().HasPyreResurrectionTriggeredThisRun();
	}

	public void MarkResurrected(SaveManager saveManager)
	{
		saveManager.GetRelicPersistentState().SetPyreResurrectionTriggeredThisRun();
	}
}
