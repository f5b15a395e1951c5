/// <summary>
/// Base for traits whose modifier depends on how many visible cards are in one pile, chosen by
/// ParamInt2 as a CardPile. When ParamBool is set, GetPileCountModifier returns the count divided
/// by the ParamInt3 threshold, ignoring ParamInt, or 0 when the threshold is zero or less; 7 cards
/// with threshold 3 return 2. When ParamBool is not set, it returns ParamInt once the count reaches
/// the threshold and 0 below it. Tooltips use a fixed id and describe the chosen pile through
/// CardPileHelper.
/// </summary>
public abstract class CardTraitScalingModifierPerPile : CardTraitState, ICardTraitModifierPerPile
{
    private const string PerPileTooltipId = "CardTraitScalingModifierPerPile";

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Modifier Amount") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt2), new PropDescription("Target Card Pile", "Pile to Count cards from", typeof(CardPile)) },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt3), new PropDescription("Pile Count Threshold", "There must be at least this many cards in the target pile in order to add the modifier") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Apply Modifier Per Threshold", "Scale bonus each succesive time it hits the Pile Count Threshold") },
        };
    }

    public override string GetCardTooltipId()
    {
        return PerPileTooltipId;
    }

    public override string GetCardTooltipTitle()
    {
        return CardPileHelper.GetLocalizedTooltipTitle();
    }

    public override string GetCardTooltipText()
    {
        return CardPileHelper.GetLocalizedTooltipText((CardPile)GetParamInt2(), true);
    }

    public int GetPileCountModifier(CardManager cardManager, SaveManager saveManager)
    {
        int cardCount = CardPileHelper.GetVisibleCardCount((CardPile)GetParamInt2(), cardManager, saveManager);
        if (GetParamBool())
        {
            int threshold = GetParamInt3();
            if (threshold > 0)
            {
                return cardCount / threshold;
            }
        }
        else
        {
            if (cardCount >= GetParamInt3())
            {
                return GetParamInt();
            }
        }

        return 0;
    }
}
