/*
 * Holds per-hand-size layout settings for a card hand and answers lookups keyed by hand size.
 * Every query scans the list in order and uses the first entry whose size matches, so a later
 * entry with the same size is never reached. Per-card offsets are then read by card index from
 * that entry, and an out-of-range index logs a warning and gives zero.
 */
using System.Collections.Generic;
using LansaLix.Logging;
using UnityEngine;

[CreateAssetMenu(fileName = "HandUITransformData", menuName = "Hades/HandUITransformData", order = 2401)]
public class HandUITransformData : ScriptableObject
{
    [SerializeField] int globalYOffset;
    [SerializeField] private List<HandTransformData> handTransformDatas;

    public int GetGlobalYOffset() => globalYOffset;

    public bool TryGetHandWidth(uint handSize, out float handWidth)
    {
        foreach (HandTransformData transformData in handTransformDatas)
        {
            if (transformData.GetHandSize() == handSize)
            {
                handWidth = transformData.GetHandWidth();
                return true;
            }
        }

        // The -1 width comes back only together with false, when no entry has this hand size.
        handWidth = -1;
        return false;
    }

    public bool TryGetHighlightSpread(uint handSize, out float highlightedSpread, out float highlightSpreadDecay)
    {
        foreach (HandTransformData transformData in handTransformDatas)
        {
            if (transformData.GetHandSize() == handSize)
            {
                highlightedSpread = transformData.GetHighlightedCardSpread();
                highlightSpreadDecay = transformData.GetHighlightedCardSpreadDecay();
                return true;
            }
        }

        // Both spread values are zeroed on a miss, so a caller that ignores the result applies no
        // spread.
        highlightedSpread = 0;
        highlightSpreadDecay = 0;
        return false;
    }

    public float GetCardRotationOffset(uint handSize, int cardIndex)
    {
        foreach (HandTransformData transformData in handTransformDatas)
        {
            if (transformData.GetHandSize() == handSize)
            {
                return transformData.GetCardRotationOffset(cardIndex);
            }
        }

        // An unmatched hand size returns 0 without any warning, unlike a bad card index, which
        // logs one.
        return 0;
    }

    public float GetCardYPositionOffset(uint handSize, int cardIndex)
    {
        foreach (HandTransformData transformData in handTransformDatas)
        {
            if (transformData.GetHandSize() == handSize)
            {
                return transformData.GetCardYPositionOffset(cardIndex);
            }
        }

        return 0;
    }
}

/// <summary>
/// One row of the table, serialized inline inside the asset's list.
/// </summary>
[System.Serializable]
public class HandTransformData
{
    [SerializeField] private uint handSize;
    [SerializeField] private float handWidth;
    [SerializeField] private float highlightedCardSpread;
    [SerializeField] private float highlightedCardSpreadDecay;
    [SerializeField] private List<float> cardRotationOffset = new List<float>();
    [SerializeField] private List<float> cardYPositionOffset = new List<float>();

    public uint GetHandSize() => handSize;
    public float GetHandWidth() => handWidth;
    public float GetHighlightedCardSpread() => highlightedCardSpread;
    public float GetHighlightedCardSpreadDecay() => highlightedCardSpreadDecay;

    /// <summary>
    /// The list length is not tied to handSize. For example, with three stored values, index 3 or
    /// -1 logs a warning and returns 0.
    /// </summary>
    public float GetCardRotationOffset(int cardIndex)
    {
        if (cardIndex >= 0 && cardIndex < cardRotationOffset.Count)
        {
            return cardRotationOffset[cardIndex];
        }
        Log.Warning(LogGroups.Gameplay, "Invalid index for accesing card rotation for hand of size " + handSize);
        return 0;
    }
    public float GetCardYPositionOffset(int cardIndex)
    {
        // The same bounds rule as the rotation lookup, applied to the separate Y-offset list.
        if (cardIndex >= 0 && cardIndex < cardYPositionOffset.Count)
        {
            return cardYPositionOffset[cardIndex];
        }Log.Warning(LogGroups.Gameplay, "Invalid index for accesing card position for hand of size " + handSize);
        return 0;
    }
}
