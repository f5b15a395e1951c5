/*
 * Grants bonus attack from a relic in two ways. On cards it is a tracked temporary damage increase
 * that can be undone. On characters summoned without a card it is a direct damage buff. Both paths
 * compute the bonus the same way: GetScalingValues counts the card's shown upgrades and the run's
 * qualifying relics, then GetModifiedAttack picks a flat, multiplied or base-multiplied amount and
 * scales it by those counts. ApplyCardStateModifiers records each card and the exact amount added
 * in _appliedEffects. UndoCardStateModifiers subtracts those amounts, and
 * ResetCardStateModifierTrackingData forgets them without touching the card.
 */
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public sealed class RelicEffectModifyCardAttack : RelicEffectBase, ICardModifierRelicEffect, ICardModifierUndoableRelicEffect
{
   private string _characterName = string.Empty;
   private SubtypeData _characterSubtype = SubtypeData.None;
   /// <summary>
   /// Flat bonus; when nonzero it takes precedence over both multipliers in GetModifiedAttack.
   /// </summary>
   private int _attackModifier;
   /// <summary>
   /// Integer factor on the base attack, used only when the flat bonus is zero and
   /// _attackMultiplier is not above 1.
   /// </summary>
   private int _unmodifiedAttackMultiplier;
   private float _attackMultiplier;
   private CardType _cardType;
   private bool _multiplyByUpgradeCount;
   private bool _multiplyByRelicCount;
   private bool _excludeChampions;
   private bool _excludeStartRelics;
   /// <summary>
   /// Pairs of card and the exact bonus added to it, so undo subtracts what was added even if
   /// attack, upgrades or relic counts change later. A card appears more than once if the effect is
   /// applied to it repeatedly.
   /// </summary>
   private List<(CardState, int)> _appliedEffects = new List<(CardState, int)>();
   private CardUpgradeMaskData _cardFilter;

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
            new PropDescription("Attack Modifier", "How much to add to the card's attack. Can only use without the attack multiplier.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamFloat),
            new PropDescription("Attack Multiplier", "How much to multiply the card's attack. Can only use without the attack modifier.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2),
            new PropDescription("Unmodified Attack Multiplier", "How much to multiply the card's base attack. Can only use without the attack modifier.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType),
            new PropDescription("Card Type", "If asset name and subtype aren't specified, the card must be this type.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool),
            new PropDescription("Multiply by Upgrade Count", "Multiplies the amount by the number of permanent upgrades on the card.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool2),
            new PropDescription("Multiply by Relic Count", "Multiplies the amount by the number of collected relics.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool3),
            new PropDescription("Exclude Champions", "If turned on, champions do not get bonus attack.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool4),
            new PropDescription("Exclude Starter Relics", "If turned on, starter relics will not be counted.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter),
            new PropDescription("Card Filter", "Optional filter applied before all other checks on target cards")
         }
      };
   }
   /// <summary>
   /// Copies every parameter out of the effect data; the calculation and matching methods read only
   /// these copied fields.
   /// </summary>
   public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, srcRelicData, relicEffectData);
      
      _characterName = relicEffectData.GetParamString();
      _characterSubtype = relicEffectData.GetParamCharacterSubtype();
      _attackModifier = relicEffectData.GetParamInt();
      _attackMultiplier = relicEffectData.GetParamFloat();
      _unmodifiedAttackMultiplier = relicEffectData.GetParamInt2();
      _cardType = relicEffectData.GetParamCardType();
      _multiplyByUpgradeCount = relicEffectData.GetParamBool();
      _multiplyByRelicCount = relicEffectData.GetParamBool2();
      _excludeChampions = relicEffectData.GetParamBool3();
      _excludeStartRelics = relicEffectData.GetParamBool4();
      _cardFilter = relicEffectData.GetParamCardFilter();
   }

   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      if (cardState == null)
      {
         Log.Error(LogGroups.Gameplay, "[RelicEffectModifyCardAttack] Expected valid 'cardState' param");
         return false;
      }

      // The bonus is computed before any matching, so a zero result (for example zero upgrades
      // with upgrade scaling on) exits without checking the filter or the card.
      GetScalingValues(cardState, saveManager, out int upgradesCount, out int collectedRelicsCount);
      // Cards pass their total attack as the current value and their spawned character's data
      // attack as the base value, which is 0 for cards that spawn no character.
      int modifiedAttack =GetModifiedAttack(cardState.GetTotalAttackDamage(), cardState.GetSpawnCharacterData()?.GetAttackDamage() ?? 0, upgradesCount, collectedRelicsCount);
      if (modifiedAttack == 0) return false;
      
      // A null filter lets every card through to the matching below.
      if (_cardFilter != null)
      {
         if (!_cardFilter.FilterCard(cardState, relicManager))
            return false;
      }

      // Matching precedence is asset name if set, else subtype if set, else card type; only one
      // branch is tested.
      bool applied = false;
      if (!string.IsNullOrEmpty(_characterName))
      {
         applied = _characterName == cardState.GetAssetName();
      }
      else if (_characterSubtype.IsNone == false)
      {
         // Any spawn-monster effect that passes the subtype check marks the card; several matches
         // still apply the bonus only once.
         foreach (var effectState in cardState.GetEffectStates())
         {
            if (effectState.GetCardEffect() is CardEffectSpawnMonster spawnEffect)
            {
               if (CardManager.DoesCardEffectPassSubtypeCheck(effectState, _characterSubtype, relicManager))
               {
                  applied = true;
               }
            }
         }
      }
      else if (_cardType == cardState.GetCardType())
      {
         applied = true;
      }

      // The champion exclusion runs after matching and overrides it.
      if (cardState.IsChampionCard() && _excludeChampions)
      {
         applied = false;
      }

      if (applied)
      {
         // The amount is recorded so undo can find this card; the texts and hand view are
         // refreshed after the damage and tooltip change.
         _appliedEffects.Add((cardState, modifiedAttack));
         cardState.GetTemporaryCardStateModifiers().IncrementAdditionalDamage(modifiedAttack);
         cardState.GetTemporaryCardStateModifiers().AddAdditionalStatTooltip(_srcRelicEffectData.GetTooltipTitle(), _srcRelicEffectData.GetTooltipBody());
         cardState.UpdateDamageText();
         cardState.UpdateCardBodyText();
         cardManager?.RefreshCardInHand(cardState, true);
      }

      return applied;
   }

   public bool UndoCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      bool found = false;
      // Walks backward so RemoveAt does not shift entries not yet visited; every entry for this
      // card is undone, not just the latest.
      for (int i = _appliedEffects.Count - 1; i >= 0; i--)
      {
         var cardStateModifier = _appliedEffects[i];
         if (cardStateModifier.Item1 == cardState)
         {
            cardState.GetTemporaryCardStateModifiers().IncrementAdditionalDamage(-cardStateModifier.Item2);
            cardState.GetTemporaryCardStateModifiers().RemoveAdditionalStatTooltip(_srcRelicEffectData.GetTooltipTitle(), _srcRelicEffectData.GetTooltipBody());
            cardState.UpdateDamageText();
            cardState.UpdateCardBodyText();
            cardManager?.RefreshCardInHand(cardState, true);
            _appliedEffects.RemoveAt(i);
            found = true;
         }
      }
         
      return found;
   }

   /// <summary>
   /// Drops the tracking entries for the card without reverting its damage or tooltip, so a later
   /// undo finds nothing to subtract for it.
   /// </summary>
   public void ResetCardStateModifierTrackingData(CardState cardState)
   {
      for (int i = _appliedEffects.Count - 1; i >= 0; i--)
      {
         if (_appliedEffects[i].Item1 == cardState)
            _appliedEffects.RemoveAt(i);
      }
   }

   /// <summary>
   /// The tooltip is added per card inside ApplyCardStateModifiers, so this reports none.
   /// </summary>
   public bool GetTooltip(out string title, out string body)
   {
      title = string.Empty;
      body = string.Empty;
      return false;
   }

   public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
   {
      // fromCard may be null, since GetScalingValues then leaves the upgrade count at 0; the save
      // manager, however, is dereferenced there.
      var saveManager = coreGameManagers.GetSaveManager();
      
      // Get numbers
      GetScalingValues(fromCard, saveManager, out int upgradesCount, out int collectedRelicsCount);
      
      int currentAttackDamage = character.GetAttackDamage();
      int unmodifiedAttackDamage = character.GetUnmodifiedAttackDamage(true);
      // Horde characters take both current and base attack from their source character data, so
      // the bonus ignores buffs already on the character.
      if (character.HasStatusEffect("horde"))
      {
         currentAttackDamage = character.GetSourceCharacterData().GetAttackDamage();
         unmodifiedAttackDamage = currentAttackDamage;
      }

      int modifiedAttack = GetModifiedAttack(currentAttackDamage, unmodifiedAttackDamage, upgradesCount, collectedRelicsCount);
        
      // Only cardless, non-clone characters that pass the subtype check are changed; any other
      // character ends the coroutine without a yield.
      if (character.HasStatusEffect("cardless") && character.GetIsClone() == false && character.GetCharacterManager().DoesCharacterPassSubtypeCheck(character, _characterSubtype))
      {
         if (character.IsChampion() && _excludeChampions) yield break;
         // A negative result, such as from a negative flat modifier, is applied as a debuff of its
         // absolute size: -3 becomes DebuffDamage(3).
         if (modifiedAttack < 0)
         {
            character.DebuffDamage(math.abs(modifiedAttack), _srcRelicState, fromStatusEffect: false);
         }
         else
         {
            character.BuffDamage(modifiedAttack, _srcRelicState, fromStatusEffect: false);
         }

         // Two specific relic IDs apply the buff without sending a trigger notification.
         if (_srcRelicData.GetID() != "24c4ad26-f2b3-4a95-bddc-caab94bd4767" && _srcRelicData.GetID() != "75abded0-b922-4413-84ca-f0095642c600")
         {
            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), character);
         }

         yield return TimingYieldIfNonCovenant(TimingContext.PostFire, saveManager);
      }
   }

   /// <summary>
   /// Precedence is flat modifier, then current-attack multiplier, then base-attack multiplier. A
   /// multiplier of 1 or below with no modifier gives 0.
   /// </summary>
   private int GetModifiedAttack(int currentAttackDamage, int unmodifiedAttackDamage, int? upgradesCount, int? collectedRelicsCount)
   {
      int modifiedAttack = 0;
      if (_attackModifier != 0)
      {
         modifiedAttack = _attackModifier;
      }
      else if (_attackMultiplier > 1.0)
      {
         // Example: multiplier 1.5 on attack 10 gives FloorToInt(0.5 * 10) = 5 extra.
         modifiedAttack = Mathf.FloorToInt((_attackMultiplier-1) * currentAttackDamage);
      }
      else if (_unmodifiedAttackMultiplier > 1)
      {
         // Example: factor 3 on base attack 4 gives (3 - 1) * 4 = 8 extra.
         modifiedAttack = Mathf.FloorToInt((_unmodifiedAttackMultiplier-1) * unmodifiedAttackDamage);
      }

      // The counts multiply the result, so a count of zero cancels the bonus. Modifier 2 with 3
      // upgrades and 4 counted relics gives 24.
      if (_multiplyByUpgradeCount && upgradesCount != null)
      {
         modifiedAttack *= upgradesCount.Value;
      }
      
      if (_multiplyByRelicCount && collectedRelicsCount != null)
      {
         modifiedAttack *= collectedRelicsCount.Value;
      }

      return modifiedAttack;
   }
      
   /// <summary>
   /// Counts the card's icon-showing upgrades (0 for a null card) and the collected relics that
   /// qualify for relic scaling.
   /// </summary>
   private void GetScalingValues(CardState cardState, SaveManager saveManager, out int upgradesCount, out int collectedRelicsCount)
   {
      upgradesCount = 0;
      if (cardState != null)
      {
         foreach (CardUpgradeState upgradeState in cardState.GetCardStateModifiers().GetCardUpgrades())
         {
            if (upgradeState.ShouldShowIcon())
               upgradesCount++;
         }
      }
      
      collectedRelicsCount = 0;
      foreach (RelicState relicState in saveManager.GetCollectedRelics())
      {
         // Boss-given and soul-savior scaling relics never count.
         if (relicState.IsBossGivenRelic() || relicState.IsSoulSaviorScalingRelic())
            continue;
         
         // A relic is a starter if either the main or the sub class lists it; a missing class
         // counts as not listing it.
         bool isStartRelic = (saveManager.GetMainClass()?.IsStarterRelic(relicState.GetRelicDataID()) ?? false) || (saveManager.GetSubClass()?.IsStarterRelic(relicState.GetRelicDataID()) ?? false);
         if (_excludeStartRelics && isStartRelic)
            continue;
            
         collectedRelicsCount++;
      }
   }
}
