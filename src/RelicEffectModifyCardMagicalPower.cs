/// <summary>
/// Raises magic power. Other systems can read the raw modifier through
/// GetAdditionalMagicPowerModifier. Cards that can scale with magic power get the modifier, scaled
/// by their trait multiplier and the relic manager's multiplier, added to both temporary heal and
/// damage.
/// </summary>
public sealed class RelicEffectModifyCardMagicalPower : RelicEffectBase, ICardModifierRelicEffect, IAddMagicPowerRelicEffect
{
   private int powerModifier;

   public override bool CanApplyInPreviewMode => true;
   
   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
            new PropDescription("Power Modifier")
         }
      };
   }

   public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
   {
      base.Initialize(relicState, srcRelicData, relicEffectData);
      powerModifier = relicEffectData.GetParamInt();
   }

   /// <summary>
   /// Returns the unscaled parameter; the trait and relic multipliers are applied only on cards.
   /// </summary>
   public int GetAdditionalMagicPowerModifier()
   {
      return powerModifier;
   }
   
   public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
   {
      if (cardState.CanScaleWithMagicPower() == false)
         return false;
      
      // Example: modifier 1 with trait multiplier 2 and relic multiplier 2 adds 4 to both heal and
      // damage.
      int additionalMagicalPower = powerModifier * cardState.GetMagicPowerMultiplierFromTraits() * relicManager.GetRelicMagicPowerMultiplier();
      cardState.GetTemporaryCardStateModifiers().IncrementAdditionalHeal(additionalMagicalPower);
      cardState.GetTemporaryCardStateModifiers().IncrementAdditionalDamage(additionalMagicalPower);
      cardState.UpdateDamageText();
      cardState.UpdateCardBodyText();
      cardManager?.RefreshCardInHand(cardState, true);
      // True for every card that can scale, even when the amount is 0.
      return true;
   }

   public bool GetTooltip(out string title, out string body)
   {
      title = "ModifyCard_MagicalPower_TooltipTitle".Localize();
      body = "ModifyCard_MagicalPower_TooltipBody".Localize();
      return true;
   }
}
