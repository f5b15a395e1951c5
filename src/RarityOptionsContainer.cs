/*
 * Shows the child object for a card's rarity and hides the rest.
 */
using UnityEngine;

public class RarityOptionsContainer : MonoBehaviour
{
	[SerializeField] private GameObject starter;
	[SerializeField] private GameObject common;
	[SerializeField] private GameObject uncommon;
	[SerializeField] private GameObject rare;
	[SerializeField] private GameObject champion;

	public void SetRarity(CollectableRarity rarity)
	{
		// Exactly one child turns on for each of the five listed rarities, and any other value
		// turns all of them off. ToggleChild skips unassigned children.
		ToggleChild(starter, rarity == CollectableRarity.Starter);
		ToggleChild(common, rarity == CollectableRarity.Common);
		ToggleChild(uncommon, rarity == CollectableRarity.Uncommon);
		ToggleChild(rare, rarity == CollectableRarity.Rare);
		ToggleChild(champion, rarity == CollectableRarity.Champion);
	}

	private void ToggleChild(GameObject child, bool active)
	{
		if(child != null)
		{
			child.SetActive(active);
		}
	}
}
