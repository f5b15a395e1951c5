using System.Collections;

/// <summary>
/// Wins the battle once the relic's conditions hold: the scenario is ended as it is when its last
/// hero falls.
/// </summary>
public sealed class RelicEffectSatisfyWinCondition : RelicEffectBase, ICheckVictoryRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions();
	}

	public IEnumerator OnTestWinCondition(RelicEffectSatisfyWinConditionParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		if (!AreConditionsTrue(coreGameManagers.GetCardStatistics()))
		{
			yield break;
		}
		relicEffectParams.relicManager.NotifyRelicTriggered(relicEffectParams.relicState, this);
		yield return relicEffectParams.heroManager.RemoveAllCharactersAtScenarioEnd();
	}
}
