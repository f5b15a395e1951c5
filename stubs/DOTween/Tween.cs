// Stand-in for the DOTween tweening plug-in: tweens, their timeline (delay, loops, ease) and callbacks.
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public float timeScale = 1f;
        public object id;
        /// <summary>
        /// Internal in this stub, so code outside this assembly can't read it. DOTween has target
        /// as a public field.
        /// </summary>
        internal object target;
        public bool active { get; internal set; } = true;

        internal float delay;
        internal float elapsedDelay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = LoopType.Restart;
        internal Ease easeType;
        internal AnimationCurve easeCurve;
        internal float easeOvershoot = 1.70158f;
        internal bool autoKill = true;
        internal bool isIndependentUpdate;
        internal bool isRelative;
        internal bool isPlaying = true;
        internal bool isComplete;
        internal bool startupDone;
        internal bool playedOnce;
        internal bool loopRendered;
        internal Sequence parent;

        /// <summary>
        /// Only start, update, complete and kill callbacks exist here. DOTween also has play,
        /// pause, rewind and step-complete callbacks, so per-loop events are never raised by this
        /// stub.
        /// </summary>
        internal TweenCallback onStart;
        internal TweenCallback onUpdate;
        public TweenCallback onComplete;
        internal TweenCallback onKill;

        // Time within the current loop (0..duration) and the loops done so far.
        internal float position;
        internal int completedLoops;

        internal Tween(Ease ease)
        {
            easeType = ease;
        }

        internal bool IsInfinite => loops < 0;
        internal float FullPosition => completedLoops * duration + position;
        internal float FullDuration => IsInfinite ? float.PositiveInfinity : duration * loops;

        // Length of this tween inside a sequence: its delay and its loops (an endless nested tween plays once).
        internal float SequencedLength => delay + duration * Math.Max(1, loops);

        /// <summary>Reads the start values from the target (once, when the tween first plays).</summary>
        internal abstract void Startup();

        /// <summary>Shows the tween at a time inside one loop; the ease is still to be applied.</summary>
        internal abstract void Render(float loopTime, bool callbacks, bool loopStart);

        internal float EaseTime(float loopTime)
        {
            if (duration <= 0f)
                return 1f;
            return EaseManager.Evaluate(this, Mathf.Clamp01(loopTime / duration));
        }

        // Time inside the current loop as rendered: a yoyo loop runs backwards.
        float LoopTime(int loop, float pos) => loopType == LoopType.Yoyo && (loop & 1) == 1 ? duration - pos : pos;

        /// <summary>Advances the tween by dt seconds of its own clock.</summary>
        internal void Advance(float dt)
        {
            if (!active || isComplete)
                return;
            if (elapsedDelay < delay)
            {
                elapsedDelay += dt;
                if (elapsedDelay < delay)
                    return;
                dt = elapsedDelay - delay;
                elapsedDelay = delay;
            }
            GotoFull(FullPosition + dt, true, true);
        }

        /// <summary>Moves to a time past the delay, across loops: the inner callbacks fire when asked, its own OnComplete when asked.</summary>
        internal void GotoFull(float full, bool callbacks, bool fireComplete)
        {
            if (!active)
                return;
            if (!startupDone)
            {
                startupDone = true;
                Startup();
            }
            if (!playedOnce)
            {
                playedOnce = true;
                if (fireComplete)
                    Fire(onStart);
                if (!active)
                    return;
            }
            if (full < 0f)
                full = 0f;
            bool reachEnd = !IsInfinite && full >= FullDuration;
            if (duration <= 0f)
            {
                Render(0f, callbacks, !loopRendered);
                completedLoops = IsInfinite ? 0 : loops;
                position = 0f;
            }
            else
            {
                int targetLoop = reachEnd ? loops - 1 : (int)(full / duration);
                float targetPos = reachEnd ? duration : full - targetLoop * duration;
                if (completedLoops > targetLoop)
                {
                    completedLoops = targetLoop;
                    Render(LoopTime(targetLoop, targetPos), false, false);
                }
                else
                {
                    // Finish each loop that is passed on the way, so that the callbacks inside it are met.
                    for (int guard = 0; completedLoops < targetLoop && active; guard++)
                    {
                        if (guard > 1000)
                        {
                            completedLoops = targetLoop;
                            break;
                        }
                        Render(LoopTime(completedLoops, duration), callbacks, !loopRendered);
                        completedLoops++;
                        loopRendered = false;
                    }
                    if (!active)
                        return;
                    Render(LoopTime(completedLoops, targetPos), callbacks, !loopRendered);
                }
                loopRendered = true;
                position = targetPos;
                if (reachEnd)
                {
                    completedLoops = loops;
                    position = 0f;
                }
            }
            if (!active)
                return;
            if (callbacks || fireComplete)
                Fire(onUpdate);
            if (reachEnd && !isComplete)
            {
                isComplete = true;
                if (fireComplete && active)
                    Fire(onComplete);
                if (autoKill && parent == null)
                    TweenManager.Kill(this);
            }
        }

        /// <summary>Back to the start (the delay included), showing the start values if it had begun.</summary>
        internal void Rewind(bool includeDelay)
        {
            if (startupDone)
                Render(LoopTime(0, 0f), false, false);
            completedLoops = 0;
            position = 0f;
            loopRendered = false;
            isComplete = false;
            if (includeDelay)
                elapsedDelay = 0f;
        }

        /// <summary>Straight to the end of its last loop; the callbacks inside a sequence fire only when asked.</summary>
        internal void Complete(bool withCallbacks)
        {
            if (!active || isComplete || IsInfinite)
                return;
            elapsedDelay = delay;
            GotoFull(FullDuration, withCallbacks, true);
        }

        internal void Kill()
        {
            if (!active)
                return;
            active = false;
            isPlaying = false;
            Killed();
            Fire(onKill);
        }

        internal virtual void Killed()
        {
        }

        /// <summary>Runs a callback; one that throws is logged and counts as run, so it doesn't fire again.</summary>
        internal static void Fire(TweenCallback callback)
        {
            try
            {
                callback?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal virtual bool HasTarget(object targetOrId) => Equals(target, targetOrId) || (id != null && Equals(id, targetOrId));
    }

    public abstract class Tweener : Tween
    {
        internal Tweener() : base(DOTween.defaultEaseType)
        {
        }

        public abstract Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false);
    }

    public sealed class Sequence : Tween
    {
        struct Item
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
        }

        readonly System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();
        float lastInsert;
        float rendered;

        internal Sequence() : base(Ease.Linear)
        {
        }

        internal void AddTween(float at, Tween t)
        {
            if (t == null)
                return;
            TweenManager.Nest(t, this);
            lastInsert = at;
            items.Add(new Item { at = at, tween = t });
            duration = Math.Max(duration, at + t.SequencedLength);
        }

        internal void AddCallback(float at, TweenCallback callback)
        {
            lastInsert = at;
            items.Add(new Item { at = at, callback = callback });
            duration = Math.Max(duration, at);
        }

        internal void AddInterval(float interval)
        {
            lastInsert = duration;
            duration += interval;
        }

        internal void PrependTime(float interval)
        {
            for (int i = 0; i < items.Count; i++)
            {
                Item item = items[i];
                item.at += interval;
                items[i] = item;
            }
            duration += interval;
        }

        internal float Duration => duration;
        internal float LastInsert => lastInsert;

        internal override void Startup()
        {
        }

        internal override void Render(float loopTime, bool callbacks, bool loopStart)
        {
            float to = EaseTime(loopTime) * duration;
            float from = rendered;
            if (loopStart && loopType == LoopType.Restart && from > 0f)
            {
                // A new loop from the start: the children go back to their start first, quietly.
                Move(from, 0f, false, false);
                from = 0f;
            }
            Move(from, to, callbacks, loopStart);
            rendered = to;
        }

        void Move(float from, float to, bool callbacks, bool inclusiveStart)
        {
            if (to >= from)
            {
                for (int i = 0; i < items.Count && active; i++)
                {
                    Item item = items[i];
                    if (item.tween == null)
                    {
                        bool crossed = (item.at > from || (inclusiveStart && item.at == from)) && item.at <= to;
                        if (crossed && callbacks)
                            Fire(item.callback);
                        continue;
                    }
                    float end = item.at + item.tween.SequencedLength;
                    if (end < from || item.at > to || (end == from && item.tween.isComplete))
                        continue;
                    GotoChild(item, to, callbacks);
                }
            }
            else
            {
                for (int i = items.Count - 1; i >= 0 && active; i--)
                {
                    Item item = items[i];
                    if (item.tween == null)
                    {
                        bool crossed = item.at < from && item.at >= to;
                        if (crossed && callbacks)
                            Fire(item.callback);
                        continue;
                    }
                    float end = item.at + item.tween.SequencedLength;
                    if (item.at > from || end < to || !item.tween.startupDone)
                        continue;
                    GotoChild(item, to, callbacks);
                }
            }
        }

        static void GotoChild(Item item, float seqTime, bool callbacks)
        {
            Tween t = item.tween;
            float local = seqTime - item.at;
            if (local < t.delay && !t.startupDone)
                return;
            float full = Mathf.Clamp(local - t.delay, 0f, t.duration * Math.Max(1, t.loops));
            if (t.isComplete && full < t.duration * Math.Max(1, t.loops))
            {
                t.isComplete = false;
                t.completedLoops = Math.Min(t.completedLoops, Math.Max(1, t.loops) - 1);
                t.position = t.duration;
            }
            int savedLoops = t.loops;
            if (t.loops < 0)
                t.loops = 1;
            t.GotoFull(full, callbacks, callbacks);
            t.loops = savedLoops;
        }

        internal override void Killed()
        {
            foreach (Item item in items)
                item.tween?.Kill();
        }
    }
}

