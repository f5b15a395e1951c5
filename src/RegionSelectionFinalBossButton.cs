/*
 * Shows each region's lock and unlock visuals on the final-boss region button, using parallel
 * lists indexed by region index. SetRegionLockedIndicator snaps a region to its locked or unlocked
 * look at once. PlayRegionUnlockedAnim builds one DOTween sequence: after a delay it shows a break
 * effect and plays a sound, shrinks the locked tendrils, then grows the unlocked ones. Only the
 * latest sequence is kept, and GetUnlockSequence hands it out so callers can follow it.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using UnityEngine;

public class RegionSelectionFinalBossButton : RegionSelectionButton
{
    /// <summary>
    /// Every list here is read with the same region index, but only regionLockRoots is
    /// bounds-checked, so each list needs matching order and at least as many entries.
    /// </summary>
    [Header("Animated Elements")]
    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> regionLockRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> regionLockBreakVfx = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> finalRegionTendrilRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> finalRegionTendrilOverlayRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> regionTendrilRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> regionUnlockRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> finalRegionTendrilUnlockedRoots = new List<GameObject>();

    [AssertNotNull]
    [SerializeField]
    protected List<GameObject> regionTendrilUnlockedRoots = new List<GameObject>();

    /// <summary>
    /// Example: delay 0.5, scale-down 0.3 and scale-up 0.4 give the break effect at 0.5, shrinking
    /// from 0.5 to 0.8 and growth from 0.8 to 1.2.
    /// </summary>
    [Header("Animation Settings")]
    [SerializeField]
    protected float tendrilUnlockDelayDuration;

    [SerializeField]
    protected float canvasFadeDuration;

    [SerializeField]
    protected float tendrilScaleDownDuration;

    [SerializeField]
    protected float tendrilScaleUpDuration;

    /// <summary>
    /// Null until the first unlock animation, then replaced on every call.
    /// </summary>
    private Sequence unlockSequence;

    public void SetRegionLockedIndicator(int regionIndex, bool locked)
    {
        // An empty list or an out-of-range index is ignored rather than throwing.
        if (!regionLockRoots.IsNullOrEmpty() && regionIndex >= 0 && regionIndex < regionLockRoots.Count)
        {
            regionLockRoots[regionIndex].SetActive(locked);
            regionUnlockRoots[regionIndex].SetActive(!locked);

            // Unlocked tendrils are hidden by scale, not deactivation, so the unlock animation can
            // grow them from zero.
            finalRegionTendrilUnlockedRoots[regionIndex].transform.localScale = locked ? Vector3.zero : Vector3.one;
            regionTendrilUnlockedRoots[regionIndex].transform.localScale = locked ? Vector3.zero : Vector3.one;
        }
    }

    public void PlayRegionUnlockedAnim(int regionIndex)
    {
        if (!regionLockRoots.IsNullOrEmpty() && regionIndex >= 0 && regionIndex < regionLockRoots.Count)
        {
            // Stops any running unlock so two sequences don't drive the same transforms; Kill
            // without completing skips the old sequence's pending callbacks.
            unlockSequence?.Kill();

            unlockSequence = DOTween.Sequence();

            // The leading interval delays the callback below to tendrilUnlockDelayDuration.
            unlockSequence.AppendInterval(tendrilUnlockDelayDuration);
            unlockSequence.AppendCallback(() =>
            {
                regionLockBreakVfx[regionIndex].SetActive(true);
                SoundManager.PlaySfxSignal.Dispatch("UI_Overworld_SoulSaviorBossCleared");
            });

            // Scale Down
            unlockSequence.Insert(
                tendrilUnlockDelayDuration,
                finalRegionTendrilRoots[regionIndex].transform.DOScale(Vector3.zero, tendrilScaleDownDuration)
                    .SetEase(Ease.InBack)
                    .OnComplete(() =>
                    {
                        // The lock-to-unlock swap waits until the final-region tendril has fully
                        // shrunk; the other tendrils shrink over the same span, so they finish at
                        // that moment too.
                        regionLockBreakVfx[regionIndex].SetActive(false);
                        regionLockRoots[regionIndex].SetActive(false);
                        regionUnlockRoots[regionIndex].SetActive(true);
                    }));

            // Inserted at the same start time as the tendril above, so both shrink in parallel.
            unlockSequence.Insert(
                tendrilUnlockDelayDuration,
                finalRegionTendrilOverlayRoots[regionIndex].transform.DOScale(Vector3.zero, tendrilScaleDownDuration)
                    .SetEase(Ease.InBack));

            unlockSequence.Insert(
                tendrilUnlockDelayDuration,
                regionTendrilRoots[regionIndex].transform.DOScale(Vector3.zero, tendrilScaleDownDuration)
                    .SetEase(Ease.InBack));

            // Scale Up
            unlockSequence.Insert(
                tendrilUnlockDelayDuration + tendrilScaleDownDuration,
                finalRegionTendrilUnlockedRoots[regionIndex].transform.DOScale(Vector3.one, tendrilScaleUpDuration)
                    .SetEase(Ease.OutBack));

            // Starts right where the shrinking ends, delay plus scale-down duration.
            unlockSequence.Insert(
                tendrilUnlockDelayDuration + tendrilScaleDownDuration,
                regionTendrilUnlockedRoots[regionIndex].transform.DOScale(Vector3.one, tendrilScaleUpDuration)
                    .SetEase(Ease.OutBack));

            unlockSequence.Play();
        }
    }

    /// <summary>
    /// May be null, finished or killed, depending on what was last played.
    /// </summary>
    public Sequence GetUnlockSequence()
    {
        return unlockSequence;
    }
}
