/*
 * Adapts Unity's VideoPlayer to IVideoPlayer, with sound sent through the AudioSource that
 * RequireComponent puts on the same GameObject. Awake sets the player up once: no autoplay,
 * drawing on the main camera's far plane, audio track 0 sent to the AudioSource, and a handler
 * that raises loopPointReached again as LoopPointReached with this adapter as the sender. Play
 * sets the URL and starts playback, and the query methods read the player directly. OnDestroy
 * removes the handler.
 */
using UnityEngine;
using UnityEngine.Video;

namespace LansaLix
{
    [RequireComponent( typeof( VideoPlayer ), typeof( AudioSource ) )]
    public class VideoPlayerUnity : MonoBehaviour, IVideoPlayer
    {
        public event VideoEvent LoopPointReached;

        private VideoPlayer _internalVideoPlayer;
        private AudioSource _internalAudioSource;

        private void Awake()
        {
            _internalVideoPlayer = GetComponent<VideoPlayer>();
            _internalAudioSource = GetComponent<AudioSource>();

            _internalVideoPlayer.playOnAwake = false;
            // Camera.main is read only here, so a main camera created later is not used.
            _internalVideoPlayer.targetCamera = Camera.main;
            _internalVideoPlayer.renderMode = VideoRenderMode.CameraFarPlane;
            _internalVideoPlayer.audioOutputMode = VideoAudioOutputMode.AudioSource;
            _internalVideoPlayer.SetTargetAudioSource( 0, _internalAudioSource );
            _internalVideoPlayer.loopPointReached += InternalLoopPointReached;
            
            // Just assume widescreen vs. fullscreen to limit switches
            float aspectRatio = (float)Screen.width / Screen.height;
            // Example: 2560x1080 gives about 2.37, which is above 1.78, so the video fits to
            // height; at 16:9 or narrower the player's own aspect setting is kept.
            if ( aspectRatio > 16f / 9f )
            {
                _internalVideoPlayer.aspectRatio = VideoAspectRatio.FitVertically;
            }
        }

        private void OnDestroy()
        {
            _internalVideoPlayer.loopPointReached -= InternalLoopPointReached;
        }

        public bool IsValid()
        {
            // False until Awake has run.
            return _internalVideoPlayer != null;
        }
        
        public double GetTime()
        {
            return _internalVideoPlayer.time;
        }
        
        public bool IsPaused()
        {
            return _internalVideoPlayer.isPaused;
        }

        public bool IsPlaying()
        {
            return _internalVideoPlayer.isPlaying;
        }

        public void Play( string pathToVideoFile )
        {
            _internalVideoPlayer.url = pathToVideoFile;
            _internalVideoPlayer.Play();
        }

        public void SetVolume( float volumeZeroToOne )
        {
            // Out-of-range volumes are clamped; for example, 1.5 becomes 1.
            _internalAudioSource.volume = Mathf.Clamp01( volumeZeroToOne );
        }

        public void Stop()
        {
            _internalVideoPlayer.Stop();
        }

        private void InternalLoopPointReached( VideoPlayer source )
        {
            // Uses a null-conditional call, so a loop point with no subscribers does nothing.
            LoopPointReached?.Invoke( this );
        }
    }
}
