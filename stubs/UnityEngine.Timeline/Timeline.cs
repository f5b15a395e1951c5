// Stand-in for the Timeline package (UnityEngine.Timeline): timelines of tracks, tracks of clips, and how a director plays them through the playables graph.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps
    {
        None = 0,
        SpeedMultiplier = 1 << 3,
    }

    public interface ITimelineClipAsset
    {
        ClipCaps clipCaps { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public readonly Type inspectedType;
        public TrackClipTypeAttribute(Type clipClass) { inspectedType = clipClass; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public readonly Type type;
        public TrackBindingTypeAttribute(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public Color color { get; }
        public TrackColorAttribute(float r, float g, float b) { color = new Color(r, g, b); }
    }

    /// <summary>One clip on a track: its asset, where it starts and how long it lasts, in seconds.</summary>
    [Serializable]
    public class TimelineClip
    {
        public PlayableAsset asset;
        public double start;
        public double duration;

        public double end => start + duration;
    }

    public abstract class TrackAsset : PlayableAsset
    {
        [SerializeField]
        List<TimelineClip> m_Clips = new List<TimelineClip>();

        internal List<TimelineClip> Clips => m_Clips;

        /// <summary>Adds a clip of a new T after the track's last clip, as long as the asset's own length.</summary>
        public TimelineClip CreateClip<T>() where T : PlayableAsset
        {
            double start = 0;
            foreach (TimelineClip c in m_Clips)
                start = Math.Max(start, c.end);
            T asset = ScriptableObject.CreateInstance<T>();
            // Unity's CreateClip gives the clip a default length when the asset's duration is
            // infinite, but this stub copies asset.duration as it is.
            var clip = new TimelineClip { asset = asset, start = start, duration = asset.duration };
            m_Clips.Add(clip);
            return clip;
        }

        /// <summary>The playable that mixes the track's clips, one input each.</summary>
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) =>
            Playable.Create(graph, inputCount);

        /// <summary>A track is played through the timeline that holds it, so it makes no playable of its own.</summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Null;

        public override double duration
        {
            get
            {
                double end = 0;
                foreach (TimelineClip c in m_Clips)
                    end = Math.Max(end, c.end);
                return end;
            }
        }
    }

    public class TimelineAsset : PlayableAsset
    {
        [SerializeField]
        List<TrackAsset> m_Tracks = new List<TrackAsset>();

        internal List<TrackAsset> Tracks => m_Tracks;

        public T CreateTrack<T>(string trackName) where T : TrackAsset
        {
            T track = ScriptableObject.CreateInstance<T>();
            track.name = trackName;
            m_Tracks.Add(track);
            return track;
        }

        /// <summary>
        /// Unity's TimelineAsset returns a playable that drives all its tracks. This stub returns
        /// Playable.Null, and TimelinePlayback builds the nodes for the tracks instead.
        /// </summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Null;

        /// <summary>
        /// Unity's TimelineAsset can also have a fixed length; here the duration is always the end
        /// of its longest track.
        /// </summary>
        public override double duration
        {
            get
            {
                double end = 0;
                foreach (TrackAsset track in m_Tracks)
                    end = Math.Max(end, track.duration);
                return end;
            }
        }
    }

    /// <summary>How the director plays a timeline: one mixer per track, fed by one playable per clip.</summary>
    internal static class TimelinePlayback
    {
        internal sealed class Track
        {
            internal PlayableNode mixer;
            internal List<(TimelineClip clip, PlayableNode node)> clips = new List<(TimelineClip, PlayableNode)>();
            internal Object binding;
        }

        internal static List<Track> Build(PlayableGraph graph, TimelineAsset timeline, GameObject owner, Func<Object, Object> binding)
        {
            var tracks = new List<Track>();
            if (timeline == null)
                return tracks;
            foreach (TrackAsset trackAsset in timeline.Tracks)
            {
                if (trackAsset == null)
                    continue;
                var track = new Track { binding = binding(trackAsset) };
                track.mixer = trackAsset.CreateTrackMixer(graph, owner, trackAsset.Clips.Count).m_node;
                for (int i = 0; i < trackAsset.Clips.Count; i++)
                {
                    TimelineClip clip = trackAsset.Clips[i];
                    PlayableNode node = clip.asset != null ? clip.asset.CreatePlayable(graph, owner).m_node : null;
                    if (node == null)
                        continue;
                    node.duration = clip.duration;
                    if (track.mixer != null && i < track.mixer.inputs.Count)
                        track.mixer.inputs[i] = node;
                    track.clips.Add((clip, node));
                }
                tracks.Add(track);
            }
            return tracks;
        }

        internal static void Start(List<Track> tracks)
        {
            foreach (Track track in tracks)
                Play(track.mixer, track.binding);
        }

        static void Play(PlayableNode node, Object binding)
        {
            if (node == null || node.playing)
                return;
            node.playing = true;
            node.behaviour?.OnBehaviourPlay(new Playable(node), new FrameData { output = new PlayableOutput(binding) });
        }

        internal static void Evaluate(List<Track> tracks, double time, double end)
        {
            foreach (Track track in tracks)
            {
                var info = new FrameData { output = new PlayableOutput(track.binding) };
                foreach ((TimelineClip clip, PlayableNode node) in track.clips)
                {
                    // A clip plays from its start up to its end; at the timeline's end, the clips that end there play their last frame.
                    bool active = time >= clip.start && (time < clip.end || (time >= end && clip.end >= end && clip.duration > 0));
                    node.time = Math.Max(0, Math.Min(time - clip.start, clip.duration));
                    int port = track.mixer != null ? track.mixer.inputs.IndexOf(node) : -1;
                    // Timeline blends clip weights over ease-in and ease-out, but this stub sets
                    // each weight to only 1 or 0. A clip that stops being active gets no
                    // OnBehaviourPause here, and its node stays marked as playing.
                    if (port >= 0)
                        track.mixer.weights[port] = active ? 1f : 0f;
                    if (active)
                    {
                        Play(node, track.binding);
                        node.behaviour?.ProcessFrame(new Playable(node), info, track.binding);
                    }
                }
                if (track.mixer != null)
                {
                    track.mixer.time = time;
                    track.mixer.behaviour?.ProcessFrame(new Playable(track.mixer), info, track.binding);
                }
            }
        }

        internal static void Stop(PlayableGraph graph)
        {
            if (graph.Data == null)
                return;
            foreach (PlayableNode node in graph.Data.nodes.ToArray())
                node.behaviour?.OnGraphStop(new Playable(node));
            graph.Data.nodes.Clear();
        }
    }
}
