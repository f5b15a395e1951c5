using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Colour helpers: alpha changes, comparison, and hex strings for rich text.
/// </summary>
public static class ColorUtil
{
    private static readonly Dictionary<Color, string> htmlStringRGBCache = new Dictionary<Color, string>();
    private static readonly Dictionary<Color, string> htmlStringRGBACache = new Dictionary<Color, string>();

    /// <summary>
    /// The colour with its alpha replaced.
    /// </summary>
    public static Color SetAlpha(this Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    /// <summary>
    /// True when each component of the two colours is approximately equal.
    /// </summary>
    public static bool Approximately(Color a, Color b)
    {
        return Mathf.Approximately(a.r, b.r)
            && Mathf.Approximately(a.g, b.g)
            && Mathf.Approximately(a.b, b.b)
            && Mathf.Approximately(a.a, b.a);
    }

    /// <summary>
    /// ColorUtility.ToHtmlStringRGB, kept per colour so that rich text built every frame does not
    /// format the same colour again.
    /// </summary>
    public static string ToHtmlStringRGBCached(this Color color)
    {
        if (!htmlStringRGBCache.TryGetValue(color, out string html))
        {
            html = ColorUtility.ToHtmlStringRGB(color);
            htmlStringRGBCache[color] = html;
        }
        return html;
    }

    /// <summary>
    /// ColorUtility.ToHtmlStringRGBA, kept per colour.
    /// </summary>
    public static string ToHtmlStringRGBACached(Color color)
    {
        if (!htmlStringRGBACache.TryGetValue(color, out string html))
        {
            html = ColorUtility.ToHtmlStringRGBA(color);
            htmlStringRGBACache[color] = html;
        }
        return html;
    }
}
