using System;
using System.Collections.Generic;

/// <summary>
/// Class representing parse information for a particular language's translation string
/// </summary>
public class TranslationParsed
{
    /// <summary>
    /// The I2.Loc.eLanguageID of the parsed language
    /// </summary>
    public readonly int language;

    public TranslationToken pluralParamToken;
    /// <summary>
    /// Indexed by the int value of ePluralType; slots may hold null for forms that were never
    /// parsed.
    /// </summary>
    public List<TranslationPluralParsed> pluralParsed = new List<TranslationPluralParsed>(6);

    public TranslationParsed(int language)
    {
        this.language = language;
    }

    /// <summary>
    /// Returns null both when the list is too short and when the slot was never filled.
    /// </summary>
    public TranslationPluralParsed GetPluralParsed(I2.Loc.ePluralType pluralType)
    {
        int typeIndex = (int)pluralType;
        if (typeIndex >= this.pluralParsed.Count)
        {
            return null;
        }

        return this.pluralParsed[typeIndex];
    }
    
    public TranslationPluralParsed CreatePluralParsed(I2.Loc.ePluralType pluralType, string translation)
    {
        int typeIndex = (int)pluralType;
        // Pads with nulls so the list index always matches the plural type's int value, even when
        // forms are created out of order.
        while (typeIndex >= this.pluralParsed.Count)
        {
            this.pluralParsed.Add(null);
        }

        // Creating a form again replaces the earlier parse for that form.
        this.pluralParsed[typeIndex] = new TranslationPluralParsed(translation);
        return this.pluralParsed[typeIndex];
    }
}

/// <summary>
/// Class containing parse information for a particular language's particular plural index
/// </summary>
public class TranslationPluralParsed
{
    public readonly string translation;
    /// <summary>
    /// Ordered pieces of this one plural form's text, in the order they appear.
    /// </summary>
    public List<TranslationToken> tokens = new List<TranslationToken>(4);

    public TranslationPluralParsed(string translation)
    {
        this.translation = translation;
    }
}

/// <summary>
/// Class representing a parsed translation component
/// </summary>
/// <remarks>
/// This class is (effectively) abstract in that it's up to the user to use TranslationTokenText.type to determine
/// what class the token "really" is.
/// </remarks>
public class TranslationToken
{
    public readonly Type type;

    /// <summary>
    /// Each value except Integer and RoomModifierDynamic pairs with one subclass here; callers cast
    /// by this value, so a new value needs a matching subclass and handling.
    /// </summary>
    public enum Type
    {
        Text,
        ReplacementString,
        RoomModifier,
        Integer,
        Integers,
        RoomModifierDynamic,
        Ink,
        CardText,
        CardTextReplacementString,
        ControllerButton
    }

    public TranslationToken(Type type)
    {
        this.type = type;
    }
}

/// <summary>
/// Class representing a literal chunk of text in the translation
/// </summary>
public class TranslationTokenText : TranslationToken
{
    public readonly string translation;

    public TranslationTokenText(string translation) : base(Type.Text) => this.translation = translation;
}

/// <summary>
/// Class representing a slot in the translation for a string-type replacement
/// </summary>
public class TranslationTokenReplacementString : TranslationToken
{
    public readonly string key;

    public TranslationTokenReplacementString(string replacementStringKey) : base(Type.ReplacementString) => key = replacementStringKey;
}

/// <summary>
/// Class representing a slot in the translation for a RoomModifier value
/// </summary>
public class TranslationTokenRoomModifier : TranslationToken
{
    public enum ParamType { ParamInt, ParamIntAbs }
    public readonly ParamType paramType;

    public TranslationTokenRoomModifier(ParamType paramType) : base(Type.RoomModifier) => this.paramType = paramType;
}

/// <summary>
/// Class representing a slot in the translation for an array of integers
/// </summary>
public class TranslationTokenIntegers : TranslationToken
{
    public readonly int index;

    public TranslationTokenIntegers(int index) : base(Type.Integers) => this.index = index;
}

/// <summary>
/// Class representing a set of bracketed tags meant for use by Ink.
/// </summary>
public class TranslationTokenInk : TranslationToken
{
    public readonly string tag;

    public TranslationTokenInk(string tag) : base(Type.Ink) => this.tag = tag;
}

/// <summary>
/// Class representing an element of a CardText token.
/// </summary>
public class TranslationTokenCardTextElement
{
    /// <summary>
    /// Position within the card text for this element type; how it is resolved depends on
    /// ElementType.
    /// </summary>
    public readonly int Index;
    public readonly TranlationTokenCardTextElementType ElementType;
    /// <summary>
    /// Not readonly, unlike the other fields, so the sub type can be set after the element is
    /// built.
    /// </summary>
    public ParamSubType SubType;

    public enum TranlationTokenCardTextElementType
    {
        Effect,
        TriggerEffect,
        TriggerTriggerEffect,
        Trait,
        Status,
        Trigger,
        CharacterTrigger,
        Upgrade,
        RoomModifier,
        PowerVariant,
        UnboxedCardName,
        EffectCardName
    }
    
    public enum ParamSubType
    {
        None,
        Power,
        StatusMultiplier,
        PowerAbs,
        MinPower,
        MaxPower,
        PowerNoAdders,
        PowerUnmodified,
        BonusDamage,
        BonusHp,
        CostReduction,
        CostReductionAbs,
        BonusHeal,
        BonusSize,
        SecondaryPower,
        TertiaryPower,
        PyreHealthPower,
        PyreAttackPower,
        UnhealedBonusHP,
        BonusEquipment
    }

    /// <summary>
    /// Sub type defaults to None when the element carries no parameter variant.
    /// </summary>
    public TranslationTokenCardTextElement(TranlationTokenCardTextElementType elementType, int index, ParamSubType subType = ParamSubType.None)
    {
        this.Index = index;
        this.ElementType = elementType;
        this.SubType = subType;
    }
}

/// <summary>
/// Class representing a CardText element; combines TranslationTokenCardTextElements.
/// </summary>
public class TranslationTokenCardText : TranslationToken
{
    public List<TranslationTokenCardTextElement> elements;

    /// <summary>
    /// The list is kept as given, not copied, so later changes to it show through this token.
    /// </summary>
    public TranslationTokenCardText(List<TranslationTokenCardTextElement> elements) : base(Type.CardText)
    {
        this.elements = elements;
    }
}

/// <summary>
/// Class representing a slot in the translation for a string-type replacement within the context of a CardText element
/// </summary>
public class TranslationTokenCardTextReplacementString : TranslationToken
{
    /// <summary>
    /// X is the only replacement this token can describe.
    /// </summary>
    public enum ParamType { X }
    public readonly ParamType paramType;

    public TranslationTokenCardTextReplacementString(ParamType paramType) : base(Type.CardTextReplacementString) => this.paramType = paramType;
}

/// <summary>
/// Class representing a slot in the translation for a ControllerButton
/// </summary>
public class TranslationTokenControllerButton : TranslationToken
{
    public readonly InputManager.Controls control;

    public TranslationTokenControllerButton(InputManager.Controls control) : base(Type.ControllerButton) => this.control = control;
}
