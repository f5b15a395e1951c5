/*
 * Shows a card's capacity as a row of pip images, colouring the pips that an upgrade would add or
 * remove.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CapacityIndicator : MonoBehaviour
{
    [SerializeField]
    private Image[] capacityIndicators = new Image[0];
    [SerializeField]
    private Color colorIfAddedPip;
    [SerializeField]
    private Color colorIfRemovedPip;

    private List<Image> _capacityIndicators;
    protected List<Image> CapacityIndicators
    {
        get
        {
            if (_capacityIndicators == null)
            {
                _capacityIndicators = new List<Image>();
                _capacityIndicators.AddRange(capacityIndicators);
            }
            return _capacityIndicators;
        }
    }

    public virtual void SetCapacity(CapacityInfo capacityInfo)
    {
        int regularSize = capacityInfo.count;
        int upgradeModifier = capacityInfo.upgradeDiffCount;
        // A negative upgrade diff adds its magnitude as extra pips so removed ones stay visible:
        // count 3 and diff -2 give displaySize 5, while a positive diff leaves displaySize at
        // count.
        int displaySize = regularSize + Mathf.Abs(Mathf.Min(upgradeModifier, 0));

        for (var i = 0; i < CapacityIndicators.Count; i++)
        {
            Image image = CapacityIndicators[i];
            image.gameObject.SetActive(i < displaySize);

            // Pips past count exist only when the diff is negative; with count 4 and diff +1, only
            // pip index 3 gets the added colour and the rest stay white.
            if (regularSize < displaySize && i >= regularSize)
            {
                // highlight forgotten pips
                image.color = colorIfRemovedPip;
            }
            else if (upgradeModifier > 0 && i >= (regularSize - upgradeModifier))
            {
                // highlight added pips
                image.color = colorIfAddedPip;
            }
            else
            {
                image.color = Color.white;
            }
        }
    }
}
