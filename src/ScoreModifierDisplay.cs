/*
 * Shows one score modifier and animates its floating notification with DOTween. Set stores the
 * data, writes the notification text and lets subclasses refresh the tooltip. Reset hides content
 * and notification and disables the tooltip; Show reveals content at once. Appear returns a
 * sequence that scales content in, floats and fades the notification, and enables the tooltip at
 * the end. The notification's starting local Y is recorded once, so every Appear and Reset works
 * from the same base position.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;

public class ScoreModifierDisplay : MonoBehaviour
{
    public ScoreModifierData ScoreModifierData { get; private set; }

    protected const string ADD_FORMAT_KEY = "ScoreEvent_Format_AddPoints";
    protected const string MULTIPLY_FORMAT_KEY = "ScoreEvent_Format_MultiplyPoints";
    protected const string ADD_FORMAT_NOTIFICATION_KEY = "ScoreEvent_NotificationFormat_AddPoints";
    protected const string MULTIPLY_FORMAT_NOTIFICATION_KEY = "ScoreEvent_NotificationFormat_MultiplyPoints";

    /// <summary>
    /// NaN means not yet recorded; Awake or Appear fills it.
    /// </summary>
    private float notificationStartY = float.NaN;

    [SerializeField, LansaLix.AssertNotNull]
    private BalanceData balanceData = null!;
    [SerializeField, LansaLix.AssertNotNull]
    private Transform content = null!;
    [SerializeField, LansaLix.AssertNotNull]
    private TextMeshProUGUI notificationLabel = null!;

    [SerializeField]
    protected TooltipProviderComponent? tooltipProvider;

    private Sequence? sequence;

    private void Awake()
    {
        notificationStartY = notificationLabel.transform.localPosition.y;
    }

    private void OnDestroy()
    {
        // Kills any running Appear sequence so it stops animating this object.
        sequence?.Kill();
    }

    public void Set(ScoreModifierData data)
    {
        ScoreModifierData = data;

        TextMeshProHelper.SetTextSafe(notificationLabel, GetLocalizedPointsString(forNotification: true));

        RefreshTooltipContent();
    }

    public void Reset()
    {
        content.transform.SetScale(0f, 0f, float.NaN);
        notificationLabel.alpha = 0f;

        // Skipped until the start Y is known, so a Reset before Awake leaves the label where it
        // is.
        if (!float.IsNaN(notificationStartY))
        {
            notificationLabel.transform.SetLocalPosition(float.NaN, notificationStartY, float.NaN);
        }
        if (tooltipProvider != null)
        {
            tooltipProvider.enabled = false;
        }
    }

    public void Show()
    {
        content.transform.SetScale(1f, 1f, float.NaN);
        notificationLabel.alpha = 0f;

        if (tooltipProvider != null)
        {
            tooltipProvider.enabled = true;
        }
    }

    public Tween Appear()
    {
        // Covers Appear being called before Awake recorded the start position.
        if (float.IsNaN(notificationStartY))
        {
            notificationStartY = notificationLabel.transform.localPosition.y;
        }

        var animationTimingData = balanceData.GetAnimationTimingData();
        // The field holds only the newest sequence, which is the one OnDestroy kills.
        sequence = DOTween.Sequence();
        sequence.Append(content.DOScale(1f, animationTimingData.gameOverScoreTweenDuration)
            .SetEase(Ease.OutBack));
        // Runs after the scale tween ends, so the tooltip that Reset disabled becomes active only
        // once content is fully shown.
        sequence.AppendCallback(() =>
        {
            if (tooltipProvider != null)
            {
                tooltipProvider.enabled = true;
            }
        });

        // Appear notification
        var endY = notificationStartY + animationTimingData.scoreDisplayNotificationYOffset;
        // Inserted at time 0, the move runs alongside the scale. Example: a start Y of 10 with an
        // offset of 20 moves the label to 30.
        sequence.Insert(0f, notificationLabel.transform.DOLocalMoveY(endY, animationTimingData.scoreDisplayNotificationDuration)
            .SetEase(Ease.OutCubic));

        // Join starts the 0.1 second fade-in together with the move. The fade-out begins halfway
        // through the notification duration and lasts the other half: with a duration of 1 it runs
        // from 0.5 to 1 second.
        sequence.Join(notificationLabel.DOFade(1f, 0.1f));
        sequence.Insert(animationTimingData.scoreDisplayNotificationDuration / 2f,
            notificationLabel.DOFade(0f, animationTimingData.scoreDisplayNotificationDuration / 2f));
        return sequence;
    }

    protected string GetLocalizedPointsString(bool forNotification = false)
    {
        if (ScoreModifierData == null)
        {
            return string.Empty;
        }
        // Zero or negative values give no points text.
        if (ScoreModifierData.scoreValue <= 0)
        {
            return string.Empty;
        }

        string key;
        // Any function other than Add uses the multiply wording.
        if (ScoreModifierData.function == ScoreModifierData.Function.Add)
        {
            key = forNotification ? ADD_FORMAT_NOTIFICATION_KEY : ADD_FORMAT_KEY;
        }
        else
        {
            key = forNotification ? MULTIPLY_FORMAT_NOTIFICATION_KEY : MULTIPLY_FORMAT_KEY;
        }
        // The value is truncated to int and passed both formatted and raw; for example 2.7 becomes
        // 2.
        return key.Localize(new LocalizedInteger(
            LocalizationUtil.FormatNumber((int)ScoreModifierData.scoreValue),
            (int)ScoreModifierData.scoreValue));
    }

    /// <summary>
    /// Empty here; subclasses override it to fill the tooltip, and Set calls it after each data
    /// change.
    /// </summary>
    protected virtual void RefreshTooltipContent()
    {
    }
}
