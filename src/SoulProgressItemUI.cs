/*
 * Drives one soul entry in a list of soul progress. Set(info, ...) uses the unlock, level-up and
 * next-criteria flags to pick which soul tier to show, fills in the name, description, icon, tier
 * frame and criteria progress, and then hides and collapses the item through ResetAnimation.
 * PlayUnlockAnimation and PlayLevelUpAnimation each play a DOTween glow-and-text sequence. Halfway
 * through the fade-in they swap the content to the new tier, and at the end they make the item
 * visible again. Progress comes from SaveManager and is shown as a capped count and a clamped fill
 * bar. Each animation keeps its own Sequence field, so replaying one kills only its own earlier
 * run.
 */
using DG.Tweening;
using I2.Loc;
using LansaLix;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class SoulProgressItemUI : MonoBehaviour, IDataView<GameOverScreen.SoulUnlockProgressInfo, SaveManager>
{
    /// <summary>
    /// Localized format string passed to string.Format, with the shown current value as {0} and the
    /// maximum as {1}.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey]
    private string soulProgressionAmountFormatKey = string.Empty;

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableWithNavigation selectable;

    [Header("Icons")]
    [SerializeField]
    [AssertNotNull]
    private Image soulIcon;

    [SerializeField]
    [AssertNotNull]
    private ColorSwapper soulIconColorSwapper;

    [SerializeField]
    [AssertNotNull]
    private SpriteSwapper tierFrameSpriteSwapper;

    /// <summary>
    /// Lock overlay. The fresh-unlock and plain branches of Set turn it on; the level-up and
    /// next-criteria branches and SetUnlockedState turn it off.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private GameObject soulLockedRoot;

    [Header("Progress Fillbar")]
    [SerializeField]
    [AssertNotNull]
    private Image soulProgressionFill;

    [SerializeField]
    [AssertNotNull]
    private TMPro.TextMeshProUGUI soulProgressionAmount;

    /// <summary>
    /// Parent of the fill bar. It is hidden when no progress is tracked or when the maximum is 1 or
    /// less.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private GameObject soulProgressionFillRoot;

    [Header("Text")]
    [SerializeField]
    [AssertNotNull]
    private GameObject soulNameRoot;

    [SerializeField]
    [AssertNotNull]
    private TMPro.TextMeshProUGUI soulName;

    [SerializeField]
    [AssertNotNull]
    private GameObject soulDescriptionRoot;

    [SerializeField]
    [AssertNotNull]
    private TMPro.TextMeshProUGUI soulDescription;

    [SerializeField]
    [AssertNotNull]
    private TMPro.TextMeshProUGUI soulProgressionDetails;

    [SerializeField]
    [LocalizedTextKey]
    private string soulUnlockedKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey]
    private string soulLevelUpKey = string.Empty;

    [SerializeField]
    [AssertNotNull]
    private TMPro.TextMeshProUGUI soulStatusChangeText;

    [SerializeField]
    [LocalizedTextKey]
    private string soulMaxLevelKey = string.Empty;

    [Header("Progression Animation and Effects Objects")]
    [SerializeField]
    [AssertNotNull]
    private RectTransform progressIconRectTransform;

    [SerializeField]
    [AssertNotNull]
    private GameObject progressIconVfxRoot;

    [SerializeField]
    [AssertNotNull]
    private CanvasGroup progressIconCanvasGroup;

    // Level Up or Unlocking State Objects

    [Header("Level Up Animation and Effects Objects")]
    [SerializeField]
    [AssertNotNull]
    private RectTransform soulProgressItemRectTransform;

    /// <summary>
    /// Its X scale grows from 0 to 1 in the status tweens and is set back to 0 when they complete.
    /// </summary>
    [SerializeField]
    [AssertNotNull]
    private RectTransform statusChangeTextRectTransform;

    [SerializeField]
    [AssertNotNull]
    private CanvasGroup statusUnlockGlowCanvasGroup;

    [SerializeField]
    [AssertNotNull]
    private CanvasGroup statusLevelUpGlowCanvasGroup;

    [SerializeField]
    [AssertNotNull]
    private CanvasGroup statusChangeTextCanvasGroup;

    [SerializeField]
    [AssertNotNull]
    private GameObject statusUnlockVfxRoot;

    [SerializeField]
    [AssertNotNull]
    private GameObject statusLevelUpVfxRoot;

    /// <summary>
    /// Each fade in the status tweens lasts half of this value and the hold lasts the full value,
    /// so a whole sequence runs for twice this value.
    /// </summary>
    [SerializeField]
    private float statusChangeAnimationDuration = 0.0f;

    /// <summary>
    /// Each animation has its own sequence, so restarting one kills only its own earlier run;
    /// OnDestroy kills all three.
    /// </summary>
    private Sequence levelUpSequence;
    private Sequence unlockSequence;
    private Sequence progressSequence;

    public GameUISelectableWithNavigation GetSelectable()
    {
        return selectable;
    }

    /// <summary>
    /// Shared by the three label setters. It writes the text, then hides the root when the text is
    /// null or empty so an empty row is not shown.
    /// </summary>
    private static void InnerSetLabel(GameObject root, TMPro.TextMeshProUGUI label, string text)
    {
        TextMeshProHelper.SetTextSafe(label, text);
        root.SetActive(!string.IsNullOrEmpty(text));
    }

    private void SetName(string text)
    {
        InnerSetLabel(soulNameRoot, soulName, text);
    }

    private void SetDescription(string text)
    {
        InnerSetLabel(soulDescriptionRoot, soulDescription, text);
    }

    private void SetUnlockCriteria(string text)
    {
        // The label is its own root here, so an empty criteria string hides the label itself.
        InnerSetLabel(soulProgressionDetails.gameObject, soulProgressionDetails, text);
    }

    /// <summary>
    /// Kill(false) stops a sequence without completing it, so the OnComplete resets never run
    /// against components being destroyed.
    /// </summary>
    private void OnDestroy()
    {
        levelUpSequence?.Kill(false);
        unlockSequence?.Kill(false);
        progressSequence?.Kill(false);
    }

    /// <summary>
    /// An unlock object that is not SoulData skips every branch and only gets the ResetAnimation
    /// call at the end. The flags are checked in the order isUnlock, isLevelUp, isNextCriteria, so
    /// when several are set the first one wins.
    /// </summary>
    public void Set(GameOverScreen.SoulUnlockProgressInfo unlockProgressInfo, SaveManager saveManager, int index)
    {
        if (unlockProgressInfo.unlockObj is SoulData soulData)
        {
            //NOTE: Based on the state and if there's a next tier, setup an individual soul unlock item appropriately

            //Case: fresh unlock => set to the soul tier found/unlocked
            if (unlockProgressInfo.isUnlock)
            {
                // A fresh unlock shows the lowest tier with the lock overlay and alternate icon
                // colour, which SetUnlockedState later removes. If no first tier is found, nothing
                // is changed.
                SoulHelper.TryGetSoulTierSet(soulData, out var tier1, out var tier2, out var tier3);
                if (tier1 != null)
                {
                    // Set(criteria) clears the name, so in every branch it must run before
                    // SetName, or the name would be wiped.
                    Set(tier1.GetUnlockCriteria(), saveManager);

                    soulLockedRoot.SetActive(true);
                    soulIconColorSwapper.SetAlternativeColor(true);

                    TextMeshProHelper.SetTextSafe(soulStatusChangeText, soulUnlockedKey.Localize());

                    soulIcon.sprite = tier1.GetIconSmall();
                    tierFrameSpriteSwapper.SetSprite(tier1.GetTierLevel());

                    SetName(tier1.GetName());
                    SetDescription(tier1.GetDescription());
                }
            }
            //Case: level up state => set to the previous soul tier that was leveled up to the one from the save slot
            else if (unlockProgressInfo.isLevelUp)
            {
                SoulData previousSoulData;
                // Shows the tier below the one now reached: tier 2 shows tier 1 and tier 3 shows
                // tier 2. Any other level leaves previousSoulData null, and the item keeps
                // whatever it showed before.
                switch (soulData.GetTierLevel())
                {
                    case 2:
                        SoulHelper.TryGetSoulTierSet(soulData, out previousSoulData, out _, out _);
                        break;

                    case 3:
                        SoulHelper.TryGetSoulTierSet(soulData, out _, out previousSoulData, out _);
                        break;

                    default:
                        previousSoulData = null;
                        break;
                }

                if (previousSoulData != null)
                {
                    Set(previousSoulData.GetUnlockCriteria(), saveManager);

                    soulLockedRoot.SetActive(false);
                    soulIconColorSwapper.SetAlternativeColor(false);

                    TextMeshProHelper.SetTextSafe(soulStatusChangeText, soulLevelUpKey.Localize());

                    soulIcon.sprite = previousSoulData.GetIconSmall();
                    tierFrameSpriteSwapper.SetSprite(previousSoulData.GetTierLevel());
                    SetName(previousSoulData.GetName());
                    SetDescription(previousSoulData.GetDescription());
                }
            }
            //Case: no state and the next criteria flag is set => set to the next soul tier info 
            else if (unlockProgressInfo.isNextCriteria)
            {
                // Shows the current tier's icon, name and description together with the next
                // tier's unlock criteria and progress. With no next tier, nothing is updated.
                var nextSoulData = soulData.GetNextTier();

                if (nextSoulData != null)
                {
                    Set(nextSoulData.GetUnlockCriteria(), saveManager);

                    soulLockedRoot.SetActive(false);
                    soulIconColorSwapper.SetAlternativeColor(false);

                    TextMeshProHelper.SetTextSafe(soulStatusChangeText, soulLevelUpKey.Localize());

                    soulIcon.sprite = soulData.GetIconSmall();
                    tierFrameSpriteSwapper.SetSprite(soulData.GetTierLevel());
                    SetName(soulData.GetName());
                    SetDescription(soulData.GetDescription());
                }
            }
            //Case: only update with current state, typical case
            else
            {
                // Shows the soul's own criteria with the lock overlay, the alternate colour and an
                // empty status text.
                Set(soulData.GetUnlockCriteria(), saveManager);

                soulLockedRoot.SetActive(true);
                soulIconColorSwapper.SetAlternativeColor(true);

                TextMeshProHelper.SetTextSafe(soulStatusChangeText, string.Empty);

                soulIcon.sprite = soulData.GetIconSmall();
                tierFrameSpriteSwapper.SetSprite(soulData.GetTierLevel());
                SetName(soulData.GetName());
                SetDescription(soulData.GetDescription());
            }
        }

        // Every call ends with the item hidden and collapsed. Within this class, only
        // SetFinalLevelUpState and SetFinalUnlockState activate it again.
        ResetAnimation();
    }

    public void Set(UnlockCriteria unlockCriteria, SaveManager saveManager)
    {
        // Clears the name first, so callers that want a name must set it after this call.
        SetName(string.Empty);
        SetUnlockCriteria(unlockCriteria.GetDescriptionKey().Localize(unlockCriteria));

        InnerSetProgress(unlockCriteria, saveManager);
    }

    private void InnerSetProgress(UnlockCriteria unlockCriteria, SaveManager saveManager)
    {
        // When no progress is tracked for this criterion, both the count and the fill bar are
        // hidden instead of keeping earlier values.
        if (saveManager.TryGetUnlockCriteriaProgress(unlockCriteria, out int currVal, out int maxVal))
        {
            SetNumericValue(currVal, maxVal);
        }
        else
        {
            soulProgressionAmount.gameObject.SetActive(false);
            soulProgressionFillRoot.SetActive(false);
        }
    }

    /// <summary>
    /// With isActive and a positive duration, the icon fades in and grows to 1.1 over duration,
    /// then fades out and shrinks back over half of it. For example, duration 0.4 gives 0.4 s in
    /// and 0.2 s out, 0.6 s in total, after which OnComplete hides the effect. With isActive and no
    /// positive duration, the effect root is shown but no tween runs.
    /// </summary>
    public void SetProgressSliderVFXActive(bool isActive, float duration = 0f)
    {
        progressIconVfxRoot.SetActive(isActive);

        // A running sequence is killed without completing, so its OnComplete reset is skipped; the
        // inactive branch below restores scale and alpha itself.
        if (progressSequence?.active ?? false)
        {
            progressSequence.Kill(false);
        }

        if (isActive && duration > 0)
        {
            progressSequence = DOTween.Sequence();
            progressSequence.Append(progressIconCanvasGroup.DOFade(1.0f, duration).SetEase(Ease.OutCubic));
            progressSequence.Insert(0.0f, progressIconRectTransform.DOScale(Vector3.one * 1.1f, duration).SetEase(Ease.OutCubic));
            progressSequence.Append(progressIconCanvasGroup.DOFade(0.0f, duration * 0.5f).SetEase(Ease.InCubic));
            // Inserted at duration so the shrink starts together with the fade-out that was
            // appended after the first fade.
            progressSequence.Insert(duration, progressIconRectTransform.DOScale(Vector3.one, duration * 0.5f).SetEase(Ease.InCubic));
            progressSequence.OnComplete(() =>
            {
                progressIconRectTransform.localScale = Vector3.one;
                progressIconVfxRoot.SetActive(false);
                progressIconCanvasGroup.alpha = 0;
            });
        }
        else if (!isActive)
        {
            progressIconRectTransform.localScale = Vector3.one;
            progressIconCanvasGroup.alpha = 0;
        }
    }

    public void SetNumericValue(int currVal, int maxVal)
    {
        // A zero maximum counts as complete. Otherwise 3 of 4 gives 0.75, and 5 of 4 gives 1.25,
        // which Clamp01 turns into 1.
        float percentage = maxVal == 0 ? 1.0f : (float)currVal / maxVal;
        percentage = Mathf.Clamp01(percentage);

        SetNumericValueAndFillAmount(currVal, maxVal, percentage);
    }

    public void SetNumericValueAndFillAmount(int currVal, int maxVal, float progressPct)
    {
        soulProgressionAmount.gameObject.SetActive(true);
        // The shown count is capped at the maximum, so 5 of 4 reads as 4 of 4.
        TextMeshProHelper.SetTextSafe(soulProgressionAmount, string.Format(soulProgressionAmountFormatKey.Localize(), Mathf.Min(currVal, maxVal), maxVal), false);
        // A maximum of 1 or less shows the count without a fill bar.
        soulProgressionFillRoot.SetActive(maxVal > 1);
        soulProgressionFill.fillAmount = progressPct;
    }

    //used by the level up / unlock animations
    public Sequence PlayLevelUpAnimationTween()
    {
        // Kills an earlier level-up run so two sequences never drive the same canvas groups at
        // once.
        if (levelUpSequence?.active ?? false)
        {
            levelUpSequence.Kill(false);
        }

        // With statusChangeAnimationDuration at 1.0, glow and text fade in from 0 to 0.5, hold
        // from 0.5 to 1.5, and fade out from 1.5 to 2.0.
        float duration = statusChangeAnimationDuration * 0.5f;
        float durationWhole = statusChangeAnimationDuration; //hold duration is twice as long

        levelUpSequence = DOTween.Sequence();
        levelUpSequence.Append(statusLevelUpGlowCanvasGroup.DOFade(1.0f, duration).SetEase(Ease.OutCubic));
        levelUpSequence.Insert(0.0f, statusChangeTextCanvasGroup.DOFade(1.0f, duration).SetEase(Ease.OutCubic));
        // OutBack overshoots slightly past 1 before settling, so the text widens a little beyond
        // full size and then settles back.
        levelUpSequence.Insert(0.0f, statusChangeTextRectTransform.DOScaleX(1.0f, duration).SetEase(Ease.OutBack));
        // Fires at the start of the sequence: it shows the level-up particles and dispatches the
        // sound tag.
        levelUpSequence.InsertCallback(0.0f, () =>
        {
            statusLevelUpVfxRoot.SetActive(true);
            SoundManager.PlaySfxTagSignal.Dispatch("Soul_LevelUp");
        });
        levelUpSequence.AppendInterval(durationWhole);
        levelUpSequence.Append(statusLevelUpGlowCanvasGroup.DOFade(0.0f, duration).SetEase(Ease.InCubic));
        // Inserted at durationWhole + duration, the end of the hold, so the text fades out
        // alongside the glow.
        levelUpSequence.Insert(durationWhole + duration, statusChangeTextCanvasGroup.DOFade(0.0f, duration).SetEase(Ease.InCubic));
        // Restores the starting look, including X scale 0, so the next run grows the text from
        // nothing again.
        levelUpSequence.OnComplete(() =>
        {
            statusLevelUpVfxRoot.SetActive(false);
            statusLevelUpGlowCanvasGroup.alpha = 0.0f;
            statusChangeTextCanvasGroup.alpha = 0.0f;
            statusChangeTextRectTransform.SetScale(0.0f, 1.0f, 1.0f);
        });

        return levelUpSequence;
    }


    /// <summary>
    /// Same timeline as PlayLevelUpAnimationTween, but driving the unlock glow, the unlock effect
    /// root and the unlock sound tag.
    /// </summary>
    public Sequence PlayUnlockAnimationTween()
    {
        if (unlockSequence?.active ?? false)
        {
            unlockSequence.Kill(false);
        }

        float duration = statusChangeAnimationDuration * 0.5f;
        float durationWhole = statusChangeAnimationDuration;//hold duration is twice as long

        unlockSequence = DOTween.Sequence();
        unlockSequence.Append(statusUnlockGlowCanvasGroup.DOFade(1.0f, duration).SetEase(Ease.OutCubic));
        unlockSequence.Insert(0.0f, statusChangeTextCanvasGroup.DOFade(1.0f, duration).SetEase(Ease.OutCubic));
        unlockSequence.Insert(0.0f, statusChangeTextRectTransform.DOScaleX(1.0f, duration).SetEase(Ease.OutBack));
        unlockSequence.InsertCallback(0.0f, () =>
        {
            statusUnlockVfxRoot.SetActive(true);
            SoundManager.PlaySfxTagSignal.Dispatch("Soul_Unlock");
        });
        unlockSequence.AppendInterval(durationWhole);
        unlockSequence.Append(statusUnlockGlowCanvasGroup.DOFade(0.0f, duration).SetEase(Ease.InCubic));
        unlockSequence.Insert(durationWhole + duration, statusChangeTextCanvasGroup.DOFade(0.0f, duration).SetEase(Ease.InCubic));
        unlockSequence.OnComplete(() =>
        {
            statusUnlockVfxRoot.SetActive(false);
            statusUnlockGlowCanvasGroup.alpha = 0.0f;
            statusChangeTextCanvasGroup.alpha = 0.0f;
            statusChangeTextRectTransform.SetScale(0.0f, 1.0f, 1.0f);
        });

        return unlockSequence;
    }

    /// <summary>
    /// A null soulData does nothing. With skipCoroutine, the final content and visibility are
    /// applied at once and no tween plays. Otherwise, after the tween finishes the item is shown
    /// and the coroutine waits another half duration.
    /// </summary>
    public IEnumerator PlayLevelUpAnimation(SoulData soulData, SoulData nextSoulData, SaveManager saveManager, bool skipCoroutine)
    {
        if (soulData == null)
        {
            yield break;
        }

        float halfDuration = statusChangeAnimationDuration * 0.5f;

        if (skipCoroutine)
        {
            SetLeveledUpState(soulData, nextSoulData, saveManager);
            SetFinalLevelUpState();
            yield break;
        }

        // Timed to the end of the fade-in, so the content switches to the new tier while glow and
        // text are fully faded in.
        DOVirtual.DelayedCall(halfDuration, () =>
        {
            SetLeveledUpState(soulData, nextSoulData, saveManager);
        });

        Sequence dynamicTween = PlayLevelUpAnimationTween();

        yield return dynamicTween.WaitForCompletion();

        SetFinalLevelUpState();

        yield return new ManualCoroutine.WaitForSecondsOrCondition(halfDuration, () => skipCoroutine);
    }

    /// <summary>
    /// Makes the item visible again after ResetAnimation hid it, and zeroes the level-up glow and
    /// text alphas so a skipped animation leaves neither showing.
    /// </summary>
    public void SetFinalLevelUpState()
    {
        gameObject.SetActive(true);
        statusLevelUpGlowCanvasGroup.alpha = 0.0f;
        statusChangeTextCanvasGroup.alpha = 0.0f;
    }

    /// <summary>
    /// A null nextSoulData means there is no further tier: the criteria line shows the max-level
    /// text and the progress count and bar are hidden. Because Set(criteria) clears the name, the
    /// name and description are set last.
    /// </summary>
    public void SetLeveledUpState(SoulData soulData, SoulData nextSoulData, SaveManager saveManager)
    {
        tierFrameSpriteSwapper.SetSprite(soulData.GetTierLevel());
        soulIcon.sprite = soulData.GetIconSmall();

        if (nextSoulData != null)
        {
            Set(nextSoulData.GetUnlockCriteria(), saveManager);
        }
        else
        {
            SetUnlockCriteria(soulMaxLevelKey.Localize());

            //Hide Progress Bar
            soulProgressionAmount.gameObject.SetActive(false);
            soulProgressionFillRoot.SetActive(false);
        }

        SetName(soulData.GetName());
        SetDescription(soulData.GetDescription());
    }

    /// <summary>
    /// Mirrors PlayLevelUpAnimation, using the unlock tween and SetUnlockedState.
    /// </summary>
    public IEnumerator PlayUnlockAnimation(SoulData soulData, SoulData nextSoulData, SaveManager saveManager, bool skipCoroutine)
    {
        if (soulData == null)
        {
            yield break;
        }

        float halfDuration = statusChangeAnimationDuration * 0.5f;

        if (skipCoroutine)
        {
            SetUnlockedState(soulData, nextSoulData, saveManager);
            SetFinalUnlockState();
            yield break;
        }

        DOVirtual.DelayedCall(halfDuration, () =>
        {
            SetUnlockedState(soulData, nextSoulData, saveManager);
        });

        Sequence dynamicTween = PlayUnlockAnimationTween();

        yield return dynamicTween.WaitForCompletion();

        SetFinalUnlockState();

        yield return new ManualCoroutine.WaitForSecondsOrCondition(halfDuration, () => skipCoroutine);
    }

    /// <summary>
    /// Makes the item visible again after ResetAnimation hid it when Set ran.
    /// </summary>
    public void SetFinalUnlockState()
    {
        gameObject.SetActive(true);
        statusLevelUpGlowCanvasGroup.alpha = 0.0f;
        statusChangeTextCanvasGroup.alpha = 0.0f;
    }

    /// <summary>
    /// Unlike SetLeveledUpState, this also removes the lock overlay and alternate colour, and
    /// leaves the tier frame as Set chose it; a null nextSoulData is handled the same way.
    /// </summary>
    public void SetUnlockedState(SoulData soulData, SoulData nextSoulData, SaveManager saveManager)
    {
        //Set Locked UI to inactive
        soulLockedRoot.SetActive(false);
        soulIconColorSwapper.SetAlternativeColor(false);
        soulIcon.sprite = soulData.GetIconSmall();

        if (nextSoulData != null)
        {
            Set(nextSoulData.GetUnlockCriteria(), saveManager);
        }
        else
        {
            SetUnlockCriteria(soulMaxLevelKey.Localize());

            //Hide Progress Bar
            soulProgressionAmount.gameObject.SetActive(false);
            soulProgressionFillRoot.SetActive(false);
        }

        SetName(soulData.GetName());
        SetDescription(soulData.GetDescription());
    }

    public void ResetAnimation()
    {
        // Collapses the X scale to 0 and the Y scale to 0.5 before the item is hidden.
        transform.SetScale(0.0f, 0.5f, float.NaN);

        //Overlays
        statusLevelUpGlowCanvasGroup.alpha = 0.0f;
        gameObject.SetActive(false);
    }

    public void Clear()
    {
        // Hides the item without touching its content or any running sequence.
        gameObject.SetActive(false);
    }
}
