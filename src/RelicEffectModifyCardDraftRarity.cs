/*
 * Scales draft rarity weights in place. When the requested ticket type is among the configured
 * flags, each configured multiplier multiplies every list entry of its rarity.
 */
using System.Collections.Generic;

public sealed class RelicEffectModifyCardDraftRarity : RelicEffectBase, IModifyDraftRarityRelicEffect
{
   public override PropDescriptions CreateEditorInspectorDescriptions()
   {
      return new PropDescriptions
      {
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamRarityTicketType),
            new PropDescription("Rarity Lists", "The rarity lists to apply these multipliers to.")
         },
         {
            RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamRarityMultipliers),
            new PropDescription("Rarity Multipliers", "How much to multiply the BalanceData value of this rarity type.")
         }
      };
   }

   public void ApplyDraftRarityModifiers(RarityTicketType rarityTicketType, List<RarityTicketFloat> raritiesToModify)
   {
      // HasFlag lets one combined flags parameter cover several ticket types.
      if (SourceRelicEffectData.GetParamRarityTicketType().HasFlag(rarityTicketType))
      {
         foreach (RarityTicketMultiplier rarityTicketMultiplier in SourceRelicEffectData.GetParamRarityMultipliers())
         {
            for (int i = 0; i < raritiesToModify.Count; i++)
            {
               RarityTicketFloat ticketFloat = raritiesToModify[i];
               // Multipliers for the same rarity compound: 2 then 1.5 on a weight of 10 gives 30.
               if (ticketFloat.rarityType == rarityTicketMultiplier.rarityType)
               {
                  ticketFloat.ticketValue *= rarityTicketMultiplier.ticketValueMultiplier;
                  // The scaled copy is written back at the same index so the list holds the new
                  // value.
                  raritiesToModify[i] = ticketFloat;
               }
            }
         }
      }
   }
}
