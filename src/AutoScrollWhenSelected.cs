/*
 * When this element receives a select event, finds the nearest parent ScrollRect and moves its
 * content so the element's world rect falls back inside the viewport's world rect, offset by
 * padding. ScrollToKeepTargetVisible compares the two world bounds and calls at most one vertical
 * and one horizontal helper. Each helper writes the content's anchoredPosition directly, with no
 * animation.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AutoScrollWhenSelected : MonoBehaviour, ISelectHandler, IEventSystemHandler
{
    [SerializeField]
    private int padding = 15;

    private ScrollRect scrollRect;

    private RectTransform viewportRectTransform;

    private Rect viewportBounds;

    private RectTransform rectTransform;

    public void OnSelect(BaseEventData eventData)
    {
        // Cached after the first successful lookup; without a parent ScrollRect nothing happens.
        scrollRect = scrollRect ?? GetComponentInParent<ScrollRect>();
        if (scrollRect)
        {
            rectTransform = rectTransform ?? base.transform as RectTransform;
            ScrollToKeepTargetVisible(rectTransform);
        }
    }

    public void ScrollToKeepTargetVisible(RectTransform rectTransform)
    {
        // Reads scrollRect, so a ScrollRect must already have been found by OnSelect before this
        // runs.
        viewportRectTransform = viewportRectTransform ?? scrollRect.viewport.transform as RectTransform;
        if (!viewportRectTransform || !rectTransform)
        {
            return;
        }
        // Stored in a field because the helpers read its height or width.
        viewportBounds = GameObjectUtil.GetWorldBounds(viewportRectTransform);
        Rect worldBounds = GameObjectUtil.GetWorldBounds(rectTransform);
        // Vertical and horizontal checks are separate, so a corner item can move both ways. Each
        // vertical call sets the horizontal axis to 0; the horizontal call keeps the vertical position.
        if (worldBounds.yMax > viewportBounds.yMax)
        {
            ScrollToTargetPoint(worldBounds.max, 0f);
        }
        else if (worldBounds.yMin < viewportBounds.yMin)
        {
            ScrollToTargetPoint(worldBounds.min, 1f);
        }
        if (worldBounds.xMax > viewportBounds.xMax)
        {
            ScrollHorizontallyToTargetPoint(worldBounds.max, 1f);
        }
        else if (worldBounds.xMin < viewportBounds.xMin)
        {
            ScrollHorizontallyToTargetPoint(worldBounds.min, 0f);
        }
    }

    private void ScrollToTargetPoint(Vector3 targetPoint, float yPivot)
    {
        Vector3 worldOffset = scrollRect.content.position - targetPoint;
        // yPivot selects no shift (0, target above the viewport) or a full viewport height (1,
        // target below).
        worldOffset.y -= yPivot * viewportBounds.height;
        Vector3 localOffset = scrollRect.transform.InverseTransformVector(worldOffset);
        // With padding 15, yPivot 0 subtracts 15 from local y and yPivot 1 adds 15.
        localOffset.y += (yPivot - 0.5f) * padding * 2f;
        localOffset.x = 0f;
        scrollRect.content.anchoredPosition = localOffset;
    }

    private void ScrollHorizontallyToTargetPoint(Vector3 targetPoint, float xPivot)
    {
        Vector3 worldOffset = scrollRect.content.position - targetPoint;
        worldOffset.x += xPivot * viewportBounds.width;
        Vector3 localOffset = scrollRect.transform.InverseTransformVector(worldOffset);
        // The sign is the reverse of the vertical case: with padding 15, xPivot 1 subtracts 15
        // from local x and xPivot 0 adds 15.
        localOffset.x -= (xPivot - 0.5f) * padding * 2f;
        localOffset.y = scrollRect.content.anchoredPosition.y;
        scrollRect.content.anchoredPosition = localOffset;
    }
}
