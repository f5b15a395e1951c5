/*
 * A raycast filter that lets pointer raycasts pass through wherever the point falls inside
 * rectToIgnore.
 */
using UnityEngine;

namespace LansaLix {
    public sealed class IgnoreRaycastInRect : MonoBehaviour, ICanvasRaycastFilter {
        [AssertNotNull]
        [SerializeField]
        private RectTransform rectToIgnore;
        
        public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) {
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rectToIgnore, screenPoint, eventCamera, out Vector2 localPoint)) {
                return !rectToIgnore.rect.Contains(localPoint);
            }

            // If the screen point cannot be mapped onto the rectangle's plane, the raycast is
            // treated as valid.
            return true;
        }
    }
}
