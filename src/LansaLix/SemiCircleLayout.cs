/*
 * Places the child RectTransforms on an arc around this transform, one fixed angle step apart and
 * centred on CenterAngle. It does this again on enable and whenever the children change. Inactive
 * children are skipped unless IncludeInactiveChildren is set.
 */
using UnityEngine;

namespace LansaLix
{
    public class SemiCircleLayout : MonoBehaviour
    {
        /// <summary>
        /// The distance from the center
        /// </summary>
        public float RadialDistance;
        [Range(0, 360)]
        public float CenterAngle;
        [Range(0, 360)]
        public float ForceOffsetAngle;
        public bool IncludeInactiveChildren = false;
        public float VerticalScale = 1f;

        protected void OnEnable()
        {
            Refresh();
        }

        protected void OnTransformChildrenChanged()
        {
            Refresh();
        }

        public void Refresh()
        {
            int childCount = transform.childCount;

            // From here, childCount counts only the children that will be placed.
            if (!IncludeInactiveChildren)
            {
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i);
                    if (!child.gameObject.activeSelf) childCount--;
                }
            }

            // With 4 children and no forced angle, the step is 45, centerOffset is 67.5, and
            // CenterAngle 90 gives 22.5, 67.5, 112.5 and 157.5 degrees. With zero children the
            // float division gives infinity, and the loop places nothing.
            float offsetAngle = ForceOffsetAngle == 0 ? 180f / childCount : ForceOffsetAngle;

            float centerOffset = (childCount - 1) * offsetAngle / 2f;

            float initialOffset = CenterAngle - centerOffset;

            for (int i = 0; i < transform.childCount; i++)
            {
                // Every child must be a RectTransform, because the explicit cast throws on any
                // other kind of child.
                RectTransform child = (RectTransform)transform.GetChild(i);
                if (child != null && (child.gameObject.activeSelf || IncludeInactiveChildren))
                {
                    // VerticalScale squashes the arc into an ellipse. The angle only moves on for
                    // placed children, so skipped children leave no gap.
                    Vector3 v = new Vector3(Mathf.Cos(initialOffset * Mathf.Deg2Rad), Mathf.Sin(initialOffset * Mathf.Deg2Rad) * VerticalScale, 0);
                    child.localPosition = v * RadialDistance;
                    initialOffset = initialOffset + offsetAngle;
                }
            }
        }
    }
}
