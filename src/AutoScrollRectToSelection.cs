using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Each frame, scrolls the content so a newly selected descendant lies inside the viewport minus
/// padding.
/// </summary>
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
        if (smoothScroll && needsScroll)
        {
            SmoothScrollToTarget();
        }
    }

    private void CheckForSelectionChange()
    {
        GameObject gameObject = EventSystem.current?.currentSelectedGameObject;
        // Only reacts to a change of selection, so the player can still scroll away from the
        // current item.
        if (gameObject != lastSelectedObject && gameObject != null && content != null)
        {
            // Recorded even when the object is outside the content, so it is not checked again
            // every frame.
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
        // Forces layout first so the corners below reflect this frame's positions.
        Canvas.ForceUpdateCanvases();
        Vector3[] array = new Vector3[4];
        target.GetWorldCorners(array);
        Vector3[] array2 = new Vector3[4];
        viewport.GetWorldCorners(array2);
        // Corners 0 and 2 are bottom-left and top-right; all are brought into viewport space so
        // they compare directly.
        Vector2 vector = viewport.InverseTransformPoint(array[0]);
        Vector2 vector2 = viewport.InverseTransformPoint(array[2]);
        Vector2 vector3 = viewport.InverseTransformPoint(array2[0]);
        Vector2 vector4 = viewport.InverseTransformPoint(array2[2]);
        Vector2 zero = Vector2.zero;
        if (scrollRect.horizontal)
        {
            float x = vector.x;
            float x2 = vector2.x;
            float x3 = vector3.x;
            float x4 = vector4.x;
            // Only the nearer edge is corrected. E.g. target bottom -120, viewport bottom -100,
            // padding 10 gives offset -30.
            if (x < x3 + padding)
            {
                zero.x = x - (x3 + padding);
            }
            else if (x2 > x4 - padding)
            {
                zero.x = x2 - (x4 - padding);
            }
        }
        if (scrollRect.vertical)
        {
            float y = vector.y;
            float y2 = vector2.y;
            float y3 = vector3.y;
            float y4 = vector4.y;
            if (y < y3 + padding)
            {
                zero.y = y - (y3 + padding);
            }
            else if (y2 > y4 - padding)
            {
                zero.y = y2 - (y4 - padding);
            }
        }
        if (zero != Vector2.zero)
        {
            // The offset is converted from viewport space to content space, so scaled hierarchies
            // scroll by the right amount.
            Vector2 vector5 = content.InverseTransformVector(viewport.TransformVector(zero));
            Vector2 a = content.anchoredPosition - vector5;
            if (smoothScroll)
            {
                targetScrollPosition = a;
                needsScroll = true;
            }
            else
            {
                content.anchoredPosition = a;
            }
        }
    }

    private void SmoothScrollToTarget()
    {
        if (content == null)
        {
            return;
        }
        // Uses unscaled time so scrolling still works while the game is paused; moves a fraction
        // of the way each frame.
        content.anchoredPosition = Vector2.Lerp(content.anchoredPosition, targetScrollPosition, Time.unscaledDeltaTime * scrollSpeed);
        // Snaps once within 0.1 units, since the lerp only approaches the target.
        if (Vector2.Distance(content.anchoredPosition, targetScrollPosition) < 0.1f)
        {
            content.anchoredPosition = targetScrollPosition;
            needsScroll = false;
        }
    }
}
