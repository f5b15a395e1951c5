/*
 * Relic effect that, at the start of each battle, adds cards from a card pool to the hand or the
 * draw deck. It adds either one random pick or every pool choice, each optionally carrying one
 * upgrade. The coroutine waits for each card's assets to load through the loading screen before
 * adding it, so cards arrive one at a time. The tooltip helpers scan the optional upgrade's
 * trigger effects and, for effects that convert cards, collect the card each would produce.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;

public sealed class RelicEffectAddCardsStartOfBattle : RelicEffectAddCardBase, ITurnPhaseStartOfBattleRelicEffect, ICardConvertingRelicEffect
{
	CardUpgradeData cardUpgradeData;
	bool cardArePermanent;
	bool addToHand;

    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions()
    {
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool), new PropDescription("Get All Cards In Pool?")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2), new PropDescription("Cards are Permanent?")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardPool), new PropDescription("Card Pool")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardUpgradeData), new PropDescription("Optional Card Upgrade")
        },
        {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool3), new PropDescription("Add to Hand?")
        },
    };
    
	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);
		// The base class has already read the pool; this flag then selects all choices over a
		// single random pick and also drives the inherited tooltip lists.
		getAllCardsInPool = relicEffectData.GetParamBool();
        cardUpgradeData = relicEffectData.GetParamCardUpgradeData();
		cardArePermanent = relicEffectData.GetParamBool2();
        addToHand = relicEffectData.GetParamBool3();
	}

	public IEnumerator ApplyEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		// The hand when the third bool is set, otherwise the deck pile.
		CardPile addToPile = addToHand ? CardPile.HandPile : CardPile.DeckPile;
		CardManager cardManager = coreGameManagers.GetCardManager();

        // A missing card manager or pool ends the coroutine without adding anything.
        if (cardManager == null)
        {
            yield break;
        }

        if (cardPool == null)
        {
            yield break;
        }

        // One upgrading-info object, holding at most the optional upgrade, is shared by every
        // AddNewCard call below.
        CardManager.AddCardUpgradingInfo addCardUpgradingInfo = new CardManager.AddCardUpgradingInfo();
        if (cardUpgradeData != null)
        {
            addCardUpgradingInfo.upgradeDatas.Add(cardUpgradeData);
        }
        
        if (!getAllCardsInPool)
        {
            // The pick is drawn from the RngId.SetupRun stream.
            CardData card = cardPool.GetRandomChoice(RngId.SetupRun);
            
            bool loadingDone = false;
            // The task's callback sets loadingDone, and WaitUntil checks it each frame, so the
            // card is added only after its load finishes.
            LoadingScreen.AddTask(new LoadAdditionalCards(new List<CardData> { card }, true, LoadingScreen.DisplayStyle.Spinner, () => { loadingDone = true; }));
            yield return new WaitUntil(() => loadingDone);
            
            cardManager.AddNewCard(card, addToPile, true, cardArePermanent, addCardUpgradingInfo);
        }
        else 
        {
            // The yields happen inside this block, so the pooled list is released only after all
            // cards are added.
            using (GenericPools.GetList<CardData>(out var allChoicesPoolContext))
            {
                foreach (CardData card in cardPool.GetAllChoices(allChoicesPoolContext))
                {
                    // A fresh flag and load task per card, so each card waits for its own load.
                    bool loadingDone = false;
                    LoadingScreen.AddTask(new LoadAdditionalCards(new List<CardData> { card }, true, LoadingScreen.DisplayStyle.Spinner, () => { loadingDone = true; }));
                    yield return new WaitUntil(() => loadingDone);
                    
                    cardManager.AddNewCard(card, addToPile, true, cardArePermanent, addCardUpgradingInfo);
                }
            }
        }
	}
	
	/// <summary>
	/// Always allows the effect; the null checks happen inside ApplyEffectStartOfBattle.
	/// </summary>
	public bool TestEffectStartOfBattle(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
	{
		return true;
	}

	/// <summary>
	/// Clears the caller's list, then walks every effect of every trigger in the optional upgrade.
	/// Each effect type that implements ICardEffectConvertCard is instantiated and asked for its
	/// generated card, and each non-null result is added once. The list stays empty when there is
	/// no upgrade.
	/// </summary>
	public void GetConvertedCardDataForTooltip(ref List<CardData> convertedCards)
	{
		convertedCards.Clear();
        
		if (cardUpgradeData == null)
		{
			return;
		}

		for (int i = 0; i < cardUpgradeData.GetCardTriggerUpgrades().Count; i++)
		{
            CardTriggerEffectData cardTriggerEffectData = cardUpgradeData.GetCardTriggerUpgrades()[i];
            
            for (int j = 0; j < cardTriggerEffectData.GetCardEffects().Count; j++)
            {
                CardEffectData cardEffectData = cardTriggerEffectData.GetCardEffects()[j];
                Type effectType = cardEffectData.GetEffectStateType();
                // An effect type that cannot be resolved is logged and skipped, and the scan
                // continues.
                if (effectType == null)
                {
                    Log.Error(LogGroups.Engine, $"Cannot get CardEffectState with name: '{cardEffectData.GetEffectStateName()}', for CardUpgradeData: '{cardUpgradeData?.GetDebugName() ?? "(null)"}' - the CardEffectState class may have been deleted or renamed");
                    continue;
                }
                
                if (effectType.GetInterfaces().Contains(typeof(ICardEffectConvertCard)))
                {
                    // Created through the type's parameterless constructor only to query the
                    // tooltip card for this effect data.
                    var effect = (ICardEffectConvertCard)Activator.CreateInstance(effectType);
                    var cardData = effect.GetGeneratedCardDataForTooltip(cardEffectData);
                    if (cardData != null && !convertedCards.Contains(cardData))
                    {
                        convertedCards.Add(cardData);
                    }
                }
            }
        }
	}
	
	/// <summary>
	/// The same walk as GetConvertedCardDataForTooltip, collecting CardState previews instead, with
	/// duplicates rejected by List.Contains.
	/// </summary>
	public void GetConvertedCardStateForTooltip(ref List<CardState> convertedCards)
	{
		convertedCards.Clear();
        
        if (cardUpgradeData == null)
        {
            return;
        }

        for (int i = 0; i < cardUpgradeData.GetCardTriggerUpgrades().Count; i++)
        {
            CardTriggerEffectData cardTriggerEffectData = cardUpgradeData.GetCardTriggerUpgrades()[i];
            
            for (int j = 0; j < cardTriggerEffectData.GetCardEffects().Count; j++)
            {
                CardEffectData cardEffectData = cardTriggerEffectData.GetCardEffects()[j];
                Type effectType = cardEffectData.GetEffectStateType();
                if (effectType == null)
                {
                    Log.Error(LogGroups.Engine, $"Cannot get CardEffectState with name: '{cardEffectData.GetEffectStateName()}', for CardUpgradeData: '{cardUpgradeData?.GetDebugName() ?? "(null)"}' - the CardEffectState class may have been deleted or renamed");
                    continue;
                }
                
                if (effectType.GetInterfaces().Contains(typeof(ICardEffectConvertCard)))
                {
                    var effect = (ICardEffectConvertCard)Activator.CreateInstance(effectType);
                    var cardState = effect.GetGeneratedCardStateForTooltip(cardEffectData);
                    
                    if (cardState != null && !convertedCards.Contains(cardState))
                    {
                        convertedCards.Add(cardState);
                    }
                }
            }
        }
	}
}
