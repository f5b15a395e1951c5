/*
 * Picks the pip sprite for a capacity value from either the mastered or the normal sprite list and
 * shows it through the base selector.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class CapacityMasterySpriteSelector : AbstractSpriteSelector
{
    [SerializeField]
    private List<Sprite> normalPips;
    [SerializeField]
    private List<Sprite> masteredPips;

    public void SetCapacityMastery(int capacity, bool isMastered)
    {
        SetSprite(GetSprite(capacity, isMastered));
    }

    private Sprite GetSprite(int capacity, bool isMastered)
    {
        var pips = isMastered ? masteredPips : normalPips;
        // Capacity counts from 1, so capacity 1 selects the first sprite of the chosen list.
        int pipIndex = capacity - 1;
        return pips.GetValueOrDefault(pipIndex);
    }
}
