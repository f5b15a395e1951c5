/*
 * Picks the rarity banner sprite for a draft card background; any rarity other than uncommon or
 * rare, unknown values included, shows the common sprite.
 */
using UnityEngine;

public class CardDraftBgItem : MonoBehaviour
{
	[SerializeField]
	private UnityEngine.UI.Image rarityBanner;

	[SerializeField]
	private Sprite common;

	[SerializeField]
	private Sprite uncommon;

	[SerializeField]
	private Sprite rare;

	public void SetRarity(CollectableRarity rarity)
	{
		switch (rarity)
		{
		case CollectableRarity.Common:
			rarityBanner.sprite = common;
			break;
		case CollectableRarity.Uncommon:
			rarityBanner.sprite = uncommon;
			break;
		case CollectableRarity.Rare:
			rarityBanner.sprite = rare;
			break;
		default:
			rarityBanner.sprite = common;
			break;
		}
	}
}
