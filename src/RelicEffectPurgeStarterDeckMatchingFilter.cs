/*
 * Removes from the deck every card that matches the primary filter or the optional secondary
 * filter. Both filters are read at Initialize. A missing primary filter is reported through an
 * assert and disables the purge entirely, even when a secondary filter is set.
 */
using UnityEngine;
using LansaLix.Logging;

public sealed class RelicEffectPurgeStarterDeckMatchingFilter : RelicEffectBase, IRelicEffect, IPurgeDeckRelicEffect
{
    private CardUpgradeMaskData _cardFilter;
    private CardUpgradeMaskData _cardFilterSecondary;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter), new PropDescription("Cards To Purge", "") },
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilterSecondary), new PropDescription("Cards To Purge 2", "If a card matches either filter, it will be purged") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        _cardFilter = relicEffectData.GetParamCardFilter();
        _cardFilterSecondary = relicEffectData.GetParamCardFilterSecondary();
    }

    public void PurgeStarterDeck(RelicEffectParams relicEffectParams)
    {
        // The null check below guards the purge whatever the assert does.
        Log.Assert(_cardFilter != null, LogGroups.Gameplay, $"Must set Cards To Filter on {nameof(RelicEffectPurgeStarterDeckMatchingFilter)}");

        if (_cardFilter != null)
        {           
            RelicManager relicManager = relicEffectParams.relicManager;
            // A null secondary filter counts as no match through the ?? false. Example: a card
            // that fails the primary filter but passes the secondary one is still removed.
            relicEffectParams.saveManager.GetDeckState().RemoveAll((CardState cardState) => _cardFilter.FilterCard(cardState, relicManager) || (_cardFilterSecondary?.FilterCard(cardState, relicManager) ?? false));
        }
    }
}
