/*
 * Drives a vertical rank meter: a fill image sized to the player's level, the player's avatar
 * indicator placed at the height of that level's label, and friend avatars spread into columns so
 * close ranks do not overlap. labelTransforms is indexed by level, so entry i gives the height of
 * level i. Initialize sets the level, tooltip and fill and clears the friend list, after which
 * ShowFriends rebuilds it. SetChangeData stores a pending level change and rewinds the indicator
 * to the old level, and AnimateChangeCoroutine then plays the rise. ApplyScreenInput turns a
 * trigger on any indicator into opening that player's info.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using DG.Tweening;
using UnityEngine.UI;

public class CovenantRankMeter : MonoBehaviour
{
    [SerializeField] private Image fillImage = null;
    [SerializeField] private AvatarProgressIndicator playerIndicator = null;
    [SerializeField] private RectTransform friendIndicatorRoot = null;
    [SerializeField] private List<RectTransform> labelTransforms = new List<RectTransform>();
    [SerializeField] private TooltipProviderComponent tooltipProvider = null;

    [Space]
    [SerializeField] private int minLevelDifferenceBetweenIndicators = 0;
    [SerializeField] private int indicatorColumns = 0;

    [SerializeField, LocalizedTextKey] private string tooltipTitleFormatKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipMaxLevelTitleKey = string.Empty;
    [SerializeField, LocalizedTextKey] private string tooltipDescriptionKey = string.Empty;

    private int maxLevel = 0;

    private ChecklistChangeData changeData = null;
    private List<AvatarProgressIndicator> friendIndicators = null;

    private string currentPlayerId = null;
    private int currentPlayerLevel = 0;

    public void Initialize(int currentLevel, int maxLevel, string currentPlayerId)
    {
        // A level of 0 or below hides the meter and returns before anything is stored, so
        // maxLevel, the player fields and the friend list keep whatever an earlier call left.
        this.gameObject.SetActive(currentLevel > 0);
        if (currentLevel <= 0) {
            return;
        }

        this.maxLevel = maxLevel;
        
        // Update the rank tooltip
        if (tooltipProvider) {
            // A level past maxLevel gets the max-level title; otherwise the format receives the
            // level and the maximum, e.g. level 3 of 10 passes 3 as {0} and 10 as {1}.
            string titleString = currentLevel > maxLevel ? LocalizationExtensions.Localize(tooltipMaxLevelTitleKey) : string.Format(LocalizationExtensions.Localize(tooltipTitleFormatKey), currentLevel, maxLevel);
            string bodyString = $"<i>{LocalizationExtensions.Localize(tooltipDescriptionKey)}</i>";
            tooltipProvider.SetTooltipLocalized(titleString, bodyString, tooltipDesign: TooltipDesigner.TooltipDesignType.Default);
        }

        this.currentPlayerId = currentPlayerId;
        this.currentPlayerLevel = currentLevel;

        // Dropping the pending change makes AnimateChangeCoroutine exit at once until
        // SetChangeData runs again.
        this.changeData = null;

        playerIndicator.Set(new AvatarProgressIndicator.Data {
            playerId = currentPlayerId,
            level = currentLevel,
            isAboveMaxLevel = currentLevel > maxLevel,
            column = 0,
            yLevelOffset = labelTransforms[Mathf.Clamp(currentLevel, 0, labelTransforms.Count-1)].localPosition.y
        }, 0);

        UpdateCurrentLevelMeter(currentLevel);

        // Friend indicators are cleared here and only come back when ShowFriends runs.
        friendIndicatorRoot.ClearViewList<AvatarProgressIndicator>();
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        // Check friend indicators first, so our own card doesn't intercept interactions with friends stacked next to it.
        if (friendIndicators != null) {
            foreach (AvatarProgressIndicator indicator in friendIndicators) {
                if (indicator.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
                    // The first indicator that reports a trigger wins and the search stops.
                    AppManager.PlatformServices.OpenUserInfo(indicator.data.playerId);
                    return true;
                }
            }
        }
        if (playerIndicator != null && playerIndicator.TryTrigger(mapping, triggeredUI, triggeredMappingID)) {
            AppManager.PlatformServices.OpenUserInfo(playerIndicator.data.playerId);
            return true;
        }

        return false;
    }

    public void SetChangeData(ChecklistChangeData change) {
        changeData = change;
        // The indicator is set back to the old level, so the animation can climb from there; the
        // fill image is left alone.
        UpdateCurrentLevel(change.oldValue);
    }

    private void UpdateCurrentLevel(int level) {
        if (playerIndicator) {
            playerIndicator.SetLevel(level);
        }
    }

    /// <summary>
    /// The fill fraction is the level label's local y divided by the fill image height, e.g. a
    /// label at y 150 on a 600-high image gives 0.25. For levels 1 to maxLevel this indexes
    /// labelTransforms unclamped, so the list needs at least maxLevel + 1 entries. Levels above the
    /// maximum fill fully and levels of 0 or below show empty.
    /// </summary>
    private void UpdateCurrentLevelMeter(int level) {
        if (level > 0 && level < maxLevel + 1) {
            float label_y_pos = labelTransforms[level].localPosition.y;
            float fillHeight = fillImage.rectTransform.rect.height;
            float percentFill = label_y_pos / fillHeight;
            fillImage.fillAmount = percentFill;
        } else if (level > maxLevel) {
            fillImage.fillAmount = 1.0f;
        } else {
            fillImage.fillAmount = 0.0f;
        }
    }

    /// <summary>
    /// Displays friends, preventing indicators from overlapping if their rank is too close together
    /// </summary>
    /// <param name="friendStats">Friends to display along the top of the rank meter</param>
    public void ShowFriends(List<PlayerStats> friendStats) {
        // Each slot holds the level most recently placed in that column; 99 marks a column as
        // free.
        int[] occupiedLevels = new int[indicatorColumns];
        for (int i = 0; i < indicatorColumns; ++i) {
            occupiedLevels[i] = 99;
        }
        var logicalColumns = new List<AvatarProgressIndicator.Data>();
        foreach (PlayerStats stats in friendStats) {
            // The player's own entry only updates the player's avatar and name and never becomes a
            // friend indicator.
            if (stats.PlayerId == this.currentPlayerId) {
                playerIndicator?.SetSocialData(stats.AvatarTexture, stats.PlayerFriendlyName);
                continue;
            }

            int level = stats.MaxAscensionLevelOverall + 1;

            // Find a suitable column for this player
            int column = 0;
            // Column 0 is skipped when the friend is within minLevelDifferenceBetweenIndicators of
            // the player's level, inclusive. With a minimum of 2 and the player at 5, a friend at
            // 6 gives |5-6| = 1 < 3 and moves to column 1.
            if (Mathf.Abs(currentPlayerLevel - level) < minLevelDifferenceBetweenIndicators + 1) {
                column++;
            }
            // The test is signed, not absolute. Continuing the example, a free column 1 gives 99 -
            // 6 = 93, so level 6 takes it. A later friend at 7 also skips column 0, then finds 6 -
            // 7 = -1 < 2 and moves to column 2; with only 2 columns it is dropped.
            while (column < indicatorColumns && occupiedLevels[column] - level < minLevelDifferenceBetweenIndicators) {
                column++;
            }

            // Don't display this friend if there's no columns left for them
            if (column < indicatorColumns) {
                logicalColumns.Add(new AvatarProgressIndicator.Data() {
                    playerId = stats.PlayerId,
                    playerFriendlyName = stats.PlayerFriendlyName,
                    level = level,
                    isAboveMaxLevel = level > this.maxLevel,
                    avatarTexture = stats.AvatarTexture,
                    column = column,
                    yLevelOffset = this.labelTransforms[Mathf.Clamp(level, 0, this.labelTransforms.Count-1)].localPosition.y
                });

                occupiedLevels[column] = level;
            }
        }

        // The populated list replaces friendIndicators, which ApplyScreenInput and UpdateAvatar
        // search.
        this.friendIndicators = this.friendIndicatorRoot.PopulateViewList<AvatarProgressIndicator.Data, AvatarProgressIndicator>(logicalColumns);
    }

    public void UpdateAvatar(PlayerStats stats) {
        if (stats.PlayerId == currentPlayerId) {
            playerIndicator?.SetAvatar(stats.AvatarTexture);
        } else if (friendIndicators != null) {
            foreach (var indicator in friendIndicators) {
                // Only the first indicator with a matching id is updated; indicators without data
                // are skipped.
                if (indicator.data != null && indicator.data.playerId == stats.PlayerId) {
                    indicator.SetAvatar(stats.AvatarTexture);
                    return;
                }
            }
        }
    }

    public void UpdatePlayerAvatar(Texture2D avatar) {
        playerIndicator?.SetAvatar(avatar);
    }

    public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback) {
        // Nothing plays unless SetChangeData supplied a change after the last Initialize.
        if (changeData == null || playerIndicator == null) {
            yield break;
        }

        // Scale
        float scale = 1.25f;
        // Every step uses this third of changeAnimationDuration: scale-up, each level climbed and
        // scale-down. With a duration of 0.9 and a rise of two levels that is 0.3 + 0.6 + 0.3 =
        // 1.2 seconds, plus the spacing.
        float scale_duration = timing.changeAnimationDuration / 3.0f;
        // If we just discovered that we have a active currentLevel checklist data, we need to enable and clip the player Indicator.
        if (changeData.oldValue == 0)
        {
            playerIndicator.gameObject.SetActive(true);
            // Starting from scale 0 makes the scale-up below grow the indicator from nothing.
            playerIndicator.transform.SetScale(0);
        }

        yield return playerIndicator.transform.DOScale(scale, scale_duration).SetEase(Ease.InOutQuad).WaitForCompletion();

        // Rise to proper level(s)
        for (var level = (changeData.oldValue + 1); level <= changeData.newValue; level++)
        {
            playerIndicator.SetLevel(level); // subsequent levels may "break the seal"
            var label_position = labelTransforms[Mathf.Clamp(level, 0, labelTransforms.Count-1)].localPosition;
            // The callback receives the label's local position, not a world position.
            changeAppliedCallback?.Invoke(label_position);
            yield return playerIndicator.transform.DOLocalMoveY(label_position.y, scale_duration).SetEase(Ease.InOutQuad).WaitForCompletion();
        }

        // Get smaller
        yield return playerIndicator.transform.DOScale(1.0f, scale_duration).SetEase(Ease.OutBack).WaitForCompletion();

        yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing);
    }
}
