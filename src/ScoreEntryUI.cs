/*
 * Displays one score line: a text label, a score formatted with its scoring function, and an
 * optional tooltip. Set hides the entry and logs a warning when both the text and the score are
 * empty; otherwise it activates the entry. The index argument is not used. Data.ToString builds
 * the same line as a single localized string.
 */
using System;
using LansaLix.Logging;
using TMPro;
using UnityEngine;

public class ScoreEntryUI : MonoBehaviour, IDataView<ScoreEntryUI.Data>, IDataViewBase
{
    public struct Data
	{
        public string textContent;

        public float score;

        public ScoreModifierData.Function function;

        public string tooltipKey;

        public override string ToString()
		{
            // For Add, the score is truncated to int for plural point wording, so 2.7 reads as 2
            // points; the other functions format the float.
            return String.Format("TextFormat_Colon".Localize(), textContent, function == ScoreModifierData.Function.Add ? LocalizationUtil.LocalizeWithNumberPlural("ScoreEvent_Format_AddPoints", (int)score) : LocalizationUtil.FormatNumberWithFunction(score, function));
        }
	}

    [SerializeField]
    private TMP_Text textContentLabel;

    [SerializeField]
    private TMP_Text scoreValueLabel;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider;

    public void Set(Data data, int index)
	{
		if (string.IsNullOrEmpty(data.textContent) && data.score == 0)
		{
            LansaLix.Logging.Log.Warning(LogGroups.UI, "Skipping setting up a ScoreEntryUI because the provided data was empty.");
            Clear();
            return;
		}
		gameObject.SetActive(true);
		TextMeshProHelper.SetTextSafe(textContentLabel, data.textContent);
		TextMeshProHelper.SetTextSafe(scoreValueLabel, LocalizationUtil.FormatNumberWithFunction(data.score, data.function));

		// When there is no provider or the key has no translation, any tooltip set earlier is left
		// in place.
		if (tooltipProvider && data.tooltipKey.HasTranslation())
			tooltipProvider.SetTooltip(null, data.tooltipKey);
	}

	public void Clear()
	{
		gameObject.SetActive(false);
	}
}
