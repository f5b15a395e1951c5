/*
 * Shows a localized rank number, hides itself for ranks of zero or less, and swaps to the leader
 * background for rank 1.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RankIndicator : MonoBehaviour
{
	[SerializeField]
	private Image leaderBackground;
	[SerializeField]
	private Image normalBackground;
	[SerializeField]
	private TMP_Text rankLabel;
	[LocalizedTextKey]
	[SerializeField]
	private string rankFormatKey;

	public void Set(int rank)
	{
		// When the rank is not positive, the label and backgrounds keep whatever they showed
		// before.
		gameObject.SetActive(rank > 0);
		if (rank > 0)
		{
			bool leader = rank == 1;
			leaderBackground.enabled = leader;
			normalBackground.enabled = !leader;
			rankLabel.SetTextSafe(LocalizationUtil.LocalizeWithNumber(rankFormatKey, rank));
		}
	}
}
