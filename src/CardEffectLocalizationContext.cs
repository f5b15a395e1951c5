/*
 * Resolves the parameters in card-effect text for localization. The "dynamicint" parameter is
 * handled here: its value comes from the room modifier, based on the character. Every other
 * parameter goes to the wrapped effect power, together with the relic manager, the save manager,
 * the character and the card. When status adjustments are supplied and the effect is a character
 * trigger, integer results from that delegate can be shifted by a per-effect amount. All state is
 * set once by the constructor, and each optional collaborator may be null, in which case the
 * feature that needs it passes values through unchanged.
 */
using System;

public sealed class CardEffectLocalizationContext : ILocalizationParameterContext
{
    private readonly ILocalizationEffectPower cardEffectContext;
    private readonly IRoomStateModifier       roomStateModifier;
    private readonly CharacterState           characterContext;
    private readonly CardState cardContext;
    private readonly CharacterStatusEffectAdjustments characterStatusEffectAdjustments;

    public CardEffectLocalizationContext(ILocalizationEffectPower cardEffectContext,
                                         CharacterState characterContext = null,
                                         CardState cardContext = null,
                                         IRoomStateModifier roomStateModifier = null,
                                         CharacterStatusEffectAdjustments statusAdjustments = null)
    {
        this.cardEffectContext = cardEffectContext;
        this.roomStateModifier = roomStateModifier;
        this.characterContext = characterContext;
        this.cardContext = cardContext;
        characterStatusEffectAdjustments = statusAdjustments;
    }
    
    /// <summary>
    /// Only the exact, case-sensitive string "dynamicint" is claimed here. Anything else, including
    /// "DynamicInt", is parsed by the effect power.
    /// </summary>
    public TranslationToken ParseLocalizationParameter(string param)
    {
        switch (param)
        {
            case "dynamicint":
                return new TranslationToken(TranslationToken.Type.RoomModifierDynamic);
        }
        
        return cardEffectContext.ParseLocalizationParameter(param);
    }

    public string GetLocalizationParameterValue(TranslationToken token)
    {
        if (token.type == TranslationToken.Type.RoomModifierDynamic)
        {
            var dynamicAmount = GetDynamicParameterAmount(token);
            if (!dynamicAmount.HasValue)
            {
                // An empty string is rendered when no amount can be computed, for example when
                // there is no character or no room modifier.
                return "";
            }
            return dynamicAmount.ToString();
        }

        // The managers are looked up on every call. If the global instance is unavailable, the
        // conditional access passes null managers to the effect power.
        var relicManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRelicManager();
        var saveManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager();
        string result = cardEffectContext.GetLocalizationParameterValue(token, relicManager, saveManager, characterContext, cardContext);
        // The adjustment only changes the text if the string parses as an integer. Other formatted
        // values stay as they are.
        result = ApplyStatusEffectAdjustmentsIfNecessary(result, token);
        return result;
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token)
    {
        if (token.type == TranslationToken.Type.RoomModifierDynamic)
        {
            return GetDynamicParameterAmount(token);
        }
        var relicManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetRelicManager();
        var saveManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetSaveManager();
        int? result = cardEffectContext.GetLocalizationParameterPluralAmount(token, relicManager, saveManager, characterContext, cardContext);
        result = ApplyStatusEffectAdjustmentsIfNecessary(result, token);
        return result;
    }

    private int? GetDynamicParameterAmount(TranslationToken token)
    {
        // Returns null when the token is not the dynamic kind, when there is no character, or when
        // there is no room modifier.
        if (token.type != TranslationToken.Type.RoomModifierDynamic)
        {
            return null;
        }
        
        if (characterContext == null)
        {
            return null;
        }
        
        return roomStateModifier?.GetDynamicInt(characterContext);
    }

    private int? ApplyStatusEffectAdjustmentsIfNecessary(int? sourceIntegerValue, TranslationToken token)
    {
        // Guards are checked in turn, and each failed precondition returns the source value
        // untouched. The value is adjusted only for a card-text token whose first two elements are
        // an Effect and a Status, on a character trigger, with adjustments present.
        if (!sourceIntegerValue.HasValue || sourceIntegerValue.HasValue == false)
        {
            return sourceIntegerValue;
        }

        if (characterStatusEffectAdjustments == null)
        {
            return sourceIntegerValue;
        }

        var effectToken = token as TranslationTokenCardText;

        if (effectToken == null)
        {
            return sourceIntegerValue;
        }

        var trigger = cardEffectContext as CharacterTriggerData;
        if (trigger == null)
        {
            return sourceIntegerValue;
        }

        if (effectToken.elements.Count < 2)
        {
            return sourceIntegerValue;
        }

        var firstElement = effectToken.elements[0];
        var secondElement = effectToken.elements[1];
        
        if (firstElement.ElementType != TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Effect ||
            secondElement.ElementType != TranslationTokenCardTextElement.TranlationTokenCardTextElementType.Status)
        {
            return sourceIntegerValue;
        }

        // The Effect element's index selects the trigger's effect order, and the Status element's
        // index selects which status inside that effect to adjust.
        var orderIndex = firstElement.Index;
        var effectIndex = secondElement.Index;

        int adjustment = characterStatusEffectAdjustments.GetAdjustmentForEffect(trigger, orderIndex, effectIndex);

        if (adjustment == 0)
        {
            return sourceIntegerValue;
        }

        // Example: a source of 3 with an adjustment of -1 gives 2. A zero adjustment returns
        // earlier with the same value.
        return sourceIntegerValue + adjustment;
    }
    
    /// <summary>
    /// String counterpart: it parses the text, adjusts it through the integer overload and formats
    /// it back. For example, "5" with an adjustment of 2 becomes "7", while non-numeric text is
    /// returned as is.
    /// </summary>
    private string ApplyStatusEffectAdjustmentsIfNecessary(string sourceValue, TranslationToken token)
    {
        if (characterStatusEffectAdjustments == null)
        {
            return sourceValue;
        }

        if (int.TryParse(sourceValue, out int intValue))
        {
            int? result = ApplyStatusEffectAdjustmentsIfNecessary(intValue, token);
            if (result.HasValue && result.HasValue)
            {
                return result.Value.ToString();
            }
        }

        return sourceValue;
    }
}
