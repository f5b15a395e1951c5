/*
 * Produces a shuffled order of a scenario's spawn groups before the opening draw.
 * ApplyEffectOnPreOpeningDraw rebuilds the list from the scenario at the current distance and
 * shuffles it with the Spawning RNG stream. Other code reads the result through RandomWaveOrder.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class RelicEffectRandomizeWaveOrder : RelicEffectBase, IPreOpeningDrawRelicEffect, IRelicEffect, IRandomizeWaveOrderRelicEffect
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions();
	}

	public IReadOnlyList<int> RandomWaveOrder => this.randomWaveOrder;

	public bool TestEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	public IEnumerator ApplyEffectOnPreOpeningDraw(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// When the save manager or the scenario is missing, the list is not cleared and keeps
		// whatever order it held before.
		if (saveManager != null)
		{
			ScenarioData scenarioData = saveManager.GetScenarioData(saveManager.GetCurrentDistance());
			if (scenarioData != null)
			{
				int groupCount = scenarioData.GetSpawnPattern().GetNumGroups(saveManager, false);
				this.randomWaveOrder.Clear();
				// Only the first groupCount - 2 indices are included, so the last two groups are
				// left out. For example, 6 groups give 0..3, and 2 or fewer groups give an empty
				// list.
				for (int i = 0; i < groupCount - 2; i++)
				{
					this.randomWaveOrder.Add(i);
				}
				// Each position is swapped with a random position anywhere in the list.
				for (int j = 0; j < this.randomWaveOrder.Count; j++)
				{
					int temp = this.randomWaveOrder[j];
					int index = RandomManager.Range(0, this.randomWaveOrder.Count, RngId.Spawning, false);
					this.randomWaveOrder[j] = this.randomWaveOrder[index];
					this.randomWaveOrder[index] = temp;
				}
			}
		}
		yield break;
	}

	private List<int> randomWaveOrder = new List<int>();
}
