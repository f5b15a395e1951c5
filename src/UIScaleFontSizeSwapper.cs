/*
 * Sets a TMP label's font size, and its auto-size maximum, to a default or large value based on
 * the UI scale mode.
 */
using TMPro;
using UnityEngine;
public class UIScaleFontSizeSwapper : UIScaleSwapper {

    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    private int defaultSize;

    [SerializeField]
    private int largeSize;

    public override void SetUIScaleMode(PreferencesManager.UIScaleMode uiScaleMode) {
        SetSize(uiScaleMode == PreferencesManager.UIScaleMode.Large ? largeSize : defaultSize);
    }

    void SetSize(int size) {
        if (label) {
            // Capping fontSizeMax keeps auto-sizing from growing the text beyond the chosen size.
            label.fontSizeMax = size;
            label.fontSize = size;
        }
    }
}
