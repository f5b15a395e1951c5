/*
 * One row of a challenge leaderboard list, bound to a LeaderEntry by Set and hidden by Clear. Set
 * fills the rank, player name, formatted score and run time, the victory and clean-run icons, and
 * the multiplayer highlight. RefreshForPlayer then restyles the local player's row and configures
 * the run summary button, so it reads the entry stored by Set. The owning screen routes input
 * through the two TryTrigger methods.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class LeaderboardRow : MonoBehaviour, IDataView<ChallengeLeaderboardData.LeaderEntry>
{
    [SerializeField] private ColorSwapper backgroundColorSwapper;
    [SerializeField] private TMP_Text rankLabel;
    [SerializeField] private TMP_Text nameLabel;
    [SerializeField] private TMP_Text timeLabel;
    [SerializeField] private TMP_Text scoreLabel;
    [SerializeField] private Image cleanRunIcon;
    [SerializeField] private Image victoryIcon;
    [SerializeField] private LeaderboardRunSummaryButton leaderboardRunSummaryButton;

    [Space]
    [SerializeField] private GameUISelectableButton userInfoButton;
    [SerializeField] private GameObject multiplayerHighlightRoot;

    private ChallengeLeaderboardData.LeaderEntry entryData;

    public ChallengeLeaderboardData.LeaderEntry GetEntryData() => entryData;

    public void Set(ChallengeLeaderboardData.LeaderEntry data, int index)
    {
        if (data is null)
        {
            // A null entry hides the row instead of drawing empty fields.
            Clear();
            return;
        }
        
        gameObject.SetActive(true);
        entryData = data;

        // Backgrounds alternate by index: 0 uses colour 0, 1 uses 1, 2 uses 0 again. Colour 2 is
        // applied only to the player's own row in SetPlayerRowStyle.
        backgroundColorSwapper.SetColor(index % 2);
        rankLabel.SetTextSafe(data.GetRank().ToString());
        // The name respects the streamer-mode preference. The player's own row is later rewritten
        // with that flag set to false.
        nameLabel.SetTextSafe(data.GetPlayerName(data.SaveManager.GetPreferencesManager().StreamerModeEnabled));
        nameLabel.overflowMode = TextOverflowModes.Ellipsis;
        scoreLabel.SetTextSafe(LocalizationUtil.FormatNumber(data.GetScore()));
        timeLabel.SetTextSafe(LocalizationUtil.FormatTimeSpan(data.GetRunTime()));
        
        victoryIcon.gameObject.SetActive(data.GetVictory());
        cleanRunIcon.gameObject.SetActive(data.IsClean());

        bool shouldHighlightPlayer = AppManager.PlatformServices.ShouldHighlightPlayerInMultiplayer(data.GetPlayerId());
        multiplayerHighlightRoot.SetActive(shouldHighlightPlayer);
        // The user info button is usable only on rows the platform asks to highlight.
        userInfoButton.interactable = shouldHighlightPlayer;
    }

    public void RefreshForPlayer(string playerId, bool allowViewingOtherRunSummaries)
    {
        // A null entry or a different id gives normal style. Only font style is set in that case;
        // background and name stay as Set left them.
        SetPlayerRowStyle(entryData != null && entryData.GetPlayerId() == playerId);
        // The run summary button is hidden when the player id is null or empty, or when no entry
        // is bound.
        leaderboardRunSummaryButton.gameObject.SetActive(!string.IsNullOrEmpty(playerId) && entryData != null);

        leaderboardRunSummaryButton.EnableInfoButton(allowViewingOtherRunSummaries);
        leaderboardRunSummaryButton.TrySetupToolTips(allowViewingOtherRunSummaries);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        entryData = null;
    }

    public bool TryTriggerRunSummaryButton(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return leaderboardRunSummaryButton.InfoButton.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }

    public bool TryTriggerUserInfoButton(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return userInfoButton.TryTrigger(mapping, triggeredUI, triggeredMappingID)
               || (triggeredMappingID == InputManager.Controls.ContextAction && InputManager.Inst.IsGameUIComponentSelected(leaderboardRunSummaryButton));
    }
    
    private void SetPlayerRowStyle(bool isPlayer)
    {
        var fontStyle = isPlayer ? FontStyles.Bold : FontStyles.Normal;

        if (isPlayer)
        {
            // The player's own name is shown with false passed as the streamer-mode flag, whatever
            // the preference is.
            nameLabel.SetTextSafe(entryData.GetPlayerName(false));
            backgroundColorSwapper.SetColor(2);
        }

        rankLabel.fontStyle = fontStyle;
        nameLabel.fontStyle = fontStyle;
        timeLabel.fontStyle = fontStyle;
        scoreLabel.fontStyle = fontStyle;
    }
}
