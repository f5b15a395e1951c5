/*
 * An asset that maps each color category to a default color and two alternates for color-vision
 * accessibility modes. GetColor honors the mode only for entries flagged as remappable, and
 * GetDefaultColor ignores the mode entirely. A category with no entry yields white.
 */
using RotaryHeart.Lib.SerializableDictionary;
using LansaLix;
using UnityEngine;

[CreateAssetMenu(menuName = "Hades/ColorDisplayData", order = 2409)]
public sealed class ColorDisplayData : ScriptableObject
{
    [System.Serializable]
    public sealed class ColorDictionary : SerializableDictionaryBase<ColorType, ColorEntry>
    {
    }

    public enum ColorType
    {
        Default,
        Positive,
        Negative,
        Persistent,
        Trigger,
        StateModifier
    }

    [System.Serializable]
    public struct ColorEntry
    {
        /// <summary>
        /// When false, both alternate colors are ignored and the default is used in every mode.
        /// </summary>
        public bool isRemappable;

        public Color defaultColor;

        public Color redGreenAlternateColor;

        public Color blueYellowAlternateColor;
    }

    [SerializeField]
    private ColorDictionary colorDictionary;

    /// <summary>
    /// Example: a non-remappable Positive entry returns defaultColor even in BlueYellow mode. A
    /// mode outside the three handled cases also falls through to defaultColor.
    /// </summary>
    public Color GetColor(ColorType colorType, PreferencesManager.AccessibilityColorMode accessibilityColorMode)
    {
        if (colorDictionary.TryGetValue(colorType, out var value))
        {
            if (value.isRemappable)
            {
                switch (accessibilityColorMode)
                {
                case PreferencesManager.AccessibilityColorMode.Default:
                    return value.defaultColor;
                case PreferencesManager.AccessibilityColorMode.RedGreen:
                    return value.redGreenAlternateColor;
                case PreferencesManager.AccessibilityColorMode.BlueYellow:
                    return value.blueYellowAlternateColor;
                }
            }
            return value.defaultColor;
        }
        return Color.white;
    }

    public Color GetDefaultColor(ColorType colorType)
    {
        Color white = Color.white;
        if (colorDictionary.TryGetValue(colorType, out var value))
        {
            white = value.defaultColor;
        }
        return white;
    }
}
