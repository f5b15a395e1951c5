/*
 * Replaces the card that owns this effect with a number of copies of another card, placed in the
 * pile the original was in. ApplyEffect first waits for the destination card to finish loading
 * through a LoadingScreen task. It then purges the original, from the hand with a Purged discard
 * effect or from wherever else it lies, and adds ParamInt permanent copies. Tooltips describe the
 * destination card as a generated card. The effect does not run in preview mode:
 * CanApplyInPreviewMode is false, and ApplyEffect also returns early there.
 */
using System.Collections;

using Febucci.UI;

using Steamworks;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using I2.Loc;
using LansaLix.Logging;
using LansaLix;
using LansaLix.Loading;

using System.Collections.Generic;

[SearchWindowPath("Cards")]
public sealed class CardEffectBalatroConvertCard : CardEffectBase, ICardEffectConvertCard
{
    /// <summary>
    /// Overrides the base default of true.
    /// </summary>
    public override bool CanApplyInPreviewMode
    {
        get { return false; }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardData), new PropDescription("Destination Card", "") },
            { RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Number of Cards", "") }
        };
    }
    
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();
         
        if(cardManager == null)
        {
            yield break;
        }

        if(saveManager.PreviewMode)
        {
            yield break;
        }

        CardState originalCard = cardEffectState.GetParentCardState();
        CardData destinationCard = cardEffectState.GetParamCardData();

        // The task's callback sets this flag, and WaitUntil below checks it each frame until the
        // load is done.
        bool loadingDone = false;
        var task = new LoadAdditionalCards(
            new List<CardData>{destinationCard},
            true,
            LoadingScreen.DisplayStyle.Spinner,
            () =>
            {
                loadingDone = true;
            }
        );
        LoadingScreen.AddTask(task);
        yield return new WaitUntil(() => loadingDone);
        
        // The pile is read while the original card is still in it, before the purge below takes
        // the card out.
        CardPile targetPile = cardManager.GetCardPileLocation(originalCard);

        // Cards in the hand go through PurgeCardFromHand so the hand gets the Purged discard
        // effect; all other cards use PurgeCard.
        if (cardManager.IsCardInHand(originalCard))
        {
            CardManager.DiscardCardParams purgeParams = new CardManager.DiscardCardParams
            {
                discardCard = originalCard,
                triggeredByCard = true,
                wasPlayed = false,
                overrideDiscardEffect = HandUI.DiscardEffect.Purged
            };
            yield return cardManager.PurgeCardFromHand(purgeParams);
        }
        else
        {
            yield return cardManager.PurgeCard(cardEffectState.GetParentCardState());
        }

        // With ParamInt 3, three copies go into targetPile. With 0 or less the loop never runs, so
        // the original is purged and nothing replaces it.
        int numCards = cardEffectState.GetParamInt();
        for (int i = 0; i < numCards; i++)
        {
            cardManager.AddNewCard(destinationCard, targetPile, fromRelic: true, permanent: true);
        }
    }

    public override bool CreateAdditionalTooltips(CardEffectData cardEffectData, List<TooltipContent> content, SaveManager saveManager, CardState sourceCardState = null)
    {
        CardData card = GetGeneratedCardDataForTooltip(cardEffectData);
        CardState cardState = GetGeneratedCardStateForTooltip(cardEffectData);
        string title = "CardEffectConvertBattleCard_TooltipTitle".Localize();
        string generatedCardDescription = CardTooltipHelper.GetTooltipContentForGeneratedCard(card, cardState, saveManager);
        
        // The destination card's ID is passed along with the tooltip's title and text.
        content.Add(new TooltipContent(title, generatedCardDescription, TooltipDesigner.TooltipDesignType.Default, card.GetID()));
        return true;
    }
    
    /// <summary>
    /// The tooltip card is read straight from the effect's card parameter, whether it comes from
    /// data or state.
    /// </summary>
    public CardData GetGeneratedCardDataForTooltip(ICardEffectDataOrState cardEffect)
    {
        return cardEffect.GetParamCardData();
    }

    public CardState GetGeneratedCardStateForTooltip(ICardEffectDataOrState cardEffect)
    {
        // A new state is built on each call, with its starting upgrades set up, so the tooltip
        // shows the card as it would be generated.
        return new CardState(cardEffect.GetParamCardData(), null, setupStartingUpgrades: true);
    }
}
