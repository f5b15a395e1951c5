/*
 * Score modifier display for gold. SetGold shows the gold amount, stores gold, distance and the
 * multiplier taken from ScoringData, then passes the computed modifier to the base Set. Set in
 * turn calls the RefreshTooltipContent override, which builds the tooltip from those stored
 * values, so they must be assigned before Set runs.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class GoldScoreModifierDisplay : ScoreModifierDisplay
{
    [SerializeField, LocalizedTextKey]
    private string tooltipFormatKey = string.Empty;
    [Space]
    [SerializeField]
    private TextMeshProUGUI goldLabel = null!;

    private int goldAmount = 0;
    private int distance = 0;
    private float factor = 0f;

    public void SetGold(int gold, int distance, ScoringData scoringData)
    {
        TextMeshProHelper.SetTextSafe(goldLabel, LocalizationUtil.FormatNumber(gold));

        goldAmount = gold;
        this.distance = distance;
        factor = scoringData.GetGoldScoreMultiplier(distance);

        var scoreModifier = scoringData.GetGoldScoreModifier(gold, distance);
        Set(scoreModifier);
    }

    protected override void RefreshTooltipContent()
    {
        if (tooltipProvider != null && ScoreModifierData != null)
        {
            var tooltipText = string.Format(
                tooltipFormatKey.Localize(),
                LocalizationUtil.FormatNumber(goldAmount),
                LocalizationUtil.FormatNumber(distance + 1),
                LocalizationUtil.FormatNumber(factor));

            tooltipProvider.SetTooltipLocalized(
                GetLocalizedPointsString(forNotification: false),
                tooltipText,
                TooltipDesigner.TooltipDesignType.Default);
        }
    }
}
