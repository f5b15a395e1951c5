/*
 * Configured asset that turns triggers, card effects, traits, status effects and room modifiers
 * into icon display data. That data holds an icon sprite, a banner background, a default colour, a
 * colour type, and optionally notification text and a stack count. Each GetDisplayData overload
 * resolves a display category and looks up that category's banner in one of two background
 * dictionaries. It then fills an IconDisplayData, with defaultStatusEffectBg as the fallback
 * sprite. Card effects that have an entry in cardEffectDisplayData can replace a trigger's own
 * icon. Listed triggers and room-modifier class names are promoted to the state modifier category.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/StatusEffectsDisplayData", order = 2403)]
public sealed class StatusEffectsDisplayData : ScriptableObject
{
    /// <summary>
    /// Colour written whenever the banner lookup for a category fails.
    /// </summary>
    public static readonly Color UNSET_DEFAULT_COLOR = Color.clear;
    [System.Serializable]
    public sealed class IconBgData
    {
        public Sprite bannerSprite;
        public Color defaultBannerColor;
        public ColorDisplayData.ColorType colorType;
    }

    [System.Serializable]
    public sealed class CardEffectDisplayData
    {
        public Sprite icon;
        public CharacterTriggerData.DisplayCategory displayCategory;
        public ColorDisplayData.ColorType colorType;
    }
    
    [System.Serializable]
    public sealed class LocalizedString
    {
        [LocalizedTextKey(false, true)]
        public string key;
    }

    [System.Serializable]
    public sealed class StatusEffectBgDict : SerializableDictionaryBase<StatusEffectData.DisplayCategory, IconBgData> { }

    [System.Serializable]
    public sealed class TriggerBgDict : SerializableDictionaryBase<CharacterTriggerData.DisplayCategory, IconBgData> { }

    [System.Serializable]
    public sealed class TriggerSpriteDict : SerializableDictionaryBase<CharacterTriggerData.Trigger, Sprite> { }

    [System.Serializable]
    public sealed class TriggersNotificationDict : SerializableDictionaryBase<CharacterTriggerData.Trigger, LocalizedString> { }
    
    [System.Serializable]
    public sealed class CardEffectDictionary : SerializableDictionaryBase<string, CardEffectDisplayData> { }

    /// <summary>
    /// Struct handed to UI code. Each overload sets only the fields it knows about. No overload
    /// here sets cannotBeSilenced, isStateModifier or tooltipContent.
    /// </summary>
    public struct IconDisplayData
    {
        public Sprite iconSprite;
        public Sprite bgSprite;
        public Sprite fallbackSprite;
        public Color defaultColor;
        public ColorDisplayData.ColorType colorType;
        public string notificationText;
        public int count;
        public bool showCount;
        public bool cannotBeSilenced;
        public bool isStateModifier;
        public TooltipContent tooltipContent;
        public PreferencesManager.AccessibilityColors accessibilityColors;
        public bool allowSecondaryIconDisplayPosition;
    }

    [SerializeField] private Sprite defaultStatusEffectBg;
    [SerializeField] private Sprite defaultRoomModifierIcon;
    [SerializeField] private Sprite defaultTriggerIcon;
    [SerializeField] private TriggerSpriteDict triggerIcons;
    [SerializeField] private TriggersNotificationDict triggerNotificationList;
    [SerializeField] private StatusEffectBgDict statusEffectBackgroundData;
    [SerializeField] private TriggerBgDict triggerBackgroundData;
    [SerializeField] private CardEffectDictionary cardEffectDisplayData;
    /// <summary>
    /// Triggers listed here display in the StateModifier category instead of Normal.
    /// </summary>
    [SerializeField] private List<CharacterTriggerData.Trigger> stateModifierTriggers;
    /// <summary>
    /// Room state modifier class names that display in the StateModifier category instead of
    /// Persistent.
    /// </summary>
    [SerializeField] private List<string> stateModifierRoomStateModifiers;

    /// <summary>
    /// TextMeshPro rich-text tag. {0} is the sprite name and {1} is the hex tint.
    /// </summary>
    private const string tmpSpriteTagFormat = "<color=#{1}><sprite name=\"{0}\" tint=1></color>";

    /// <summary>
    /// Tints the sprite white when no accessibility palette is supplied or when the icon is named
    /// "Armor". Otherwise it uses the palette colour for the icon's colour type. A null icon gives
    /// an empty sprite name. For example, with no palette and an icon named "Heart", the result is
    /// &lt;color=#FFFFFF&gt;&lt;sprite name="Heart" tint=1&gt;&lt;/color&gt;.
    /// </summary>
    public static string GetTMPSpriteTag(StatusEffectsDisplayData.IconDisplayData displayData)
    {
        if (displayData.accessibilityColors == null || (displayData.iconSprite != null && displayData.iconSprite.name == "Armor"))
        {
            return string.Format(tmpSpriteTagFormat, displayData.iconSprite != null ? displayData.iconSprite.name : string.Empty, "FFFFFF");
        }
        return string.Format(tmpSpriteTagFormat, displayData.iconSprite != null ? displayData.iconSprite.name : string.Empty, ColorUtil.ToHtmlStringRGBCached(displayData.accessibilityColors.GetColor(displayData.colorType)));
    }

    /// <summary>
    /// Only card triggers tied to a character trigger get an icon. Any other card trigger returns
    /// an IconDisplayData with every field at its default.
    /// </summary>
    public IconDisplayData GetDisplayData(CardTriggerType cardTrigger, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        if (cardTrigger.HasAssociatedCharacterTrigger())
        {
            return GetDisplayData(cardTrigger.GetAssociatedCharacterTrigger().Value, accessibilityColors);
        }
        return new IconDisplayData();
    }

    /// <summary>
    /// If the trigger's override effect has its own display entry, the effect's icon and activated
    /// description replace the trigger's. Otherwise the trigger icon is used, still carrying the
    /// override effect's description as notification text when an override exists.
    /// </summary>
    public IconDisplayData GetDisplayData(CharacterTriggerState triggerState, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        CardEffectState cardEffectState = triggerState.TryGetTriggerOverrideEffect();
        if (cardEffectState != null && (HasDisplayData(cardEffectState.GetSourceCardEffectData())))
        {
            return GetDisplayData(cardEffectState, accessibilityColors);
        }

        IconDisplayData iconData = GetDisplayData(triggerState.GetTrigger(), accessibilityColors);
        if (cardEffectState != null)
        {
            iconData.notificationText = cardEffectState.GetCardEffect().GetActivatedDescription(cardEffectState);
        }
        return iconData;
    }
    
    /// <summary>
    /// Returns true when there is no override effect, when the effect has no display entry, or when
    /// its entry is in the StateModifier category. An override effect with any other category is
    /// drawn as that effect instead of as a trigger.
    /// </summary>
    public bool ShouldDisplayAsTrigger(CharacterTriggerState triggerState)
    {
        CardEffectState cardEffectState = triggerState.TryGetTriggerOverrideEffect();
        string cardEffectName = cardEffectState != null && cardEffectState.GetSourceCardEffectData() != null ? cardEffectState.GetSourceCardEffectData().GetEffectClassOrStateName() : null;
        if (!string.IsNullOrEmpty(cardEffectName) && cardEffectDisplayData.TryGetValue(cardEffectName, out CardEffectDisplayData data))
        {
            if(data.displayCategory == CharacterTriggerData.DisplayCategory.StateModifier)
            {
                return true;
            }
        }

        return cardEffectState == null || !(HasDisplayData(cardEffectState.GetSourceCardEffectData()));
    }

    /// <summary>
    /// The first effect that may override trigger UI and also has a display entry wins, and later
    /// effects are ignored. With no such effect, the trigger's own icon and category are used.
    /// </summary>
    public IconDisplayData GetDisplayData(CharacterTriggerData triggerData, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        foreach (CardEffectData effectData in triggerData.GetEffects())
        {
            if (CardEffectState.ShouldOverrideTriggerUI(effectData.GetEffectStateName()) && HasDisplayData(effectData))
            {
                return GetDisplayData(effectData, accessibilityColors);
            }
        }
        return GetDisplayData(triggerData.GetTrigger(), accessibilityColors);
    }

    /// <summary>
    /// The category comes from the first effect with a display entry. Unlike the overload above, it
    /// does not check ShouldOverrideTriggerUI. It falls back to Normal when nothing matches.
    /// </summary>
    public CharacterTriggerData.DisplayCategory GetDisplayCategory(CharacterTriggerData triggerData)
    {
        foreach (CardEffectData effectData in triggerData.GetEffects())
        {
            if (HasDisplayData(effectData))
            {
                return GetCardEffectDisplayData(effectData.GetEffectStateName()).displayCategory;
            }
        }
        return CharacterTriggerData.DisplayCategory.Normal;
    }

    /// <summary>
    /// When the effect has no entry, an error is logged and the Normal banner is used with a null
    /// icon.
    /// </summary>
    public IconDisplayData GetDisplayData(CardEffectData cardEffectData, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        string cardEffectName = cardEffectData.GetEffectStateName();
        CardEffectDisplayData cardEffectDisplayData = GetCardEffectDisplayData(cardEffectName);
        IconBgData iconBgData = GetIconBgData(cardEffectDisplayData?.displayCategory ?? CharacterTriggerData.DisplayCategory.Normal);
        return new IconDisplayData()
        {
            iconSprite = cardEffectDisplayData?.icon,
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors
        };
    }
    
    /// <summary>
    /// Same building steps as the card effect overload, keyed by the trait's character display
    /// identifier instead of an effect state name.
    /// </summary>
    public IconDisplayData GetDisplayData(CardTraitState cardTraitState, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        string cardEffectName = cardTraitState.GetCharacterDisplayDataIdentifier();
        CardEffectDisplayData cardEffectDisplayData = GetCardEffectDisplayData(cardEffectName);
        IconBgData iconBgData = GetIconBgData(cardEffectDisplayData?.displayCategory ?? CharacterTriggerData.DisplayCategory.Normal);
        return new IconDisplayData()
        {
            iconSprite = cardEffectDisplayData?.icon,
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors
        };
    }

    /// <summary>
    /// Starts from the effect's static data, then adds its activated description as notification
    /// text.
    /// </summary>
    public IconDisplayData GetDisplayData(CardEffectState cardEffectState, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        IconDisplayData iconDisplayData = GetDisplayData(cardEffectState.GetSourceCardEffectData(), accessibilityColors);
        iconDisplayData.notificationText = cardEffectState.GetCardEffect().GetActivatedDescription(cardEffectState);
        return iconDisplayData;
    }

    // this code works regardless of whether the supplied StatusEffectData is null or not
    public IconDisplayData GetDisplayData(StatusEffectData statusEffectData, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        // With no data this falls back to the Positive banner, and the icon is null.
        IconBgData iconBgData = GetIconBgData(statusEffectData != null ? statusEffectData.GetDisplayCategory() : StatusEffectData.DisplayCategory.Positive);
        // Hidden status effects get an empty notification text instead of their localized one.
        bool isHidden = statusEffectData?.IsHidden() ?? false;
        return new IconDisplayData()
        {
            iconSprite = statusEffectData?.GetIcon(),
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors,
            notificationText = (isHidden ? string.Empty : StatusEffectManager.GetLocalizedNotificationText(statusEffectData?.GetStatusId())),
            allowSecondaryIconDisplayPosition = statusEffectData?.GetAllowSecondaryUIPlacement() ?? false
        };
    }

    // this code works regardless of whether the supplied StatusEffectState is null or not
    public IconDisplayData GetDisplayData(StatusEffectState statusEffectState, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        // Unlike the StatusEffectData overload, this one never blanks the text of hidden effects
        // and leaves allowSecondaryIconDisplayPosition false.
        IconBgData iconBgData = GetIconBgData(statusEffectState != null ? statusEffectState.GetDisplayCategory() : StatusEffectData.DisplayCategory.Positive);
        return new IconDisplayData()
        {
            iconSprite = statusEffectState?.GetIcon(),
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors,
            notificationText = StatusEffectManager.GetLocalizedNotificationText(statusEffectState?.GetStatusId()),
        };
    }

    /// <summary>
    /// Adds the stack count and whether to show it. State must be non-null here because
    /// ShowStackCount is called on it directly.
    /// </summary>
    public IconDisplayData GetDisplayData(CharacterState.StatusEffectStack statusEffectStack, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        IconDisplayData iconData = GetDisplayData(statusEffectStack.State, accessibilityColors);
        iconData.count = statusEffectStack.Count;
        iconData.showCount = statusEffectStack.State.ShowStackCount();
        return iconData;
    }

    public IconDisplayData GetDisplayData(IRoomStateModifier roomStateModifier, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        // Room modifiers default to the Persistent banner, and listed class names switch to
        // StateModifier. The icon falls back to defaultRoomModifierIcon when the modifier yields
        // none.
        CharacterTriggerData.DisplayCategory category = CharacterTriggerData.DisplayCategory.Persistent;
        if (TryGetDisplayOverride(roomStateModifier.GetRoomModifierData(), out CharacterTriggerData.DisplayCategory overrideCategory, out TooltipDesigner.TooltipDesignType overrideType))
        {
            category = overrideCategory;
        }

        IconBgData iconBgData = GetIconBgData(category);
        return new IconDisplayData()
        {
            iconSprite = roomStateModifier?.GetIcon() ?? defaultRoomModifierIcon,
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors
        };
    }

    /// <summary>
    /// Returns the custom notification key for a trigger, or an empty string when none is
    /// configured.
    /// </summary>
    public string GetNotificationTriggeredKey(CharacterTriggerData.Trigger trigger)
    {
        if (triggerNotificationList.TryGetValue(trigger, out LocalizedString customNotificationText))
        {
            return customNotificationText.key;
        }
        return string.Empty;
    }

    /// <summary>
    /// The icon comes from triggerIcons, or defaultTriggerIcon if absent. The banner is Normal
    /// unless the trigger is listed as a state modifier.
    /// </summary>
    public IconDisplayData GetDisplayData(CharacterTriggerData.Trigger trigger, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        CharacterTriggerData.DisplayCategory category = CharacterTriggerData.DisplayCategory.Normal;
        if (TryGetDisplayOverride(trigger, out CharacterTriggerData.DisplayCategory overrideCategory, out TooltipDesigner.TooltipDesignType overrideType))
        {
            category = overrideCategory;
        }

        IconBgData iconBgData = GetIconBgData(category);
        return new IconDisplayData()
        {
            iconSprite = GetIcon(trigger),
            bgSprite = iconBgData?.bannerSprite,
            fallbackSprite = defaultStatusEffectBg,
            defaultColor = iconBgData?.defaultBannerColor ?? UNSET_DEFAULT_COLOR,
            colorType = iconBgData?.colorType ?? ColorDisplayData.ColorType.Default,
            accessibilityColors = accessibilityColors
        };
    }

    /// <summary>
    /// The outputs default to Normal and the Trigger design. The method returns true only for
    /// triggers in stateModifierTriggers, which then get StateModifier for both outputs.
    /// </summary>
    public bool TryGetDisplayOverride(CharacterTriggerData.Trigger characterTrigger, out CharacterTriggerData.DisplayCategory displayCategory, out TooltipDesigner.TooltipDesignType tooltipDesignType)
    {
        displayCategory = CharacterTriggerData.DisplayCategory.Normal;
        tooltipDesignType = TooltipDesigner.TooltipDesignType.Trigger;

        if (stateModifierTriggers.Contains(characterTrigger))
        {
            displayCategory = CharacterTriggerData.DisplayCategory.StateModifier;
            tooltipDesignType = TooltipDesigner.TooltipDesignType.StateModifier;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Checked in order. A trait flagged DisplayAsStateModifier wins first. Next, a
    /// cardEffectDisplayData entry under the trait's state name sets the category and maps its
    /// colour type to a tooltip design. Otherwise the method returns false with Persistent and
    /// Keyword. For example, an entry with colour type Negative yields that entry's category and
    /// the Negative design. An unlisted colour type such as Default keeps Keyword.
    /// </summary>
    public bool TryGetDisplayOverride(CardTraitState trait, out CharacterTriggerData.DisplayCategory displayCategory, out TooltipDesigner.TooltipDesignType tooltipDesignType)
    {
        displayCategory = CharacterTriggerData.DisplayCategory.Persistent;
        tooltipDesignType = TooltipDesigner.TooltipDesignType.Keyword;
        
        if(trait != null && trait.DisplayAsStateModifier)
        {
            displayCategory = CharacterTriggerData.DisplayCategory.StateModifier;
            tooltipDesignType = TooltipDesigner.TooltipDesignType.StateModifier;
            return true;
        }

        if (trait != null && cardEffectDisplayData.TryGetValue(trait.GetTraitStateName(), out CardEffectDisplayData effectData))
        {
            displayCategory = effectData.displayCategory;
            switch(effectData.colorType)
            {
                case ColorDisplayData.ColorType.Positive:
                    tooltipDesignType = TooltipDesigner.TooltipDesignType.Positive;
                    break;  
                case ColorDisplayData.ColorType.Negative:
                    tooltipDesignType = TooltipDesigner.TooltipDesignType.Negative;
                    break;
                case ColorDisplayData.ColorType.Persistent:
                    tooltipDesignType = TooltipDesigner.TooltipDesignType.Persistent;
                    break;
                case ColorDisplayData.ColorType.Trigger:
                    tooltipDesignType = TooltipDesigner.TooltipDesignType.Trigger;
                    break;
                case ColorDisplayData.ColorType.StateModifier:
                    tooltipDesignType = TooltipDesigner.TooltipDesignType.StateModifier;
                    break;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// The outputs default to Normal and the Persistent design. A null modifier or an unlisted
    /// class name returns false.
    /// </summary>
    public bool TryGetDisplayOverride(RoomModifierData roomStateModifier, out CharacterTriggerData.DisplayCategory displayCategory, out TooltipDesigner.TooltipDesignType tooltipDesignType)
    {
        displayCategory = CharacterTriggerData.DisplayCategory.Normal;
        tooltipDesignType = TooltipDesigner.TooltipDesignType.Persistent;
        if (roomStateModifier != null && stateModifierRoomStateModifiers.Contains(roomStateModifier.GetRoomStateModifierClassName()))
        {
            tooltipDesignType = TooltipDesigner.TooltipDesignType.StateModifier;
            displayCategory = CharacterTriggerData.DisplayCategory.StateModifier;
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Whether an effect may replace trigger visuals depends only on its state name being a key in
    /// cardEffectDisplayData.
    /// </summary>
    private bool HasDisplayData(CardEffectData cardEffectData)
    {
        string cardEffectName = cardEffectData.GetEffectStateName();
        return cardEffectDisplayData.ContainsKey(cardEffectName);
    }
    
    /// <summary>
    /// Unlisted triggers get defaultTriggerIcon instead of null.
    /// </summary>
    private Sprite GetIcon(CharacterTriggerData.Trigger trigger)
    {
        if (triggerIcons.TryGetValue(trigger, out Sprite spriteData))
        {
            return spriteData;
        }
        return defaultTriggerIcon;
    }

    /// <summary>
    /// Returns null and logs when a category is unconfigured; callers fall back to
    /// UNSET_DEFAULT_COLOR and the Default colour type.
    /// </summary>
    private IconBgData GetIconBgData(StatusEffectData.DisplayCategory statusEffectCategory)
    {
        if (statusEffectBackgroundData.TryGetValue(statusEffectCategory, out IconBgData iconBgData))
        {
            return iconBgData;
        }
        Log.Error(LogGroups.UI, $"Can't find StatusEffectDisplayData for StatusEffectData.Category {statusEffectCategory}");
        return null;
    }

    /// <summary>
    /// Same lookup for trigger categories. Every overload except the two status effect ones uses
    /// it.
    /// </summary>
    private IconBgData GetIconBgData(CharacterTriggerData.DisplayCategory triggerCategory)
    {
        if (triggerBackgroundData.TryGetValue(triggerCategory, out IconBgData iconBgData))
        {
            return iconBgData;
        }
        Log.Error(LogGroups.UI, $"Can't find TriggerDisplayData for CharacterTriggerData.DisplayCategory {triggerCategory}");
        return null;
    }

    /// <summary>
    /// Returns null and logs on a miss. GetDisplayCategory calls this only after HasDisplayData
    /// confirms the key, so its direct field access never sees null.
    /// </summary>
    private CardEffectDisplayData GetCardEffectDisplayData(string effectName)
    {
        if (cardEffectDisplayData.TryGetValue(effectName, out CardEffectDisplayData data))
        {
            return data;
        }
        Log.Error(LogGroups.UI, $"Can't find CardEffectDisplayData for card effect {effectName}");
        return null;
    }
}
