/*
 * Shows the run's distance as a number next to a map or battle icon, and switches to a third icon
 * with an empty label once the distance reaches 10. Refresh treats the battle intro, in-battle and
 * post-combat reward sequences as battle and passes the save's display distance to Set. The
 * tooltip title inserts a region name whose key is built from the distance.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RunDistanceDisplay : MonoBehaviour
{
	[SerializeField]
	private Image mapIcon;

	[SerializeField]
	private Image battleIcon;

	[SerializeField]
	private Image tldIcon;

	[SerializeField]
	private TMP_Text label;


	[Space(10)]
	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	[LocalizedTextKey]
	[SerializeField]
	private string distanceTooltipTitleKey;

	[LocalizedTextKey]
	[SerializeField]
	private string distanceTooltipContentKey;

	public void Refresh(SaveManager saveManager)
	{
		var currentGameSequence = saveManager.GetGameSequence();
		bool inBattle = currentGameSequence == SaveData.GameSequence.BattleIntro
					 || currentGameSequence == SaveData.GameSequence.InBattle
					 || currentGameSequence == SaveData.GameSequence.BattlePostCombatRewards;
		Set(saveManager.GetDisplayDistance(), inBattle);
	}

	public void Set(int distance, bool inBattle)
	{
		mapIcon.enabled = !inBattle;
		battleIcon.enabled = inBattle;
		tldIcon.enabled = false;

		// The out-of-ring case overrides the battle and map icons chosen just above.
		if (IsOutOfRing(distance))
		{
			mapIcon.enabled = false;
			battleIcon.enabled = false;
			tldIcon.enabled = true;
		}

		label.SetTextSafe(GetDistanceTitle(distance));

		if (tooltipProvider != null)
		{
			tooltipProvider.ClearTooltips();
			// The key is the distance appended to a fixed prefix, so distance 3 looks up
			// MapRegion_Name3; this also runs for out-of-ring distances.
			var localizedRingName = string.Format("MapRegion_Name{0}", distance).Localize();
			var title = string.Format(distanceTooltipTitleKey.Localize(), localizedRingName);
			var body = distanceTooltipContentKey.Localize();
			tooltipProvider.AddTooltip(new TooltipContent(title, body));
		}
	}

	private string GetDistanceTitle(int ringIndex)
	{
		if (IsOutOfRing(ringIndex))
		{
			return string.Empty;
		}

		return LocalizationUtil.FormatNumber(ringIndex);
	}

	private bool IsOutOfRing(int ringIndex)
	{
		// Distances of 10 and above count as out of ring, so 0 to 9 are shown as numbers.
		return ringIndex >= 10;
	}
}
