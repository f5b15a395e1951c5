using I2.Loc;
using TMPro;

/// <summary>
/// Layout of a tooltip for Arabic, which reads right to left.
/// </summary>
public static class ArabicTooltipLayout
{
    /// <summary>
    /// Right-aligns a non-empty title when the current language is Arabic. In other languages the
    /// title keeps the alignment it has.
    /// </summary>
    public static void Apply(TMP_Text titleText, string title)
    {
        if (titleText == null || string.IsNullOrEmpty(title))
        {
            return;
        }

        string languageCode = LocalizationManager.CurrentLanguageCode;
        if (languageCode != null && languageCode.StartsWith("ar"))
        {
            titleText.alignment = TextAlignmentOptions.Right;
        }
    }
}
