/// <summary>
/// Adds heal to Spell cards only, scaled by the card's magic power multiplier from traits.
/// </summary>
public sealed class RelicEffectModifyCardHealingPower : RelicEffectBase, ICardModifierRelicEffect
{
   /// <summary>
   /// Heal added per point of the card's trait magic power multiplier.
   /// </summary>
   private int powerModifier;

   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
            new PropDescription("Healing Modifier")
         }
      };
   }

   public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, srcRelicData, relicEffectData);
      powerModifier = relicEffectData.GetParamInt();
   }

   /// <summary>
   /// Adds to the temporary heal without tracking, and returns true for every Spell card even when
   /// the added amount is 0.
   /// </summary>
   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      if (cardState.GetCardType() != CardType.Spell)
         return false;
      
      // Example: modifier 2 with a trait multiplier of 3 adds 6 heal.
      int additionalHeal = powerModifier * cardState.GetMagicPowerMultiplierFromTraits();
      cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHeal(additionalHeal);
      cardState.UpdateDamageText();
      cardState.UpdateCardBodyText();
      cardManager?.RefreshCardInHand(cardState, true);
      return true;
   }

   /// <summary>
   /// Always supplies the localized tooltip and reports it as present.
   /// </summary>
   public bool GetTooltip(out string title, out string body)
   {
      title = "ModifyCard_HealingPower_TooltipTitle".Localize();
      body = "ModifyCard_HealingPower_TooltipBody".Localize();
      return true;
   }
}
