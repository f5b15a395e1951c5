/*
 * Minimap node for one battle scenario. Set shows the node, picks the boss or battle icon and
 * dimensions by difficulty, and keeps the scenario so RefreshLocalizedContent can rebuild the
 * tooltip later. A null scenario, or Clear, hides the node and drops the scenario.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class MinimapBattleNode : MonoBehaviour
{
	[SerializeField] private TransformResizer transformResizer;
	[SerializeField] private Image battleIcon;
	[SerializeField] private Image bossIcon;
	[SerializeField] private TooltipProviderComponent tooltipProvider;
	[SerializeField, AssertNotNull] private GameUISelectableWithNavigation selectableUI;
	[SerializeField, LocalizedTextKey(false, true)] private string defaultTooltipTitle = string.Empty;
	[SerializeField, LocalizedTextKey(false, true)] private string defaultTooltipContent = string.Empty;

	/// <summary>
	/// Null while cleared, which makes RefreshLocalizedContent do nothing.
	/// </summary>
	private ScenarioData scenarioData;

	public GameUISelectableWithNavigation SelectableUI => selectableUI;
	
	public void Set(ScenarioData scenario)
	{
		if (scenario == null)
		{
			Clear();
			return;
		}

		gameObject.SetActive(true);

		this.scenarioData = scenario;

		bool isBoss = scenario.GetDifficulty() == ScenarioDifficulty.Boss;
		transformResizer.ApplyAlternativeDimensions(isBoss);
		battleIcon.gameObject.SetActive(isBoss == false);
		bossIcon.gameObject.SetActive(isBoss);

		if (isBoss && bossIcon)
		{
			bossIcon.sprite = scenario.GetBossIcon();
		}
		
		RefreshLocalizedContent();
	}

	public void RefreshLocalizedContent()
	{
		if (scenarioData != null && tooltipProvider)
		{
			// Only boss nodes get text from their own scenario. Every other difficulty shares the
			// default title and content keys set in the inspector.
			if (scenarioData.GetDifficulty() == ScenarioDifficulty.Boss)
			{
				tooltipProvider.SetTooltipLocalized(scenarioData.GetBattleName(), scenarioData.GetBattleDescription());
			}
			else
			{
				tooltipProvider.SetTooltip(defaultTooltipTitle, defaultTooltipContent);
			}
		}
	}

	public void Clear()
	{
		gameObject.SetActive(false);

		scenarioData = null;
	}
}
