/*
 * Fills a merchant service entry from a grantable reward: its sprite, title and description. The
 * icon is hidden when the reward has no sprite, and any unassigned label is skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MerchantServiceUI : MerchantGoodUIBase
{
	[SerializeField] private Image icon;
	[SerializeField] private TMP_Text titleLabel;
	[SerializeField] private TMP_Text descriptionLabel;

	public override Transform FloatingRewardRoot => icon?.transform ?? transform;

	protected override void SetGood(GrantableRewardData data, bool unlocked)
	{
		if (icon)
		{
			icon.sprite = data.RewardSprite;
			icon.gameObject.SetActive(data.RewardSprite != null);
		}

		titleLabel.OrNull()?.SetTextSafe(data.RewardTitle);
		descriptionLabel.OrNull()?.SetTextSafe(data.RewardDescription);
	}
}
