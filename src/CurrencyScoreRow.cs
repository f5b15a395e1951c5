/*
 * Displays how many points an amount of one currency is worth at a given distance. When a tooltip
 * provider is assigned, it also sets a tooltip that explains the multiplier.
 */
using TMPro;
using UnityEngine;

public class CurrencyScoreRow : MonoBehaviour
{
    [SerializeField]
    private BalanceData balanceData;

    [SerializeField]
    private MerchantData.Currency currency;

    [SerializeField]
    private TMP_Text label;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    [Space]
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string currencyPointsFormatKey;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string tooltipFormatKey;

    public void Set(int amount, int distance)
    {
        // The scoring data returns a float score, which is rounded to the nearest int for display.
        int num = Mathf.RoundToInt(balanceData.GetScoringData().GetScoreForCurrency(currency, amount, distance));
        string text = string.Format(currencyPointsFormatKey.Localize(), LocalizationUtil.FormatNumber(amount), LocalizationUtil.FormatNumber(num));
        label.OrNull()?.SetTextSafe(text);
        if (tooltipProvider != null)
        {
            float currencyScoreMultiplier = balanceData.GetScoringData().GetCurrencyScoreMultiplier(currency, distance);
            // The tooltip shows distance + 1, so distance 0 reads as 1. The multiplier comes from
            // the same currency and distance as the score.
            string body = string.Format(tooltipFormatKey.Localize(), LocalizationUtil.FormatNumber(amount), LocalizationUtil.FormatNumber(distance + 1), LocalizationUtil.FormatNumber(currencyScoreMultiplier));
            tooltipProvider.SetTooltipLocalized(null, body);
        }
    }
}
