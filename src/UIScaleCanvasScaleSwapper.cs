/*
 * Switches the CanvasScaler reference resolution between a default and a large value when the UI
 * scale preference changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIScaleCanvasScaleSwapper : UIScaleSwapper {

    [SerializeField]
    private CanvasScaler canvasScaler;

    [SerializeField]
    private Vector2 defaultResolution;

    [SerializeField]
    private Vector2 largeResolution;

    public override void SetUIScaleMode(PreferencesManager.UIScaleMode uiScaleMode) {
        // Any mode other than Large uses the default resolution.
        Vector2 resolution = uiScaleMode == PreferencesManager.UIScaleMode.Large ? largeResolution : defaultResolution;
        canvasScaler.referenceResolution = resolution;
    }
}
