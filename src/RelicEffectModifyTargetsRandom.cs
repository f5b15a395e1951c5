/*
 * When a card enters the hand, rewrites each of its effects that target Random or RandomTwo so
 * they target a slot instead. Spawner cards are skipped, and so is any card that fails the
 * optional filter. OnCardAdded returns whether anything changed, and marks the card as made
 * targetless by the mutator only when something did.
 */
using LansaLix.Logging;
using System.Collections.Generic;

public sealed class RelicEffectModifyTargetsRandom : RelicEffectBase, IOnCardAddedToHandRelicEffect
{
    /// <summary>
    /// Both random modes map to Slot; any target mode missing from this table is left as it is.
    /// </summary>
    private static readonly Dictionary<TargetMode, TargetMode> targetModeRemapping = new Dictionary<TargetMode, TargetMode>()
    {
        { TargetMode.Random,    TargetMode.Slot},
        { TargetMode.RandomTwo, TargetMode.Slot },
    };

    private CardUpgradeMaskData cardFilter;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions =
            new PropDescriptions {
                [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCardFilter)] = new PropDescription ("Card Filter"),
            };
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        cardFilter = relicEffectData.GetParamCardFilter();
    }

    public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool hasChanged = false;
        CardState cardState = relicEffectParams.cardState;

        // Spawner cards are never remapped, and a null filter lets every other card through.
        if ((cardState.IsSpawnerCard()) || (cardFilter != null && !cardFilter.FilterCard(relicEffectParams.cardState, relicEffectParams.relicManager)))
        {
            return false;
        }

        foreach (var effectState in cardState.GetEffectStates())
        {            
            if (targetModeRemapping.TryGetValue(effectState.GetTargetMode(), out TargetMode replacementTargetMode))
            {
                effectState.SetTargetMode(replacementTargetMode);
                hasChanged = true;
            }
        }

        // The card flag is set once, after all effects are checked, and only if at least one remap
        // happened.
        if (hasChanged)
        {
            cardState.SetTargetlessFromMutator();
        }

        return hasChanged;
    }    
}
