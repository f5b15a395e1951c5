/*
 * Makes this UI rect copy another RectTransform every frame. Normally it copies the pivot,
 * anchors, world position and size. When the followed rect sits in a world-space canvas, it
 * instead projects that rect's bounds through the main camera into this rect's parent space.
 */
using UnityEngine;

public class FollowRectTransform : MonoBehaviour
{
    [SerializeField] RectTransform transformToFollow;
    [SerializeField][Tooltip("transformToFollow is in a world space canvas and this transform is in a screen space canvas.")]
    bool transformFromWorldSpace;

    private RectTransform rectTransform;
    private RectTransform rectTransformParent;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        // With no parent, the expression falls back to this rect itself.
        rectTransformParent = transform.parent?.GetComponent<RectTransform>().OrNull() ?? rectTransform;
    }

    protected void Update()
    {
        if (isActiveAndEnabled && transformToFollow != null)
        {
            rectTransform.pivot = transformToFollow.pivot;
            rectTransform.anchorMin = transformToFollow.anchorMin;
            rectTransform.anchorMax = transformToFollow.anchorMax;

            if (transformFromWorldSpace)
            {
                var bounds = GameObjectUtil.TransformBoundsToOverlayCanvas(transformToFollow, Camera.main, rectTransformParent);
                // Centre anchors with a zero pivot make anchoredPosition the offset of the
                // lower-left corner from the parent's centre.
                rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                rectTransform.pivot = Vector2.zero;
                rectTransform.anchoredPosition = bounds.position;
                rectTransform.sizeDelta = bounds.size;
                // Returning here stops the direct position and size copy below from overwriting
                // the projected values.
                return;
            }
            rectTransform.position = transformToFollow.position;
            rectTransform.sizeDelta = transformToFollow.sizeDelta;
        }
    }
}
