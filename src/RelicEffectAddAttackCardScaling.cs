/*
 * Relic effect that raises a card's additional damage by the number of cards of a configured type
 * in the save, multiplied by a per-card increase. It then tags the card with this effect's tooltip
 * and refreshes the card's text and its view in hand.
 */
using UnityEngine;

public sealed class RelicEffectAddAttackCardScaling : RelicEffectBase, ICardModifierRelicEffect
    , IRelicEffect
{
    private int statIncrease;
    private CardType cardType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
             { RelicEffectFieldNames.ParamCardType.GetFieldName(), new PropDescription("Card Type")},
             { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Stat Increase")}
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);

        cardType = relicEffectData.GetParamCardType();
        statIncrease = relicEffectData.GetParamInt();
    }
    
    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        int cardPileSize = saveManager.GetCardCount(cardType);
        // Example: 4 cards of the configured type and a stat increase of 2 give +8 additional
        // damage; zero matching cards give no bonus.
        int cardModifier = cardPileSize * statIncrease; //get TU incrememnt

        cardState.GetTemporaryCardStateModifiers().IncrementAdditionalDamage(cardModifier);  //add TU increment
        
        //adding description to how this increment was generated
        cardState.GetTemporaryCardStateModifiers().AddAdditionalStatTooltip(_srcRelicEffectData.GetTooltipTitle(), _srcRelicEffectData.GetTooltipBody()); 
        
        cardState.UpdateDamageText();
        cardState.UpdateCardBodyText();
        // Null-conditional, so the bonus still applies without a card manager, only without the
        // hand refresh.
        cardManager?.RefreshCardInHand(cardState, true); //make sure this change is updated in hand

        // Always reports the modifier as applied.
        return true;
    }

    public bool GetTooltip(out string title, out string body)
    {
        title = string.Empty;
        body = string.Empty;

        // Gives no tooltip of its own; the tooltip is attached to the card instead.
        return false;
    }
}
