// Stand-in for the Unity engine's playable assets and director (UnityEngine.Playables): the director builds its asset's graph and plays it on the frame loop, game time, until the end, then stops.
using System;
using System.Collections.Generic;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    public abstract class PlayableAsset : ScriptableObject
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);

        /// <summary>The length of the asset's content, in seconds.</summary>
        public virtual double duration => 0;
    }

    /// <summary>A MonoBehaviour here, so that the stand-in's frame loop updates it.</summary>
    public class PlayableDirector : MonoBehaviour
    {
        public event Action<PlayableDirector> stopped;

        /// <summary>What the director plays (the scene sets it).</summary>
        public PlayableAsset playableAsset;

        readonly Dictionary<Object, Object> m_bindings = new Dictionary<Object, Object>();
        PlayableGraph m_graph;
        List<TimelinePlayback.Track> m_tracks;
        bool m_playing;

        public double duration => playableAsset != null ? playableAsset.duration : 0;
        double m_time;

        public void SetGenericBinding(Object key, Object value)
        {
            m_bindings[key] = value;
        }

        Object GetGenericBinding(Object key) =>
            key != null && m_bindings.TryGetValue(key, out Object value) ? value : null;

        public void Play()
        {
            if (m_playing)
                return;
            EnsureGraph();
            m_playing = true;
            TimelinePlayback.Start(m_tracks);
        }

        public void Stop()
        {
            bool wasPlaying = m_playing;
            m_playing = false;
            if (m_tracks != null)
            {
                TimelinePlayback.Stop(m_graph);
                m_tracks = null;
                m_graph = default;
            }
            m_time = 0;
            if (wasPlaying)
                stopped?.Invoke(this);
        }

        /// <summary>Applies the current time to the bound objects now.</summary>
        public void Evaluate()
        {
            EnsureGraph();
            TimelinePlayback.Evaluate(m_tracks, m_time, duration);
        }

        void EnsureGraph()
        {
            if (m_tracks != null)
                return;
            m_graph = PlayableGraph.Create();
            m_tracks = TimelinePlayback.Build(m_graph, playableAsset as TimelineAsset, gameObject, GetGenericBinding);
        }

        void Update()
        {
            if (!m_playing)
                return;
            m_time += Time.deltaTime;
            if (m_time >= duration)
            {
                m_time = duration;
                Evaluate();
                Stop();
                return;
            }
            Evaluate();
        }

        void OnDestroy()
        {
            if (m_tracks != null)
                TimelinePlayback.Stop(m_graph);
            m_tracks = null;
            m_playing = false;
        }
    }
}
