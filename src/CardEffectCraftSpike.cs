/*
 * Crafts an elixir card during battle through a chain of draft screens. ApplyEffect reads the
 * number of choices from ParamInt and the options per choice from AdditionalParamInt, and stops
 * early if either is zero. The first draft offers one randomly drawn configured elixir, and the
 * card state picked there is stored in spikeInProgress. Each remaining choice opens an upgrade
 * draft for the stored card, and its callback replaces the stored state with the result. Each
 * draft coroutine waits on a local flag set by the screen's completion callback, then waits the
 * configured mix delay; for example, ParamInt 3 gives one creation draft followed by two upgrade
 * drafts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

public class CardEffectCraftSpike : CardEffectBase, ICardEffectStatuslessTooltip, ICardEffectUiDialog, ICardEffect
{
    public override bool CanApplyInPreviewMode => false;
    public override bool CanPlayAfterBossDead => false;

    /// <summary>
    /// Card state returned by the latest draft; it is written only by the draft callbacks, and
    /// ApplyEffect reads it to decide whether to continue and which card the next upgrade draft
    /// works on.
    /// </summary>
    private CardState spikeInProgress;

    /// <summary>
    /// ParamInt is labelled as the number of choices and AdditionalParamInt as the options offered
    /// per choice.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        string paramInt = CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt);
        string additionalParamInt = CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt);

        return new PropDescriptions
        {
            { paramInt, new PropDescription("Num Choices", "") },
            { additionalParamInt, new PropDescription("Options per Choice", "") }
        };
    }

    /// <summary>
    /// The strength is the raw ParamInt; the relic manager is accepted but not consulted.
    /// </summary>
    public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
    {
        return cardEffectState.GetParamInt();
    }

    public string GetTooltipBaseKey(CardEffectState cardEffectState)
    {
        return "CardEffectCraftSpike";
    }

    /// <summary>
    /// Returns an elixir only when the spike configuration lists exactly one. With no save manager,
    /// no configuration or any other count, it returns null. The checks use Unity's null comparison.
    /// </summary>
    public CardData GetElixirCardData(SaveManager saveManager)
    {
        if (saveManager != null)
        {
            ElixirConfigurationData spikeConfigurationData = saveManager.GetBalanceData().GetSpikeConfigurationData();
            if (spikeConfigurationData != null && spikeConfigurationData.Elixirs.Count == 1)
            {
                return spikeConfigurationData.Elixirs[0].Elixir;
            }
        }

        return null;
    }

    public override IEnumerator ApplyEffect(
        CardEffectState cardEffectState,
        CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers,
        ISystemManagers sysManagers)
    {
        // numChoices counts the creation draft as well, so the loop below runs numChoices - 1
        // upgrade drafts.
        int numChoices = this.GetDynamicStrength(cardEffectState, coreGameManagers.GetRelicManager());
        if (numChoices == 0)
        {
            yield break;
        }

        int optionsPerChoice = cardEffectState.GetAdditionalParamInt();
        if (optionsPerChoice == 0)
        {
            yield break;
        }

        ElixirConfigurationData configurationData = coreGameManagers.GetAllGameData().GetBalanceData().GetSpikeConfigurationData();

        List<CardData> selectedCards = new List<CardData>();
        yield return ShowCardDraft(selectedCards, optionsPerChoice, configurationData, coreGameManagers, sysManagers, 
            (CardState cardState) =>
            {
                this.spikeInProgress = cardState;
            }
        );

        // If no card state is held after the creation draft, no upgrade drafts follow.
        if (spikeInProgress == null)
        {
            yield break;
        }

        // Starts at 1 because the first choice was the creation draft; with numChoices 1 the
        // player gets only the elixir, with no upgrades.
        for (int i = 1; i < numChoices; i++)
        {
            // The current state is passed in and the callback overwrites the field, so each
            // upgrade builds on the latest result.
            yield return ShowUpgradeDraft(this.spikeInProgress, optionsPerChoice, configurationData, coreGameManagers, sysManagers, 
                (CardState cardState) =>
                {
                    this.spikeInProgress = cardState;
                }
            );
        }
    }

    /// <summary>
    /// Loads the offered cards through the loading screen, then opens the elixir screen in
    /// new-elixir mode, and resumes only after the player's pick sets draftFinished.
    /// </summary>
    private static IEnumerator ShowCardDraft(
        List<CardData> selectedCards, 
        int amount, 
        ElixirConfigurationData configurationData, 
        ICoreGameManagers coreGameManagers, 
        ISystemManagers sysManagers,
        Action<CardState> callback)
    {
        List<CardData> chosenElixirs = new List<CardData>();

        // One elixir is drawn with the battle RNG and the same CardData is added amount times, so
        // every option is that elixir; amount 3 gives three entries of one elixir.
        CardData newElixir = configurationData.Elixirs.RandomElement<ElixirData>(RngId.Battle).Elixir;
        for (int i = 0; i < amount; i++)
        {
            chosenElixirs.Add(newElixir);
        }

        bool draftFinished = false;
        ScreenManager screenManager = sysManagers.GetScreenManager();
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        // The elixir screen is opened in the task's completion action, after the cards are loaded
        // with a spinner display.
        LoadingScreen.AddTask(
            new LoadAdditionalCards(
                chosenElixirs, 
                false, 
                LoadingScreen.DisplayStyle.Spinner, 
                () =>
                {
                    screenManager.SetScreenActive(ScreenName.Elixir, true, (IScreen screen) => 
                    {
                        (screen as ElixirDraftScreen)?.SetupForNewElixir(ElixirDraftScreen.DraftType.CraftedSpike, chosenElixirs, configurationData, configurationData.NewElixirText, 
                            (GrantResult grantResult, CardState cardState, CardData cardData, CardUpgradeData upgrade) => 
                            {
                                callback.Invoke(cardState);
                                
                                draftFinished = true;
                            } 
                        );
                    });
                }),
            true
            );

        // Suspends the coroutine until the screen callback reports the choice and flips the
        // captured flag.
        yield return new WaitUntil(() => 
        { 
            return draftFinished; 
        });

        // Pause after the draft, taken from the animation timing balance data.
        float delayAfterEffect = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().mixDelayAfterEffect;
        yield return CoreUtil.WaitForSecondsOrBreak(delayAfterEffect);
    }

    /// <summary>
    /// Looks up the card data of the elixir in progress, asks the configuration for its possible
    /// upgrades, offers a random distinct subset and waits for the player's pick.
    /// </summary>
    private static IEnumerator ShowUpgradeDraft(
        CardState elixirInProgress, 
        int amount, 
        ElixirConfigurationData configurationData, 
        ICoreGameManagers coreGameManagers, 
        ISystemManagers sysManagers, 
        Action<CardState> callback)
    {
        CardData elixirData = coreGameManagers.GetAllGameData().FindCardData( elixirInProgress.GetCardDataID() );
        using ( LansaLix.GenericPools.GetList<CardUpgradeData>(out List<CardUpgradeData> possibleUpgrades) )
        {
            configurationData.GetPossibleUpgradesForElixir(elixirData, possibleUpgrades);

            List<CardUpgradeData> chosenUpgrades = new List<CardUpgradeData>();

            // Draws without replacement until amount upgrades are chosen or the pool is empty, so
            // fewer may be offered; two possible upgrades with amount 3 give two offers.
            while(possibleUpgrades.Count > 0 && chosenUpgrades.Count < amount)
            {
                CardUpgradeData upgrade = possibleUpgrades.RandomElement<CardUpgradeData>(RngId.Battle);
                chosenUpgrades.Add(upgrade);

                // so we can't get the same upgrade twice
                possibleUpgrades.Remove(upgrade);
            }

            bool draftFinished = false;
            ScreenManager screenManager = sysManagers.GetScreenManager();
            CardManager cardManager = coreGameManagers.GetCardManager();
            CombatManager combatManager = coreGameManagers.GetCombatManager();
            // Unlike the creation draft, no loading task runs; the screen opens directly in
            // upgrade mode with the elixir state and the chosen upgrades.
            screenManager.SetScreenActive( ScreenName.Elixir, true, (IScreen screen) => 
            {
                (screen as ElixirDraftScreen)?.SetupForElixirUpgrade( ElixirDraftScreen.DraftType.CraftedSpike, elixirInProgress, chosenUpgrades, configurationData, configurationData.UpgradeElixirText, 
                    (GrantResult grantResult, CardState cardState, CardData cardData, CardUpgradeData upgrade) => 
                    {
                        callback?.Invoke(cardState);

                        draftFinished = true;
                    } 
                );
            });

            yield return new WaitUntil(() =>
            { 
                return draftFinished; 
            });
        } // end new scoped list so we can release the reference to this list to the pool before CoreUtil.WaitForSecondsOrBreak

        // The delay runs after the using block, once the pooled list has been released.
        float delayAfterEffect = coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData().mixDelayAfterEffect;
        yield return CoreUtil.WaitForSecondsOrBreak(delayAfterEffect);
    }
}
