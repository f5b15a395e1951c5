/*
 * Sets the RectTransform height, keeping its anchors, to a default or large value based on the UI
 * scale mode.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIScaleTransformHeightSwapper : UIScaleSwapper {

    [SerializeField]
    private int defaultHeight;

    [SerializeField]
    private int largeHeight;

    public override void SetUIScaleMode(PreferencesManager.UIScaleMode uiScaleMode) {
        (transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, uiScaleMode == PreferencesManager.UIScaleMode.Large ? largeHeight : defaultHeight);
    }
}
