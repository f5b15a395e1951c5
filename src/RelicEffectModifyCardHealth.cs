/*
 * Adds HP to cards chosen by asset name, spawned subtype or card type, as a temporary modifier
 * with no undo tracking. ApplyCardStateModifiers counts the card's shown upgrades and gets the
 * amount from GetAdditionalHealth. It exits early when that amount is zero, before any matching.
 */
using System;
using UnityEngine;

public sealed class RelicEffectModifyCardHealth : RelicEffectBase, ICardModifierRelicEffect
{
   private string characterName = string.Empty;
   private SubtypeData characterSubtype = SubtypeData.None;
   /// <summary>
   /// Flat HP bonus; takes precedence over healthMultiplier when nonzero.
   /// </summary>
   private int healthModifier;
   /// <summary>
   /// Integer factor on current HP, used only when the flat bonus is zero and the factor is above
   /// 1.
   /// </summary>
   private int healthMultiplier;
   private CardType cardType;
   private bool multiplyByUpgradeCount;

   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamString),
            new PropDescription("CardData Asset Name", "If non-empty, the card must be this asset name.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCharacterSubtype),
            new PropDescription("Character Subtype", "If specified, the card must spawn a monster of this subtype.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
            new PropDescription("Health Modifier", "How much to add to the card's HP. Can only use without the health multiplier.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2),
            new PropDescription("Health Multiplier", "How much to multiply the card's HP. Can only use without the health modifier.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
            new PropDescription("Card Type", "If asset name and subtype aren't specified, the card must be this type.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
            new PropDescription("Multiply by Upgrade Count", "Multiplies the amount by the number of permanent upgrades on the card.")
         }
      };
   }

   public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, relicData, relicEffectData);
      
      characterName = relicEffectData.GetParamString();
      characterSubtype = relicEffectData.GetParamCharacterSubtype();
      healthModifier = relicEffectData.GetParamInt();
      healthMultiplier = relicEffectData.GetParamInt2();
      cardType = relicEffectData.GetParamCardType();
      multiplyByUpgradeCount = relicEffectData.GetParamBool();
   }
   

   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      int upgradesCount = 0;
      // Only upgrades that show an icon count toward upgrade scaling.
      foreach (CardUpgradeState upgradeState in cardState.GetCardStateModifiers().GetCardUpgrades())
      {
         if (upgradeState.ShouldShowIcon())
            upgradesCount++;
      }

      var healthToAdd = GetAdditionalHealth(cardState.GetHealth(), upgradesCount);
      // A zero amount, such as zero upgrades with upgrade scaling on, returns false before
      // matching.
      if (healthToAdd == 0) return false;
      
      bool applied = false;
      // Asset name wins over subtype, which wins over card type.
      if (!string.IsNullOrEmpty(characterName))
      {
         if (characterName == cardState.GetAssetName())
         {
            cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHP(healthToAdd);
            applied = true;
         }
      }
      else if (characterSubtype.IsNone == false)
      {
         foreach (var effectState in cardState.GetEffectStates())
         {
            if (effectState.GetCardEffect() is CardEffectSpawnMonster spawnEffect)
            {
               if (CardManager.DoesCardEffectPassSubtypeCheck(effectState, characterSubtype, relicManager))
               {
                  // HP is added inside the loop, once per matching spawn effect, so a card with
                  // two matching effects gets the amount twice.
                  cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHP(healthToAdd);
                  applied = true;
               }
            }
         }
      }
      else if (cardType == cardState.GetCardType())
      {
         cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHP(healthToAdd);
         applied = true;
      }

      return applied;
   }

   public bool GetTooltip(out string title, out string body)
   {
      title = string.Empty;
      body = string.Empty;
      return false;
   }
   
   /// <summary>
   /// Example: multiplier 3 on 10 HP gives FloorToInt(2 * 10) = 20. Modifier 5 with upgrade scaling
   /// and 2 upgrades gives 10. A multiplier of 1 or less with no modifier gives 0.
   /// </summary>
   private int GetAdditionalHealth(float currentHealth, int upgradesCount)
   {
      int additionalHealth = 0;
      if (healthModifier != 0)
      {
         additionalHealth = healthModifier;
      }
      else if (healthMultiplier > 1)
      {
         additionalHealth = Mathf.FloorToInt((healthMultiplier-1) * currentHealth);
      }

      if (multiplyByUpgradeCount)
      {
         additionalHealth *= upgradesCount;
      }

      return additionalHealth;
   }
}
