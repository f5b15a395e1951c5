/*
 * Relic collection view that can keep its newest relics hidden and reveal them later, for example
 * as floating rewards arrive. hiddenRelicsCount is the single state; Refresh, the grid index and
 * the visible count all derive from it.
 */
using System;
using UnityEngine;

public class DelayedDisplayRelicCollectionUI : RelicCollectionUI
{
    private int hiddenRelicsCount = 0;
    
    public void HideRelics()
    {
        // Hiding everything sets the count to the current total, e.g. 4 relics give 4 hidden.
        hiddenRelicsCount = relics.Count;
        Refresh();
    }

    public void ShowRelics(int numToShow)
    {
        // Clamped so that showing more than exist hides none; e.g. with 5 relics and numToShow 2,
        // 3 stay hidden.
        hiddenRelicsCount = Math.Clamp(relics.Count - numToShow, 0, relics.Count);
        Refresh();
    }

    public int GetNumRelicsShown()
    {
        return Math.Clamp(relics.Count - hiddenRelicsCount, 0, relics.Count);
    }

    protected override void Refresh()
    {
        base.Refresh();
        // Icons are walked in order, so the first N icons that hold a relic are shown and the
        // rest, including empty slots, are hidden.
        var numRelicsToShow = GetVisibleRelicCount();
        foreach (RelicIconUI icon in this.relicIcons)
        {
            if (icon.GetRelicState() != null && numRelicsToShow > 0)
            {
                icon.SetHidden(false);
                numRelicsToShow--;
            }
            else
            {
                icon.SetHidden(true);
            }
        }
    }

    protected override int GetAdjustedDisplayCount(int count)
    {
        return count;
    }

    public override Vector3 PrepareToReceiveFloatingReward(FloatingRewardUI rewardUI)
    {
        // An incoming reward reduces the hidden count before the base positions it, so the target
        // slot becomes part of the visible range.
        hiddenRelicsCount -= rewardUI.count;
        return base.PrepareToReceiveFloatingReward(rewardUI);
    }

    protected override int GetFinalIndexInGrid()
    {
        // Index of the last visible relic; e.g. 5 relics with 3 hidden gives 1.
        return relics.Count - hiddenRelicsCount - 1;
    }

    protected override int GetVisibleRelicCount()
    {
        return base.GetAdjustedDisplayCount(relics.Count) - hiddenRelicsCount;
    }
}
