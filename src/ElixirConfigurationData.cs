/*
 * Asset holding a list of elixir entries and two localized labels. Its lookups match entries to a
 * card by comparing the entry's CardData reference.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "ElixirConfigurationData", menuName = "Hades/ElixirConfigurationData", order = 2514)]
public sealed class ElixirConfigurationData : GameData
{
    [SerializeField, LocalizedTextKey] private string newElixirKey = String.Empty;
    [SerializeField, LocalizedTextKey] private string upgradeElixirKey = String.Empty;

    [SerializeField] private List<ElixirData> elixirs = new List<ElixirData>();

    public IReadOnlyList<ElixirData> Elixirs => this.elixirs;
    
    /// <summary>
    /// Localized on each read rather than cached.
    /// </summary>
    public string NewElixirText => this.newElixirKey.Localize();
    public string UpgradeElixirText => this.upgradeElixirKey.Localize();

    /// <summary>
    /// Stops at the first matching entry. If that entry has no base upgrade, the result is false
    /// even when a later entry for the same card has one.
    /// </summary>
    public bool TryGetBaseUpgradeForElixir(CardData elixirCard, out CardUpgradeData baseUpgrade)
    {
        foreach (var elixirData in this.elixirs)
        {
            if (elixirData.Elixir == elixirCard)
            {
                baseUpgrade = elixirData.BaseUpgrade;
                return baseUpgrade != null;
            }
        }

        baseUpgrade = null;
        return false;
    }
    
    /// <summary>
    /// Clears the caller's list first, then appends the upgrades of every matching entry in list
    /// order. Two entries for one card give their combined upgrades, and no match leaves the list
    /// empty.
    /// </summary>
    public void GetPossibleUpgradesForElixir(CardData elixirCard, List<CardUpgradeData> upgrades)
    {
        upgrades.Clear();
        
        foreach (var elixirData in this.elixirs)
        {
            if (elixirData.Elixir == elixirCard)
            {
                upgrades.AddRange(elixirData.Upgrades);
            }
        }
    }
}
