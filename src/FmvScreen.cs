/*
 * Base class for full-screen video screens. Once the preferences, save and game state managers,
 * the language manager and a file name are all available, Initialize records the current music and
 * fades it out, plays the file from the platform's runtime video folder and starts the subtitles.
 * Update turns a held Cancel input or a hold on the full-screen button into a fill circle, and
 * skips once the hold reaches the delay from the balance data. Reaching the end of the video and
 * skipping both run GoToNextScreen, which stops playback, may resume the recorded music, and hands
 * control to the subclass through GoToNextScreenInternal.
 */
using System.IO;
using UnityEngine;
using LansaLix;
using TMPro;
using UnityEngine.UI;

public abstract class FmvScreen : UIScreen
{
    [Tooltip("A file in the StreamingAssets folder.")]
    [SerializeField] private string fmvFileName = string.Empty;
    [SerializeField][AssertNotNull] private SubtitlesPlayer subtitlesPlayer;
    [SerializeField][AssertNotNull] private GameUISelectableButton fullScreenButton;
    [SerializeField][AssertNotNull] private Image fillCircle;
    [SerializeField] private TMP_Text skipHint;
    [SerializeField] private FmvPathsData fmvPathsData;

    /// <summary>
    /// Seconds the skip input has been held. Update or ApplyScreenInput sets it, and every Update
    /// resets it to zero, so the hold must be reported again each frame to keep the circle filling.
    /// </summary>
    private float timeHeld;

    /// <summary>
    /// Music track that was playing when the video started. GoToNextScreen resumes it and then
    /// clears it, so it is resumed at most once.
    /// </summary>
    private string pausedMusicTrackName = string.Empty;
    private IVideoPlayer _videoPlayer;

    protected PreferencesManager preferencesManager;
    protected SaveManager saveManager;
    protected GameStateManager gameStateManager;

    private bool languageManagerInstalled;

    protected abstract bool SkipScreen();
    protected abstract void GoToNextScreenInternal();

    public override Hud.State GetHudState()
    {
        return Hud.State.Hidden;
    }

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return fullScreenButton;
    }

    public override ScreenManager.ScreenPriority GetScreenPriority()
    {
        return ScreenManager.ScreenPriority.Top;
    }

    /// <summary>
    /// A subclass returns false here to leave the music stopped after the video.
    /// </summary>
    protected virtual bool ShouldUnpauseMusicAfterFMV { get { return true; } }

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);
        DepInjector.MapProvider(newProvider, ref preferencesManager);
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref gameStateManager);
        DepInjector.MapProvider(newProvider, ref soundManager);
    }

    public override void NewProviderFullyInstalled(IProvider newProvider)
    {
        base.NewProviderFullyInstalled(newProvider);
        if (newProvider is LanguageManager)
        {
            languageManagerInstalled = true;
        }
    }

    protected override bool CanInitialize()
    {
        return
            base.CanInitialize() &&
            preferencesManager != null &&
            languageManagerInstalled &&
            saveManager != null &&
            gameStateManager != null &&
            !string.IsNullOrEmpty(fmvFileName);
    }

    protected override void Initialize()
    {
        base.Initialize();

        // A skipping subclass returns before anything plays, so _videoPlayer stays null and no
        // music track is recorded.
        if (SkipScreen())
        {
            return;
        }

        pausedMusicTrackName = soundManager.GetCurrentMusicTrackName();
        // Music keeps playing for this one file name; for every other file it fades out over two
        // seconds.
        if (fmvFileName != "return.mp4")
        {
            soundManager.StopMusic(2f);
        }

        _videoPlayer = gameObject.AddComponent<VideoPlayerUnity>();
        // GoToNextScreen removes this handler again before it stops the player.
        _videoPlayer.LoopPointReached += EndReached;

        _videoPlayer.Play(Path.Combine(fmvPathsData.GetFullRuntimePath(AppManager.PlatformServices), fmvFileName));
        _videoPlayer.SetVolume(GetDesiredVolume());

        // Applies the subtitle visibility rule for the current language before the subtitles
        // start.
        OnLanguageChanged();

        subtitlesPlayer.StartSubtitles(_videoPlayer);

        InputManager.Inst.SelectGameUIComponent(fullScreenButton);

        skipHint.OrNull()?.gameObject.SetActive(false);
    }

    void Update()
    {
        if (saveManager !=null)
        {
            if (inputManager.TryGetOverrideGestureSignaledInputButton((MappingID) InputManager.Controls.Cancel, 0, InputGesture.Held, out var button))
            {
                timeHeld = button.timeHeld;
            }
            
            var holdToSkipDelaySeconds = saveManager.GetBalanceData().GetAnimationTimingData().holdToSkipDelay;
            // The fill is held time divided by the delay, clamped to 0..1. For example, 0.75 s
            // held with a 1.5 s delay gives 0.5. Adding float.Epsilon keeps the division finite
            // when the delay is zero.
            fillCircle.fillAmount = Mathf.Clamp01(timeHeld / (holdToSkipDelaySeconds + float.Epsilon));
            skipHint.OrNull()?.gameObject.SetActive(fillCircle.fillAmount > 0f);

            if (timeHeld >= holdToSkipDelaySeconds)
            {
                GoToNextScreen();
            }
            timeHeld = 0f;
        }
    }

    public void SetFmv(string fileName)
    {
        fmvFileName = fileName;
    }

    private float GetDesiredVolume()
    {
        if (preferencesManager == null)
        {
            return 1f;
        }

        // The result is the global factor times the music factor. Global 0.8 and music 0.5 give
        // 0.4. Either mute, or background muting while the app is unfocused, gives 0.
        return (preferencesManager.GlobalAudioMuted ||
                (preferencesManager.MutedInBackground && !Application.isFocused)
                    ? 0f
                    : preferencesManager.GlobalAudioVolume) * (preferencesManager.MusicAudioMuted
            ? 0f
            : preferencesManager.MusicAudioVolume);
    }
    
    private void EndReached(IVideoPlayer player)
    {
        GoToNextScreen();
    }

    protected void GoToNextScreen()
    {
        // Does nothing until the save manager has been injected, the same condition Update checks
        // before it acts.
        if (saveManager == null)
        {
            return;
        }

        if (_videoPlayer != null)
        {
            _videoPlayer.LoopPointReached -= EndReached;
            _videoPlayer.Stop();
        }

        if(ShouldUnpauseMusicAfterFMV &&
            !string.IsNullOrEmpty(pausedMusicTrackName))
        {
            soundManager.PlayMusic(pausedMusicTrackName, 2f, 0f);
            pausedMusicTrackName = string.Empty;
        }

        GoToNextScreenInternal();
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        subtitlesPlayer.gameObject.SetActive(ShouldShowSubtitles());
    }

    private bool ShouldShowSubtitles()
    {
        // Subtitles are shown for every language except English.
        return LocalizationUtil.CurrentLanguage != LocalizationUtil.EnglishLanguage;
    }

    /// <summary>
    /// Focus changes reapply the volume, because the background-mute rule in GetDesiredVolume
    /// depends on Application.isFocused.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        _videoPlayer?.SetVolume(GetDesiredVolume());
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (fullScreenButton.IsHeld(mapping, triggeredUI, triggeredMappingID))
        {
            timeHeld = mapping.GetHeldTime();
            return true;
        }

        // Cancel is consumed so a single press does nothing here; skipping needs the hold that
        // Update measures.
        if(triggeredMappingID == InputManager.Controls.Cancel)
        {
            return true;
        }
            
        return false;
    }
}
