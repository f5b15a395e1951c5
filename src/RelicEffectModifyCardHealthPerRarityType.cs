/*
 * Gives cards of one type extra HP for each card of a given rarity in the deck, and keeps it
 * current in two ways. ApplyCardStateModifiers sets a card's bonus from the current rarity count
 * and caches that count for the description. Deck add and remove events shift the HP of the other
 * matching deck cards by one step each. Only events for cards of the configured rarity have any
 * effect.
 */
using System;

public sealed class RelicEffectModifyCardHealthPerRarityType : RelicEffectBase, ICardModifierRelicEffect, IRelicEffectOnCardRemovedFromDeck,
   IRelicEffectOnCardAddedToDeck
{
   private CardType cardType;
   private CollectableRarity rarityType;
   private int baseHealthModifier;
   /// <summary>
   /// Last count read in ApplyCardStateModifiers; TryGetAdditionalDescription shows the bonus from
   /// it.
   /// </summary>
   private int numCardsOfRarityInDeck;
   private SaveManager saveManager;

   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
            new PropDescription("Scaling Amount", "Amount Health to add per card of the specified rarity type.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
            new PropDescription("Applicable Card Type", "If asset name and subtype aren't specified, the card must be this type.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardRarityType),
            new PropDescription("Card Rarity Filter", "The type of card that scales with rarity.")
         }
      };
   }

   public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, relicData, relicEffectData);

      cardType = relicEffectData.GetParamCardType();
      baseHealthModifier = relicEffectData.GetParamInt();
      rarityType = relicEffectData.GetParamCardRarityType();
   }
   
   public void OnCardAddedToDeck(CardAddedToDeckRelicEffectParams relicEffectParams, SaveManager saveManager, RelicManager relicManager, CardManager cardManager)
   {
      // Added cards of other rarities leave every bonus unchanged.
      if (relicEffectParams.cardState.GetRarity() != rarityType)
         return;
      
      relicEffectParams.outRelicTriggered = AdjustHpDelta(baseHealthModifier, saveManager, relicEffectParams.cardState);
   }

   public void OnCardRemovedFromDeck(CardPurgedRelicEffectParams relicEffectParams, SaveManager saveManager)
   {
      if (relicEffectParams.purgedCardState.GetRarity() != rarityType)
         return;
      
      // Removal subtracts one step, mirroring the add event.
      relicEffectParams.outRelicTriggered = AdjustHpDelta(-baseHealthModifier, saveManager, relicEffectParams.purgedCardState);
   }
   
   /// <summary>
   /// Changes every deck card of the configured type except the one that triggered the event. It
   /// reports a trigger if any card changed, and does nothing with a null save manager.
   /// </summary>
   private bool AdjustHpDelta(int delta, SaveManager saveManager, CardState triggeringCardState)
   {
      bool relicTriggered = false;
      if (saveManager != null)
      {
         foreach (CardState deckState in saveManager.GetDeckState())
         {
            if (deckState != triggeringCardState && deckState.GetCardType() == cardType)
            {
               deckState.GetTemporaryCardStateModifiers().IncrementAdditionalHP(delta);
               relicTriggered = true;
            }
         }
      }
      return relicTriggered;
   }
   
   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      if (cardState.GetCardType() == cardType)
      {
         numCardsOfRarityInDeck = saveManager.GetNumCardsOfRarityInDeck(rarityType);
         // Example: 3 cards of the rarity at 2 HP each gives +6. A negative step is clamped to 0
         // here, though the deck events apply it unclamped.
         int totalAdditionalHealth = Math.Max(numCardsOfRarityInDeck * baseHealthModifier, 0);
         cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHP(totalAdditionalHealth);
      }

      // Returns false even when HP was added.
      return false;
   }

   public bool GetTooltip(out string title, out string body)
   {
      title = string.Empty;
      body = string.Empty;
      return false;
   }
   
   public override bool TryGetAdditionalDescription(out string description)
   {
      description = string.Empty;
      // A zero step gives no description.
      if (baseHealthModifier == 0)
         return false;
      
      description = "HealthFormat";
      var context = new CardEffectLocalizationContext(this._srcRelicState);
      var amount = numCardsOfRarityInDeck * baseHealthModifier;
      // Without a translation the description stays empty and false is returned; otherwise the
      // formatted amount is wrapped as "(+...)".
      description = description.HasTranslation() ? string.Format(description.Localize(context), amount) : string.Empty;
      if (!string.IsNullOrEmpty(description)) description = "(+" + description + ")";
      return !string.IsNullOrEmpty(description);
   }
}
