/*
 * Declares a video player driven by a file path and a volume from zero to one. LoopPointReached
 * passes the player, so one handler can serve several.
 */
namespace LansaLix
{
    public delegate void VideoEvent(IVideoPlayer player);

    /// <summary>
    /// Plays a full-screen video file.
    /// </summary>
    public interface IVideoPlayer
    {
        event VideoEvent LoopPointReached;

        bool IsValid();
        double GetTime();
        bool IsPaused();
        bool IsPlaying();
        void Play(string pathToVideoFile);
        void SetVolume(float volumeZeroToOne);
        void Stop();
    }
}
