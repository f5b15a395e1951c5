// Stand-in for the Unity engine's playables API (UnityEngine.Playables): graphs of playables with inputs, weights and times, script behaviours, and the outputs that carry a binding.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Unity's interface also has OnGraphStart, OnBehaviourPause, PrepareFrame and
    /// OnPlayableDestroy, and its graph calls them; this stub has only these four, and only they
    /// are ever called.
    /// </summary>
    public interface IPlayableBehaviour
    {
        void OnPlayableCreate(Playable playable);
        void OnBehaviourPlay(Playable playable, FrameData info);
        void OnGraphStop(Playable playable);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    /// <summary>The callbacks of a script playable; the director calls them as its graph plays.</summary>
    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void OnPlayableCreate(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnGraphStop(Playable playable) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
    }

    public interface IPlayable
    {
        Playable GetHandle();
    }

    /// <summary>One node of a graph: its behaviour (if any), its inputs with their weights, its local time and duration.</summary>
    internal sealed class PlayableNode
    {
        internal readonly PlayableGraphData graph;
        internal readonly IPlayableBehaviour behaviour;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal double time;
        internal double duration = double.PositiveInfinity;
        internal bool playing;

        internal PlayableNode(PlayableGraphData graph, IPlayableBehaviour behaviour, int inputCount)
        {
            this.graph = graph;
            this.behaviour = behaviour;
            for (int i = 0; i < inputCount; i++)
            {
                inputs.Add(null);
                weights.Add(0f);
            }
            graph.nodes.Add(this);
        }
    }

    internal sealed class PlayableGraphData
    {
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
    }

    public readonly struct Playable : IPlayable, IEquatable<Playable>
    {
        internal readonly PlayableNode m_node;

        internal Playable(PlayableNode node)
        {
            m_node = node;
        }

        public static Playable Null => default;

        public static Playable Create(PlayableGraph graph, int inputCount = 0) =>
            new Playable(new PlayableNode(graph.Data, null, inputCount));

        public Playable GetHandle() => this;

        public bool Equals(Playable other) => m_node == other.m_node;
        public override bool Equals(object obj) => obj is Playable other && Equals(other);
        public override int GetHashCode() => m_node == null ? 0 : m_node.GetHashCode();
    }

    public readonly struct ScriptPlayable<T> : IPlayable where T : class, IPlayableBehaviour, new()
    {
        readonly PlayableNode m_node;

        ScriptPlayable(PlayableNode node)
        {
            m_node = node;
        }

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, null, inputCount);

        /// <summary>A playable whose behaviour is a copy of the template's fields (a new one where there is no template).</summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            T behaviour = template == null ? new T() : (T)s_clone.Invoke(template, null);
            var playable = new ScriptPlayable<T>(new PlayableNode(graph.Data, behaviour, inputCount));
            behaviour.OnPlayableCreate(playable);
            return playable;
        }

        static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public T GetBehaviour() => m_node?.behaviour as T;

        public Playable GetHandle() => new Playable(m_node);

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.m_node);

        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            if (playable.m_node != null && !(playable.m_node.behaviour is T))
                throw new InvalidCastException($"Can't cast a playable of {playable.m_node.behaviour?.GetType().Name ?? "no behaviour"} to ScriptPlayable<{typeof(T).Name}>");
            return new ScriptPlayable<T>(playable.m_node);
        }
    }

    public static class PlayableExtensions
    {
        static PlayableNode Node<U>(U playable) where U : struct, IPlayable =>
            playable.GetHandle().m_node ?? throw new InvalidOperationException("The playable is null");

        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => Node(playable).inputs.Count;

        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable =>
            new Playable(Node(playable).inputs[inputPort]);

        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable =>
            Node(playable).weights[inputIndex];

        public static double GetTime<U>(this U playable) where U : struct, IPlayable => Node(playable).time;

        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => Node(playable).duration;
    }

    /// <summary>A graph of playables, made and destroyed by the director that plays it.</summary>
    public readonly struct PlayableGraph
    {
        internal readonly PlayableGraphData Data;

        internal PlayableGraph(PlayableGraphData data)
        {
            Data = data;
        }

        /// <summary>
        /// Unity's PlayableGraph.Create is public, but here it is internal, so only this assembly
        /// can make a graph.
        /// </summary>
        internal static PlayableGraph Create() => new PlayableGraph(new PlayableGraphData());
    }

    /// <summary>Where a graph's result goes: it carries the object that a track is bound to.</summary>
    public readonly struct PlayableOutput
    {
        readonly Object m_userData;

        internal PlayableOutput(Object userData)
        {
            m_userData = userData;
        }

        public Object GetUserData() => m_userData;
    }

    public struct FrameData
    {
        public PlayableOutput output { get; internal set; }
    }
}
