// Stand-in for the DOTween tweening plug-in: the ease curves (progress 0..1 to eased progress).
using System;
using UnityEngine;

namespace DG.Tweening.Core
{
    using DG.Tweening;

    internal static class EaseManager
    {
        const float HalfPi = (float)(Math.PI / 2.0);

        internal static float Evaluate(Tween t, float p)
        {
            if (t.easeCurve != null)
                return t.easeCurve.Evaluate(p);
            float s = t.easeOvershoot;
            switch (t.easeType)
            {
                case Ease.Linear:
                    return p;
                case Ease.InSine:
                    return 1f - (float)Math.Cos(p * HalfPi);
                case Ease.OutSine:
                    return (float)Math.Sin(p * HalfPi);
                case Ease.InOutSine:
                    return -0.5f * ((float)Math.Cos(Math.PI * p) - 1f);
                case Ease.InQuad:
                    return p * p;
                case Ease.InOutQuad:
                    return p < 0.5f ? 2f * p * p : 1f - 2f * (1f - p) * (1f - p);
                case Ease.InCubic:
                    return p * p * p;
                case Ease.OutCubic:
                {
                    float q = 1f - p;
                    return 1f - q * q * q;
                }
                case Ease.InOutCubic:
                {
                    if (p < 0.5f)
                        return 4f * p * p * p;
                    float q = 1f - p;
                    return 1f - 4f * q * q * q;
                }
                case Ease.InQuart:
                    return p * p * p * p;
                case Ease.InBack:
                    return p * p * ((s + 1f) * p - s);
                case Ease.OutBack:
                {
                    float q = p - 1f;
                    return q * q * ((s + 1f) * q + s) + 1f;
                }
                case Ease.InOutFlash:
                    return Flash(p, s);
                default:
                    // Unset and OutQuad: the plug-in's default ease.
                    return 1f - (1f - p) * (1f - p);
            }
        }

        // Goes back and forth between start and end, an odd number of times so that it ends at the end,
        // smoothed at both ends.
        static float Flash(float p, float flashes)
        {
            int n = Math.Max(1, (int)Math.Round(flashes));
            // An even count is raised to the next odd one, so this flash always ends on the end
            // value, whatever the overshoot. In DOTween, an even number of flashes ends the tween
            // back on its start value.
            if (n % 2 == 0)
                n++;
            float x = p * n;
            int step = Math.Min((int)x, n - 1);
            float f = x - step;
            f = f * f * (3f - 2f * f);
            return (step & 1) == 0 ? f : 1f - f;
        }
    }
}
