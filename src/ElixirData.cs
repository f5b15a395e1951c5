/*
 * Serializable entry pairing an elixir card with its base upgrade and a list of further upgrades,
 * all exposed read-only for the lookups in ElixirConfigurationData.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class ElixirData
{
    [SerializeField] private CardData elixir;
    [SerializeField] private CardUpgradeData baseUpgrade;
    [SerializeField] private List<CardUpgradeData> upgrades = new List<CardUpgradeData>();
    
    public CardData Elixir => this.elixir;
    public CardUpgradeData BaseUpgrade => this.baseUpgrade;
    
    public IReadOnlyList<CardUpgradeData> Upgrades => this.upgrades;
}
