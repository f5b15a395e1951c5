/*
 * Builds and updates a row of corruption pips for the selected room. SetCorruption clears the
 * per-room effect memory when the selected room changes, then rebuilds the main pips only when max
 * or permanent corruption changed. It then toggles and blinks them for the current and preview
 * values, and spills corruption above the main pip count into a separately sized overflow row. Two
 * index sets remember which pips already played their added effect, so it plays once per
 * activation. corruptionIndicators holds the main pips' images in the same order as pips.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RoomCorruptionIndicator : MonoBehaviour
{
    /// <summary>
    /// Gap in layout units between the main row's computed width and the overflow row's left edge.
    /// </summary>
    private const float OverflowLeftPadding = 1;

    [SerializeField]
    private Color previewColor;

    [SerializeField]
    private RoomCorruptionObject roomCorruptionObjectPrefab;

    [SerializeField]
    [Header("Sizing Properties for Dynamic Layouts")]
    private float fixedBufferWidth = 14;

    [SerializeField]
    private float pipIndicatorWidth = 24;

    [SerializeField]
    private float pipIndicatorBufferWidth = 2;

    [SerializeField]
    [Header("Overall Layout Properties")]
    private HorizontalLayoutGroup overflowContainer;

    [SerializeField]
    private Image overflowContainerBackground;

    [SerializeField]
    private Sprite overflowPipGraphic;

    [SerializeField]
    private Color overflowBackingColor;

    [SerializeField]
    private Color overflowPipHighlightedColor;

    [SerializeField]
    [Header("Max Properties")]
    [LocalizedTextKey(false, true)]
    private string maxRoomSizeTextKey;

    [SerializeField]
    private TMP_Text maxRoomTextElement;

    private volatile bool hasSetUpDisplay;
    private List<Image> corruptionIndicators = new();

    private Color _previewBlinkColor = Color.clear;

    /// <summary>
    /// Half-alpha copy of previewColor, built on first read and cached, using Color.clear as the
    /// not-yet-built marker.
    /// </summary>
    private Color PreviewBlinkColor
    {
        get
        {
            if (_previewBlinkColor == Color.clear)
            {
                _previewBlinkColor = new Color(previewColor.r, previewColor.g, previewColor.b, previewColor.a / 2f);
            }

            return _previewBlinkColor;
        }
    }

    private List<RoomCorruptionObject> pips;
    private List<RoomCorruptionObject> overflowPips;
    private int numPermanentPips;
    private bool isRoomChanged;

    /// <summary>
    /// Indices of main pips that were active on the last update; a pip plays its added effect only
    /// when it is active and absent from this set.
    /// </summary>
    private HashSet<int> mainPipsIndicesVfxVisiblyAdded = new HashSet<int>();
    private HashSet<int> overflowPipsIndicesVfxVisiblyAdded = new HashSet<int>();
    /// <summary>
    /// Starts at -1, so the first call treats any non-negative selected room as a change.
    /// </summary>
    private int currentRoomIndex = -1;

    private void Start()
    {
        maxRoomTextElement.text = maxRoomSizeTextKey.Localize();
        maxRoomTextElement.enabled = false;
    }

    private void OnDestroy()
    {
        KillPipsTweens();
    }

    public void KillPipsTweens()
    {
        foreach (var corruptionIndicator in corruptionIndicators)
        {
            corruptionIndicator?.DOKill();
        }
    }

    public void SetCorruption(CorruptionInfo corruptionInfo, SaveManager saveManager)
    {
        // Kept in a field because UpdateVFX reads it and skips every pip effect for the whole
        // update when the room changed.
        isRoomChanged = currentRoomIndex != saveManager.GetRoomManager().CurrentSelectedRoom;
        if (isRoomChanged)
        {
            currentRoomIndex = saveManager.GetRoomManager().CurrentSelectedRoom;
            mainPipsIndicesVfxVisiblyAdded.Clear();
            overflowPipsIndicesVfxVisiblyAdded.Clear();
        }

        SetupMainPips(corruptionInfo);
        ShowHideMainPips(corruptionInfo, saveManager);
        ShowHideOverflowPips(corruptionInfo, saveManager);
    }

    /// <summary>
    /// Example with the defaults 14, 24 and 2 and a count of 5: 28 + 120 + 8 = 156. A count of 0
    /// gives 28 - 2 = 26.
    /// </summary>
    private float GetContainerWidth(int count) => fixedBufferWidth * 2f + pipIndicatorWidth * count + pipIndicatorBufferWidth * (count - 1);

    private void SetupMainPips(CorruptionInfo corruptionInfo)
    {
        if (pips is not null)
        {
            // Rebuilds when either value changed, because the permanent sprite is only assigned
            // when a pip is created.
            if (corruptionInfo.maxCorruption != pips.Count || corruptionInfo.currentPermanentCorruption != numPermanentPips)
            {
                foreach (var pip in pips)
                {
                    // Detaching first takes the pip out of the layout at once, since Destroy only
                    // takes effect at the end of the frame.
                    pip.gameObject.transform.SetParent(null);
                    Destroy(pip.gameObject);
                }

                pips.Clear();
                hasSetUpDisplay = false;
            }
        }

        if (hasSetUpDisplay)
        {
            return;
        }

        hasSetUpDisplay = true;
        pips = new List<RoomCorruptionObject>();
        // Cleared together with pips so indices in both lists keep matching.
        corruptionIndicators.Clear();
        numPermanentPips = corruptionInfo.currentPermanentCorruption;

        for (var i = 0; i < corruptionInfo.maxCorruption; i++)
        {
            var pip = Instantiate(roomCorruptionObjectPrefab, Vector3.zero, Quaternion.identity, transform);

            pips.Add(pip);
            pip.transform.localPosition = Vector3.zero;
            // The first currentPermanentCorruption pips get the permanent sprite; max 6 with
            // permanent 2 makes pips 0 and 1 permanent.
            pip.SetUsePermanentSprite(i < corruptionInfo.currentPermanentCorruption);
            corruptionIndicators.Add(pip.PipGraphic);
        }

        //update the container/background size needed to fit all possible pips 
        var containerRect = GetComponent<RectTransform>();
        // Only the right-edge offset is replaced, with the width needed for every possible pip;
        // the left offset is left as it was.
        var sizeDelta = containerRect.offsetMax;
        sizeDelta.x = GetContainerWidth(corruptionInfo.maxCorruption);
        containerRect.offsetMax = sizeDelta;
    }

    private void ShowHideMainPips(CorruptionInfo corruptionInfo, SaveManager saveManager)
    {
        var currentCorruption = corruptionInfo.currentCorruption;
        var currentPreviewCorruption = corruptionInfo.currentPreviewCorruption;
        for (var i = 0; i < corruptionIndicators.Count; i++)
        {
            var ci = corruptionIndicators[i];
            // Kills any running blink and resets the color, so a pip that has left the preview
            // range stops blinking.
            ci?.DOKill();

            if (ci)
            {
                ci.color = Color.white;
            }

            ci?.gameObject.SetActive(i < currentCorruption);

            // The two flags are equal only for pips between current and preview. Current 3 with
            // preview 5 blinks pips 3 and 4 as additions; current 5 with preview 3 blinks pips 3
            // and 4 as removals.
            var showingPreviewRemove = i >= currentCorruption;
            var showingPreviewAdd = i < currentPreviewCorruption;
            var isPipActive = ci?.gameObject.activeSelf ?? false;

            // Activity is read after SetActive above, so the effect flag is true only on the first
            // update in which a pip is shown.
            UpdateVFX(pips[i], saveManager.PreviewMode, saveManager.IsInUndoMode, isPipActive && !mainPipsIndicesVfxVisiblyAdded.Contains(i));

            //check if pip should be active or if vfx should have shown after being added - only show vfx once when it is added
            if (isPipActive)
                mainPipsIndicesVfxVisiblyAdded.Add(i);
            else
                mainPipsIndicesVfxVisiblyAdded.Remove(i);

            //pip is not changed by the preview, bail
            if (showingPreviewRemove != showingPreviewAdd)
            {
                continue;
            }

            if (ci)
            {
                ci.color = PreviewBlinkColor;
            }

            //We must show it since we are also blinking. If we are previewing a remove, it'll be hidden above when this ci gets toggled
            ci?.gameObject.SetActive(true);
            // The yoyo loop is infinite and runs until a later update, KillPipsTweens or OnDestroy
            // kills it.
            ci?.DOColor(previewColor, .5f).SetLoops(-1, LoopType.Yoyo).SetEase(Ease.InOutFlash);
        }
    }

    private void ShowHideOverflowPips(CorruptionInfo corruptionInfo, SaveManager saveManager)
    {
        // Example: current corruption 8 with 6 main pips gives 2 overflow pips. At 6 or below, the
        // overflow row is hidden.
        var overflowCount = corruptionInfo.currentCorruption - corruptionIndicators.Count;
        var showOverflow = overflowCount > 0;

        if (showOverflow)
        {
            // Overflow pips are created lazily and reused; here they are only deactivated past
            // overflowCount, never destroyed.
            overflowPips = overflowPips ?? new List<RoomCorruptionObject>(corruptionIndicators.Count);

            // Starting from the existing count creates only the missing pips: 2 existing with
            // overflowCount 4 creates 2 more.
            for (var i = overflowPips.Count; i < overflowCount; i++)
            {
                var corruptionIndicatorGO = Instantiate(roomCorruptionObjectPrefab, Vector3.zero, Quaternion.identity, overflowContainer.transform);

                corruptionIndicatorGO.transform.localPosition = Vector3.zero;
                corruptionIndicatorGO.PipGraphic.sprite = overflowPipGraphic;
                corruptionIndicatorGO.PipGraphic.color = overflowPipHighlightedColor;
                corruptionIndicatorGO.BackgroundGraphic.color = overflowBackingColor;
                corruptionIndicatorGO.SetUsePermanentSprite(false);
                overflowPips.Add(corruptionIndicatorGO);
            }

            for (var i = 0; i < overflowPips.Count; i++)
            {
                overflowPips[i].gameObject.SetActive(i < overflowCount);
            }

            var mainCount = corruptionInfo.maxCorruption;
            var mainWidth = GetContainerWidth(mainCount);
            var overflowWidth = GetContainerWidth(overflowCount);

            //adjust position and size of overflow based on amounts.

            var rect = overflowContainer.GetComponent<RectTransform>();
            var offsetMin = rect.offsetMin;
            var offsetMax = rect.offsetMax;

            // With the defaults, max 6 and 2 overflow pips, the main width is 182 and the overflow
            // width is 78, so offsetMin.x becomes 183 and offsetMax.x becomes 261.
            offsetMin.x = mainWidth + OverflowLeftPadding;
            offsetMax.x = offsetMin.x + overflowWidth;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
        }

        overflowContainer.gameObject.SetActive(showOverflow);

        if (!showOverflow) return;

        for (var i = 0; i < overflowPips.Count; i++)
        {
            var pip = overflowPips[i];
            var isPipActive = pip.gameObject.activeSelf;

            // Same once-per-activation rule as the main pips, tracked in its own set because
            // overflow indices restart at 0.
            UpdateVFX(pip, saveManager.PreviewMode, saveManager.IsInUndoMode, isPipActive && !overflowPipsIndicesVfxVisiblyAdded.Contains(i));

            if (isPipActive)
                overflowPipsIndicesVfxVisiblyAdded.Add(i);
            else
                overflowPipsIndicesVfxVisiblyAdded.Remove(i);
        }
    }

    /// <summary>
    /// Effects are left untouched in preview mode and on the update where the room changed. The
    /// index sets are still filled then, so switching rooms shows already-active pips without
    /// replaying their effect.
    /// </summary>
    private void UpdateVFX(RoomCorruptionObject pip, bool isPreview, bool isUndo, bool isActive)
    {
        //don't stop pip vfx if we're in preview
        if (isPreview || isRoomChanged)
            return;

        // isActive is false both for hidden pips and for pips whose effect already played; either
        // way the effect object is deactivated so it can play on the next activation.
        if (!isActive)
        {
            pip.ResetCorruptionVFX();
            return;
        }

        // In undo mode a newly shown pip's effect object is left as it is, neither played nor
        // hidden.
        if (isUndo)
        {
            //do not stop pip vfx because we're in undo
        }
        else
        {
            pip.ShowCorruptionAddedVFX();
        }
    }
}
