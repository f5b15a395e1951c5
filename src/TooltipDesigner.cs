/*
 * Holds the tooltip styling data for the UI and answers lookups against it. Callers first turn a
 * status-effect or character-trigger display category into a design type through the static
 * tables. They then fetch that type's design data from the serialized design list, and finally ask
 * GetWidth for a pixel width. GetWidth matches the design's width class together with the current
 * or overridden UI scale mode against the width settings. When a design type is missing, the
 * lookups log and fall back: to null for design data, to Default for categories, and to the first
 * width setting for widths.
 */
using System.Collections.Generic;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "TooltipDesigner", menuName = "Hades/TooltipDesigner", order = 2009)]
public sealed class TooltipDesigner : ScriptableObject
{
    /// <summary>
    /// Width classes only key into widthSettings; the pixel values live in the serialized
    /// TooltipWidthSetting entries, one per width and scale-mode pair.
    /// </summary>
    public enum TooltipWidth
    {
        Default = 0,
        Wide,
        MegaWide,
        CardDetails
    }

    /// <summary>
    /// Unity serializes enum fields by their integer value, so existing members must keep their
    /// numbers; inserting or reordering entries would silently change which design saved assets
    /// point at.
    /// </summary>
    public enum TooltipDesignType
    {
        Default = 0,
        LoreHerzal,
        Boss, // story exposition tooltips that aren't level specific
        DefaultWide,   // a wider variant of the default
        #region Former Tooltip Color Types
        // Former Tooltip Color Types
        Positive,    // former style tooltip 1
        Negative,    // former style tooltip 2
        Persistent,  // former style tooltip 3
        Trigger,     // former style tooltip 4
        #endregion /// Former Tooltip Color Types
        Keyword,
        LoreMalicka,
        LoreHeph,
        /// <summary>
        /// The explicit 12 leaves 11 unassigned, so StateModifier through RelicTitle continue from
        /// 13 rather than from 12.
        /// </summary>
        DefaultMegaWide = 12, // a megawider variant of the default
        StateModifier,
        Title,
        Equipment,
        Ability,
        Tip,
        BossTitle,
        RelicTitle,
    }
    
    /// <summary>
    /// Covers only the five design types that share a color type; any other design type has no
    /// entry, so readers must use TryGetValue or ContainsKey.
    /// </summary>
    public static readonly Dictionary<TooltipDesignType, ColorDisplayData.ColorType> DesignTypeToColorType = new() 
    {
        { TooltipDesignType.Positive, ColorDisplayData.ColorType.Positive },
        { TooltipDesignType.Negative, ColorDisplayData.ColorType.Negative },
        { TooltipDesignType.Persistent, ColorDisplayData.ColorType.Persistent },
        { TooltipDesignType.Trigger, ColorDisplayData.ColorType.Trigger },
        { TooltipDesignType.StateModifier, ColorDisplayData.ColorType.StateModifier},
    };
    
    /// <summary>
    /// Only these four status categories have a design; GetTooltipDesignType warns and returns
    /// Default for any other category.
    /// </summary>
    private static readonly Dictionary<StatusEffectData.DisplayCategory, TooltipDesignType>
        StatusCategoryToTooltipDesign = new()
        {
            {  StatusEffectData.DisplayCategory.Positive,  TooltipDesignType.Positive },
            { StatusEffectData.DisplayCategory.Negative,  TooltipDesignType.Negative },
            { StatusEffectData.DisplayCategory.Persistent,  TooltipDesignType.Persistent },
            { StatusEffectData.DisplayCategory.Ability,  TooltipDesignType.Ability }
        };

    /// <summary>
    /// Three trigger categories are mapped; Normal triggers use the Trigger design, and unmapped
    /// categories fall back to Default in GetTooltipDesignType.
    /// </summary>
    private static readonly Dictionary<CharacterTriggerData.DisplayCategory, TooltipDesignType>
        TriggerDataCategoryToTooltipDesign = new() 
        {
            {  CharacterTriggerData.DisplayCategory.Normal,  TooltipDesignType.Trigger },
            { CharacterTriggerData.DisplayCategory.Persistent,  TooltipDesignType.Persistent },
            { CharacterTriggerData.DisplayCategory.StateModifier,  TooltipDesignType.StateModifier }
        };

    /// <summary>
    /// One row of the width table, read by GetWidth; a row applies only when both its scale mode
    /// and its width class match.
    /// </summary>
    [System.Serializable]
    public class TooltipWidthSetting
    {
        public PreferencesManager.UIScaleMode scaleMode;
        public TooltipWidth tooltipStyleWidth;
        public int width;
    }

