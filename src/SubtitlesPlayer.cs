/*
 * Shows timed subtitle cues over a playing video. StartSubtitles stores the player and resets
 * progress. While the video plays, Update advances through each cue whose start time has been
 * reached and hides the text once the current cue ends. When the player is neither playing nor
 * paused, the subtitle is cleared, while a paused video keeps its current text. The background
 * image's enabled flag serves as the "showing" state.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public sealed class SubtitlesPlayer : MonoBehaviour
{
    [SerializeField]
    private Image _subtitleBackground;

    [SerializeField]
    private TMPro.TMP_Text _subtitleLabel;

    [SerializeField]
    private SubtitlesData _subtitlesData;

    /// <summary>
    /// -1 means no cue has been shown yet; Update scans from this index plus one, so each cue is
    /// shown at most once per playback.
    /// </summary>
    private int _curSubtitleIndex = -1;

    private IVideoPlayer _videoPlayer;

    public void StartSubtitles(IVideoPlayer player)
    {
        _videoPlayer = player;
        _curSubtitleIndex = -1;
        if (!IsValid())
        {
            Log.Error(LogGroups.UI, "Subtitles won't be shown because not all fields are set for " + GameObjectUtil.GetPath(gameObject));
        }
    }

    private void Start()
    {
        ClearSubtitle();
    }

    private void Update()
    {
        if (!IsValid())
        {
            return;
        }

        if (!_videoPlayer.IsPlaying()
            && !_videoPlayer.IsPaused())
        {
            ClearSubtitle();
            return;
        }

        if (_videoPlayer.IsPlaying())
        {
            // Several cues can be passed in one frame, for example after a slow frame; the loop
            // sets each in turn, ends on the latest one that has started, and stops at the first
            // cue still in the future.
            for (int i = _curSubtitleIndex + 1; i < _subtitlesData.Subtitles.Count; i++)
            {
                if (_videoPlayer.GetTime() < _subtitlesData.Subtitles[i].Time)
                {
                    break;
                }

                SetSubtitle(i);
            }

            if (IsShowingSubtitle())
            {
                SubtitleData subtitle = _subtitlesData.Subtitles[_curSubtitleIndex];
                // A cue ends at Time + Duration; for example, a cue at 2.0 with duration 1.5 is
                // cleared once playback passes 3.5, and the next cue appears only when its own
                // Time is reached.
                if (_videoPlayer.GetTime() > subtitle.Time + subtitle.Duration)
                {
                    ClearSubtitle();
                }
            }
        }
    }

    /// <summary>
    /// Both the player reference and the serialized fields must be present; until StartSubtitles
    /// supplies a player, Update does nothing.
    /// </summary>
    private bool IsValid() => _videoPlayer != null
                              && _videoPlayer.IsValid()
                              && _subtitleBackground != null
                              && _subtitleLabel != null
                              && _subtitlesData != null;

    private bool IsShowingSubtitle() => _subtitleBackground.enabled;

    private void ClearSubtitle()
    {
        // Skips the work when nothing is shown, so a subtitle is cleared only once.
        if (IsShowingSubtitle())
        {
            _subtitleBackground.enabled = false;
            _subtitleLabel.SetLocKey(string.Empty);
        }
    }

    private void SetSubtitle(int subtitleIndex)
    {
        _subtitleBackground.enabled = true;
        _subtitleLabel.SetLocKey(_subtitlesData.Subtitles[subtitleIndex].TextLocKey);
        _curSubtitleIndex = subtitleIndex;
    }

    private void OnApplicationQuit()
    {
        // Dropping the player makes IsValid false, so Update stops calling the player during
        // shutdown.
        _videoPlayer = null;
    }
}
