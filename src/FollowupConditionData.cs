/*
 * Holds one follow-up condition's name and parameters, along with relic, card upgrade and card
 * references that can be rebuilt after loading. Initialize copies each referenced asset's ID into
 * a hidden string field. LoadFromFile later turns those IDs back into assets through AllGameData
 * lookups. FollowupConditionState calls Initialize when it is built, so the IDs are filled from
 * the start.
 */
using System;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[Serializable]
public class FollowupConditionData : IFromFileLoadable
{
    [SerializeField]
    string conditionName;

    [SerializeField]
    int paramInt;

    [SerializeField]
    int paramAdditionalInt;

    [SerializeField]
    string paramString;

    [SerializeField]
    RelicData paramRelicData;

    /// <summary>
    /// The hidden ID strings are what LoadFromFile reads, and only Initialize fills them.
    /// </summary>
    [SerializeField, HideInInspector]
    string paramRelicDataId;

    [SerializeField]
    CardUpgradeData paramCardUpgradeData;

    [SerializeField, HideInInspector]
    string paramCardUpgradeDataId;

    [SerializeField]
    CardData paramCardData;

    [SerializeField, HideInInspector]
    string paramCardDataId;

    public string ConditionName => conditionName;
    public int ParamInt => paramInt;
    public int ParamAdditionalInt => paramAdditionalInt;
    public string ParamString => paramString;
    public CardData ParamCardData => paramCardData;
    public RelicData ParamRelicData => paramRelicData;
    public CardUpgradeData ParamCardUpgradeData => paramCardUpgradeData;

    public void Initialize()
    {
        // A missing reference gives a null ID, which LoadFromFile skips as having nothing to
        // resolve.
        paramRelicDataId = paramRelicData.OrNull()?.GetID();
        paramCardUpgradeDataId = paramCardUpgradeData.OrNull()?.GetID();
        paramCardDataId = paramCardData.OrNull()?.GetID();
    }

    public bool LoadFromFile(AllGameData allGameData, SaveManager saveManager)
    {
        // A failed lookup logs an error and clears success, but the remaining lookups still run,
        // so one missing asset does not stop the others from resolving.
        bool success = true;

        if (!string.IsNullOrEmpty(paramRelicDataId))
        {
            // The asset field takes the lookup result even when that result is null.
            paramRelicData = allGameData.FindRelicData(paramRelicDataId);
            if (paramRelicData == null)
            {
                Log.Error(LogGroups.Save, $"Failed to find relic data with ID {paramRelicDataId} while loading save file.");
                success = false;
            }
        }

        if (!string.IsNullOrEmpty(paramCardUpgradeDataId))
        {
            paramCardUpgradeData = allGameData.FindCardUpgradeData(paramCardUpgradeDataId);
            if (paramCardUpgradeData == null)
            {
                Log.Error(LogGroups.Save, $"Failed to find card upgrade data with ID {paramCardUpgradeDataId} while loading save file.");
                success = false;
            }
        }

        if (!string.IsNullOrEmpty(paramCardDataId))
        {
            paramCardData = allGameData.FindCardData(paramCardDataId);
            if (paramCardData == null)
            {
                Log.Error(LogGroups.Save, $"Failed to find card data with ID {paramCardDataId} while loading save file.");
                success = false;
            }
        }

        return success;
    }
}
