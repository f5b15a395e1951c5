/*
 * Keeps a single shared cost-changing temporary upgrade on Monster or Spell cards. It is added
 * when the card has no slotted permanent upgrade and removed once one appears. The entry points
 * for applying modifiers, applying a permanent upgrade and adding a card to the hand filter
 * through IsCardOfInterest, then call UpdateCardCostModifier, which reads the card's real
 * upgrades. The preview path reads a proposed upgrade list through PreviewCardCostModifier
 * instead. HasUpgrade checks around each add and remove keep the upgrade from being added twice or
 * removed when absent.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

/// <summary>
/// Lowers the cost of Monster or Spell cards through a unique temporary upgrade, and only
/// while the card has no slotted permanent upgrade.
/// </summary>
public sealed class RelicEffectModifyCardCostIfNoUpgrades : RelicEffectBase, IPermanentUpgradeChangeRelicEffect, ICardModifierRelicEffect, IOnCardAddedToHandRelicEffect
{
   /// <summary>
   /// One upgrade instance shared by every card this relic touches; the presence checks and
   /// removals all compare against it.
   /// </summary>
   private CardUpgradeState costModUpgradeState = new CardUpgradeState();
   private CardType exclusiveType;
   private int costChangeAmount;

   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
            new PropDescription("Cost Change Amount")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),            
            new PropDescription("Exclusive Card Type","Optional Filter for Specific Card Type")            
         }
      };
   }

   public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, relicData, relicEffectData);
      exclusiveType = relicEffectData.GetParamCardType();
      costChangeAmount = relicEffectData.GetParamInt();
      
      // Marked unique and given a fixed ID. The cost and X-cost reductions are the negated
      // parameter, so a parameter of -1 gives reductions of 1.
      costModUpgradeState.Setup();
      costModUpgradeState.SetIsUnique(true);
      costModUpgradeState.SetCardUpgradeDataId(nameof(RelicEffectModifyCardCostIfNoUpgrades));
      costModUpgradeState.SetCostReduction(-costChangeAmount);
      costModUpgradeState.SetXCostReduction(-costChangeAmount);
   }

   public bool HasAppliedCardStateModifiers(CardState cardState)
   {
      // Reports true only for Monster or Spell cards currently carrying the upgrade.
      if (!IsCardOfInterest(cardState)) return false;
      return cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState);
   }

   public bool PreviewPermanentCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, List<CardUpgradeState> cardUpgradeStatesPreview = null)
   {
      if (!IsCardOfInterest(cardState)) return false;
      PreviewCardCostModifier(cardState, cardUpgradeStatesPreview);
      // Returns true for any card of interest, whether or not the preview changed it.
      return true;
   }

   public void OnPermanentCardUpgradeApplied(CardState cardState, CardManager cardManager)
   {
      if (!IsCardOfInterest(cardState)) return;
      UpdateCardCostModifier(cardState, cardManager);
   }

   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      if (!IsCardOfInterest(cardState)) return false;
      UpdateCardCostModifier(cardState, cardManager);
      // Returns true for any card of interest, whether the upgrade was added, removed or left as
      // is.
      return true;
   }

   public bool GetTooltip(out string title, out string body)
   {
      title = string.Empty;
      body = string.Empty;
      return false;
   }
   
   public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
   {
      var cardState = relicEffectParams.cardState;
      if (!IsCardOfInterest(cardState)) return false;
      
      UpdateCardCostModifier(cardState, coreGameManagers.GetCardManager());
      
      return true;
   }

   private bool IsCardOfInterest(CardState cardState)
   {
      if (cardState == null)
         return false;

      // Only Monster and Spell cards qualify. Invalid as the exclusive type means either of
      // them is accepted.
      switch (cardState.GetCardType())
      {
         case CardType.Monster:
         case CardType.Spell:
            if (exclusiveType != CardType.Invalid && exclusiveType != cardState.GetCardType())
               return false;
            break;
         default:
            return false;
      }

      var modifiers = cardState.GetTemporaryCardStateModifiers();
      var hasUpgrades = modifiers.HasUpgrade(costModUpgradeState);
      
      return true;
   }

   /// <summary>
   /// An upgrade counts as slotted when it shows an icon and is not a region-run upgrade; a null
   /// list counts as none.
   /// </summary>
   private bool HasSlottedUpgrade(List<CardUpgradeState> cardUpgradeStates)
   {
      if (cardUpgradeStates != null)
      {
         foreach (var i in cardUpgradeStates)
         {
            if (i.ShouldShowIcon() && !i.GetIsRegionRunUpgrade())
               return true;
         }
      }

      return false;
   }

   private void PreviewCardCostModifier(CardState cardState, List<CardUpgradeState> cardUpgradeStatesPreview)
   {
      // A proposed list with a slotted entry removes the bonus. Otherwise the bonus is added only
      // if the card's real upgrades have none slotted either. Only the body text is refreshed
      // here, not the hand view.
      if (HasSlottedUpgrade(cardUpgradeStatesPreview))
      {
         if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState))
         {
            cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(costModUpgradeState);
            cardState.UpdateCardBodyText();
         }
      }
      else if (!HasSlottedUpgrade(cardState.GetCardStateModifiers().GetCardUpgrades()) && !cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState))
      {
         cardState.GetTemporaryCardStateModifiers().AddUpgrade(costModUpgradeState);
         cardState.UpdateCardBodyText();
      }
         
   }

   private void UpdateCardCostModifier(CardState cardState, CardManager cardManager)
   {
      // Texts and the hand view are refreshed only when the upgrade is actually added or removed;
      // a null card manager skips the hand refresh.
      if (HasSlottedUpgrade(cardState.GetCardStateModifiers().GetCardUpgrades()))
      {
         if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState))
         {
            cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(costModUpgradeState);
            cardState.UpdateCardBodyText();
            if (cardManager != null)
            {
               cardManager.RefreshCardInHand(cardState, true);
            }
         }
      }
      else if (!cardState.GetTemporaryCardStateModifiers().HasUpgrade(costModUpgradeState))
      {
         cardState.GetTemporaryCardStateModifiers().AddUpgrade(costModUpgradeState);
         cardState.UpdateCardBodyText();
         if (cardManager != null)
         {
            cardManager.RefreshCardInHand(cardState, true);
         }
      }
   }


}
