/*
 * A UI marker for a spline point that can be shown, tinted, placed from a screen position and
 * pulsed with a scale punch tween.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix {
    public class GameUISplinePoint : MonoBehaviour {
        [SerializeField] private Image _sprite;

        private RectTransform _rt;

        private Vector3 _initialScale;
        
        private Tween _currentPunchTween;

        public void SetVisible(bool visible) {
            _sprite.enabled = visible;
        }


        public void SetColor(Color color) {
            _sprite.color = color;
        }

        public void SetScreenPosition(RectTransform parent, Vector2 sp, Camera worldCamera) {
            _rt = transform as RectTransform;
            Vector3 worldPos;
            // Converts the screen point to a world point on the parent rectangle's plane as seen
            // by worldCamera, then places the point there.
            RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, sp, worldCamera, out worldPos);
            _rt.position = worldPos;
        }

        public void PulsePoint(float pulseSize) {
            // Completing before killing snaps any running punch to its end, so the new punch
            // starts from the resting scale; with pulseSize 0.3 the scale briefly grows by 0.3 on
            // each axis over 0.22 seconds.
            _currentPunchTween?.Complete();
            _currentPunchTween?.Kill();
            
            Vector3 punchVector = new Vector3(pulseSize, pulseSize, pulseSize);
            _currentPunchTween = transform.DOPunchScale(punchVector, 0.22f, 0, 0.2f);
        }

        private void Start() {
            _initialScale = transform.localScale;
        }
    }
}
