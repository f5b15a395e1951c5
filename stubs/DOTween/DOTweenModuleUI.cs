// Stand-in for the DOTween tweening plug-in: its UI module (shortcut tweens of canvas groups, graphics, rect transforms, scroll rects and sliders).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return ShortcutExtensions.Make<float, FloatOptions>(target, () => target.alpha, a => target.alpha = a, endValue, duration, TweenMaths.Float);
        }

        /// <summary>Fades the graphic's alpha alone; its other channels stay as they are.</summary>
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
        {
            Color end = target.color;
            end.a = endValue;
            return ShortcutExtensions.Make<Color, ColorOptions>(target, () => target.color, c =>
            {
                Color now = target.color;
                now.a = c.a;
                target.color = now;
            }, end, duration, TweenMaths.Color);
        }

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
        {
            return ShortcutExtensions.Make<Color, ColorOptions>(target, () => target.color, c => target.color = c, endValue, duration, TweenMaths.Color);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Make<Vector2, VectorOptions>(target, () => target.anchoredPosition,
                v => target.anchoredPosition = snapping ? new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)) : v, endValue, duration, TweenMaths.Vector2);
        }

        public static TweenerCore<float, float, FloatOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Make<float, FloatOptions>(target, () => target.anchoredPosition.y, y =>
            {
                Vector2 p = target.anchoredPosition;
                p.y = ShortcutExtensions.Snap(y, snapping);
                target.anchoredPosition = p;
            }, endValue, duration, TweenMaths.Float);
        }

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Make<Vector2, VectorOptions>(target, () => target.sizeDelta,
                v => target.sizeDelta = snapping ? new Vector2(Mathf.Round(v.x), Mathf.Round(v.y)) : v, endValue, duration, TweenMaths.Vector2);
        }

        public static Tweener DOVerticalNormalizedPos(this ScrollRect target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Make<float, FloatOptions>(target, () => target.verticalNormalizedPosition,
                v => target.verticalNormalizedPosition = ShortcutExtensions.Snap(v, snapping), endValue, duration, TweenMaths.Float);
        }

        public static TweenerCore<float, float, FloatOptions> DOValue(this Slider target, float endValue, float duration, bool snapping = false)
        {
            return ShortcutExtensions.Make<float, FloatOptions>(target, () => target.value,
                v => target.value = ShortcutExtensions.Snap(v, snapping), endValue, duration, TweenMaths.Float);
        }
    }
}
