/*
 * Switches the colour of a Graphic on the same GameObject among a serialized list, either
 * instantly or as a DOTween colour tween. The index overloads and ToggleColor look up the list
 * entry and record it as the current index. The Color overload finds the Graphic on first use and
 * does the actual change. At most one tween is kept, and it is killed on destroy.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LansaLix.Logging;

namespace LansaLix
{
    [RequireComponent(typeof(Graphic))]
    public sealed class ColorSwapper : MonoBehaviour
    {
        [SerializeField] private List<Color> colors = new List<Color>();

        private int     currentColorIndex;
        private Graphic graphic;
        private Tween   colorTween;

        private void OnDestroy()
        {
            colorTween?.Kill();
        }

        [ContextMenu("ToggleColor")]
        public void ToggleColor()
        {
            ++currentColorIndex;
            // Wraps to the first entry; with an empty list the index resets to 0 and SetColor
            // rejects it, so nothing changes.
            if (currentColorIndex > colors.Count - 1)
            {
                currentColorIndex = 0;
            }

            SetColor(currentColorIndex, 0, Ease.Unset, 0);
        }

        public bool SetAlternativeColor(bool alternative, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            // False maps to entry 0 and true to entry 1; returns false if that entry does not
            // exist.
            return SetColor(alternative ? 1 : 0, tweenTime, tweenEasing, delay);
        }

        public bool SetColor(int index, float tweenTime = 0f, Ease tweenEasing = Ease.Unset, float delay = 0f)
        {
            if ((index >= 0) && (index < colors.Count))
            {
                SetColor(colors[index], tweenTime, tweenEasing, delay);
                currentColorIndex = index;
                return true;
            }

            return false;
        }

        public void SetColor(Color color, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            if ((graphic == null) && TryGetComponent(out Graphic g))
            {
                graphic = g;
            }

            if (graphic == null)
            {
                Log.Error(LogGroups.UI, $"Color swapper cannot find a {typeof(Graphic)} component to set color.");
                return;
            }

            if (tweenTime > 0)
            {
                // Killing any running tween first stops an earlier one from fighting this one.
                colorTween?.Kill();
                colorTween = graphic.DOColor(color, tweenTime).SetDelay(delay);
                if (tweenEasing != Ease.Unset)
                {
                    colorTween
                    .SetEase(tweenEasing);
                }
            }
            else
            {
                // Also killed here, or a still-running tween would overwrite the instant colour.
                colorTween?.Kill();
                graphic.color = color;
            }
        }
    }
}
