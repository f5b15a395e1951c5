/*
 * Base for preview panels that position themselves beside a target RectTransform. Place scales the
 * object for the large-UI preference, resolves a side through UIElementTooltipContainer, moves to
 * that side's anchor point pushed out by margin, and can pin one axis at its current value. If a
 * subclass supplies PreviewRectTransform, its pivot is set to match the side and it is then
 * shifted back inside the screen less the four buffers; without one, neither step runs.
 */
using UnityEngine;

public abstract class PreviewTooltip : MonoBehaviour
{
    protected enum Axis
    {
        None,
        Horizontal,
        Vertical
    }

    [Range(0f, 1f)][SerializeField] protected float tooltipSidePivot = 0.5f;
    [SerializeField] protected TooltipSide tooltipSide;
    [SerializeField] protected float margin = 5f;
    [SerializeField] protected Axis lockAxis;

    [SerializeField] protected float bottomBuffer = 10;
    [SerializeField] protected float topBuffer = 10;
    [SerializeField] protected float LeftBuffer = 10;
    [SerializeField] protected float RightBuffer = 10;

    [SerializeField] protected float largeUIScale = 1.2f;

    protected virtual RectTransform PreviewRectTransform { get; set; }

    protected void Place(RectTransform target)
    {
        float scale = PreferencesManager.Instance.UseLargeUIScale() ? largeUIScale : 1f;
        GameObjectUtil.SetScale(transform, scale, scale, float.NaN);

        Vector3[] corners = new Vector3[4];
        target.GetWorldCorners(corners);
        TooltipSide side = UIElementTooltipContainer.ResolveSide(target.position, tooltipSide);
        Vector3 position = UIElementTooltipContainer.GetPositionFromCorners(corners, side, tooltipSidePivot);
        // The margin pushes away from the target along the side's direction; diagonal sides move
        // on both axes, so margin 5 on BottomLeft subtracts 5 from x and from y. Sides not listed
        // here get no margin.
        switch (side)
        {
        case TooltipSide.Top:
            position.y += margin;
            break;
        case TooltipSide.Bottom:
            position.y -= margin;
            break;
        case TooltipSide.Left:
            position.x -= margin;
            break;
        case TooltipSide.Right:
            position.x += margin;
            break;
        case TooltipSide.TopLeft:
            position.x -= margin;
            position.y += margin;
            break;
        case TooltipSide.TopRight:
            position.x += margin;
            position.y += margin;
            break;
        case TooltipSide.BottomLeft:
            position.x -= margin;
            position.y -= margin;
            break;
        case TooltipSide.BottomRight:
            position.x += margin;
            position.y -= margin;
            break;
        }

        // Horizontal keeps the current x so that only y follows the target; Vertical keeps the
        // current y.
        if (lockAxis == Axis.Horizontal)
        {
            position.x = transform.position.x;
        }
        else if (lockAxis == Axis.Vertical)
        {
            position.y = transform.position.y;
        }

        if (PreviewRectTransform != null)
        {
            // The pivot is set before moving, so the new position refers to the edge or corner
            // facing the target.
            PreviewRectTransform.pivot = UIElementTooltipContainer.GetPivot(side, tooltipSidePivot, 0);
        }
        transform.position = position;

        if (PreviewRectTransform != null)
        {
            Vector3[] previewsCorners = new Vector3[4];
            PreviewRectTransform.GetWorldCorners(previewsCorners);
            // Bounds are in Screen pixels and are compared directly with the preview's world
            // corners.
            if (Camera.main != null)
            {
                float top = Screen.height - topBuffer;
                float bottom = bottomBuffer;
                float right = Screen.width - RightBuffer;
                float left = LeftBuffer;

                float highestY = Mathf.Max(previewsCorners[0].y, previewsCorners[1].y, previewsCorners[2].y, previewsCorners[3].y);
                float lowestY = Mathf.Min(previewsCorners[0].y, previewsCorners[1].y, previewsCorners[2].y, previewsCorners[3].y);
                float highestX = Mathf.Max(previewsCorners[0].x, previewsCorners[1].x, previewsCorners[2].x, previewsCorners[3].x);
                float lowestX = Mathf.Min(previewsCorners[0].x, previewsCorners[1].x, previewsCorners[2].x, previewsCorners[3].x);

                // Corners are read once, before any shift, so when the preview overflows both ends
                // the deltas add: with Screen.height 1080 and buffers of 10, lowestY 0 and
                // highestY 1100 give +10 then -30, a net move of -20.
                if (lowestY < bottom)
                {
                    float delta = bottom - lowestY;
                    GameObjectUtil.AdjustPosition(transform, y: delta);
                }
                if (highestY > top)
                {
                    float delta = top - highestY;
                    GameObjectUtil.AdjustPosition(transform, y: delta);
                }                
                if (lowestX < left)
                {
                    float delta = left - lowestX;
                    GameObjectUtil.AdjustPosition(transform, x: delta);
                }              
                if (highestX > right)
                {
                    float delta = right - highestX;
                    GameObjectUtil.AdjustPosition(transform, x: delta);
                }
            }
        }
    }
}
