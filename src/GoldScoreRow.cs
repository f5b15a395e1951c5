/*
 * Displays the remaining gold and the score bonus it is worth at a given distance. When a tooltip
 * provider is assigned, it also sets a tooltip with the gold multiplier.
 */
using TMPro;
using UnityEngine;

public class GoldScoreRow : MonoBehaviour
{
    [SerializeField]
    private BalanceData balanceData;

    [SerializeField]
    private TMP_Text goldCountLabel;

    [SerializeField]
    private TMP_Text scoreLabel;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    [Space]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string remainingGoldKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string tooltipFormatKey;

    public void SetGold(int gold, int distance)
    {
        string goldText = LocalizationUtil.LocalizeWithNumber("GoldFormat", gold);
        // The label and amount are joined through a localized colon format, so the separator
        // follows the language.
        string goldCountText = string.Format("TextFormat_Colon".Localize(), remainingGoldKey.Localize(), goldText);
        goldCountLabel.OrNull()?.SetTextSafe(goldCountText);
        // The modifier's float value is rounded to the nearest int and formatted as an Add
        // modifier.
        string scoreText = LocalizationUtil.FormatNumberWithFunction(Mathf.RoundToInt(balanceData.GetScoringData().GetGoldScoreModifier(gold, distance).scoreValue), ScoreModifierData.Function.Add);
        scoreLabel.OrNull()?.SetTextSafe(scoreText);
        if (tooltipProvider != null)
        {
            float goldScoreMultiplier = balanceData.GetScoringData().GetGoldScoreMultiplier(distance);
            // As in the currency row, the tooltip shows distance plus one, so distance 2 reads as
            // 3.
            string body = string.Format(tooltipFormatKey.Localize(), LocalizationUtil.FormatNumber(gold), LocalizationUtil.FormatNumber(distance + 1), LocalizationUtil.FormatNumber(goldScoreMultiplier));
            tooltipProvider.SetTooltipLocalized(null, body);
        }
    }
}
