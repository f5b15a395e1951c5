// Stand-in for the Spine runtime (namespace Spine): skeleton data, bones, animations with their event timelines, and the track-based animation state; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Spine
{
    /// <summary>A list whose backing array is open to the caller.</summary>
    public class ExposedList<T> : IEnumerable<T>
    {
        public T[] Items;
        public int Count;

        public ExposedList() : this(4)
        {
        }

        /// <summary>
        /// Spine's ExposedList throws for a negative capacity and, when full, at least doubles its
        /// array, so there Items is often longer than Count; here a negative capacity gives an
        /// empty array and Add grows the array by one slot.
        /// </summary>
        public ExposedList(int capacity)
        {
            Items = new T[Math.Max(0, capacity)];
        }

        public void Add(T item)
        {
            if (Count == Items.Length)
            {
                // The array is kept exactly full, so that a caller walking Items meets only live entries.
                Array.Resize(ref Items, Count + 1);
            }
            Items[Count++] = item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return Items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BoneData
    {
        public BoneData(int index, string name, BoneData parent)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            Index = index;
            Name = name;
            Parent = parent;
        }

        public int Index { get; }
        public string Name { get; }
        public BoneData Parent { get; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class Bone
    {
        public Bone(BoneData data, Skeleton skeleton, Bone parent)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            Skeleton = skeleton;
            Parent = parent;
        }

        public BoneData Data { get; }
        public Skeleton Skeleton { get; }
        public Bone Parent { get; }

        /// <summary>The bone's place in the skeleton's space: its setup position added up along its parents.</summary>
        public float WorldX => Data.X + (Parent?.WorldX ?? 0f);

        /// <summary>
        /// In Spine, WorldX and WorldY are fields set by Skeleton.UpdateWorldTransform and include
        /// rotation, scale and the skeleton's own position; here they are worked out on every read
        /// from setup offsets alone, with nothing to update first.
        /// </summary>
        public float WorldY => Data.Y + (Parent?.WorldY ?? 0f);
    }

    public class EventData
    {
        public EventData(string name)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }
    }

    public class Event
    {
        public Event(float time, EventData data)
        {
            Time = time;
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public EventData Data { get; }
        public float Time { get; }
    }

    public abstract class Timeline
    {
        protected Timeline(int frameCount)
        {
            Frames = new float[frameCount];
        }

        public float[] Frames { get; }
        public int FrameCount => Frames.Length;
    }

    /// <summary>The events of an animation, each at its time.</summary>
    public class EventTimeline : Timeline
    {
        public EventTimeline(int frameCount) : base(frameCount)
        {
            Events = new Event[frameCount];
        }

        public Event[] Events { get; }

        public void SetFrame(int frame, Event e)
        {
            Frames[frame] = e.Time;
            Events[frame] = e;
        }
    }

    public class Animation
    {
        public Animation(string name, ExposedList<Timeline> timelines, float duration)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // Spine throws for null timelines, while here they become an empty list.
            Timelines = timelines ?? new ExposedList<Timeline>();
            Duration = duration;
        }

        public string Name { get; }
        public ExposedList<Timeline> Timelines { get; }
        public float Duration { get; }

        /// <summary>The events with lastTime &lt; time &lt;= time (inclusive of both ends when lastTime is the start).</summary>
        internal void CollectEvents(float lastTime, float time, bool fromStart, List<Event> found)
        {
            foreach (Timeline timeline in Timelines)
            {
                if (!(timeline is EventTimeline events))
                    continue;
                for (int i = 0; i < events.FrameCount; i++)
                {
                    Event e = events.Events[i];
                    if (e == null)
                        continue;
                    float t = events.Frames[i];
                    if ((t > lastTime || (fromStart && t >= lastTime)) && t <= time)
                        found.Add(e);
                }
            }
            found.Sort((a, b) => a.Time.CompareTo(b.Time));
        }
    }

    public class SkeletonData
    {
        public string Name { get; set; }
        public ExposedList<BoneData> Bones { get; } = new ExposedList<BoneData>();
        public ExposedList<Animation> Animations { get; } = new ExposedList<Animation>();

        public Animation FindAnimation(string animationName)
        {
            if (animationName == null)
                throw new ArgumentNullException(nameof(animationName));
            foreach (Animation a in Animations)
                if (a.Name == animationName)
                    return a;
            return null;
        }

    }

    public class Skeleton
    {
        public Skeleton(SkeletonData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            foreach (BoneData boneData in data.Bones)
            {
                Bone parent = boneData.Parent == null ? null : Bones.Items[boneData.Parent.Index];
                Bones.Add(new Bone(boneData, this, parent));
            }
        }

        public SkeletonData Data { get; }
        public ExposedList<Bone> Bones { get; } = new ExposedList<Bone>();

        public Bone FindBone(string boneName)
        {
            if (boneName == null)
                throw new ArgumentNullException(nameof(boneName));
            foreach (Bone b in Bones)
                if (b.Data.Name == boneName)
                    return b;
            return null;
        }
    }

    public class AnimationStateData
    {
        public AnimationStateData(SkeletonData skeletonData)
        {
            SkeletonData = skeletonData ?? throw new ArgumentNullException(nameof(skeletonData));
        }

        public SkeletonData SkeletonData { get; }
    }

    /// <summary>One animation played (or waiting to play) on a track.</summary>
    public class TrackEntry
    {
        internal float lastTime;
        internal bool started;
        internal bool firedStart;
        internal bool completedOnce;
        internal TrackEntry next;
        float trackTime;

        public Animation Animation { get; internal set; }
        public bool Loop { get; set; }
        internal float Delay { get; set; }

        /// <summary>Time on the track since the entry began; setting it skips the events in between.</summary>
        public float TrackTime
        {
            get => trackTime;
            set
            {
                trackTime = value;
                lastTime = value;
                firedStart = value > 0f;
                started = true;
            }
        }

        internal void Advance(float delta) => trackTime += delta;
    }

    /// <summary>Plays animations on tracks over time, firing their events and completions.</summary>
    public class AnimationState
    {
        public delegate void TrackEntryDelegate(TrackEntry trackEntry);

        public delegate void TrackEntryEventDelegate(TrackEntry trackEntry, Event e);

        static readonly Animation EmptyAnimation = new Animation("<empty>", new ExposedList<Timeline>(0), 0f);

        readonly List<TrackEntry> tracks = new List<TrackEntry>();
        readonly List<Event> eventBuffer = new List<Event>();

        public AnimationState(AnimationStateData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public AnimationStateData Data { get; }

        /// <summary>
        /// Only Complete and Event exist here; Spine's AnimationState also raises Start, Interrupt,
        /// End and Dispose, none of which this class fires.
        /// </summary>
        public event TrackEntryDelegate Complete;
        public event TrackEntryEventDelegate Event;

        public TrackEntry GetCurrent(int trackIndex) => trackIndex >= 0 && trackIndex < tracks.Count ? tracks[trackIndex] : null;

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            Animation animation = Data.SkeletonData.FindAnimation(animationName);
            if (animation == null)
                throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return SetAnimation(trackIndex, animation, loop);
        }

        public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
        {
            if (animation == null)
                throw new ArgumentNullException(nameof(animation));
            TrackEntry entry = NewEntry(animation, loop);
            SetCurrent(trackIndex, entry);
            entry.started = true;
            return entry;
        }

        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            Animation animation = Data.SkeletonData.FindAnimation(animationName);
            if (animation == null)
                throw new ArgumentException("Animation not found: " + animationName, nameof(animationName));
            return AddAnimation(trackIndex, animation, loop, delay);
        }

        /// <summary>Queues an animation after the last one on the track; a delay of 0 or less counts from the end of that one.</summary>
        TrackEntry AddAnimation(int trackIndex, Animation animation, bool loop, float delay)
        {
            // In Spine this overload is public, and for a delay of 0 or less it also subtracts the
            // mix duration and, for a looping entry, counts to the end of its current loop rather
            // than of the first pass.
            if (animation == null)
                throw new ArgumentNullException(nameof(animation));
            TrackEntry last = GetCurrent(trackIndex);
            TrackEntry entry = NewEntry(animation, loop);
            if (last == null)
            {
                SetCurrent(trackIndex, entry);
                entry.Delay = Math.Max(0f, delay);
                return entry;
            }
            while (last.next != null)
                last = last.next;
            last.next = entry;
            entry.Delay = delay <= 0f ? Math.Max(0f, last.Animation.Duration + delay) : delay;
            return entry;
        }

        /// <summary>
        /// mixDuration is ignored: each track switches to the empty animation at once, while Spine
        /// fades the current animations out over that time.
        /// </summary>
        public void SetEmptyAnimations(float mixDuration)
        {
            for (int i = 0; i < tracks.Count; i++)
            {
                if (tracks[i] != null)
                    SetAnimation(i, EmptyAnimation, false);
            }
        }

        public void ClearTracks()
        {
            tracks.Clear();
        }

        /// <summary>Moves every track on by delta seconds: events that are passed fire, then the completions, then queued entries begin.</summary>
        public void Update(float delta)
        {
            // Spine's Update only moves time on, and events and completions are raised from Apply,
            // which also poses the skeleton; this class has no Apply, so they fire here.
            for (int i = 0; i < tracks.Count; i++)
            {
                TrackEntry entry = tracks[i];
                if (entry == null)
                    continue;
                float step = delta;
                if (!entry.started)
                {
                    // An entry added to an empty track waits out its delay first.
                    entry.Delay -= step;
                    if (entry.Delay > 0f)
                        continue;
                    step = -entry.Delay;
                    entry.Delay = 0f;
                    entry.started = true;
                }
                entry.Advance(step);
                Fire(entry, entry.lastTime, entry.TrackTime, !entry.firedStart);
                entry.firedStart = true;
                entry.lastTime = entry.TrackTime;
                if (tracks.Count <= i || tracks[i] != entry)
                    continue;
                TrackEntry next = entry.next;
                if (next != null && entry.TrackTime >= next.Delay)
                {
                    float over = entry.TrackTime - next.Delay;
                    SetCurrent(i, next);
                    next.started = true;
                    next.Advance(over);
                    Fire(next, 0f, next.TrackTime, true);
                    next.firedStart = true;
                    next.lastTime = next.TrackTime;
                }
            }
        }

        static TrackEntry NewEntry(Animation animation, bool loop)
        {
            return new TrackEntry { Animation = animation, Loop = loop };
        }

        void SetCurrent(int trackIndex, TrackEntry entry)
        {
            while (tracks.Count <= trackIndex)
                tracks.Add(null);
            tracks[trackIndex] = entry;
        }

        // Fires the events and completions met between two track times, loop by loop.
        void Fire(TrackEntry entry, float from, float to, bool fromStart)
        {
            Animation animation = entry.Animation;
            float duration = animation.Duration;
            if (duration <= 0f)
            {
                if (!entry.completedOnce)
                    Completed(entry);
                return;
            }
            if (!entry.Loop)
            {
                if (entry.completedOnce)
                    return;
                eventBuffer.Clear();
                animation.CollectEvents(from, Math.Min(to, duration), fromStart, eventBuffer);
                FireEvents(entry);
                if (to >= duration)
                    Completed(entry);
                return;
            }
            int fromLoop = (int)(from / duration);
            int toLoop = (int)(to / duration);
            for (int loop = fromLoop; loop <= toLoop && loop - fromLoop < 1000; loop++)
            {
                float start = loop == fromLoop ? from - loop * duration : 0f;
                float end = loop == toLoop ? to - loop * duration : duration;
                eventBuffer.Clear();
                animation.CollectEvents(start, end, fromStart || loop != fromLoop, eventBuffer);
                FireEvents(entry);
                if (loop < toLoop)
                    Completed(entry);
            }
        }

        void FireEvents(TrackEntry entry)
        {
            foreach (Event e in eventBuffer.ToArray())
            {
                Event?.Invoke(entry, e);
            }
        }

        void Completed(TrackEntry entry)
        {
            entry.completedOnce = true;
            Complete?.Invoke(entry);
        }
    }
}
