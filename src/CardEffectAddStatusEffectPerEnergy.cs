/*
 * Adds a status to every target, scaled by the energy the parent card was played for, as reported
 * by CardStatistics. The statValueData field is created with PlayedCost tracking, and Setup fills
 * it with the parent card, the param card and the target subtype. ApplyEffect then sets the
 * preview flag and reads the stat. The configured stack count can be split across targets first
 * (rounding up) and is then multiplied by that energy. TestEffect requires a resolvable status and
 * at least one target that passes IsTargetValid.
 */
using System.Collections;
using UnityEngine;


[SearchWindowPath("Status Effects")]
public sealed class CardEffectAddStatusEffectPerEnergy : CardEffectAddStatusEffect
{
    /// <summary>
    /// By C# default numbering, DistributeIdentically is 0 and DistributeEvenly is 1. These are the
    /// values compared against AdditionalParamInt.
    /// </summary>
    public enum DistributionMethod { DistributeIdentically, DistributeEvenly }

    /// <summary>
    /// Shared by Setup and ApplyEffect; Setup fills in the card-specific fields before the stat is
    /// read.
    /// </summary>
    private CardStatistics.StatValueData statValueData = new CardStatistics.StatValueData()
    {
        trackedValue = CardStatistics.TrackedValueType.PlayedCost,
    };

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

    /// <summary>
    /// ApplyEffect depends on this having run, because statValueData only holds this card's data
    /// after these assignments.
    /// </summary>
    public override void Setup(CardEffectState cardEffectState)
    {
        statValueData.cardState = cardEffectState.GetParentCardState();
        statValueData.paramCardData = cardEffectState.GetParamCardData();
        statValueData.trackedValue = CardStatistics.TrackedValueType.PlayedCost;
        statValueData.paramSubtype = cardEffectState.GetTargetCharacterSubtype();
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

        foreach (CharacterState target in cardEffectParams.targets)
        {
            // One valid target is enough for the test to pass.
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
        // Any value other than DistributeEvenly, including 0, keeps the full configured count for
        // each target.
        if (cardEffectState.GetAdditionalParamInt() == (int)DistributionMethod.DistributeEvenly)
        {
            if (cardEffectParams.targets.Count > 0)
            {
                // Rounding is up: 5 stacks over 2 targets gives ceil(2.5) = 3 each, so together
                // the targets can get more than the configured total (6 against 5).
                baseStacks = Mathf.CeilToInt(baseStacks / (float)cardEffectParams.targets.Count);
            }
        }

        // The preview flag comes from the save manager on each apply, so the stat read matches the
        // current mode.
        statValueData.forPreviewText = coreGameManagers.GetSaveManager().PreviewMode;
        int energy = coreGameManagers.GetCardStatistics().GetStatValue(statValueData);

        // Example: 3 base stacks on a card played for 2 energy gives 6 stacks per target; a card
        // played for 0 energy gives 0.
        int totalStacks = baseStacks * energy;

        // Every target gets totalStacks; IsTargetValid is not checked again here.
        foreach (CharacterState target in cardEffectParams.targets)
        {
            target.AddStatusEffect(statusEffectStackData.statusId, totalStacks,
                cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger);
        }
    }
}
