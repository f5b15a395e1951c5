using System;
using System.Collections.Generic;
using System.Linq;
using Malee;
using UnityEngine;

/// <summary>
/// A ScriptableObject that holds a bunch of Champions that will be signified in the pyre as
/// possible random champions you can summon when defeating the boss.
/// </summary>
[CreateAssetMenu(fileName = "RandomChampionPool", menuName = "Hades/RandomChampionPool", order = 2011)]
public sealed class RandomChampionPool : ScriptableObject
{
    [SerializeField, Reorderable(null, "Champion Info", null)] 
    private ChampionDataList championInfoList = new();

    /// <summary>
    /// Entries that share a champion card return it once. The order of the result is not
    /// guaranteed.
    /// </summary>
    public List<CardData> GetAllUniqueCards()
    {
        HashSet<CardData> cards = new();
        foreach (var championInfo in championInfoList)
        {
            cards.Add(championInfo.championCard);
        }

        return cards.ToList();
    }
    
    /// <summary>
    /// Returns a new list, so callers can change it without touching the asset's list.
    /// </summary>
    public List<GrantedChampionInfo> GetAllChampions() => new(championInfoList);
    
    /// <summary>
    /// Less gross API to access the list.
    /// </summary>
    [Serializable]
    private class ChampionDataList: ReorderableArray<GrantedChampionInfo>
    {
      
    }
    
    /// <summary>
    /// The all the information about an individual random champion.
    /// </summary>
    [Serializable]
    public class GrantedChampionInfo
    {
        [SerializeField] public CardData championCard;
        [SerializeField] public List<CardUpgradeData> upgrades;
    }
}
