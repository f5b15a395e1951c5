/*
 * Shows the number of endless battles won as the run's distance, formatted for the locale, with an
 * optional tooltip. Refresh reads the count from the run state and passes it to Set.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EndlessRunDistanceDisplay : MonoBehaviour
{
	[SerializeField]
	private Image endlessIcon;

	[SerializeField]
	private TMP_Text label;

	[Space]
	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string distanceTooltipTitleKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string distanceTooltipContentKey;

	public void Refresh(SaveManager saveManager)
	{
		_ = saveManager.GetGameSequence();
		RunState runState = saveManager.GetRunState();
		Set(runState.GetEndlessBattlesWon());
	}

	public void Set(int battlesWonCount)
	{
		TextMeshProHelper.SetTextSafe(label, GetDistanceTitle(battlesWonCount));
		if (tooltipProvider != null)
		{
			tooltipProvider.ClearTooltips();
			// The title key is formatted with the battle count as {0}, and the tooltip is rebuilt
			// on each call.
			string title = string.Format(distanceTooltipTitleKey.Localize(), battlesWonCount);
			string details = distanceTooltipContentKey.Localize();
			tooltipProvider.AddTooltip(new TooltipContent(title, details));
		}
	}

	private string GetDistanceTitle(int battles)
	{
		return LocalizationUtil.FormatNumber(battles);
	}
}
