/*
 * Adds the rolled count to the card manager's draw modifier for the next turn. When an upgrade is
 * configured, it also registers a callback that upgrades cards as they are drawn. The
 * upgradeApplyCount field links the effect to the callback: ApplyEffect adds to it, and the
 * callback uses it up.
 */
using System;
using System.Collections;
using LansaLix.Loading;
using LansaLix;

[SearchWindowPath("Cards")]
public sealed class CardEffectDrawAdditionalNextTurn : CardEffectBase, ICardEffectDrawsCards
{
    /// <summary>
    /// Upgrade budget shared with the callbacks. It persists on the instance between applications.
    /// </summary>
    private int upgradeApplyCount = 0;

    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions props = new PropDescriptions();
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Num Cards");

        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange)] = new PropDescription("Use Range For Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt)] = new PropDescription("Min Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Num Cards");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier)] = new PropDescription("Range Multiplier");
        props[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData)] = new PropDescription("Optional Card Upgrade","Applied to additional cards drawn for the next hand");
        return props;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        if (cardEffectState.GetParamCardUpgradeData() != null)
        {
            // The += makes repeated applications stack their budgets. The callback captures this
            // effect's state and params, and it rereads the upgrade data when it runs.
            upgradeApplyCount += cardManager.AdjustDrawCountModifier(cardEffectState.GetIntInRange(), 
                cardEffectState.GetParentCardState(), delegate(CardState cardDrawn)
            {
                if (cardDrawn != null)
                {
                    // Upgrades only while the budget is positive. If the modifier returned 2, the
                    // first two non-null cards drawn are upgraded, and later ones are not.
                    if(upgradeApplyCount > 0)
                    {
                        upgradeApplyCount--;
                        CardUpgradeState cardUpgradeState;
                        CardUpgradeHelper.TryApplyUpgradeToCard(cardDrawn, null, cardEffectState.GetParamCardUpgradeData(), true, cardEffectParams.isFromHiddenTrigger, coreGameManagers, out cardUpgradeState);
                    }
                }
                else
                {
                    // A null draw clears the remaining budget, so no further cards are upgraded.
                    upgradeApplyCount = 0;
                }
            });            
        }
        else
        {
            cardManager.AdjustDrawCountModifier(cardEffectState.GetIntInRange(), 
                cardEffectState.GetParentCardState());
        }

        yield break;
    }
}
