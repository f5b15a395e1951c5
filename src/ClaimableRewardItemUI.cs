/*
 * Extends the reward item's claimed display by switching the claim button's text between two
 * localized keys.
 */
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ClaimableRewardItemUI : RewardItemUI
{
	[Space]
	[SerializeField]
	private TMP_Text claimButtonLabel;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string claimButtonKey = null;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string claimedButtonKey = null;

	public override void ShowAsClaimed(bool claimed, bool instantly = false)
	{
		base.ShowAsClaimed(claimed, instantly);
		if (claimButtonLabel != null)
		{
			// Uses claimedButtonKey when claimed and claimButtonKey otherwise, then localizes it
			// into the label.
			TextMeshProHelper.SetTextSafe(claimButtonLabel, (claimed ? claimedButtonKey : claimButtonKey).Localize(null), true);
		}
	}
}
