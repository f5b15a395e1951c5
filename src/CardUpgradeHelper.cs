/*
 * Helpers for looking up applied upgrades by data id and for applying upgrades to cards. Both
 * TryApplyUpgradeToCard overloads follow one path: reject null input, check every filter of the
 * upgrade against the target card, then let each trait of the source card (or of the target when
 * there is no source) veto. Only then do they apply the upgrade as temporary or permanent and
 * refresh magic power scaling. TryApplyEnhancerPoolUpgrade prunes an enhancer pool down to entries
 * that fit the card, then applies one random entry or all of them. The lookup helpers treat a null
 * or empty id as matching nothing.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public static class CardUpgradeHelper
{
	/// <summary>
	/// These editor tooltip strings are empty, so any tooltip built from them shows no text.
	/// </summary>
	public static readonly string UpgradeLifetimeEditorTooltip = string.Empty;

	public static readonly string UpgradeLifetimeTempOnlyEditorTooltip = string.Empty;

	public static readonly string EnhancerPoolSelectionEditorTooltip = string.Empty;

	/// <summary>
	/// An upgrade with an empty data id is never reported as contained, even if the list holds
	/// other id-less states.
	/// </summary>
	public static bool ContainsUpgradeWithDataId(this List<CardUpgradeState> upgradeList, CardUpgradeState upgradeState)
	{
		if (!string.IsNullOrEmpty(upgradeState.GetCardUpgradeDataId()) && upgradeList.Find((CardUpgradeState x) => x.GetCardUpgradeDataId() == upgradeState.GetCardUpgradeDataId()) != null)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Counts every entry with the id, so duplicates add up; a null or empty id gives 0 without
	/// walking the list.
	/// </summary>
	public static int GetUpgradesWithDataIdCount(this List<CardUpgradeState> upgradeList, string upgradeDataId)
	{
		int num = 0;
		if (!string.IsNullOrEmpty(upgradeDataId))
		{
			foreach (CardUpgradeState upgrade in upgradeList)
			{
				if (upgrade.GetCardUpgradeDataId() == upgradeDataId)
				{
					num++;
				}
			}
		}
		return num;
	}

	/// <summary>
	/// The first applied state with the given data id, or null; an empty id matches nothing.
	/// </summary>
	public static CardUpgradeState GetUpgradeStateWithDataId(this List<CardUpgradeState> upgradeList, string upgradeDataId)
	{
		if (string.IsNullOrEmpty(upgradeDataId))
		{
			return null;
		}
		return upgradeList.Find((CardUpgradeState x) => x.GetCardUpgradeDataId() == upgradeDataId);
	}

	/// <summary>
	/// The data of the applied upgrade that stands for upgradeData. Upgrade data has no tiers, so
	/// an upgrade's family is the upgrades with its id; null when none of them is applied.
	/// </summary>
	public static CardUpgradeData GetCardUpgradeInSameFamilyWithHighestTier(List<CardUpgradeState> upgradeList, CardUpgradeData upgradeData)
	{
		if (upgradeData == null)
		{
			return null;
		}
		CardUpgradeState upgradeState = upgradeList.GetUpgradeStateWithDataId(upgradeData.GetID());
		// The caller's upgradeData object is returned, not data read back from the matching state.
		return upgradeState != null ? upgradeData : null;
	}

	public static bool TryApplyUpgradeToCard(CardState cardToUpgrade, CardState cardSource, CardUpgradeData upgradeData, bool isTemporaryUpgrade, bool isFromHiddenTrigger, ICoreGameManagers coreGameManagers, out CardUpgradeState upgradeCopy)
	{
		// upgradeCopy stays null only when the call is rejected before the state is built. After a
		// trait veto it is returned set, though it was never applied.
		upgradeCopy = null;
		if (cardToUpgrade == null || upgradeData == null)
		{
			return false;
		}
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		// A single failing filter rejects the upgrade before any state is created or any trait is
		// asked.
		foreach (CardUpgradeMaskData filter in upgradeData.GetFilters())
		{
			if (!filter.FilterCard(cardToUpgrade, relicManager))
			{
				return false;
			}
		}
		upgradeCopy = new CardUpgradeState();
		upgradeCopy.Setup(upgradeData, false, isFromHiddenTrigger);
		bool flag = true;
		// The source card's traits decide when a source is given; otherwise the target card's own
		// traits decide.
		foreach (CardTraitState traitState in (cardSource != null) ? cardSource.GetTraitStates() : cardToUpgrade.GetTraitStates())
		{
			// The && short-circuits, so once one trait returns false the remaining traits'
			// OnCardBeingUpgraded is not called. With traits A, B, C where A refuses, B and C are
			// skipped.
			flag = flag && traitState.OnCardBeingUpgraded(cardToUpgrade, cardSource, upgradeCopy, coreGameManagers);
		}
		if (flag)
		{
			if (isTemporaryUpgrade)
			{
				cardToUpgrade.ApplyTemporaryUpgrade(upgradeCopy);
			}
			else
			{
				SaveManager saveManager = coreGameManagers.GetSaveManager();
				cardToUpgrade.ApplyPermanentUpgrade(upgradeCopy, saveManager, false);
			}
			// Runs only after a successful apply, so scaling is redone with the new upgrade
			// already on the card.
			cardToUpgrade.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(coreGameManagers);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Applies the caller's state object itself without building a new one, and takes the filters
	/// from that state.
	/// </summary>
	public static bool TryApplyUpgradeToCard(CardState cardToUpgrade, CardState cardSource, CardUpgradeState upgradeState, bool isTemporaryUpgrade, bool isFromHiddenTrigger, ICoreGameManagers coreGameManagers)
	{
		if (cardToUpgrade == null || upgradeState == null)
		{
			return false;
		}
		RelicManager relicManager = coreGameManagers.GetRelicManager();
		foreach (CardUpgradeMaskData filter in upgradeState.GetFilters())
		{
			if (!filter.FilterCard(cardToUpgrade, relicManager))
			{
				return false;
			}
		}
		bool flag = true;
		foreach (CardTraitState traitState in (cardSource != null) ? cardSource.GetTraitStates() : cardToUpgrade.GetTraitStates())
		{
			flag = flag && traitState.OnCardBeingUpgraded(cardToUpgrade, cardSource, upgradeState, coreGameManagers);
		}
		if (flag)
		{
			if (isTemporaryUpgrade)
			{
				cardToUpgrade.ApplyTemporaryUpgrade(upgradeState);
			}
			else
			{
				SaveManager saveManager = coreGameManagers.GetSaveManager();
				cardToUpgrade.ApplyPermanentUpgrade(upgradeState, saveManager, false);
			}
			cardToUpgrade.ReapplyMagicPowerScalingFromTraitsToAllExistingUpgrades(coreGameManagers);
			return true;
		}
		return false;
	}

	public static bool TryApplyEnhancerPoolUpgrade(CardState cardToUpgrade, EnhancerPool enhancerPool, UnitEnhancerPoolSelection selectMethod, SaveManager saveManager, RelicManager relicManager)
	{
		if (cardToUpgrade == null || enhancerPool == null)
		{
			return false;
		}
		using (GenericPools.GetList<EnhancerData>(out var list))
		{
			enhancerPool.GetAllChoices(list);
			// Iterating from the end lets RemoveAt drop an entry without shifting the entries
			// still to be visited.
			for (int num = list.Count - 1; num >= 0; num--)
			{
				bool removed = false;
				foreach (RelicEffectData effect in list[num].GetEffects())
				{
					// Any effect whose card type differs from the target's removes the whole
					// enhancer.
					if (effect.GetParamCardType() != cardToUpgrade.GetCardType())
					{
						list.RemoveAt(num);
						break;
					}
					CardUpgradeData paramCardUpgradeData = effect.GetParamCardUpgradeData();
					if (paramCardUpgradeData != null)
					{
						foreach (CardUpgradeMaskData filter in paramCardUpgradeData.GetFilters())
						{
							if (!filter.FilterCard(cardToUpgrade, relicManager))
							{
								list.RemoveAt(num);
								removed = true;
								// This break exits only the filter loop. The effect loop is
								// left right after it, so the removed index is not touched again.
								break;
							}
						}
						if (removed)
						{
							break;
						}
					}
				}
			}
			if (list.Count <= 0)
			{
				return false;
			}
			switch (selectMethod)
			{
			case UnitEnhancerPoolSelection.RandomNoRepeat:
			case UnitEnhancerPoolSelection.Random:
			{
				// In RandomNoRepeat mode, a card that already has any candidate's upgrade makes
				// the whole call fail. It does not narrow the pool: with candidates A and B and A
				// already applied, false is returned even though B is free.
				if (selectMethod == UnitEnhancerPoolSelection.RandomNoRepeat)
				{
					CardStateModifiers cardStateModifiers = cardToUpgrade.GetCardStateModifiers();
					foreach (EnhancerData enhancer in list)
					{
						// Only the first effect's upgrade is used for selection and application. An
						// entry without one is left to the null check after the random pick.
						CardUpgradeData paramCardUpgradeData = enhancer.GetEffects()[0].GetParamCardUpgradeData();
						if (paramCardUpgradeData != null && cardStateModifiers.HasUpgrade(paramCardUpgradeData.GetID()))
						{
							return false;
						}
					}
				}
				// The pick draws from the Rewards RNG stream, and only the first effect's upgrade
				// of the chosen enhancer is applied.
				CardUpgradeData chosenUpgradeData = list.RandomElement(RngId.Rewards).GetEffects()[0].GetParamCardUpgradeData();
				if (chosenUpgradeData == null)
				{
					return false;
				}
				CardUpgradeState cardUpgradeState = new CardUpgradeState();
				cardUpgradeState.Setup(chosenUpgradeData, false, false);
				cardToUpgrade.ApplyPermanentUpgrade(cardUpgradeState, saveManager, true);
				break;
			}
			case UnitEnhancerPoolSelection.SelectAll:
				// Entries are applied in list order. An entry whose first effect has no upgrade
				// returns false after the earlier entries were already applied, so with [A, empty,
				// C], A stays applied and C is never reached.
				foreach (EnhancerData enhancer in list)
				{
					CardUpgradeData paramCardUpgradeData = enhancer.GetEffects()[0].GetParamCardUpgradeData();
					if (paramCardUpgradeData == null)
					{
						return false;
					}
					CardUpgradeState cardUpgradeState = new CardUpgradeState();
					cardUpgradeState.Setup(paramCardUpgradeData, false, false);
					cardToUpgrade.ApplyPermanentUpgrade(cardUpgradeState, saveManager, true);
				}
				break;
			// Any other selection method applies nothing and reports failure.
			default:
				return false;
			}
		}
		return true;
	}
}
