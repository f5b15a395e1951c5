/*
 * Holds the designer-set settings for one room modifier: the name of the room-state modifier class
 * to use, localization keys for title, descriptions and tooltips, an icon, VFX, and a set of
 * generic parameters (ints, float, trigger, subtype, upgrade, card, card effects, status stacks).
 * Each room-state modifier reads the parameters it needs through the getters below, usually once
 * in its Initialize. It also implements ILocalizationEffectPower so card text replacement can
 * resolve tokens against it. Card effects are exposed by index, while traits, triggers, character
 * trigger data and nested room modifiers are reported as absent, as zero or null.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[Serializable]
public class RoomModifierData : ILocalizationEffectPower
{
    public bool DisallowedInDeploymentPhase => disallowedInDeploymentPhase;

    [SerializeField]
    private string roomStateModifierClassName;
    [SerializeField][LocalizedTextKey(false, true)]
    [Tooltip("Optional. If empty, the RoomModifier's class name will be used as the Loc title key")]
    private string overrideTitleKey;
    [SerializeField][LocalizedTextKey(false, true)]
    private string descriptionKey;
    [SerializeField][LocalizedTextKey(false, true)]
    [Tooltip("This is the description to use while a tooltip is being displayed while the RoomModifierData is in play")]
    private string descriptionKeyInPlay;
    [SerializeField]
    private bool tooltipsSuppressed;
    [SerializeField][Tooltip("Use the title of the modifier as the description that shows up on cards instead of the description, and turn the description into a tooltip.")]
    private bool useTitleForCardDescription;
    [SerializeField]
    private Sprite icon;
    [SerializeField]
    private bool disallowedInDeploymentPhase;
    /// <summary>
    /// Generic value whose meaning depends on the modifier class reading it, for example a capacity
    /// delta, a buff amount, a maximum corruption delta, a cost change or a bonus stack count.
    /// </summary>
    [SerializeField]
    private int paramInt;
    /// <summary>
    /// Second generic value; RoomStateCorruptionModifier reads it as the change to current
    /// corruption.
    /// </summary>
    [SerializeField]
    private int paramInt2;
    [SerializeField]
    private float paramFloat;
    [SerializeField]
    private CharacterTriggerData.Trigger paramTrigger;
    /// <summary>
    /// Kept as a key string and only resolved through SubtypeManager when GetParamSubtype is
    /// called.
    /// </summary>
    [SerializeField]
    private string paramSubtype;
    [SerializeField]
    private CardUpgradeData paramCardUpgardeData;
    [SerializeField]
    private CardData paramCardData;
    /// <summary>
    /// Starts as an empty list. The add-effect room modifiers turn each entry into a
    /// CardEffectState, and GetEffectDataOrState indexes into it.
    /// </summary>
    [SerializeField]
    private List<CardEffectData> paramCardEffects = new List<CardEffectData>();
    [SerializeField]
    private StatusEffectStackData[] paramStatusEffects;
    [SerializeField]
    private string extraTooltipTitleKey;
    [SerializeField]
    private string extraTooltipBodyKey;
    [SerializeField][Tooltip("Enter the localization keys for additional tooltips to display for this room modifier")]
    private AdditionalTooltipData[] additionalTooltips = new AdditionalTooltipData[0];
    [SerializeField][VfxAtLoc(VfxAtLoc.LocAttr.Room, false, false)]
    private VfxAtLoc triggeredVFX;

    /// <summary>
    /// The same reference matches, including two nulls, and a single null never does. Otherwise
    /// only the class name, paramInt, paramSubtype, upgrade, card, trigger and the number of status
    /// stacks are compared. Two datas that differ only in paramInt2, paramFloat, card effects, text
    /// keys or the ids inside their status stacks still match.
    /// </summary>
    public static bool Matches(RoomModifierData a, RoomModifierData b)
    {
        if (a == b)
        {
            return true;
        }
        if (a == null || b == null)
        {
            return false;
        }

        return a.roomStateModifierClassName == b.roomStateModifierClassName &&
            a.paramInt == b.paramInt &&
            a.paramSubtype == b.paramSubtype &&
            a.paramCardUpgardeData == b.paramCardUpgardeData &&
            a.paramCardData == b.paramCardData &&
            a.paramStatusEffects.Length == b.paramStatusEffects.Length &&
            a.paramTrigger == b.paramTrigger;
    }

    public void SetRoomStateModifierClassName(string className)
    {
        roomStateModifierClassName = className;
    }

    public string GetRoomStateModifierClassName()
    {
        return roomStateModifierClassName;
    }

    public string GetOverrideTitleKey()
    {
        return overrideTitleKey;
    }

    /// <summary>
    /// The choice depends on whether a translation exists, not on whether the override is set, so a
    /// non-empty override with no translation also falls back to the class name.
    /// </summary>
    public string GetTitleKey()
    {
        if (LocalizationExtensions.HasTranslation(overrideTitleKey))
        {
            return overrideTitleKey;
        }
        return roomStateModifierClassName;
    }

    public string GetDescriptionKey()
    {
        return descriptionKey;
    }

    public string GetDescriptionKeyInPlay()
    {
        return descriptionKeyInPlay;
    }

    public bool GetTooltipsSuppressed()
    {
        return tooltipsSuppressed;
    }

    public bool GetUseTitleForCardDescription()
    {
        return useTitleForCardDescription;
    }

    public Sprite GetIcon()
    {
        return icon.OrNull();
    }

    public int GetParamInt()
    {
        return paramInt;
    }

    public int GetParamInt2()
    {
        return paramInt2;
    }

    public float GetParamFloat()
    {
        return paramFloat;
    }

    public CharacterTriggerData.Trigger GetParamTrigger()
    {
        return paramTrigger;
    }

    public SubtypeData GetParamSubtype()
    {
        return SubtypeManager.GetSubtypeData(paramSubtype);
    }

    public CardUpgradeData GetParamCardUpgradeData()
    {
        return paramCardUpgardeData;
    }

    public CardData GetParamCardData()
    {
        return paramCardData;
    }

    public List<CardEffectData> GetParamCardEffectData()
    {
        return paramCardEffects;
    }

    public StatusEffectStackData[] GetParamStatusEffects()
    {
        return paramStatusEffects;
    }

    public string GetExtraTooltipTitleKey()
    {
        return extraTooltipTitleKey;
    }

    public string GetExtraTooltipBodyKey()
    {
        return extraTooltipBodyKey;
    }

    public AdditionalTooltipData[] GetAdditionalTooltips()
    {
        return additionalTooltips;
    }

    public VfxAtLoc GetTriggeredVFX()
    {
        return triggeredVFX;
    }

    public string GetDebugName()
    {
        return "RoomModifierData-" + roomStateModifierClassName;
    }

    /// <summary>
    /// Indexes straight into paramCardEffects, so effectIdx must lie in 0..Count-1 or the list
    /// indexer throws ArgumentOutOfRangeException.
    /// </summary>
    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
    {
        return paramCardEffects[effectIdx];
    }

    /// <summary>
    /// Room modifiers carry no traits, so this lookup and the trait, trigger and room modifier
    /// lookups below return zero or null.
    /// </summary>
    public int GetNumTraits()
    {
        return 0;
    }

    public ICardTraitDataOrState GetCardTraitDataOrState(int traitIdx)
    {
        return null;
    }

    public ILocalizationEffectPower GetCardTriggerDataOrState(int triggerIdx)
    {
        return null;
    }

    public CharacterTriggerData GetCharacterTriggerData(int triggerIdx)
    {
        return null;
    }

    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (var effect in paramCardEffects)
        {
            effect.CollectReferencedCharacters(collected);
        }
    }

    public TranslationToken ParseLocalizationParameter(string param)
    {
        return CardTextReplacements.ParseCardTextReplacementIntegerParam(this, param);
    }

    public RoomModifierData GetRoomModifierData(int index)
    {
        return null;
    }

    public int GetCardPlayedCostStatModifier()
    {
        return 0;
    }

    /// <summary>
    /// Builds a new one-entry list on each call. The entry is null when no upgrade is set.
    /// </summary>
    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        return new List<CardUpgradeData> { paramCardUpgardeData };
    }

    public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        // The out flag from the integer lookup is not used; only the returned amount matters here.
        bool ignored;
        return CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out ignored);
    }

    /// <summary>
    /// Suppression overrides everything. Otherwise text shows when the title stands in for the
    /// description or the description key has a translation. Example: not suppressed, title not
    /// used, and no translation for the description key gives false.
    /// </summary>
    public bool HasVisibleCardText()
    {
        if (GetTooltipsSuppressed())
        {
            return false;
        }

        if (GetUseTitleForCardDescription())
        {
            return true;
        }

        if (LocalizationExtensions.HasTranslation(GetDescriptionKey()))
        {
            return true;
        }

        return false;
    }
}