    /// <summary>
    /// Read-only view of one serialized design entry; the values are set in the inspector and
    /// exposed through getter-only properties.
    /// </summary>
    [System.Serializable]
    public class TooltipDesignData
    {
        public TooltipDesignType tooltipDesignType { get { return _tooltipDesignType; } }
        public Sprite backgroundSprite { get { return _backgroundSprite; } }
        public FontStyles fontStyle { get { return _fontStyle; } }
        public Color fontColor { get { return _fontColor; } }
        public uint additionalTextRelativeSize { get { return _additionalTextRelativeSize; } }
        public TooltipWidth width { get { return _width; } }
        public Vector2Int contentPadding { get { return _contentPadding; } }
        [SerializeField]
        private TooltipDesignType _tooltipDesignType;
        [SerializeField]
        private Sprite _backgroundSprite;
        [SerializeField]
        private FontStyles _fontStyle;
        [SerializeField]
        private Color _fontColor = Color.white;
        /// <summary>
        /// The inspector clamps this to 0..100, and it defaults to 100 for new entries.
        /// </summary>
        [SerializeField]
        [Range(0, 100)]
        private uint _additionalTextRelativeSize = 100;
        [SerializeField]
        private TooltipWidth _width;
        [SerializeField]
        private Vector2Int _contentPadding;
    }

    [SerializeField]
    private Sprite recolorableSprite;
    [SerializeField]
    private List<TooltipWidthSetting> widthSettings;
    public float MinimumScale => minimumScale;
    [SerializeField]
    private float minimumScale = 0.8f;

    /// <summary>
    /// Linear scan of _tooltipDesigns in list order, so with duplicate entries for one type the
    /// first wins; a missing type logs an error and returns null, which callers must handle.
    /// </summary>
    public TooltipDesignData GetTooltipDesignData(TooltipDesignType tooltipDesignType)
    {
        foreach (var designData in _tooltipDesigns)
        {
            if (designData.tooltipDesignType == tooltipDesignType)
            {
                return designData;
            }
        }
        Log.Error(LogGroups.UI, $"Tooltip design data absent for design type - {tooltipDesignType}");
        return null;
    }
    
    [SerializeField]
    private List<TooltipDesignData> _tooltipDesigns = new List<TooltipDesignData>();
    
    public static TooltipDesignType GetTooltipDesignType(StatusEffectData.DisplayCategory displayCategory)
    {
        if (StatusCategoryToTooltipDesign.TryGetValue(displayCategory, out var designType))
        {
            return designType;
        }
                
        Log.Warning(LogGroups.UI, $"Failed to find tooltip design type for status effect display category {displayCategory}, using the default style instead.");
                
        return TooltipDesignType.Default;
    }

    public static TooltipDesignType GetTooltipDesignType(CharacterTriggerData.DisplayCategory displayCategory)
    {
        if (TriggerDataCategoryToTooltipDesign.TryGetValue(displayCategory, out var designType))
        {
            return designType;
        }
                
        Log.Warning(LogGroups.UI, $"Failed to find tooltip design type for character trigger display category {displayCategory}, using the default style instead.");
                
        return TooltipDesignType.Default;
    }
    /// <summary>
    /// Either override replaces its source: overrideScaleMode replaces the preference,
    /// overrideTooltipWidth replaces the design's width. tooltipDesignData is only read when no
    /// width override is given. Example: design width Wide, no overrides, current scale mode M
    /// returns the width of the first row with Wide and M. With no matching row it returns
    /// widthSettings[0].width, so the list needs at least one entry.
    /// </summary>
    public int GetWidth(TooltipDesignData tooltipDesignData, PreferencesManager.UIScaleMode? overrideScaleMode = null, TooltipWidth? overrideTooltipWidth = null)
    {
        var scaleMode = overrideScaleMode != null ? overrideScaleMode.GetValueOrDefault() : PreferencesManager.Instance.GetUIScaleMode();
        var tooltipWidth = overrideTooltipWidth != null ? overrideTooltipWidth.GetValueOrDefault() : tooltipDesignData.width;
        foreach (var widthSetting in widthSettings)
        {
            if (widthSetting.tooltipStyleWidth == tooltipWidth && widthSetting.scaleMode == scaleMode)
            {
                return widthSetting.width;
            }
        }
        // Return the default width as a failsafe
        return widthSettings[0].width;
    }
}
