/*
 * Adds a temporary cost change to every card in hand whose type matches the effect's target card
 * type. One CardUpgradeState is built with both the normal and the X cost reduction set to the
 * negated integer parameter. That same instance is then added to the temporary modifiers of each
 * matching card. The effect is not applied in preview mode.
 */
using System.Collections;

[SearchWindowPath("Cards")]
public sealed class CardEffectModifyCardCost : CardEffectBase
{
    public override bool CanApplyInPreviewMode => false;
    
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Increase Cost Amount", "If negative, decreases cost")
            }
        };
    }
    
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var temporaryCardStateUpgrade = new CardUpgradeState();
        temporaryCardStateUpgrade.Setup();
        // Negated because the upgrade stores a reduction: a parameter of 2 gives a reduction of
        // -2, which raises the cost by 2.
        var changeCostValue = -cardEffectState.GetParamInt();
        temporaryCardStateUpgrade.SetCostReduction(changeCostValue);
        temporaryCardStateUpgrade.SetXCostReduction(changeCostValue);
        
        var cards = coreGameManagers.GetCardManager().GetHand();
        foreach (var cardState in cards)
        {
            if (cardState.GetCardType() == cardEffectState.GetTargetCardType())
            {
                cardState.GetTemporaryCardStateModifiers().AddUpgrade(temporaryCardStateUpgrade);
            }
        }
        
        yield break;
    }
}
