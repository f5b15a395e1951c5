// Stand-in for the DOTween tweening plug-in: the shortcut tweens of transforms and materials.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // ---- killing by target ----

        /// <summary>Kills the tweens that target this component; returns how many.</summary>
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        // ---- Transform: position ----

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.position, v => target.position = Snap(v, snapping), endValue, duration, TweenMaths.Vector3);
        }

        public static TweenerCore<float, float, FloatOptions> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.position.x, x =>
            {
                Vector3 p = target.position;
                p.x = Snap(x, snapping);
                target.position = p;
            }, endValue, duration, TweenMaths.Float);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.localPosition, v => target.localPosition = Snap(v, snapping), endValue, duration, TweenMaths.Vector3);
        }

        public static TweenerCore<float, float, FloatOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.localPosition.x, x =>
            {
                Vector3 p = target.localPosition;
                p.x = Snap(x, snapping);
                target.localPosition = p;
            }, endValue, duration, TweenMaths.Float);
        }

        public static TweenerCore<float, float, FloatOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.localPosition.y, y =>
            {
                Vector3 p = target.localPosition;
                p.y = Snap(y, snapping);
                target.localPosition = p;
            }, endValue, duration, TweenMaths.Float);
        }

        public static TweenerCore<float, float, FloatOptions> DOLocalMoveZ(this Transform target, float endValue, float duration, bool snapping = false)
        {
            return Make(target, () => target.localPosition.z, z =>
            {
                Vector3 p = target.localPosition;
                p.z = Snap(z, snapping);
                target.localPosition = p;
            }, endValue, duration, TweenMaths.Float);
        }

        /// <summary>Moves to the end value in numJumps hops of the given height; a sequence, so that its ease shapes the whole jump.</summary>
        public static Sequence DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            int jumps = Math.Max(1, numJumps);
            // Each hop here is a sine arch added to a straight line. DOTween builds the height
            // from relative OutQuad tweens on Y that loop as a yoyo, twice per jump.
            TweenMath<Vector3, Vector3> jump = new TweenMath<Vector3, Vector3>
            {
                ToStart = v => v,
                Add = (a, b) => a + b,
                Sub = (a, b) => a - b,
                Evaluate = (t, a, b, p) => p == 1f ? b : a + (b - a) * p + Vector3.up * (jumpPower * Mathf.Abs(Mathf.Sin(Mathf.PI * jumps * p))),
            };
            TweenerCore<Vector3, Vector3, VectorOptions> hop = Make(target, () => target.localPosition, v => target.localPosition = Snap(v, snapping), endValue, duration, jump);
            hop.easeType = Ease.Linear;
            Sequence s = DOTween.Sequence().Append(hop);
            s.target = target;
            return s;
        }

        // ---- Transform: rotation ----

        public static TweenerCore<Vector3, Vector3, VectorOptions> DORotate(this Transform target, Vector3 endValue, float duration)
        {
            return Make(target, () => target.eulerAngles, v => target.eulerAngles = v, endValue, duration, TweenMaths.Euler);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            return Make(target, () => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration, TweenMaths.Euler);
        }

        public static TweenerCore<Quaternion, Quaternion, QuaternionOptions> DOLookAt(this Transform target, Vector3 towards, float duration)
        {
            // The end rotation is fixed here, when the call is made, from the position at that
            // moment. DOTween works out the look rotation when the tween starts up, so a move in
            // between gives a different end.
            Vector3 dir = towards - target.position;
            Quaternion end = dir == Vector3.zero ? target.rotation : Quaternion.LookRotation(dir);
            return Make(target, () => target.rotation, q => target.rotation = q, end, duration, TweenMaths.Rotation);
        }

        // ---- Transform: scale ----

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Make(target, () => target.localScale, v => target.localScale = v, endValue, duration, TweenMaths.Vector3);
        }

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static TweenerCore<float, float, FloatOptions> DOScaleX(this Transform target, float endValue, float duration)
        {
            return Make(target, () => target.localScale.x, x =>
            {
                Vector3 s = target.localScale;
                s.x = x;
                target.localScale = s;
            }, endValue, duration, TweenMaths.Float);
        }

        // ---- Transform: punch and shake (they end where they began) ----

        /// <summary>Pushes the scale by punch and springs back, vibrato times, each swing past the start scaled by elasticity.</summary>
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            int swings = Math.Max(1, vibrato);
            float back = Mathf.Clamp01(elasticity);
            TweenMath<Vector3, Vector3> math = Offsets(p =>
            {
                float wave = Mathf.Sin(p * swings * Mathf.PI);
                return punch * ((1f - p) * (wave < 0f ? wave * back : wave));
            });
            return Make(target, () => target.localScale, v => target.localScale = v, target.localScale, duration, math);
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            TweenMath<Vector3, Vector3> math = Offsets(Shake(duration, new Vector3(strength, strength, 0f), vibrato, randomness, fadeOut));
            return Make(target, () => target.localPosition, v => target.localPosition = Snap(v, snapping), target.localPosition, duration, math);
        }

        public static Tweener DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        {
            TweenMath<Vector3, Vector3> math = Offsets(Shake(duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut));
            return Make(target, () => target.localEulerAngles, v => target.localEulerAngles = v, target.localEulerAngles, duration, math);
        }

        public static Tweener DOShakeScale(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
        {
            TweenMath<Vector3, Vector3> math = Offsets(Shake(duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut));
            return Make(target, () => target.localScale, v => target.localScale = v, target.localScale, duration, math);
        }

        // ---- Material ----

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, string property, float duration)
        {
            // There is no HasProperty check, so this stub tweens a property the material lacks.
            // DOTween logs a warning for a missing material property and returns null instead of a
            // tween.
            return Make(target, () => target.GetColor(property), c => target.SetColor(property, c), endValue, duration, TweenMaths.Color);
        }

        public static TweenerCore<float, float, FloatOptions> DOFloat(this Material target, float endValue, string property, float duration)
        {
            return Make(target, () => target.GetFloat(property), f => target.SetFloat(property, f), endValue, duration, TweenMaths.Float);
        }

        // ---- helpers ----

        internal static TweenerCore<T, T, TOptions> Make<T, TOptions>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, TweenMath<T, T> math) where TOptions : struct
        {
            TweenerCore<T, T, TOptions> t = new TweenerCore<T, T, TOptions>(getter, setter, endValue, duration, math);
            t.target = target;
            return TweenManager.Add(t);
        }

        static TweenerCore<Vector3, Vector3, VectorOptions> Make(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, TweenMath<Vector3, Vector3> math)
            => Make<Vector3, VectorOptions>(target, getter, setter, endValue, duration, math);

        static TweenerCore<float, float, FloatOptions> Make(object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration, TweenMath<float, float> math)
            => Make<float, FloatOptions>(target, getter, setter, endValue, duration, math);

        static TweenerCore<Color, Color, ColorOptions> Make(object target, DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration, TweenMath<Color, Color> math)
            => Make<Color, ColorOptions>(target, getter, setter, endValue, duration, math);

        static TweenerCore<Quaternion, Quaternion, QuaternionOptions> Make(object target, DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration, TweenMath<Quaternion, Quaternion> math)
            => Make<Quaternion, QuaternionOptions>(target, getter, setter, endValue, duration, math);

        internal static float Snap(float v, bool snapping) => snapping ? Mathf.Round(v) : v;

        internal static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;

        // A tween that adds an offset, given by the eased progress, to the start value.
        static TweenMath<Vector3, Vector3> Offsets(Func<float, Vector3> offset) => new TweenMath<Vector3, Vector3>
        {
            ToStart = v => v,
            Add = (a, b) => a,
            Sub = (a, b) => Vector3.zero,
            Evaluate = (t, a, b, p) => p >= 1f ? a : a + offset(p),
        };

        // Random points (vibrato a second), each turned from the last by up to randomness degrees, fading out when asked.
        static Func<float, Vector3> Shake(float duration, Vector3 strength, int vibrato, float randomness, bool fadeOut)
        {
            int count = Math.Max(2, (int)(Math.Max(1, vibrato) * duration));
            // Seeded from the point count and vibrato, so every shake with the same duration and
            // vibrato follows the same path. DOTween picks new random points for each shake.
            System.Random rng = new System.Random(count * 7919 + vibrato);
            Vector3[] points = new Vector3[count + 1];
            double angle = rng.NextDouble() * 360.0;
            for (int i = 0; i < count; i++)
            {
                angle += 180.0 + (rng.NextDouble() * 2.0 - 1.0) * randomness;
                double rad = angle * Math.PI / 180.0;
                float reach = fadeOut ? 1f - (float)i / count : 1f;
                points[i] = new Vector3(strength.x * (float)Math.Cos(rad), strength.y * (float)Math.Sin(rad), strength.z * (float)Math.Sin(rad * 0.5)) * reach;
            }
            points[count] = Vector3.zero;
            return p =>
            {
                float x = Mathf.Clamp01(p) * count;
                int i = Math.Min((int)x, count - 1);
                return Vector3.Lerp(points[i], points[i + 1], x - i);
            };
        }
    }
}

namespace DG.Tweening.Core
{
    internal static partial class TweenMaths
    {
        // Euler angles that turn the short way round on each axis.
        internal static readonly TweenMath<Vector3, Vector3> Euler = new TweenMath<Vector3, Vector3>
        {
            ToStart = v => v,
            Add = (a, b) => a + b,
            Sub = (a, b) => a - b,
            Evaluate = (t, a, b, p) => p == 1f ? b : a + new Vector3(Mathf.DeltaAngle(a.x, b.x), Mathf.DeltaAngle(a.y, b.y), Mathf.DeltaAngle(a.z, b.z)) * p,
        };

        internal static readonly TweenMath<Quaternion, Quaternion> Rotation = new TweenMath<Quaternion, Quaternion>
        {
            ToStart = q => q,
            Add = (a, b) => a * b,
            Sub = (a, b) => Quaternion.Inverse(b) * a,
            Evaluate = (t, a, b, p) => p == 1f ? b : Quaternion.Slerp(a, b, p),
        };
    }
}
