/*
 * Uniformly scales the transform in x and y by a default or large factor based on the UI scale
 * mode, keeping z at 1.
 */
using UnityEngine;

public class UIScaleTransformScaleSwapper : UIScaleSwapper {

    [SerializeField]
    private float defaultScale = 1.0f;

    [SerializeField]
    private float largeScale = 1.0f;

    public override void SetUIScaleMode(PreferencesManager.UIScaleMode uiScaleMode) {
        float scale = uiScaleMode == PreferencesManager.UIScaleMode.Large ? largeScale : defaultScale;
        transform.localScale = new Vector3(scale, scale, 1.0f);
    }
}
