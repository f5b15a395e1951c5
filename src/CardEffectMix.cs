/*
 * Runs one or more elixir mixes, each a draft screen where the player picks from a random set of
 * offers. ApplyEffect asks the relics how many mixes to run and calls HandleSingleMix once per
 * mix, waiting for each to finish. Each mix either offers upgrades for an elixir already in
 * progress or, if there is none and the hand has room, offers new elixirs. With a full hand it
 * only shows an error. The draft callbacks store the pick in CombatManager's last mix card and
 * upgrade, and later new-elixir drafts read these to avoid repeating the last elixir.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

[SearchWindowPath("Clan")]
public class CardEffectMix : CardEffectBase, ICardEffectStatuslessTooltip, ICardEffectUiDialog {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        PropDescriptions result = new PropDescriptions();
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Amount");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardPool)] = new PropDescription("Elixir Pool");
        return result;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) {
        return true;
    }

    /// <summary>
    /// Works out how many offers one mix shows. The first mix (mixCount 0) starts from the base
    /// count. Later mixes start from 0 and take the value of the last relic effect that returns a
    /// nonzero amount for additional mixes. Every relic effect then adds its extra amount, and the
    /// result is at least 1. For example, base 3 with one relic adding 1 gives 4 on the first mix.
    /// A later mix where no relic sets an amount gives 0 + 1 = 1.
    /// </summary>
    private static int GetMixAmount(int mixCount, int baseNumChoices, CardEffectState cardEffectState, RelicManager relicManager) {
        int numChoices = baseNumChoices;
        using (GenericPools.GetList(out List<IAdjustMixAmountRelicEffect> tempAdjustMixAmountRelicEffects)) {
            if (mixCount > 0) {
                numChoices = 0;
                foreach (IAdjustMixAmountRelicEffect relicEffect in relicManager.GetRelicEffects(tempAdjustMixAmountRelicEffects)) {
                    if (relicEffect.GetMixAmountsForAdditionalMixes() != 0) {
                        numChoices = relicEffect.GetMixAmountsForAdditionalMixes();
                    }
                }
            }
            foreach (IAdjustMixAmountRelicEffect relicEffect in relicManager.GetRelicEffects(tempAdjustMixAmountRelicEffects)) {
                numChoices += relicEffect.GetAdditionalMixAmount();
            }

            return Mathf.Max(numChoices, 1);
        }
    }

    private int GetNumMixes(CardEffectState cardEffectState, ICoreGameManagers coreGameManagers) {
        // CardEffectMix could trigger multiple mixes
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        // Starts at 1 and adds the additional mixes of each relic effect whose condition check
        // passes during this call.
        int numMixes = 1;
        using (GenericPools.GetList(out List<IAdjustMixAmountRelicEffect> tempAdjustMixAmountRelicEffects)) {
            foreach (IAdjustMixAmountRelicEffect relicEffect in relicManager.GetRelicEffects(tempAdjustMixAmountRelicEffects)) {
                if (relicEffect.CheckConditionsAndNotifyTriggered(coreGameManagers)) {
                    numMixes += relicEffect.GetAdditionalMixes();
                }
            }

            return numMixes;
        }
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        if (coreGameManagers.GetSaveManager().PreviewMode) {
            yield break;
        }

        ElixirConfigurationData configurationData = coreGameManagers.GetAllGameData().GetBalanceData().GetElixirConfigurationData();
        int numMixes = GetNumMixes(cardEffectState, coreGameManagers);
        int numChoices = cardEffectState.GetParamInt();

        // Mixes run strictly one after another. Each HandleSingleMix returns only after its draft
        // is done and the post-mix delay has passed. Its index selects the offer rule in
        // GetMixAmount.
        for (int mixIndex = 0; mixIndex < numMixes; ++mixIndex) {
            yield return HandleSingleMix(cardEffectState, configurationData, mixIndex, numChoices, coreGameManagers, sysManagers);
        }
    }

    /// <summary>
    /// Also called by CardEffectMixRandom for its extra mixes. An elixir in progress takes priority
    /// over making a new one, and a new-elixir draft needs the hand to be below its size limit.
    /// </summary>
    public static IEnumerator HandleSingleMix(CardEffectState cardEffectState, ElixirConfigurationData elixirConfigurationData, int mixNumber, int baseNumChoices, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        int amount = GetMixAmount(mixNumber, baseNumChoices, cardEffectState, coreGameManagers.GetRelicManager());

        CardState elixirInProgress;
        if (ElixirHelper.TryGetElixirInProgress(coreGameManagers, elixirConfigurationData, out elixirInProgress)) {
            yield return ShowUpgradeDraft(elixirInProgress, amount, elixirConfigurationData, coreGameManagers, sysManagers);
        }
        else if (coreGameManagers.GetCardManager().GetBelowHandSize()) {
            yield return ShowCardDraft(new List<CardData>(), amount, elixirConfigurationData, coreGameManagers, sysManagers);
        }
        else {
            coreGameManagers.GetCardManager().ShowCardsDrawnErrorMessage(CommonSelectionBehavior.SelectionError.HandFull);
        }
    }

    private static IEnumerator ShowCardDraft(List<CardData> selectedCards, int amount, ElixirConfigurationData configurationData, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        using (GenericPools.GetList<CardData>(out List<CardData> chosenCards)) {
            foreach (ElixirData data in configurationData.Elixirs) {
                chosenCards.Add(data.Elixir);
            }
            // The last selected mix card is dropped only when there are more candidates than
            // offers. For example, with 4 elixirs and an amount of 3, it is removed and the other
            // 3 are all offered; with an amount of 4, nothing is removed.
            if (chosenCards.Count > amount) {
                chosenCards.Remove(coreGameManagers.GetCombatManager().LastMixCardSelected);
            }

            List<CardData> chosenElixirs = new List<CardData>();
            // Offers are drawn without repeats using the battle RNG, stopping early if the
            // candidates run out.
            while ((chosenCards.Count > 0) && (chosenElixirs.Count < amount)) {
                CardData chosenCard = chosenCards.RandomElement(RngId.Battle);
                chosenCards.Remove(chosenCard);
                chosenElixirs.Add(chosenCard);
            }

            bool draftFinished = false;
            ScreenManager screenManager = sysManagers.GetScreenManager();
            CombatManager combatManager = coreGameManagers.GetCombatManager();

            // The chosen elixirs' cards are loaded first, behind a spinner, and only then is the
            // elixir screen opened and set up. The pick callback stores the elixir and upgrade and
            // sets the flag the coroutine waits on.
            LoadingScreen.AddTask(new LoadAdditionalCards(chosenElixirs, false, LoadingScreen.DisplayStyle.Spinner, () => {
                screenManager.SetScreenActive(ScreenName.Elixir, true, (IScreen screen) => {
                    if (screen is ElixirDraftScreen draftScreen) {
                        draftScreen.SetupForNewElixir(ElixirDraftScreen.DraftType.Infusion, chosenElixirs, configurationData, configurationData.NewElixirText, (GrantResult grantResult, CardState cardState, CardData cardData, CardUpgradeData upgrade) => {
                            combatManager.LastMixCardSelected = cardData;
                            combatManager.LastMixUpgradeSelected = upgrade;
                            draftFinished = true;
                        });
                    }
                });
            }), true);

            // The coroutine resumes only after the draft callback has run, then pauses for the
            // configured mix delay.
            yield return new WaitUntil(() => draftFinished);

            float waitTime = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().mixDelayAfterEffect;
            yield return CoreUtil.WaitForSecondsOrBreak(waitTime);
        }
    }

    /// <summary>
    /// Offers up to amount distinct upgrades, drawn at random from those allowed for the elixir's
    /// card data. The elixir screen opens directly, without a loading task, and only the picked
    /// upgrade is recorded. The same wait and delay as ShowCardDraft follow.
    /// </summary>
    private static IEnumerator ShowUpgradeDraft(CardState elixirInProgress, int amount, ElixirConfigurationData configurationData, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        CardData cardData = coreGameManagers.GetAllGameData().FindCardData(elixirInProgress.GetCardDataID());
        using (GenericPools.GetList(out List<CardUpgradeData> cardUpgradeDatas)) {
            configurationData.GetPossibleUpgradesForElixir(cardData, cardUpgradeDatas);

            List<CardUpgradeData> chosenUpgrades = new List<CardUpgradeData>();
            while (cardUpgradeDatas.Count > 0 && chosenUpgrades.Count < amount) {
                CardUpgradeData chosenCard = cardUpgradeDatas.RandomElement(RngId.Battle);
                chosenUpgrades.Add(chosenCard);
                cardUpgradeDatas.Remove(chosenCard);
            }

            bool draftFinished = false;
            ScreenManager screenManager = sysManagers.GetScreenManager();
            CardManager cardManager = coreGameManagers.GetCardManager();
            CombatManager combatManager = coreGameManagers.GetCombatManager();
            screenManager.SetScreenActive(ScreenName.Elixir, true, (IScreen screen) => {
                if (screen is ElixirDraftScreen draftScreen) {
                    draftScreen.SetupForElixirUpgrade(ElixirDraftScreen.DraftType.Infusion, elixirInProgress, chosenUpgrades, configurationData, configurationData.UpgradeElixirText, (GrantResult grantResult, CardState cardState, CardData cardData, CardUpgradeData upgrade) => {
                        combatManager.LastMixUpgradeSelected = upgrade;
                        draftFinished = true;
                    });
                }
            });

            yield return new WaitUntil(() => draftFinished);

            float waitTime = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().mixDelayAfterEffect;
            yield return CoreUtil.WaitForSecondsOrBreak(waitTime);
        }
    }

    /// <summary>
    /// Shows the offer count of a first mix, which includes relic bonuses but not the rule used for
    /// later mixes.
    /// </summary>
    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager) {
        int numChoices = cardEffectState.GetParamInt();
        return GetMixAmount(0, numChoices, cardEffectState, relicManager);
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState) {
        return "CardEffectMix";
    }
}
