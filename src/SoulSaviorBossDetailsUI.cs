/// <summary>
/// Boss details view whose Set and Clear only forward to BossDetailsUI.
/// </summary>
public class SoulSaviorBossDetailsUI : BossDetailsUI, IDataView<ScenarioData, MutatorData>, IDataViewBase
{
	public override void Set(ScenarioData scenario, MutatorData mutator, int index = 0)
	{
		base.Set(scenario, mutator, index);
	}

	public override void Clear()
	{
		base.Clear();
	}
}
