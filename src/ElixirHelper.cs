/*
 * Builds the card states shown as elixir draft candidates and finds an elixir already in the hand.
 * New elixirs start from base card data and get either a configured base upgrade or a random
 * possible upgrade not in the caller's used list. Upgraded elixirs rebuild the held elixir from
 * its base data, copy its modifiers and add one more upgrade. Both paths finish by applying relic
 * modifiers.
 */
using System.Collections.Generic;
using LansaLix;

public static class ElixirHelper
{
    /// <summary>
    /// Scans the hand in order and returns the first card whose data ID matches any configured
    /// elixir; returns false with null when none match.
    /// </summary>
    public static bool TryGetElixirInProgress(ICoreGameManagers coreGameManagers, ElixirConfigurationData elixirConfigurationData, out CardState elixirInProgress)
    {
        var handCards = coreGameManagers.GetCardManager().GetHand();
        foreach (CardState card in handCards)
        {
            foreach (ElixirData elixirData in elixirConfigurationData.Elixirs)
            {
                if (elixirData.Elixir.GetID() == card.GetCardDataID())
                {
                    elixirInProgress = card;
                    return true;
                }
            }
        }

        elixirInProgress = null;
        return false;
    }
    
    public static CardState GenerateNewElixir(CardData baseCard,
        ElixirConfigurationData configurationData,
        SaveManager saveManager,
        RelicManager relicManager,
        List<CardUpgradeData> usedUpgrades,
        out CardUpgradeData initialUpgrade)
    {
        CardState resultCardState = new CardState(baseCard, saveManager, setupStartingUpgrades: true, setPurified: false);

        initialUpgrade = null;
        // A configured base upgrade takes precedence; this branch does not add to usedUpgrades, so
        // the same base upgrade can appear on several candidates.
        if (configurationData.TryGetBaseUpgradeForElixir(baseCard, out CardUpgradeData baseUpgradeData))
        {
            var newUpgrade = new CardUpgradeState();
            newUpgrade.Setup(baseUpgradeData, false, false);
            resultCardState.ApplyPermanentUpgrade(newUpgrade, saveManager, true, null);
            initialUpgrade = baseUpgradeData;
        }
        else
        {
            using var usingList =
                GenericPools.GetList<CardUpgradeData>(out var potentialUpgrades);
            configurationData.GetPossibleUpgradesForElixir(baseCard, potentialUpgrades);
            // For example, possible {A, B, C} with used {A} leaves {B, C}; if nothing remains, the
            // elixir gets no upgrade and initialUpgrade stays null.
            potentialUpgrades.RemoveAll(i => usedUpgrades.Contains(i));
            if (potentialUpgrades.Count > 0)
            {
                // Draws from the Battle RNG stream.
                var newUpgradeData = potentialUpgrades.RandomElement(RngId.Battle);
                var newUpgrade = new CardUpgradeState();
                newUpgrade.Setup(newUpgradeData, false, false);
                resultCardState.ApplyPermanentUpgrade(newUpgrade, saveManager, true, null);

                initialUpgrade = newUpgradeData;
                usedUpgrades.Add(newUpgradeData);
            }
        }
        
        relicManager.ApplyCardStateModifiers(resultCardState, resetTempCardModifiers: true);
        return resultCardState;
    }

    public static bool TryGenerateUpgradedElixir(CardState elixirInProgress,
        CardUpgradeData potentialUpgrade,
        AllGameData allGameData,
        SaveManager saveManager,
        RelicManager relicManager,
        out CardState result)
    {
    
        CardData baseCardData = allGameData.FindCardData(elixirInProgress.GetCardDataID());
        // A missing base card is the only failure; otherwise a result is always produced.
        if (baseCardData == null)
        {
            result = null;
            return false;
        }

        result = new CardState();
        result.Setup(baseCardData, saveManager, setupStartingUpgrades: true, setPurified: false);

        // Permanent and temporary modifiers are copied first so the new upgrade stacks on top of
        // the existing ones.
        result.CopyPermanentUpgrades(elixirInProgress.GetCardStateModifiers(), allGameData, saveManager, null);
        result.CopyTemporaryUpgrades(elixirInProgress.GetTemporaryCardStateModifiers(), allGameData, saveManager, null);

        var newUpgrade = new CardUpgradeState();
        newUpgrade.Setup(potentialUpgrade, false, false);
        result.ApplyPermanentUpgrade(newUpgrade, saveManager, true, null);
        result.MergeUpgradeTriggers(saveManager, newUpgrade);
        
        relicManager.ApplyCardStateModifiers(result);
        // Body text is refreshed after relic modifiers so it reflects the final card state.
        result.UpdateCardBodyText(saveManager);

        return true;
    }
}
