/*
 * Each LateUpdate, compares the EventSystem's current selection with the last one seen and, when a
 * new selection lies under the ScrollRect's content, moves the content so that selection's rect
 * fits inside the viewport shrunk by padding. The needed shift is measured in viewport space,
 * converted into content space, and then either applied at once or stored as a target.
 * SmoothScrollToTarget eases toward that target over later frames, with needsScroll as the flag
 * shared between the two paths.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class AutoScrollRectToSelection : MonoBehaviour
{
    [SerializeField]
    private float scrollSpeed = 10f;

    [SerializeField]
    private float padding;

    [SerializeField]
    private bool smoothScroll;

    private ScrollRect scrollRect;

    private RectTransform viewport;

    private RectTransform content;

    /// <summary>
    /// Remembered so a selection triggers a scroll only when it first becomes selected; a selection
    /// outside the content still updates it.
    /// </summary>
    private GameObject lastSelectedObject;

    private Vector2 targetScrollPosition;

    private bool needsScroll;

    private void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
        viewport = scrollRect.viewport;
        content = scrollRect.content;
    }

    private void LateUpdate()
    {
        CheckForSelectionChange();
        // Smooth movement keeps running on later frames without a new selection until the target
        // is reached.
        if (smoothScroll && needsScroll)
        {
            SmoothScrollToTarget();
        }
    }

    private void CheckForSelectionChange()
    {
        GameObject gameObject = EventSystem.current?.currentSelectedGameObject;
        // A null selection is ignored and does not reset lastSelectedObject, so reselecting the
        // same object after a deselection does not scroll again.
        if (gameObject != lastSelectedObject && gameObject != null && content != null)
        {
            lastSelectedObject = gameObject;
            if (gameObject.transform.IsChildOf(content))
            {
                RectTransform component = gameObject.GetComponent<RectTransform>();
                if (component != null)
                {
                    ScrollToElement(component);
                }
            }
        }
    }

    private void ScrollToElement(RectTransform target)
    {
        if (viewport == null || content == null || target == null || scrollRect == null)
        {
            return;
        }
        // Forces pending canvas layout to rebuild so the corner positions read below reflect
        // current sizes.
        Canvas.ForceUpdateCanvases();
        Vector3[] targetCorners = new Vector3[4];
        target.GetWorldCorners(targetCorners);
        Vector3[] viewportCorners = new Vector3[4];
        viewport.GetWorldCorners(viewportCorners);
        // World corner 0 is bottom-left and 2 is top-right; converting both rects into
        // viewport-local space lets their edges be compared on the same axes.
        Vector2 targetMin = viewport.InverseTransformPoint(targetCorners[0]);
        Vector2 targetMax = viewport.InverseTransformPoint(targetCorners[2]);
        Vector2 viewportMin = viewport.InverseTransformPoint(viewportCorners[0]);
        Vector2 viewportMax = viewport.InverseTransformPoint(viewportCorners[2]);
        Vector2 offset = Vector2.zero;
        if (scrollRect.horizontal)
        {
            float targetMinX = targetMin.x;
            float targetMaxX = targetMax.x;
            float viewportMinX = viewportMin.x;
            float viewportMaxX = viewportMax.x;
            // Example: viewport x from -100 to 100, padding 10, target x from -130 to -60 gives
            // offset.x = -130 - (-90) = -40; the low edge is checked first, so a target wider than
            // the padded viewport gets its low edge aligned.
            if (targetMinX < viewportMinX + padding)
            {
                offset.x = targetMinX - (viewportMinX + padding);
            }
            else if (targetMaxX > viewportMaxX - padding)
            {
                offset.x = targetMaxX - (viewportMaxX - padding);
            }
        }
        if (scrollRect.vertical)
        {
            float targetMinY = targetMin.y;
            float targetMaxY = targetMax.y;
            float viewportMinY = viewportMin.y;
            float viewportMaxY = viewportMax.y;
            if (targetMinY < viewportMinY + padding)
            {
                offset.y = targetMinY - (viewportMinY + padding);
            }
            else if (targetMaxY > viewportMaxY - padding)
            {
                offset.y = targetMaxY - (viewportMaxY - padding);
            }
        }
        if (offset != Vector2.zero)
        {
            // The offset goes from viewport-local to world and then to content-local space, so it
            // stays correct when the two transforms differ in scale.
            Vector2 contentOffset = content.InverseTransformVector(viewport.TransformVector(offset));
            // Subtracting moves the content opposite to the overshoot: an offset.x of -40 shifts
            // the content by +40, pulling the target inward; the result is not clamped to the
            // scroll limits here.
            Vector2 targetPosition = content.anchoredPosition - contentOffset;
            if (smoothScroll)
            {
                // A newer selection overwrites the target while an earlier animation is still
                // running.
                targetScrollPosition = targetPosition;
                needsScroll = true;
            }
            else
            {
                content.anchoredPosition = targetPosition;
            }
        }
    }

    private void SmoothScrollToTarget()
    {
        if (content == null)
        {
            return;
        }
        // Unscaled time keeps this working when the time scale is 0; each frame covers a fraction
        // dt*speed of the remaining distance, e.g. 0.016*10 = 16%, so it eases out and never lands
        // exactly.
        content.anchoredPosition = Vector2.Lerp(content.anchoredPosition, targetScrollPosition, Time.unscaledDeltaTime * scrollSpeed);
        // Snapping within 0.1 units ends the otherwise endless approach and clears the flag.
        if (Vector2.Distance(content.anchoredPosition, targetScrollPosition) < 0.1f)
        {
            content.anchoredPosition = targetScrollPosition;
            needsScroll = false;
        }
    }
}
