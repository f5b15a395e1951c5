/*
 * Defines a champion's upgrade paths as ordered chains of upgrade assets and picks upgrade offers
 * from them. Within a chain, each entry's successor is its next upgrade, and holding the last
 * entry means the chain is maxed out. GetRandomChoices checks every chain against the champion
 * card's upgrade states, matched by id. It offers the next step of chains already started and the
 * first step of untouched ones, each group shuffled with the rewards RNG.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CardUpgradeTreeData", menuName = "Hades/CardUpgradeTree", order = 2006)]
public sealed class CardUpgradeTreeData : ScriptableObject
{
	[Serializable]
	public sealed class UpgradeTree
	{
		[SerializeField]
		private List<CardUpgradeData> cardUpgrades = new List<CardUpgradeData>();

		public List<CardUpgradeData> GetCardUpgrades()
		{
			return this.cardUpgrades;
		}

		public CardUpgradeData GetFirstUpgrade()
		{
			if (this.cardUpgrades.Count <= 0)
			{
				return null;
			}
			return this.cardUpgrades[0];
		}

		/// <summary>
		/// Walks the chain backwards, and once the state's id is found, appends every earlier
		/// entry's id, nearest first. For chain [A,B,C] and state C the list gains B then A; an id
		/// not in the chain adds nothing.
		/// </summary>
		public void GetPreviousUpgradesIfHasUpgrade(List<string> list, CardUpgradeState upgradeState)
		{
			bool flag = false;
			string cardUpgradeDataId = upgradeState.GetCardUpgradeDataId();
			for (int num = this.cardUpgrades.Count - 1; num >= 0; num--)
			{
				CardUpgradeData cardUpgradeData = this.cardUpgrades[num];
				if (flag)
				{
					list.Add(cardUpgradeData.GetID());
				}
				else if (cardUpgradeData.GetID() == cardUpgradeDataId)
				{
					flag = true;
				}
			}
		}

		/// <summary>
		/// An empty tree has no last entry and is never maxed out.
		/// </summary>
		public bool UpgradeIsMaxedOut(CardUpgradeState upgradeState)
		{
			string cardUpgradeDataId = upgradeState.GetCardUpgradeDataId();
			List<CardUpgradeData> list = this.cardUpgrades;
			if (list.Count <= 0)
			{
				return false;
			}
			return list[list.Count - 1].GetID() == cardUpgradeDataId;
		}

		/// <summary>
		/// The loop stops before the last entry, so a state on the final step returns false here
		/// and is left to UpgradeIsMaxedOut.
		/// </summary>
		public bool GetNextUpgradeIfHasUpgrade(CardUpgradeState upgradeState, out CardUpgradeData nextUpgrade)
		{
			string cardUpgradeDataId = upgradeState.GetCardUpgradeDataId();
			for (int i = 0; i < this.cardUpgrades.Count - 1; i++)
			{
				if (this.cardUpgrades[i].GetID() == cardUpgradeDataId)
				{
					nextUpgrade = ((i + 1 < this.cardUpgrades.Count) ? this.cardUpgrades[i + 1] : null);
					return true;
				}
			}
			nextUpgrade = null;
			return false;
		}
	}

	[SerializeField]
	private CharacterData champion;

	[SerializeField]
	private List<UpgradeTree> upgradeTrees = new List<UpgradeTree>();

	public List<UpgradeTree> GetUpgradeTrees()
	{
		return this.upgradeTrees;
	}

	/// <summary>
	/// Uses the first step of the first tree, or null when there are no trees or that tree is
	/// empty.
	/// </summary>
	public CardUpgradeData GetFtueStartingUpgrade()
	{
		if (this.upgradeTrees.Count <= 0)
		{
			return null;
		}
		return this.upgradeTrees[0].GetFirstUpgrade();
	}

	public void GetIdsOfPreviousUpgrades(List<string> list, CardUpgradeState upgradeState)
	{
		foreach (UpgradeTree upgradeTree in this.upgradeTrees)
		{
			upgradeTree.GetPreviousUpgradesIfHasUpgrade(list, upgradeState);
		}
	}

	public List<CardUpgradeData> GetRandomChoices(int numOptionsDisplayed, CardState championCard, bool enforceUpgradeCountLimit = false)
	{
		List<CardUpgradeData> nextUpgrades = new List<CardUpgradeData>();
		List<CardUpgradeData> firstUpgrades = new List<CardUpgradeData>();
		List<CardUpgradeState> cardUpgrades = championCard.GetCardStateModifiers().GetCardUpgrades();
		foreach (UpgradeTree upgradeTree in this.upgradeTrees)
		{
			bool hasNextUpgrade = false;
			bool isMaxedOut = false;
			// Only the first upgrade state that matches this tree decides its outcome, with the
			// next-step check made before the maxed-out check.
			foreach (CardUpgradeState item in cardUpgrades)
			{
				if (upgradeTree.GetNextUpgradeIfHasUpgrade(item, out var nextUpgrade))
				{
					hasNextUpgrade = true;
					nextUpgrades.Add(nextUpgrade);
					break;
				}
				if (upgradeTree.UpgradeIsMaxedOut(item))
				{
					// With the limit enforced, each maxed tree takes away one offer slot.
					if (enforceUpgradeCountLimit)
					{
						numOptionsDisplayed--;
					}
					isMaxedOut = true;
					break;
				}
			}
			if (!hasNextUpgrade && !isMaxedOut)
			{
				firstUpgrades.Add(upgradeTree.GetFirstUpgrade());
			}
		}
		// Empty trees yield a null first upgrade; such entries are dropped here before shuffling.
		RemoveNullEntries(ref nextUpgrades);
		RemoveNullEntries(ref firstUpgrades);
		nextUpgrades.Shuffle(RngId.Rewards);
		firstUpgrades.Shuffle(RngId.Rewards);
		// Next steps always precede first steps, so truncation drops new chains first. Example: a
		// count of 2 with the limit on and one maxed tree drops to 1; next [A2] and first [B1]
		// give [A2].
		List<CardUpgradeData> choices = new List<CardUpgradeData>();
		choices.AddRange(nextUpgrades);
		choices.AddRange(firstUpgrades);
		// A negative count after the limit is reduced is treated as zero.
		if (numOptionsDisplayed < 0)
		{
			numOptionsDisplayed = 0;
		}
		if (choices.Count > numOptionsDisplayed)
		{
			choices.RemoveRange(numOptionsDisplayed, choices.Count - numOptionsDisplayed);
		}
		return choices;
	}

	private void RemoveNullEntries(ref List<CardUpgradeData> list)
	{
		for (int num = list.Count - 1; num >= 0; num--)
		{
			if (list[num] == null)
			{
				list.RemoveAt(num);
			}
		}
	}
}
