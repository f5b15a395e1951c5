/*
 * Makes or advances an elixir at random without a draft, then runs any extra relic-granted mixes
 * as drafts. If no elixir is in progress, it creates a random elixir other than the last one
 * mixed, which uses up one of the Amount choices. Otherwise the existing elixir is moved to the
 * stand-by pile. Each remaining choice applies a random allowed upgrade, and a new non-permanent
 * card copying the built elixir's modifiers is added to the hand. Extra mixes go through
 * CardEffectMix.HandleSingleMix with Num Choices as their base offer count.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;

[SearchWindowPath("Clan")]
public class CardEffectMixRandom : CardEffectBase, ICardEffectStatuslessTooltip, ICardEffectAddsCards {
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions() {
        PropDescriptions result = new PropDescriptions();
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Amount");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool)] = new PropDescription("Elixir Pool");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt)] = new PropDescription("Num Choices");
        return result;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) {
        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        if (coreGameManagers.GetSaveManager().PreviewMode) {
            yield break;
        }

        int numChoices = cardEffectState.GetParamInt();
        AllGameData allGameData = coreGameManagers.GetAllGameData();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        CardManager cardManager = coreGameManagers.GetCardManager();
        ElixirConfigurationData configurationData = allGameData.GetBalanceData().GetElixirConfigurationData();
        CombatManager combatManager = coreGameManagers.GetCombatManager();

        // Get an elixir in progress, if one exists.
        CardState elixirInProgress = null;
        if (!ElixirHelper.TryGetElixirInProgress(coreGameManagers, configurationData, out elixirInProgress)) {
            // With no elixir in progress, a new one is made only when the hand has room. A full
            // hand shows an error and ends the effect before anything changes.
            if (!cardManager.GetBelowHandSize()) {
                cardManager.ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
                yield break;
            }

            using (GenericPools.GetList<ElixirData>(out var pickFrom, configurationData.Elixirs)) {
                // The last mix card is removed from the candidates, so the new elixir differs from
                // the previous one.
                pickFrom.RemoveAll(i => i.Elixir == combatManager.LastMixCardSelected);
                CardData cardData = pickFrom.RandomElement(RngId.Battle).Elixir;
                elixirInProgress = ElixirHelper.GenerateNewElixir(cardData, configurationData, saveManager, relicManager, new List<CardUpgradeData>(), out _);
                // Creating the elixir counts as one choice, so an Amount of 3 gives a new elixir
                // plus 2 random upgrades.
                numChoices--;
                combatManager.LastMixCardSelected = cardData;
            }
        }
        else {
            // Move it to the stand-by pile so we can upgrade it.
            cardManager.MoveToStandByPile(elixirInProgress, false, false, null, null);
        }

        // This should never really happen, regardless of the above, just for safety.
        if (elixirInProgress == null) {
            yield break;
        }

        CardData cardDataInProgress = allGameData.FindCardData(elixirInProgress.GetCardDataID());
        if (cardDataInProgress == null) {
            yield break;
        }

        using (GenericPools.GetList<CardUpgradeData>(out var upgrades)) {
            configurationData.GetPossibleUpgradesForElixir(cardDataInProgress, upgrades);

            // Upgrades are drawn with replacement, so the same upgrade can be picked more than
            // once. A failed upgrade attempt still uses up its choice and leaves the elixir
            // unchanged.
            for (int i = 0; i < numChoices; i++) {
                CardUpgradeData chosen = upgrades.RandomElement(RngId.Battle);
                if (ElixirHelper.TryGenerateUpgradedElixir(elixirInProgress, chosen, allGameData, saveManager, relicManager, out CardState resultCard)) {
                    elixirInProgress = resultCard;
                    combatManager.LastMixUpgradeSelected = chosen;
                }
            }
        }
        
        // A fresh card is added to the hand from the elixir's card data, copying the modifiers
        // built above rather than adding the built card itself.
        CardManager.AddCardUpgradingInfo upgradingInfo = new CardManager.AddCardUpgradingInfo();
        upgradingInfo.copyModifiersFromCard = elixirInProgress;
        cardManager.AddNewCard(cardDataInProgress, CardPile.HandPile, false, permanent: false, addCardUpgradingInfo: upgradingInfo);
        
        // Call new mix
        int numMixes = GetAdditionalMixes(cardEffectState, coreGameManagers);
        // Unlike in CardEffectMix, the mix count starts at 0, so extra mixes happen only when a
        // triggered relic grants them. Each extra mix is preceded by the mix delay. Because
        // indexes start at 0, the first uses Num Choices and later ones follow GetMixAmount's
        // additional-mix rule.
        int numBaseChoices = cardEffectState.GetAdditionalParamInt();
        for (int mixIndex = 0; mixIndex < numMixes; ++mixIndex) {
            float waitTime = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().mixDelayAfterEffect;
            yield return CoreUtil.WaitForSecondsOrBreak(waitTime);

            yield return CardEffectMix.HandleSingleMix(cardEffectState, configurationData, mixIndex, numBaseChoices, coreGameManagers, sysManagers);
        }
    }

    private int GetAdditionalMixes(CardEffectState cardEffectState, ICoreGameManagers coreGameManagers) {
        // CardEffectMix could trigger multiple mixes
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        int numMixes = 0;
        using (GenericPools.GetList(out List<IAdjustMixAmountRelicEffect> tempAdjustMixAmountRelicEffects)) {
            foreach (IAdjustMixAmountRelicEffect relicEffect in relicManager.GetRelicEffects(tempAdjustMixAmountRelicEffects)) {
                if (relicEffect.CheckConditionsAndNotifyTriggered(coreGameManagers)) {
                    numMixes += relicEffect.GetAdditionalMixes();
                }
            }

            return numMixes;
        }
    }

    /// <summary>
    /// Reports the raw Amount, without relic adjustment.
    /// </summary>
    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager) {
        int numChoices = cardEffectState.GetParamInt();
        return numChoices;
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState) {
        return "CardEffectMixRandom";
    }
}
