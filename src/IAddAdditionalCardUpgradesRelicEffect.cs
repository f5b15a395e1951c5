using System.Collections.Generic;

/// <summary>
/// Adds upgrades to those offered on the deck screen.
/// </summary>
public interface IAddAdditionalCardUpgradesRelicEffect : IRelicEffect
{
    void GetAdditionalCardUpgrades(ISystemManagers systemManagers, List<DeckScreen.AdditionalUpgrade> cardUpgradeDatas);
}
