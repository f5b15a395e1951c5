/*
 * Shows an integer count in a text label and, when the count changes, plays a scale pulse on a
 * target transform while tweening the displayed number from the old value to the new one. Set
 * writes the value straight to the label with no animation, whereas ChangeCount stores the new
 * true count and goes through Refresh, which kills any running sequence and builds a new one.
 * trueCount holds the latest value given, while currentlyDisplayedCount follows whatever the label
 * last showed, including intermediate tween values. Refresh passes the true count through
 * GetAdjustedDisplayCount before comparing it with the displayed one.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HudCountUI : FloatingRewardReceiver {
    protected const float CHANGE_TWEEN_DURATION = 0.5f;
    protected const float COLOR_TWEEN_DURATION = 0.1f;
    protected const float COLOR_TWEEN_DELAY = 0.4f;

    [SerializeField]
    protected Color defaultColor = Color.white;
    [SerializeField]
    protected Color negativeColor = Color.white;
    [SerializeField]
    protected TextMeshProUGUI countLabel = null;
    [SerializeField]
    protected Transform targetTransform = null;

    /// <summary>
    /// Both start at -1, so a Refresh that runs before any Set sees every count other than -1 as a
    /// change.
    /// </summary>
    protected int trueCount = -1;
    protected int currentlyDisplayedCount = -1;
    protected Sequence changeSequence = null;
    protected SaveManager saveManager = null;

    private void OnDestroy() {
        CancelChangeAnimation();
    }

    public void Set(int count, SaveManager saveManager = null) {
        this.saveManager = saveManager;
        trueCount = count;
        ShowCount(trueCount);
    }

    public virtual void ChangeCount(int count) {
        // Equal counts are ignored here, so repeated calls with the same value do not restart the
        // animation.
        if (count != trueCount) {
            trueCount = count;
            Refresh();
        }
    }

    protected override void Refresh() {
        base.Refresh();
        // Killing the old sequence and resetting the color first means a change that arrives
        // mid-animation starts from the number the label currently shows: interrupted at 7 while
        // going from 5 to 10, a new count of 12 tweens from 7 to 12.
        CancelChangeAnimation();

        int displayCount = GetAdjustedDisplayCount(trueCount);

        // Sadly game logic is sometimes changed then reverted quickly, so we can't rely on change counts perfectly.
        bool allowEvenIfCountSame = AllowCountToTriggerChange(displayCount);
        if (currentlyDisplayedCount != displayCount || allowEvenIfCountSame) {
            DoChangeAnimation(currentlyDisplayedCount, displayCount);
        }
    }

    protected virtual void CancelChangeAnimation() {
        changeSequence?.Kill();
        countLabel.color = defaultColor;
    }

    protected virtual bool AllowCountToTriggerChange(int count) {
        return false;
    }

    protected virtual void DoChangeAnimation(int prevCount, int newCount) {
        // In undo mode the value is shown immediately, with no number tween, scale pulse or color
        // flash.
        if (saveManager != null && saveManager.IsInUndoMode) {
            ShowCount(newCount);
            return;
        }

        changeSequence = DOTween.Sequence();
        // Falls back to this component's own transform when none is assigned, and stores it so
        // later calls reuse it.
        targetTransform = (targetTransform != null) ? targetTransform : transform;

        // A zero-length delayed call at the start of the sequence runs the begin hook when the
        // sequence starts playing rather than while it is being built.
        changeSequence.Append(DOVirtual.DelayedCall(0.0f, () => OnChangeAnimationBegin(prevCount, newCount)));

        changeSequence.Append(targetTransform.DOScale(1.2f, RECEIVE_REWARD_ANIMATION_DURATION).SetEase(Ease.InOutQuad));
        changeSequence.Append(targetTransform.DOScale(1f, RECEIVE_REWARD_ANIMATION_DURATION).SetEase(Ease.InOutQuad));
        // Inserted at time zero, the number tween runs alongside the two scale steps instead of
        // after them.
        changeSequence.Insert(0f, DOVirtual.Float(prevCount, newCount, CHANGE_TWEEN_DURATION, (float f) => UpdateCount(f)));

        // Only decreases flash the negative color, which holds until COLOR_TWEEN_DELAY and then
        // fades back to the default over COLOR_TWEEN_DURATION; when both colors are equal, nothing
        // changes.
        if (newCount < prevCount) {
            if (defaultColor != negativeColor) {
                // Change text color
                countLabel.color = negativeColor;
                changeSequence.Insert(COLOR_TWEEN_DELAY, countLabel.DOColor(defaultColor, COLOR_TWEEN_DURATION));
            }
        }
    }
    protected virtual void OnChangeAnimationBegin(int prevCount, int newCount) { }

    protected virtual void UpdateCount(float count) {
        // Rounds the tweened float to the nearest integer, so a tween from 3 to 4 switches the
        // label at about its halfway point.
        ShowCount(Mathf.RoundToInt(count));
    }

    protected virtual void ShowCount(int count) {
        // Recording the shown value here is what lets an interrupted animation resume from the
        // visible number.
        currentlyDisplayedCount = count;
        countLabel.SetTextSafe(LocalizationUtil.FormatNumber(count));
    }
}
