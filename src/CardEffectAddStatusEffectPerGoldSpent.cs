/*
 * Adds a status to every target, scaled by how much gold the played card takes. GetSpentGold finds
 * the first CardEffectRewardGold effect on the played card and turns its modified amount into gold
 * taken, capped by the gold currently saved. ApplyEffect takes the configured count, optionally
 * splits it across targets (rounding up), and multiplies it by that spent amount. TestEffect
 * requires a resolvable status and at least one target that passes IsTargetValid.
 */
using System.Collections;
using UnityEngine;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerGoldSpent : CardEffectAddStatusEffect
{
    /// <summary>
    /// DistributeIdentically is 0 and DistributeEvenly is 1, matched against AdditionalParamInt.
    /// </summary>
    public enum DistributionMethod { DistributeIdentically, DistributeEvenly }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions result = new PropDescriptions();

        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)]
            = new PropDescription("Status Effect To Add");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype)]
            = new PropDescription("Target Subtype");
        result[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt)]
            = new PropDescription("Distribution Method", "Distribute Identically - Each target gets the same number of stacks\n\nDistribute Evenly - stacks are divided up across all targets", typeof(DistributionMethod));

        return result;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        StatusEffectStackData statusEffectStackData = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(),
            cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget,
            coreGameManagers, true);

        if (statusEffectStackData == null)
        {
            return false;
        }

        // An empty target list fails, even when a status resolved.
        if (cardEffectParams.targets.Count <= 0)
        {
            return false;
        }

        foreach(CharacterState target in cardEffectParams.targets)
        {
            if (IsTargetValid(cardEffectState, target, true))
            {
                return true;
            }
        }

        return false;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        StatusEffectStackData statusEffectStackData = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(),
            cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget,
            coreGameManagers, false);

        if (statusEffectStackData == null)
        {
            yield break;
        }

        int baseStacks = statusEffectStackData.count;
        // Only DistributeEvenly divides the count; every other value keeps it whole for each
        // target.
        if (cardEffectState.GetAdditionalParamInt() == (int)DistributionMethod.DistributeEvenly)
        {
            if (cardEffectParams.targets.Count > 0)
            {
                // Example: 5 stacks over 2 targets gives ceil(2.5) = 3 each.
                baseStacks = Mathf.CeilToInt(baseStacks / (float)cardEffectParams.targets.Count);
            }
        }

        int amountSpent = GetSpentGold(cardEffectState, cardEffectParams, coreGameManagers);
        
        // Example: 2 base stacks with 15 gold spent gives 30 stacks per target; no gold effect on
        // the card gives 0.
        int totalStacks = baseStacks * amountSpent;

        foreach (CharacterState target in cardEffectParams.targets)
        {
            target.AddStatusEffect(statusEffectStackData.statusId, totalStacks,
                cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
        }
    }

    /// <summary>
    /// Returns 0 when there is no played card or the card has no CardEffectRewardGold effect.
    /// </summary>
    private int GetSpentGold(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        CardState playedCard = cardEffectParams.playedCard;

        if (playedCard == null)
        {
            return 0;
        }

        // Only the first gold reward effect found is used; any later ones on the same card are not
        // counted.
        foreach(CardEffectState playedCardState in playedCard.GetEffectStates())
        {
            if (playedCardState.GetCardEffect() is CardEffectRewardGold rewardGold)
            {
                int savedGold = coreGameManagers.GetSaveManager().GetGold();
                // A reward that takes gold carries a negative amount, and negating it gives the
                // cost: a modified amount of -20 gives 20.
                int goldTaken = -rewardGold.GetModifiedGoldAmount(playedCardState, coreGameManagers.GetCardStatistics());
                
                // The result is capped at the saved gold: a cost of 20 with 15 gold saved counts
                // as 15.
                return Mathf.Min(savedGold, goldTaken);
            }
        }

        return 0;
    }


}
