/*
 * A single marker with a dot and a level number. Set shows it at full size and fills the dot once
 * its value reaches 1. Set and Clear are its IDataView<float> members. The two coroutines pop the
 * marker in by scaling it from 0 to 1.25 and back to 1, spread over thirds of the configured
 * duration.
 */
using System.Collections;
using LansaLix;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class LevelIndicator : MonoBehaviour, IDataView<float>
{
    [SerializeField, AssertNotNull]
    private Transform contentRoot = null;

    [SerializeField, AssertNotNull]
    private Image filledDot = null;

    [SerializeField, AssertNotNull]
    private TextMeshProUGUI levelLabel = null;

    public void Set(float fillPercent, int index)
    {
        gameObject.SetActive(true);
        // The coroutines leave these transforms at scale 0 before tweening, so Set restores full
        // size.
        contentRoot.localScale = Vector3.one;
        filledDot.transform.localScale = Vector3.one;
		// Only a value of 1 or more fills the dot; 0.99 stays empty.
		bool toFilled = fillPercent >= 1.0f;
        SetFilled(toFilled);
    }

    public void SetLevel(int level) {
        if (levelLabel != null) {
            levelLabel.SetTextSafe(level.ToString());
        }
    }

    public void SetFilled(bool filled)
    {
        filledDot.gameObject.SetActive(filled);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    public IEnumerator AnimateChangeCoroutine(bool toFilled, BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback) {
        // Scale
        float scale = 1.25f;
        // Each of the three tweens takes a third, so the whole pop lasts changeAnimationDuration
        // plus half of changeAnimationSpacing.
        float scale_duration = timing.changeAnimationDuration / 3.0f;
        SetFilled(true);
        contentRoot.SetScale(0);
        filledDot.transform.SetScale(0);
        yield return contentRoot.DOScale(scale, scale_duration).SetEase(Ease.OutQuad).WaitForCompletion();                         // big pop
        yield return filledDot.transform.DOScale(1.0f, scale_duration).SetEase(Ease.OutBack).WaitForCompletion();                   // dot settles
        // This fires between the dot settling and the final shrink, using the world position of
        // contentRoot.
        changeAppliedCallback?.Invoke(contentRoot.transform.position);                                                              // add text and sparkle at same time
        yield return contentRoot.DOScale(1.0f, scale_duration).SetEase(Ease.OutBack).WaitForCompletion();

        yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing / 2.0f);
    }

    public IEnumerator AnimateChangeLevelCoroutine(int level, BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback) {
        // Scale
        float scale = 1.25f;
        float scale_duration = timing.changeAnimationDuration / 3.0f;
        contentRoot.SetScale(0);
        yield return contentRoot.DOScale(scale, scale_duration).SetEase(Ease.OutQuad).WaitForCompletion();                         // big pop
        changeAppliedCallback?.Invoke(contentRoot.transform.position);                                                              // add text and sparkle at same time
        yield return contentRoot.DOScale(1.0f, scale_duration).SetEase(Ease.OutBack).WaitForCompletion();
        // The new number is written only after the pop ends, so the old number shows during it.
        SetLevel(level);

        yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing / 2.0f);
    }
}
