/*
 * Shows one entry of a card's upgrade list: either an upgrade icon or, when there is no icon, an
 * empty slot styled for the card type.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class CardUpgradeDisplayElement : MonoBehaviour, IDataView<CardUpgradeState, CardType>
{
	[SerializeField] private Image unitSlot = null;
	[SerializeField] private Image spellSlot = null;
	[SerializeField] private Image equipmentSlot = null;
	[SerializeField] private Image upgradeIcon = null;

	#region IDataView

	public void Clear()
	{
		gameObject.SetActive(false);
	}

	public void Set(CardUpgradeState data, CardType cardType, int index)
	{
		gameObject.SetActive(true);

		// Null data, or data with no icon, falls to the empty-slot branch, where only monster,
		// spell and equipment cards get a slot and other types show nothing. The icon branch also
		// resets the local position to zero.
		Sprite upgradeSprite = data?.GetUpgradeIcon();
		upgradeIcon.enabled = upgradeSprite != null;
		if (upgradeSprite != null)
		{
			upgradeIcon.sprite = upgradeSprite;
			transform.localPosition = Vector3.zero;
			unitSlot.enabled = false;
			spellSlot.enabled = false;
			equipmentSlot.enabled = false;
		}
		else
		{
			unitSlot.enabled = cardType == CardType.Monster;
			spellSlot.enabled = cardType == CardType.Spell;
			equipmentSlot.enabled = cardType == CardType.Equipment;
		}
	}
	#endregion
}
