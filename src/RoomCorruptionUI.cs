/*
 * Feeds a room's corruption values to the indicator. Each show call, animated or not, reads the
 * room's non-preview, displayed, maximum and permanent corruption and caches them. A
 * CorruptionInfo is forwarded to the indicator only when at least one value differs from the
 * cache.
 */
using LansaLix;
using UnityEngine;

public sealed class RoomCorruptionUI : RoomUIDisplayBase
{
    [SerializeField]
    private RoomCorruptionIndicator corruptionIndicator;

    private int currentCorruption;
    private int currentPreviewCorruption;
    private int maxCorruption;
    private int currentPermanentCorruption;

    protected override bool IsAllowedInPyreRoom => true;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        KillPipsTween();
    }

    public void KillPipsTween() => corruptionIndicator?.KillPipsTweens();

    private bool GetAndCompareCorruptionInfo(RoomState room)
    {
        var nonPreviewCorruption = room.GetCurrentNonPreviewCorruption();
        // When previews are disallowed, current and preview values are equal, so the indicator
        // draws no blinking pips.
        var corruption = nonPreviewCorruption;
        //use the non preview corruption if we are not allowing previews (e.g. during combat)
        if (room.GetCorruptionUIPreviewsAllowed())
        {
            corruption = room.GetCurrentPreviewCorruption();
        }

        var maxCorruption = room.GetMaxCorruption();
        var pipCount = room.GetPermanentCorruption();

        //if anything about the UI changed, we should return true to indicate that we should update the UI
        if (nonPreviewCorruption != currentCorruption ||
            corruption != currentPreviewCorruption ||
            maxCorruption != this.maxCorruption ||
            pipCount != currentPermanentCorruption)
        {
            currentCorruption = nonPreviewCorruption;
            currentPreviewCorruption = corruption;
            this.maxCorruption = maxCorruption;
            currentPermanentCorruption = pipCount;

            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Animated and non-animated shows take the same path.
    /// </summary>
    protected override void DoShowAnimate(RoomState room, SaveManager saveManager) => DoShowNonAnimate(room, saveManager);

    protected override void DoShowNonAnimate(RoomState room, SaveManager saveManager)
    {
        if (GetAndCompareCorruptionInfo(room))
        {
            var corruptionInfo = new CorruptionInfo
            {
                currentCorruption = currentCorruption,
                currentPreviewCorruption = currentPreviewCorruption,
                maxCorruption = maxCorruption,
                currentPermanentCorruption = currentPermanentCorruption
            };

            corruptionIndicator.SetCorruption(corruptionInfo, saveManager);
        }
    }

    /// <summary>
    /// The indicator's own RectTransform, whose width SetupMainPips sets to fit all main pips.
    /// </summary>
    public RectTransform GetContentRectTransform() => corruptionIndicator.GetComponent<RectTransform>();
}
