/*
 * Converts one card trait into another on cards that pass a primary or a secondary upgrade filter,
 * acting as a card-state modifier. Initialize resolves both trait names to types through a type
 * cache. ApplyCardStateModifiers then runs the conversion and reports whether the card held the
 * source trait. No tooltip is offered.
 */
using System;
using UnityEngine;

public sealed class RelicEffectModifyTrait : RelicEffectBase, ICardModifierRelicEffect, IRelicEffect 
{
    private CardUpgradeMaskData _cardFilter;
    private CardUpgradeMaskData _cardFilterSecondary;
    private Type _sourceTraitType;
    private Type _targetTraitType;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilter)] = new PropDescription("Card Filter", "", null, false),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardFilterSecondary)] = new PropDescription("Card Filter 2", "", null, false),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.SourceCardTraitParam)] = new PropDescription("Source Card Trait", "", null, false),
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.TargetCardTraitParam)] = new PropDescription("Target Card Trait", "", null, false)
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
	    base.Initialize(relicState, srcRelicData, relicEffectData);

        _cardFilter = relicEffectData.GetParamCardFilter();
        _cardFilterSecondary = relicEffectData.GetParamCardFilterSecondary();
        _sourceTraitType = LansaLix.TypeNameCache.GetType(relicEffectData.GetSourceTrait());
        _targetTraitType = LansaLix.TypeNameCache.GetType(relicEffectData.GetTargetTrait());
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        bool modifiedCard = false;
        
        // A null primary filter matches every card. ConvertTraits runs whenever the filter passes,
        // even if the card lacks the source trait; only the HasTrait check decides the returned
        // flag.
        if (_cardFilter == null || _cardFilter.FilterCard(cardState, relicManager))
        {
            if (cardState.HasTrait(_sourceTraitType))
            {
                modifiedCard = true;
            }
            cardState.ConvertTraits(_sourceTraitType, _targetTraitType);
        }
        
        // The secondary filter is consulted only when the primary pass found no source trait. For
        // example, a card that fails the primary filter but passes the secondary one is still
        // converted.
        if (!modifiedCard && _cardFilterSecondary != null && _cardFilterSecondary.FilterCard(cardState, relicManager))
        {
            if (cardState.HasTrait(_sourceTraitType))
            {
                modifiedCard = true;
            }
            cardState.ConvertTraits(_sourceTraitType, _targetTraitType);
        }

        return modifiedCard;
    }
    
    public bool GetTooltip(out string title, out string body)
    {
        title = string.Empty;
        body = string.Empty;

        return false;
    }
}
