/// <summary>
/// Scales a card upgrade by how many cards the upgrading source card's discard-hand effect
/// consumed. OnCardBeingUpgraded takes a factor of ParamInt times the consumed count of the
/// source's last CardEffectDiscardHand effect, or zero when the source is null or has no such
/// effect. It multiplies the upgrade's attack damage, HP, heal and size by that factor, so a factor
/// of zero zeroes them. For each status effect upgrade it adds count times (factor minus one)
/// stacks. With factor 3, a 2-stack upgrade gains 4 more stacks, giving 6 if the added stacks
/// accumulate. It always returns true.
/// </summary>
public sealed class CardTraitScalingByConsumedTempCardUpgradeToCard : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Amount Per Stat") },
        };
    }

    public override bool OnCardBeingUpgraded(CardState cardState, CardState upgradingCardSource, CardUpgradeState cardUpgradeState, ICoreGameManagers coreGameManagers)
    {
        int nconsumed = GetScaleAmount(upgradingCardSource);
        cardUpgradeState.SetAttackDamage(cardUpgradeState.GetAttackDamage() * nconsumed);
        cardUpgradeState.SetAdditionalHP(cardUpgradeState.GetAdditionalHP() * nconsumed);
        cardUpgradeState.SetAdditionalHeal(cardUpgradeState.GetAdditionalHeal() * nconsumed);
        cardUpgradeState.SetAdditionalSize(cardUpgradeState.GetAdditionalSize() * nconsumed);
        foreach (StatusEffectStackData statusEffectUpgrade in cardUpgradeState.GetStatusEffectUpgrades())
        {
            cardUpgradeState.AddStatusEffectUpgradeStacks(statusEffectUpgrade.statusId, statusEffectUpgrade.count * (nconsumed - 1));
        }
        return true;
    }
    private int GetScaleAmount(CardState upgradingCardSource)
    {
        int amount = 0;
        int paraminttoo = GetParamInt();
        if (upgradingCardSource != null)
        {
            foreach (CardEffectState cardEffectState in upgradingCardSource.GetEffectStates())
            {
                if (cardEffectState.GetCardEffect() is CardEffectDiscardHand discardEffect)
                {
                    amount = discardEffect.GetNumCardsConsumed();
                }
            }
        }
        return paraminttoo * amount;
    }
}
