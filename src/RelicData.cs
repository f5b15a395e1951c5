/*
 * Base asset for a relic that holds localization keys, icons, lore tooltip settings, flags and the
 * list of effect data, and hands them to UI and game code through getters. It also implements the
 * localization power interface, so relic descriptions can resolve the same text replacement tokens
 * as cards. Token parsing and values are delegated to CardState and CardTextReplacements, with
 * this relic as the owner. Trait, trigger, room modifier and upgrade queries return zero or null
 * because a relic carries none of these.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public abstract class RelicData : GameData, IAssetKey, ISpriteQueryable, ILocalizationEffectPower, ICheatSearchable
{
    [SerializeField]
    [LocalizedTextKey]
    private string nameKey;

    [SerializeField]
    [LocalizedTextKey]
    private string descriptionKey;

    // Optional field. If set, it will update the tooltip when this relic has been activated at least once (since the last reset sequence, e.g. new round)
    [SerializeField]
    [LocalizedTextKey]
    private string relicActivatedKey = null;

    [SerializeField, LocalizedTextKey]
    [LimitLoreText]
    private List<string> relicLoreTooltipKeys = null;

    [SerializeField]
    private bool disallowInDeploymentPhase;

    public bool DisallowInDeploymentPhase => disallowInDeploymentPhase;

    [SerializeField]
    private RelicLoreTooltipStyle relicLoreTooltipStyle = RelicLoreTooltipStyle.Herzal;

    [SerializeField]
    private Sprite icon;

    [SerializeField]
    private Sprite iconSmall;

    [SerializeField]
    protected List<RelicEffectData> effects;

    [SerializeField]
    private bool isHidden = false;

    public string GetAssetKey()
    {
        // Uses the asset's object name as its key; GetDebugName returns the same value.
        return name;
    }

    public string GetNameKey()
    {
        return nameKey;
    }

    public string GetName()
    {
        return nameKey.Localize();
    }

    public string Cheat_GetNameEnglish()
    {
        return nameKey.LocalizeEnglish();
    }

    public string GetDescriptionKey()
    {
        return descriptionKey;
    }

    public string GetDescription()
    {
        // With no translation for the key this returns an empty string rather than the raw key;
        // otherwise it localizes with a context that carries this relic.
        return descriptionKey.HasTranslation() ? descriptionKey.Localize(new CardEffectLocalizationContext(this, null, null, null, null)) : string.Empty;
    }

    public string GetRelicActivatedKey()
    {
        return relicActivatedKey;
    }

    public List<string> GetRelicLoreTooltipKeys()
    {
        // Returns the stored list itself, not a copy.
        return relicLoreTooltipKeys;
    }

    public RelicLoreTooltipStyle GetRelicLoreTooltipStyle()
    {
        return relicLoreTooltipStyle;
    }

    public Sprite GetIcon()
    {
        return icon;
    }

    public Sprite GetIconSmall()
    {
        return iconSmall;
    }

    public List<RelicEffectData> GetEffects()
    {
        return effects;
    }

    public Texture2D GetQueryableSprite()
    {
        Texture2D tex = null;
        // Any exception while reading the texture, such as one from a missing icon, yields null
        // instead of propagating.
        try
        {
            tex = GetIcon().texture;
        }
        catch(Exception){}
        return tex;
    }
    
    public enum RelicLoreTooltipStyle
{
    Herzal,
    Malicka,
    Heph,
}

    public RelicEffectData GetFirstRelicEffectData<T>() where T : class, IRelicEffect
    {
        // Compares the stored class name with typeof(T).Name, so namespaces are not compared; no
        // match gives index -1 and a null result.
        var firstEffect = effects.FindIndex(e => e.GetEffectClassName() == typeof(T).Name);

        var relicEffectData = firstEffect >= 0 ? effects[firstEffect] : null;
        return relicEffectData;
    }
    
    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        if (effects != null)
        {
            foreach (var effect in effects)
            {
                effect.CollectReferencedCharacters(collected);
            }
        }
    }

    public virtual bool CanShowNotifications => true;
    public virtual string RelicTypeKey => null;

    #region effect parsing
    public int GetNumEffects()
    {
        return effects.Count;
    }

    #endregion

    public bool IsHidden => isHidden;

    public string GetDebugName()
    {
        return GetAssetKey();
    }

    public ICardEffectDataOrState GetEffectDataOrState(int effectIdx)
    {
        // An out-of-range index returns null instead of throwing.
        return effects.HasIndex(effectIdx) ? effects[effectIdx] : null;
    }

    public int GetNumTraits()
    {
        // Relics carry no traits; the trait, trigger, room modifier and upgrade queries below
        // likewise return null.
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

    public TranslationToken ParseLocalizationParameter(string param)
    {
        // Parses tokens with the card text rules, using this relic as the owner.
        return CardState.ParseCardTextReplacementParam(this, param);
    }

    public RoomModifierData GetRoomModifierData(int index)
    {
        return null;
    }

    public string GetLocalizationParameterValue(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        return CardState.GetCardTextReplacementValue(this, relicManager, saveManager, characterContext, token, cardContext);
    }

    public int? GetLocalizationParameterPluralAmount(TranslationToken token, RelicManager relicManager, SaveManager saveManager, CharacterState characterContext, CardState cardContext)
    {
        bool success;
        var val = CardTextReplacements.GetCardTextReplacementIntegerValue(this, relicManager, saveManager, characterContext, token, cardContext, out success);
        return val;
    }

    public int GetCardPlayedCostStatModifier()
    {
        return 0;
    }

    public IReadOnlyList<CardUpgradeData> GetUpgradeData()
    {
        return null;
    }
}
