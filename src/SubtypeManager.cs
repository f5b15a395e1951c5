/*
 * Gives static lookup of subtype definitions by key, taken from a single asset in the balance
 * data. Initialize must run before any lookup, because AllData copies that asset's list on first
 * use and keeps the copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "SubtypeManager", menuName = "Hades/" + nameof(SubtypeManager), order = 2113)]
public sealed class SubtypeManager : ScriptableObject
{
    #region Member Variables

    [SerializeField]
    private AllGameData allGameData;
    
    [SerializeField]
    private List<SubtypeData> subtypeDataList;

    private static SubtypeManager _instance;

    private static List<SubtypeData> _allData;

    #endregion

    #region Static Initializers

    public static void Initialize(AllGameData allGameData)
    {
        _instance = allGameData.GetBalanceData().GetSubtypesData();
    }

    #endregion

    #region Properties
    
    private static SubtypeManager Instance => _instance;

    public static List<SubtypeData> AllData
    {
        get
        {
            // The copy is made once and cached, so later changes to the asset's list are not seen.
            var ret = _allData ?? new List<SubtypeData>(Instance.subtypeDataList);
            _allData = ret;
            return ret;
        }
    }
    
    #endregion

    #region Public Functions

    /// <summary>
    /// The result follows AllData's order, not the order of keys. Unknown keys are dropped, and a
    /// key listed twice adds its subtype twice.
    /// </summary>
    public static List<SubtypeData> GetSubtypeData(List<string> keys)
    {
        var ret = new List<SubtypeData>(keys.Count);

        foreach (var type in AllData)
        {
            foreach (var key in keys)
            {
                if (type.Key == key)
                {
                    ret.Add(type);
                }
            }
        }

        return ret;
    }
    
    public static SubtypeData GetSubtypeData(string key)
    {
        foreach (var type in AllData)
        {
            if (type.Key == key)
            {
                return type;
            }
        }

        // A missing key yields SubtypeData.None rather than null.
        return SubtypeData.None;
    }

    #endregion
}
