using System.Collections.Generic;
using LansaLix;
using UnityEngine;

/// <summary>
/// The targeting arrow drawn from a card to the pointer: a row of points along a curve that bends
/// upwards between its two ends, the last point being the head.
/// </summary>
public class GameUISpline : MonoBehaviour
{
    [SerializeField]
    private List<GameUISplinePoint> points = new List<GameUISplinePoint>();

    [SerializeField]
    private Canvas canvas;

    [SerializeField, Tooltip("How far the middle of the curve rises, as a share of the distance between its ends.")]
    private float curveHeight = 0.3f;

    [SerializeField]
    private float headPulseSize = 0.1f;

    private bool isEnabled;
    private SelectionStyle selectionStyle;

    public bool IsEnabled() => isEnabled;

    public void SetEnabled(bool enabled)
    {
        isEnabled = enabled;
        foreach (GameUISplinePoint point in points)
        {
            point.SetVisible(enabled);
        }
    }

    /// <summary>
    /// Colors the points with the style's outline color; the head pulses when the style changes.
    /// </summary>
    public void SetSelectionStyle(SelectionStyle style)
    {
        if (style == null || style == selectionStyle)
        {
            return;
        }
        selectionStyle = style;
        foreach (GameUISplinePoint point in points)
        {
            point.SetColor(style.OutlineColor);
        }
        if (isEnabled && points.Count > 0)
        {
            points[points.Count - 1].PulsePoint(headPulseSize);
        }
    }

    /// <summary>
    /// Lays the points out from origin to target, both in screen space: a quadratic curve whose
    /// control point is raised above the middle of the two ends.
    /// </summary>
    public void GenerateCurve(Vector2 origin, Vector2 target)
    {
        if (points.Count == 0)
        {
            return;
        }
        RectTransform parent = (canvas != null ? canvas.transform : transform) as RectTransform;
        Camera worldCamera = canvas != null ? canvas.worldCamera : null;
        Vector2 control = (origin + target) * 0.5f + Vector2.up * Vector2.Distance(origin, target) * curveHeight;
        int last = points.Count - 1;
        for (int i = 0; i <= last; i++)
        {
            float t = last == 0 ? 1f : (float)i / last;
            float u = 1f - t;
            Vector2 screenPoint = u * u * origin + 2f * u * t * control + t * t * target;
            points[i].SetScreenPosition(parent, screenPoint, worldCamera);
        }
    }
}
