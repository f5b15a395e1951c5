/*
 * Repeats the base unit upgrade once per stack of the configured status effects on each target.
 * The stack count sums every listed status id, and each repeat reruns the full base effect.
 */
using System.Collections;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddCardUpgradeToUnitsPerStatusEffect: CardEffectAddCardUpgradeToUnits
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects), new PropDescription("Status Effects", "Status effects that scale the number of upgrades applied.") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", onlyShowIfNotNull: false) },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeEditorTooltip, typeof(UnitUpgradeLifetime)) }
        };
    }

    /// <summary>
    /// Only targets are required; a target with no matching stacks simply gets no upgrade runs.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool hasTargetsToBuff = cardEffectParams.targets.Count > 0;
        return hasTargetsToBuff;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // These are the status effects whose stacks are summed; only each entry's status id is
        // used, not its count.
        StatusEffectStackData[] statusEffectFilter = cardEffectState.GetParamStatusEffectStackData();

        CardUpgradeState oneUpgradeState = new CardUpgradeState();
        oneUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData(), false, cardEffectParams.isFromHiddenTrigger);

        foreach (CharacterState characterState in cardEffectParams.targets)
        {
            int stackCount = 0;
            // For example, 2 stacks of one listed status and 3 of another give 5 base runs; a
            // duplicate id in the list is counted twice.
            foreach (StatusEffectStackData data in statusEffectFilter)
            {
                int count = characterState.GetStatusEffectStacks(data.statusId);
                stackCount += count;
            }
            for (int i = 0; i < stackCount; i++)
            {
                // Each run goes through the base collection step, so it upgrades every target, not
                // only the one whose stacks were counted.
                yield return base.ApplyEffect(cardEffectState, cardEffectParams, coreGameManagers, sysManagers);
            }
        }
    }
}
