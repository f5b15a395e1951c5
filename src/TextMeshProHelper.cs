/*
 * Extension methods for TMP_Text that turn null text into an empty string and, unless told
 * otherwise, refresh font and layout through the object's Localize component. GetLocalizeComponent
 * adds that component when it is missing, so any call that uses localization leaves one on the
 * object. Other helpers switch between a localization term and literal text, re-enable curved text
 * components, and test for blank text.
 */
using ExtendedTMPro;
using Febucci.UI;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class TextMeshProHelper
{
    public static void SetTextSafe(this TMP_Text tmp_text, string text, bool localize = true)
    {
        tmp_text.SetText(text ?? string.Empty, true);

        if (localize)
        {
            tmp_text.GetLocalizeComponent().UpdateFontAndLayout();
        }
    }

    public static void SetTextSafeWithAnimator(this TMP_Text tmp_text, TextAnimator_TMP textAnimator, string text, bool localize = true)
    {
        textAnimator.SetText(text ?? string.Empty);

        if (localize)
        {
            tmp_text.GetLocalizeComponent().UpdateFontAndLayout();
        }
    }

    public static void SetTextSafe(this TMP_Text tmp_text, string text, float arg0, bool localize = true)
    {
        tmp_text.SetText(text ?? string.Empty, arg0);

        if (localize)
        {
            tmp_text.GetLocalizeComponent().UpdateFontAndLayout();
        }
    }

    public static void SetTextSafe(this TMP_Text tmp_text, string text, float arg0, float arg1, bool localize = true)
    {
        tmp_text.SetText(text ?? string.Empty, arg0, arg1);

        if (localize)
        {
            tmp_text.GetLocalizeComponent().UpdateFontAndLayout();
        }
    }

    public static void SetTextSafe(this TMP_Text tmp_text, string text, float arg0, float arg1, float arg2, bool localize = true)
    {
        tmp_text.SetText(text ?? string.Empty, arg0, arg1, arg2);

        if (localize)
        {
            tmp_text.GetLocalizeComponent().UpdateFontAndLayout();
        }
    }

    public static void SetCurvedText(this ExtendedTextMeshProUGUI tmp_text, string text)
    {
        // Disabling before the write and enabling after it runs the component's OnDisable and
        // OnEnable around the new text.
        tmp_text.enabled = false;
        tmp_text.SetTextSafe(text);
        tmp_text.enabled = true;
    }
    
    public static void RefreshCurvedText(this ExtendedTextMeshProUGUI tmp_text)
    {
        // Toggling enabled runs OnDisable then OnEnable without changing the text.
        tmp_text.enabled = false;
        tmp_text.enabled = true;
    }

    public static void SetLocKey(this TMP_Text tmp_text, string key)
    {
        // Text is cleared through both SetText and the text property before the term is set, so no
        // old text is left while the term applies.
        tmp_text.SetText(string.Empty, true);
        tmp_text.text = string.Empty;
        tmp_text.GetLocalizeComponent().SetTerm(key);
    }

    public static void SetTextOrLocKey(this TMP_Text tmp_text, string text)
    {
        // Text that has a translation is used as a key. Otherwise the term is cleared first, so no
        // earlier key stays set, and then the literal text is written.
        if (LocalizationExtensions.HasTranslation(text))
        {
            tmp_text.SetLocKey(text);
        }
        else
        {
            tmp_text.SetLocKey(string.Empty);
            tmp_text.SetTextSafe(text);
        }
    }

    public static void SetOverrideLanguage(this TMP_Text tmp_text, string overrideLanguage)
    {
        tmp_text.GetLocalizeComponent().SetOverrideLanguage(overrideLanguage);
    }

    public static Localize GetLocalizeComponent(this TMP_Text tmp_text)
    {
        // TryGetComponent keeps a second Localize from being added.
        if (!tmp_text.TryGetComponent<Localize>(out var localizeComponent))
        {
            localizeComponent = tmp_text.gameObject.AddComponent<Localize>();
        }

        return localizeComponent;
    }

    public static bool IsEmpty(this TMP_Text tmp_text)
    {
        // True for null, empty or whitespace-only text.
        return string.IsNullOrWhiteSpace(tmp_text.text);
    }
}
