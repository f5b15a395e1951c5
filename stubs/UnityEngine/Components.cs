// Stand-in for the Unity engine's rendering, effect, animation, light, audio and collider components: they hold their settings and draw, play or collide nothing; an animator runs its controller's states and fires their clips' events.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Object o in World.FindObjects(typeof(Camera), false))
                {
                    var c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera"))
                        return c;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in World.FindObjects(typeof(Camera), false))
                    if (((Camera)o).enabled)
                        list.Add((Camera)o);
                return list.ToArray();
            }
        }

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public bool allowDynamicResolution { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>
        /// Copies only the settings listed here. depthTextureMode, allowMSAA, allowHDR and
        /// allowDynamicResolution keep the camera's own values, whereas Unity's CopyFrom copies all
        /// of the other camera's settings.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>
        /// Empty in this stub: the shader and tag are dropped. In Unity, the camera renders its
        /// view with the replacement shader from then on.
        /// </summary>
        public void SetReplacementShader(Shader shader, string replacementTag) { }

        // Half the view's height at a given distance in front of the camera.
        float HalfHeight(float distance) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight(local.z);
            if (h == 0f)
                return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(0.5f + local.x / (h * aspect) * 0.5f, 0.5f + local.y / h * 0.5f, local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeight(position.z);
            var local = new Vector3((position.x - 0.5f) * 2f * h * aspect, (position.y - 0.5f) * 2f * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            Vector3 far = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane + 1f));
            return new Ray(near, far - near);
        }
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        /// <summary>
        /// Always a box of zero size at the transform's position. Unity gives the world-space box
        /// that encloses what the renderer draws.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])value.Clone();
        }

        // The first use of .material gives the renderer its own copy, as the engine does.
        bool m_ownsMaterial;

        public Material material
        {
            get
            {
                if (!m_ownsMaterial && sharedMaterial != null)
                {
                    m_materials[0] = new Material(sharedMaterial);
                    m_ownsMaterial = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_ownsMaterial = true;
            }
        }

        MaterialPropertyBlock m_block;

        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_block = properties?.Copy();
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        /// <summary>
        /// The mesh and sharedMesh properties share one value here. In Unity, the first read of
        /// mesh gives the filter its own copy of the shared mesh.
        /// </summary>
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public void Clear() { }
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constantMax = constant; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public uint randomSeed { get; set; }
        }

        // The modules are views onto their particle system, as in the engine.
        public struct MainModule
        {
            readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }

            public float duration { get => m_ps.m_duration; set => m_ps.m_duration = value; }
            public bool loop { get => m_ps.m_loop; set => m_ps.m_loop = value; }
            public MinMaxCurve startLifetime { get => m_ps.m_startLifetime; set => m_ps.m_startLifetime = value; }
            public float simulationSpeed { get => m_ps.m_simulationSpeed; set => m_ps.m_simulationSpeed = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ps;
            internal EmissionModule(ParticleSystem ps) { m_ps = ps; }

            public bool enabled { get => m_ps.m_emissionEnabled; set => m_ps.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_ps.m_rateOverTime; set => m_ps.m_rateOverTime = value; }
        }

        float m_duration = 5f;
        bool m_loop = true;
        MinMaxCurve m_startLifetime = 5f;
        float m_simulationSpeed = 1f;
        int m_maxParticles = 1000;
        bool m_emissionEnabled = true;
        MinMaxCurve m_rateOverTime = 10f;
        bool m_playing;
        float m_startedAt;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => m_playing && (m_loop || Time.time - m_startedAt < m_duration);
        public float time
        {
            get => m_playing ? Time.time - m_startedAt : 0f;
            set => m_startedAt = Time.time - value;
        }

        IEnumerable<ParticleSystem> Targets(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
            {
                ps.m_playing = true;
                ps.m_startedAt = Time.time;
            }
        }

        public void Stop() => Stop(true);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        /// <summary>
        /// The stopBehavior argument is ignored. Both values only clear the playing flag, while
        /// Unity's StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Targets(withChildren))
                ps.m_playing = false;
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// This body is empty, GetParticles always returns 0 and SetParticles drops its input,
        /// because this stub holds no live particles. Unity's Clear removes live particles, and its
        /// GetParticles copies them out and returns their count.
        /// </summary>
        public void Clear(bool withChildren) { }

        public int GetParticles(Particle[] particles) => 0;

        public void SetParticles(Particle[] particles, int size) { }
    }

    public struct AnimatorStateInfo
    {
        public float speed { get; internal set; }
        public float normalizedTime { get; internal set; }
        public int shortNameHash { get; internal set; }
        public int fullPathHash { get; internal set; }
    }

    /// <summary>A clip's call, at a time of the clip, to the method of that name on the animated object's components.</summary>
    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    /// <summary>A clip: how long it plays, and the events that it fires as its time passes; it moves nothing.</summary>
    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    /// <summary>
    /// An animator controller's state machine, as the editor builds it: states, each playing its
    /// clip, entered from any state when its trigger is set (or by name with Play).
    /// </summary>
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<(string name, string trigger, AnimationClip clip)> m_states = new List<(string, string, AnimationClip)>();

        public void AddState(string name, string trigger, AnimationClip clip) => m_states.Add((name, trigger, clip));
    }

    /// <summary>
    /// Holds its parameters and runs its controller's states on the frame loop (after Update, as
    /// the engine does): a set trigger enters its state, whose clip's events go to the object's
    /// components as the clip's time passes them. Nothing is drawn.
    /// </summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
        int m_stateHash;
        AnimationClip m_clip;
        float m_time = -1f;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>
        /// Uses string.GetHashCode, so the results do not match Unity's hashes. On runtimes that
        /// randomize string hashing, they also differ between runs. Compare a result only with
        /// hashes made by this method in the same run.
        /// </summary>
        public static int StringToHash(string name) => name == null ? 0 : name.GetHashCode();

        public void SetTrigger(string name) => m_params[StringToHash(name)] = true;
        public void SetBool(string name, bool value) => m_params[StringToHash(name)] = value;
        public void SetInteger(string name, int value) => m_params[StringToHash(name)] = value;

        /// <summary>
        /// The layer argument is ignored. For an unknown state name, Find returns an empty entry,
        /// so no clip plays and nothing is logged, whereas Unity warns that the state could not be
        /// found.
        /// </summary>
        public void Play(string stateName, int layer)
        {
            m_stateHash = StringToHash(stateName);
            m_clip = runtimeAnimatorController?.m_states.Find(s => s.name == stateName).clip;
            m_time = -1f;
        }

        /// <summary>
        /// Always false, because a state here is entered at once. Unity can spend frames blending
        /// through a transition, during which GetNextAnimatorStateInfo describes the target state;
        /// here that method always returns default.
        /// </summary>
        public bool IsInTransition(int layerIndex) => false;

        /// <summary>
        /// normalizedTime is clamped to the range 0 to 1 and is 1 when there is no clip or its
        /// length is zero. Unity's value keeps growing past 1 as a state loops. For example, with a
        /// clip of length 2 and m_time 1, the result is 0.5.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { speed = speed, shortNameHash = m_stateHash, fullPathHash = m_stateHash, normalizedTime = m_clip != null && m_clip.length > 0f ? Mathf.Clamp01(m_time / m_clip.length) : 1f };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        /// <summary>The engine's animation step: a set trigger's state is entered, and the clip's events that its time reaches are fired.</summary>
        internal void Advance(float deltaTime)
        {
            if (runtimeAnimatorController == null)
                return;
            foreach (var (name, trigger, _) in runtimeAnimatorController.m_states)
                if (trigger != null && m_params.TryGetValue(StringToHash(trigger), out object set) && set is true)
                {
                    m_params[StringToHash(trigger)] = false;
                    Play(name, 0);
                    break;
                }
            if (m_clip == null || m_time >= m_clip.length)
                return;
            float from = m_time;
            m_time = Mathf.Min(Mathf.Max(m_time, 0f) + deltaTime * speed, m_clip.length);
            foreach (AnimationEvent e in m_clip.events)
                if (e.time > from && e.time <= m_time)
                    World.SendAnimationEvent(gameObject, e.functionName);
        }
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Only the name and length are kept. Create drops channels and stream, and the frequency
        /// is used only to compute length. Unity's clip also reports its channels, frequency and
        /// samples.
        /// </summary>
        public float length { get; private set; }

        /// <summary>How the host makes a clip of a given length (the engine's own runtime-clip call).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };

        public bool UnloadAudioData() => true;
    }

    /// <summary>Keeps its clip and play state on the engine's clock; nothing is heard.</summary>
    public sealed class AudioSource : Behaviour
    {
        double m_startedAt = -1;

        public AudioClip clip { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public float time
        {
            get => m_startedAt < 0 || clip == null ? 0f : Position();
            set => m_startedAt = Time.unscaledTime - value;
        }

        float Position()
        {
            float t = (float)(Time.unscaledTime - m_startedAt);
            if (t < 0f) return 0f;
            return loop && clip.length > 0f ? t % clip.length : Mathf.Min(t, clip.length);
        }

        /// <summary>
        /// Pitch is ignored: a clip of length 4 with pitch 2 counts as playing for 4 seconds. In
        /// Unity, such a clip ends after about 2 seconds.
        /// </summary>
        public bool isPlaying => m_startedAt >= 0 && clip != null && Time.unscaledTime >= m_startedAt &&
                                 (loop || Time.unscaledTime - m_startedAt < clip.length);

        public void Play() => m_startedAt = Time.unscaledTime;

        public void PlayScheduled(double time) => m_startedAt = Time.unscaledTime + Math.Max(0.0, time - AudioSettings.dspTime);

        public void Stop() => m_startedAt = -1;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// In this stub the value follows Time.unscaledTime. Unity's dspTime is the audio system's
        /// own clock, which runs independently of frame time.
        /// </summary>
        public static double dspTime => Time.unscaledTime;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}
