/*
 * Segmented meter that fills its first segments with a second color gradient, ahead of the normal
 * fill.
 */
using System.Collections.Generic;
using UnityEngine;

public class TwoColorSegmentedMeter : SegmentedMeter
{

    [SerializeField] private Color alternateInitialSegmentColor = Color.white;
    [SerializeField] private Color alternateFinalSegmentColor = Color.white;

    protected int alternateCurrentLevel = 0;

    public void Initialize(int currentLevel, int alternateCurrentLevel, int maxLevel)
    {
        this.alternateCurrentLevel = alternateCurrentLevel;
        Initialize(currentLevel, maxLevel);
    }

    protected override List<Color> GetSegmentColors()
    {
        List<Color> lerpedColors = new();
        for (int i = 0; i < maxLevel; i++)
        {
            // The alternate fill wins. With maxLevel 5, alternate 2 and current 4, segments 0-1
            // take the alternate gradient, 2-3 the normal one, and 4 is clear. t is i/maxLevel, so
            // no segment reaches the final color.
            if (i <= alternateCurrentLevel - 1)
            {
                lerpedColors.Add(Color.Lerp(alternateInitialSegmentColor, alternateFinalSegmentColor, (float)i / maxLevel));
            }
            else if (i <= currentLevel - 1)
            {
                lerpedColors.Add(Color.Lerp(initialSegmentColor, finalSegmentColor, (float)i / maxLevel));
            }
            else
            {
                lerpedColors.Add(Color.clear);
            }
        }
        return lerpedColors;
    }
}
