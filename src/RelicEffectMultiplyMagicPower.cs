using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Exposes an integer magic power multiplier and marks spell cards as affected by it.
/// </summary>
public sealed class RelicEffectMultiplyMagicPower : RelicEffectBase, ICardModifierRelicEffect, IMultiplyMagicPowerRelicEffect
{
    private int powerModifier;

    public override bool CanApplyInPreviewMode => true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt), new PropDescription("Power Multiplier", "") }
        };
    }

    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        powerModifier = relicEffectData.GetParamInt();
    }

    public int GetMagicPowerMultiplier()
    {
        return powerModifier;
    }

    public bool ApplyCardStateModifiers(CardState cardState, RelicManager relicManager, SaveManager saveManager, CardManager cardManager)
    {
        var cardType = cardState.GetCardType();
        // Only spell cards count as modified; every other card type reports no change.
        if (cardType != CardType.Spell)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// This relic supplies no tooltip of its own, so callers get empty strings and false.
    /// </summary>
    public bool GetTooltip(out string title, out string body)
    {
        title = string.Empty;
        body = string.Empty;
        return false;
    }
}
