// Stand-in for the DOTween tweening plug-in: its sprite module (shortcut tweens of sprite renderers).
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTweenModuleSprite
    {
        /// <summary>Fades the sprite's alpha alone; its other channels stay as they are.</summary>
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this SpriteRenderer target, float endValue, float duration)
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
    }
}