namespace DG.Tweening.Core
{
    using DG.Tweening;

    /// <summary>A tween of one value, read with a getter and written with a setter.</summary>
    public sealed class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        internal T2 startValue;
        internal T2 endValue;
        internal T2 changeValue;
        internal DOGetter<T1> getter;
        internal DOSetter<T1> setter;

        internal readonly TweenMath<T1, T2> math;
        internal bool hasFromValue;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration, TweenMath<T1, T2> math)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
            this.math = math;
        }

        internal override void Startup()
        {
            if (!hasFromValue)
            {
                startValue = math.ToStart(getter());
                if (isRelative)
                    endValue = math.Add(startValue, endValue);
            }
            changeValue = math.Sub(endValue, startValue);
        }

        internal override void Render(float loopTime, bool callbacks, bool loopStart)
        {
            if (target is UnityEngine.Object unityTarget && unityTarget == null)
            {
                // The target is gone: the tween ends quietly, as the plug-in's safe mode does.
                TweenManager.Kill(this);
                return;
            }
            setter(math.Evaluate(this, startValue, endValue, EaseTime(loopTime)));
        }

        internal void SetFrom(T2 fromValue, bool setImmediately, bool relative)
        {
            startValue = relative ? math.Add(math.ToStart(getter()), fromValue) : fromValue;
            hasFromValue = true;
            if (setImmediately)
                setter(math.Evaluate(this, startValue, endValue, 0f));
        }

        public override Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false)
        {
            // A value of another type throws InvalidCastException here, while DOTween logs an
            // error and leaves the tween as it is. DOTween also rewinds the tween after changing
            // its end value; this stub keeps its current time and only recomputes changeValue once
            // startup is done.
            endValue = (T2)newEndValue;
            isRelative = false;
            if (newDuration > 0f)
                duration = newDuration;
            if (startupDone)
            {
                if (snapStartValue)
                    startValue = math.ToStart(getter());
                changeValue = math.Sub(endValue, startValue);
            }
            return this;
        }
    }

    /// <summary>How one kind of value is read, added and blended.</summary>
    internal sealed class TweenMath<T1, T2>
    {
        public Func<T1, T2> ToStart;
        public Func<T2, T2, T2> Add;
        public Func<T2, T2, T2> Sub;
        public Func<Tween, T2, T2, float, T1> Evaluate;
    }
}
