/*
 * Reveals soul progress items one at a time. Set builds one item view per data entry, and
 * ShowSoulProgressionItemsCoroutine shows each item in turn, scrolls to the end if the content
 * overflows, pops the item in, counts its value and fill up from the run-start value to the
 * current value, and plays an unlock or level-up animation once the unlock value is reached. The
 * skipCoroutine flag and the activeTweens list connect the reveal with FastForward, which raises
 * the flag, kills the tracked tweens and snaps every item to its final state. Scrolling and
 * content input stay locked during the reveal and are restored at its end or on fast-forward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using static LansaLix.ManualCoroutine;
using UnityEngine;
using UnityEngine.UI;

public class SoulProgressionUI : MonoBehaviour
{
    [SerializeField, AssertNotNull]
    private LayoutGroupReplacementElement soulLayoutGroupReplacement;
    [SerializeField, AssertNotNull]
    private LayoutGroup soulLayoutGroup;
    [SerializeField, AssertNotNull]
    private ScrollRect scrollRect;
    [SerializeField, AssertNotNull]
    private CanvasGroup scrollRectContentCanvasGroup;
    [SerializeField, AssertNotNull]
    private CanvasGroup scrollBarCanvasGroup;

    private List<SoulProgressItemUI> soulProgressItemUIs = new();
    private List<GameOverScreen.SoulUnlockProgressInfo> soulProgressData = new();
    private SaveManager saveManager;
    private SoundManager soundManager;
    private readonly List<Tween> activeTweens = new List<Tween>();
    /// <summary>
    /// Once set, skipCoroutine makes the reveal coroutine stop at its next check.
    /// </summary>
    private bool skipCoroutine;
    /// <summary>
    /// The timing values come from the balance data and are 0 when no SaveManager has been given,
    /// so the waits and tweens then take no time.
    /// </summary>
    private float ScoreTweenDuration => saveManager != null ? saveManager.GetBalanceData().GetAnimationTimingData().gameOverScoreTweenDuration : 0;
    private float TimeBetweenTweens => saveManager != null ? saveManager.GetBalanceData().GetAnimationTimingData().gameOverTimeBetweenTweens : 0;
    private float XpTweenDuration => saveManager != null ? saveManager.GetBalanceData().GetAnimationTimingData().gameOverXpTweenDuration : 0;
    
    public void Clear() {
        gameObject.SetActive(false);
    }

    public void Set(List<GameOverScreen.SoulUnlockProgressInfo> soulProgressData, SaveManager saveManager, SoundManager soundManager) {
        this.saveManager = saveManager;
        this.soulProgressData = soulProgressData;
        this.soundManager = soundManager;
        // With no data the whole panel is hidden and no item views are built.
        if (soulProgressData.IsNullOrEmpty()) {
            gameObject.SetActive(false);
            return;
        }

        gameObject.SetActive(true);
        soulLayoutGroupReplacement.EnableLayoutGroup();
        soulProgressItemUIs = GameObjectUtil.PopulateViewList<GameOverScreen.SoulUnlockProgressInfo, SoulProgressItemUI, SaveManager>(soulLayoutGroup, soulProgressData, saveManager);
    }

    public void JoinTweenInToSequence() {
        StartCoroutine(ShowSoulProgressionItemsCoroutine());
    }

    public void JoinTweenOutToSequence(Sequence sequence, float duration) {
        // FastForwardCoroutine runs up to its first yield inside StartCoroutine, so the items are
        // already at their final state before the squash tweens are added.
        FastForward();
        if (soulProgressItemUIs.IsNullOrEmpty())
            return;
        
        for (int i = 0; i < soulProgressItemUIs.Count; i++)
            sequence.Join(soulProgressItemUIs[i].transform.DOScale(new Vector3(0, 1), duration).SetEase(Ease.InCubic));
    }
    
    private System.Collections.IEnumerator ScrollOnItem(RectTransform itemTransform) {
        if (scrollRect == null || scrollRect.content == null || scrollRect.viewport == null)
            yield break;
        
        // Scrolls to normalized position 1, the right end of the content, over TimeBetweenTweens;
        // the tween is tracked so FastForward can kill it.
        var tween = DOTween.To(() => scrollRect.horizontalNormalizedPosition, x => scrollRect.horizontalNormalizedPosition = x, 1, TimeBetweenTweens).SetEase(Ease.OutQuad);
        activeTweens.Add(tween);
        yield return tween.WaitForCompletion();
        tween.Kill(false);
        activeTweens.Remove(tween);
        // Snaps to the end in case the tween was killed before it arrived.
        scrollRect.horizontalNormalizedPosition = 1;
    }
    
    private IEnumerator ShowSoulProgressionItemsCoroutine() {
        scrollRect.horizontal = false;
        if (scrollRectContentCanvasGroup != null)
            scrollRectContentCanvasGroup.interactable = false;

        if (scrollBarCanvasGroup != null)
            scrollBarCanvasGroup.alpha = 0f;
        
        // Taking the smaller count keeps the index in range when the data list and the view list
        // differ in length.
        int maxCount = Math.Min(soulProgressData.Count, soulProgressItemUIs.Count);
        for (int i = 0; i < maxCount; i++) {
            if (skipCoroutine)
                yield break;
            
            var ui = soulProgressItemUIs[i];
            var unlockProgressInfo = soulProgressData[i];
            int startVal = unlockProgressInfo.runStartValue;
            int currVal = unlockProgressInfo.currentValue;
            int maxVal = unlockProgressInfo.unlockValue;
        
            ui.SetNumericValue(startVal, maxVal);
            ui.gameObject.SetActive(true);
            
            // Waiting lets the newly activated item join the layout before its width is measured.
            yield return new WaitForEndOfFrame(); // Wait to see if item is overflowing scroll rect
            
            Canvas.ForceUpdateCanvases(); // Force update canvases to get accurate sizes from layout groups
            var contentRect = scrollRect.content;
            var viewportRect = scrollRect.viewport;
            // The content overflows when it is wider than the viewport; only then does the view
            // scroll before the item pops in.
            bool isOverflowing = contentRect.rect.width > viewportRect.rect.width;
            if (isOverflowing)
                yield return StartCoroutine(ScrollOnItem(ui.transform as RectTransform));
            
            // Play boom and animate in
            if (soundManager != null)
                soundManager.PlaySfx("UI_StatBoom");

            var tween = ui.transform.DOScale(1, ScoreTweenDuration).SetEase(Ease.OutBack);
            activeTweens.Add(tween);
            // Waits the tween's duration, or stops early once skipCoroutine is set, and then kills
            // the tween and forces full scale.
            yield return new WaitForSecondsOrCondition(ScoreTweenDuration, () => skipCoroutine);
            tween.Kill(false);
            activeTweens.Remove(tween);

            ui.transform.SetScale(1, 1, 1);
            
            yield return new WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);
            
            // Play progress animation
            float startPct = maxVal == 0 ? 1 : startVal / (float)maxVal;
            float endPct = maxVal == 0 ? 1 : currVal / (float)maxVal;
            float t = 0;
            
            ui.SetProgressSliderVFXActive(true, XpTweenDuration);
            if (!skipCoroutine) {
                SoundManager.PlaySfxTagSignal.Dispatch("LevelTicker");
                SoundManager.PlaySfxTagSignal.Dispatch("XPIncreaseLoop");
            }
            // Advances once per frame by deltaTime; when XpTweenDuration is 0 the loop never runs
            // and the final value is set below.
            while (t < XpTweenDuration && !skipCoroutine) {
                t += Time.deltaTime;
                // For the example above, halfway through gives 37.5, which Math.Round turns into
                // 38; Lerp clamps its factor, so overshooting t on the last frame stays at the end
                // value.
                float uiValue = Mathf.Lerp(maxVal == 0 ? 0 : startVal, maxVal == 0 ? 0 : currVal, t / XpTweenDuration);
                float fillAmountValue = Mathf.Lerp(startPct, endPct, t / XpTweenDuration);
                ui.SetNumericValueAndFillAmount((int)Math.Round(uiValue), maxVal, fillAmountValue);
                yield return null;
            }

            // The loop sounds are stopped even when skipping, so a loop that already started
            // doesn't keep playing.
            SoundManager.StopSfxTagSignal.Dispatch("LevelTicker");
            SoundManager.StopSfxTagSignal.Dispatch("XPIncreaseLoop");
            
            if (!skipCoroutine)
                SoundManager.PlaySfxSignal.Dispatch("UI_PointsTickerFinal");

            ui.SetNumericValue(currVal, maxVal);
            
            var soulData = unlockProgressInfo.unlockObj as SoulData;
            var nextSoulData = unlockProgressInfo.nextUnlockObj as SoulData;
            // Reaching the unlock value triggers the unlock or level-up animation; skipCoroutine
            // is passed by value, so these coroutines only see the flag as it was when they
            // started.
            if (currVal >= maxVal && saveManager != null) {
                if (unlockProgressInfo.isLevelUp) {
                    StartCoroutine(ui.PlayLevelUpAnimation(soulData, nextSoulData, saveManager, skipCoroutine));
                } else {
                    StartCoroutine(ui.PlayUnlockAnimation(soulData, nextSoulData, saveManager, skipCoroutine));
                }

                // Gives the item animation fifteen gaps of time, for example 1.5 s when
                // TimeBetweenTweens is 0.1.
                yield return new WaitForSecondsOrCondition(TimeBetweenTweens * 15f, () => skipCoroutine); // Let the unlock coroutine play out before continuing
            } else {
                if (isOverflowing) {
                    // A zero-length wait that only checks the skip flag, so overflowing items move
                    // on without a pause.
                    yield return new WaitForSecondsOrCondition(0f, () => skipCoroutine); // This is just to check the flag and exit easily, no waiting if overflowing
                } else {
                    yield return new WaitForSecondsOrCondition(TimeBetweenTweens, () => skipCoroutine);
                }
            }
        }
        
        // Scrolling, content input and the scroll bar come back only after every item has been
        // revealed.
        scrollRect.horizontal = true;
        if (scrollRectContentCanvasGroup != null)
            scrollRectContentCanvasGroup.interactable = true;

        if (scrollBarCanvasGroup != null)
            scrollBarCanvasGroup.alpha = 1f;
        yield return null;
    }

    public void FastForward() {
        StartCoroutine(FastForwardCoroutine());
    }

    private IEnumerator FastForwardCoroutine() {
        skipCoroutine = true;
        // Kill(false) leaves the tweens partway, which is why every item's value and scale are
        // then set by hand.
        foreach (var t in activeTweens)
            if (t?.active == true)
                t.Kill(false);

        activeTweens.Clear();

        int maxCount = Math.Min(soulProgressData.Count, soulProgressItemUIs.Count);
        for (int i = 0; i < maxCount; i++) {
            // Items outside both lists are skipped.
            if (i >= soulProgressData.Count || i >= soulProgressItemUIs.Count)
                break;
            
            var ui = soulProgressItemUIs[i];
            var unlockProgressInfo = soulProgressData[i];
            int currVal = unlockProgressInfo.currentValue;
            int maxVal = unlockProgressInfo.unlockValue;
        
            ui.SetNumericValue(currVal, maxVal);
            ui.SetProgressSliderVFXActive(false, 0f);
            
            ui.gameObject.SetActive(true);
            ui.transform.SetScale(1, 1, 1);
            
            var soulData = unlockProgressInfo.unlockObj as SoulData;
            var nextSoulData = unlockProgressInfo.nextUnlockObj as SoulData;
            // Unlike the animated reveal, the final unlocked or levelled-up state is shown only
            // when both soul data objects are present.
            if (currVal >= maxVal && soulData != null && nextSoulData != null && saveManager != null) {
                if (unlockProgressInfo.isLevelUp) {
                    ui.SetLeveledUpState(soulData, nextSoulData, saveManager);
                    ui.SetFinalLevelUpState();
                } else {
                    ui.SetUnlockedState(soulData, nextSoulData, saveManager);
                    ui.SetFinalUnlockState();
                }
            }
        }
        
        scrollRect.horizontal = true;
        if (scrollRectContentCanvasGroup != null)
            scrollRectContentCanvasGroup.interactable = true;
        
        if (scrollBarCanvasGroup != null)
            scrollBarCanvasGroup.alpha = 1f;
        
        // Force update canvases to get accurate sizes from layout groups
        yield return new WaitForEndOfFrame();
        Canvas.ForceUpdateCanvases();
        scrollRect.horizontalNormalizedPosition = 1;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        if (scrollRectContentCanvasGroup != null)
            if (!scrollRectContentCanvasGroup.interactable)
                return false;
        
        return false;
    }

    /// <summary>
    /// Returns true when the clicked component is the selectable of any item view, and false when
    /// nothing was clicked.
    /// </summary>
    internal bool IsItemClicked(IGameUIComponent triggeredUI) {
        if (triggeredUI == null)
            return false;
        
        foreach (var ui in soulProgressItemUIs)
            if (ui.GetSelectable() == triggeredUI)
                return true;
        
        return false;
    }
}
