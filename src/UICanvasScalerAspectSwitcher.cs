/*
 * Chooses which screen axis a CanvasScaler matches, depending on whether the canvas is narrower
 * than the reference resolution, and re-checks whenever its RectTransform resizes.
 * ExecuteInEditMode makes it apply in the editor as well.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
[RequireComponent(typeof(CanvasScaler))]
public class UICanvasScalerAspectSwitcher : MonoBehaviour {

    CanvasScaler canvasScaler;
    RectTransform rectTransform;

    void OnEnable() {
        OnRectTransformDimensionsChange();
    }

    void OnRectTransformDimensionsChange() {
        if (!canvasScaler) canvasScaler = GetComponent<CanvasScaler>();
        if (!rectTransform) rectTransform = GetComponent<RectTransform>();

        Vector2 sizeDelta = rectTransform.sizeDelta;
        float newScreenAspectRatio = sizeDelta.x / sizeDelta.y ;
        Vector2 resolution = canvasScaler.referenceResolution;
        float referenceAspectRatio = resolution.x / resolution.y;

        // For example, a 1024x768 canvas (1.33) against a 1920x1080 reference (1.78) gives 0,
        // matching width; wider screens give 1, matching height.
        canvasScaler.matchWidthOrHeight = newScreenAspectRatio < referenceAspectRatio ? 0 : 1;
    }

}
