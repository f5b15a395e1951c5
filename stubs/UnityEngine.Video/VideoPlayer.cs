// Stand-in for the Unity engine's video player (UnityEngine.Video): it decodes nothing and shows nothing, so a video it plays has no length and reaches its end on the next frame.
namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane,
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
    }

    public enum VideoAspectRatio
    {
        FitHorizontally,
        FitVertically,
    }

    /// <summary>A MonoBehaviour here, so that the stand-in's frame loop updates it.</summary>
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler loopPointReached;

        public bool playOnAwake { get; set; } = true;
        public Camera targetCamera { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        public string url { get; set; }
        public double time { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }

        /// <summary>Routes an audio track to the source; nothing is decoded, so nothing reaches it.</summary>
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
        }

        public void Play()
        {
            isPlaying = true;
            isPaused = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            time = 0;
        }

        void OnEnable()
        {
            if (playOnAwake && !string.IsNullOrEmpty(url))
                Play();
        }

        void Update()
        {
            if (!isPlaying)
                return;
            // No frames: the end is reached at once.
            Stop();
            loopPointReached?.Invoke(this);
        }
    }
}
