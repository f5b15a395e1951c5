/*
 * Holds the upgrade effect objects for each card stat, hides all of them on Start, and hands them
 * out through read-only properties and a lookup indexed by capacity.
 */
using System.Collections.Generic;
using UnityEngine;

public class CardStatUpgradeVFX : MonoBehaviour
{
	[SerializeField] private GameObject emberCostUpgradeVFX;
	[SerializeField] private GameObject healthStatUpgradeVFX;
	[SerializeField] private GameObject attackStatUpgradeVFX;
	[SerializeField] private GameObject healStatUpgradeVFX;
	[SerializeField] private GameObject cardTextUpgradeVFX;
	[SerializeField] private List<GameObject> capacityUpgradeVFX;

	public GameObject EmberCostUpgradeVFX => emberCostUpgradeVFX;
	public GameObject HealthStatUpgradeVFX => healthStatUpgradeVFX;
	public GameObject AttackStatUpgradeVFX => attackStatUpgradeVFX;
	public GameObject HealHStatUpgradeVFX => healStatUpgradeVFX;
	public GameObject CardTextUpgradeVFX => cardTextUpgradeVFX;

	public GameObject GetCapacityUpgradeVFX(int capacity)
	{
		// The value is clamped to 0..Count-1 and then the entry one below it is read. With four
		// entries, a capacity of 2 returns the second entry, and any capacity of 3 or higher
		// returns the third.
		capacity = Mathf.Clamp(capacity, 0, capacityUpgradeVFX.Count - 1);
		return capacityUpgradeVFX[capacity - 1];
	}

	private void Start()
	{
		emberCostUpgradeVFX.SetActive(false);
		healthStatUpgradeVFX.SetActive(false);
		attackStatUpgradeVFX.SetActive(false);
		healStatUpgradeVFX.SetActive(false);
		cardTextUpgradeVFX.SetActive(false);
		foreach (GameObject capacity in capacityUpgradeVFX)
		{
			capacity.SetActive(false);
		}
	}
}
