/*
 * Stores a fixed, editor-set list of card upgrades as an asset and hands them out as reward
 * choices.
 */
using System.Collections.Generic;
using UnityEngine;


[CreateAssetMenu(fileName = "CardUpgradePool", menuName = "Hades/CardUpgradePool", order = 2005)]

public sealed class CardUpgradePool : ScriptableObject, PoolRewardData.IRewardPool<CardUpgradeData>
{
    [SerializeField] private List<CardUpgradeData> cardUpgradeDataList = new List<CardUpgradeData>();

    public List<CardUpgradeData> GetAllChoices(List<CardUpgradeData> allChoices)
    {
        // Fills the caller's list in place, dropping whatever it held before.
        allChoices.Clear();
        allChoices.AddRange(cardUpgradeDataList);
        return allChoices;
    }

    public List<CardUpgradeData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData = null)
    {
        // The random choice data is ignored; callers get a new copy of the whole list.
        return new List<CardUpgradeData>(cardUpgradeDataList);
    }
}
