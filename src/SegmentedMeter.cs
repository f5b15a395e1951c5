/*
 * Draws a meter as one segment per level up to maxLevel. Segments up to the current level are
 * coloured and the rest are clear, with optional number labels and avatar indicators placed at
 * segment positions. Initialize sets maxLevel and builds the segments before laying out labels,
 * because label placement reads the segments list. SetCurrentLevel rebuilds every segment.
 * Whatever the fill direction, segments[i] always stands for level i + 1.
 */
using TMPro;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;
using LansaLix.Logging;

public class SegmentedMeter : MonoBehaviour {
    [SerializeField] private LayoutGroup segmentLayout = null;
    [SerializeField] private Transform labelRoot = null;

    [SerializeField] private bool fillFromBottom = false;
    [SerializeField] protected Color initialSegmentColor;
    [SerializeField] protected Color finalSegmentColor;
    [SerializeField] private int labelIncrement = 1;
    [SerializeField] private List<Color> manuallySetSegmentColors = new List<Color>();

    protected int currentLevel = 0;
    protected int maxLevel = 0;

    private List<SettableImage> segments = null;

    public void Initialize(int currentLevel, int maxLevel) {
        this.maxLevel = maxLevel;
        SetCurrentLevel(currentLevel);
        if (labelRoot && labelIncrement > 0) {
            SetUpLabels(maxLevel);
        }
    }

    public void SetCurrentLevel(int currentLevel) {
        this.currentLevel = currentLevel;
        SetUpSegments();
    }

    private void SetUpSegments() {
        List<Color> colors = GetSegmentColors();
        if (fillFromBottom) {
            // The colours are reversed so the visual order flips for bottom-up filling.
            colors.Reverse();
        }

        segmentLayout.PopulateViewList<Color, SettableImage>(colors);

        // The forced rebuild gives the segments valid positions in the same frame, so GetPosition
        // can read them.
        LayoutRebuilder.ForceRebuildLayoutImmediate(segmentLayout.GetComponent<RectTransform>());

        segments = new List<SettableImage>(segmentLayout.GetComponentsInChildren<SettableImage>());
        if (fillFromBottom) {
            // Reversing back makes segments[0] level 1 again in the bottom-up case.
            segments.Reverse();
        }
    }

    protected virtual List<Color> GetSegmentColors()
    {
        var colors = new List<Color>();
        bool manualOverriedColorsValid = false;
        if (manuallySetSegmentColors.Count > 0)
        {
            // Manual colours are used only when their count equals maxLevel exactly; a non-empty
            // list of any other size logs a warning and falls back to the gradient.
            if (manuallySetSegmentColors.Count != this.maxLevel)
            {
                Log.Warning(LogGroups.UI, $"Mismatch in manual segment colors: {manuallySetSegmentColors.Count} != {maxLevel}");
            }
            else
            {
                manualOverriedColorsValid = true;
            }
        }

        for (int i = 0; i < maxLevel; i++) {
            // Segment i stands for level i + 1, so segments above the current level are clear.
            if (i > currentLevel - 1)
            {
                colors.Add(Color.clear);
            }
            else
            {
                Color finalColor = Color.white;
                if (manualOverriedColorsValid)
                {
                    finalColor = manuallySetSegmentColors[i];
                }
                else
                {
                    // The gradient factor is i / maxLevel, so the last segment never fully reaches
                    // finalSegmentColor. With maxLevel 4 and level 2 the colours are at 0 and
                    // 0.25, then clear, then clear.
                    finalColor = Color.Lerp(initialSegmentColor, finalSegmentColor, (float)i / maxLevel);
                }
                colors.Add(finalColor);
            }
        }
        return colors;
    }

    private void SetUpLabels(int maxLevel) {
        var labelValues = new List<int>();
        // Labels go on multiples of the increment strictly below maxLevel, e.g. an increment of 5
        // with a maximum of 20 gives 5, 10 and 15.
        for (int i = labelIncrement; i < maxLevel; i += labelIncrement) {
            labelValues.Add(i);
        }

        labelRoot.GenericPopulateViewList(labelValues, (TMP_Text label, int index, int _) => {
            label.enabled = true;
            label.SetTextSafe(LocalizationUtil.FormatNumber(index));
            // The lambda's second argument serves both as the displayed number and as the level it
            // is placed at.
            PositionAtLevel(label.transform, index);
            }, label => label.enabled = false);
    }

    public void PositionIndicators(List<AvatarProgressIndicator> indicators) {
        foreach (var indicator in indicators) {
            PositionIndicator(indicator);
        }
    }

    public void PositionIndicator(AvatarProgressIndicator indicator) {
        // An indicator without data maps to level -1, which hides it.
        PositionAtLevel(indicator.transform, indicator.data?.level ?? -1);
    }

    public void PositionAtLevel(Transform transform, int level) {
        var posY = GetPosition(level);
        if (posY != null) {
            // Only the y of the segment's world position is applied.
            transform.SetPosition(float.NaN, posY.Value.y, float.NaN);
        } else {
            transform.gameObject.SetActive(false);
        }
    }

    public Vector3? GetPosition(int level) {
        // Levels are 1-based, so level 0 gives index -1 and returns null, as does any level past
        // the last segment.
        int levelIndex = level - 1;
        if (segments.HasIndex(levelIndex)) {
            return segments[levelIndex].transform.position;
        } else {
            return null;
        }
    }
}
