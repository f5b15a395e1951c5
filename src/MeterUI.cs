/*
 * Shows a meter fill with either a count or a message text. Each public Show method sets the text
 * first and then calls SetMeter. SetMeter clamps the fraction, moves a nonzero value onto the
 * range from minFillPercent to 1, and then sets a Filled image's fillAmount or resizes the image
 * width.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MeterUI : MonoBehaviour
{
	[SerializeField]
	private Image meterFill;
	[SerializeField]
	private TMP_Text countLabel;
	[SerializeField]
	private TMP_Text messageLabel;
	[SerializeField]
	private float minFillPercent;
	[SerializeField]
	private float minFillWidth;
	
	[SerializeField]
	private float fullFillWidth = float.NaN;

	public void ShowValueOutOfTotal(int value, int total)
	{
		SetText(string.Format("TextFormat_Divide".Localize(), value.FormatNumber(), total.FormatNumber()));

		// A zero total shows an empty meter rather than dividing by zero.
		var percent = total == 0 ? 0f : value / (float)total;
		SetMeter(percent);
	}

	public void ShowPercent(float percent)
	{
		// The text uses the clamped, rounded value, for example 0.456 shows 46%. The meter gets
		// the raw value and clamps it on its own.
		var percentPoints = Mathf.Round(Mathf.Clamp01(percent) * 100f);
		SetText($"{percentPoints}%");

		SetMeter(percent);
	}

	public void ShowContent(float percent, string alternateText)
	{
		SetText(alternateText, false);

		SetMeter(percent);
	}

	private void SetText(string text, bool useCountLabel = true)
	{
		countLabel.OrNull()?.gameObject.SetActive(useCountLabel);
		messageLabel.OrNull()?.gameObject.SetActive(!useCountLabel);

		// Falls back to countLabel when there is no messageLabel, even for message text.
		if (countLabel != null
			&& (useCountLabel || messageLabel == null))
		{
			countLabel.SetTextSafe(text);
		}
		else
		{
			messageLabel.OrNull()?.SetTextSafe(text);
		}
	}

	private void SetMeter(float percent)
	{
		if (meterFill)
		{
			percent = Mathf.Clamp01(percent);
			if (minFillPercent > 0f
				&& percent > 0f)
			{
				// For example, minFillPercent 0.1 and percent 0.5 give 0.55, while zero stays
				// empty.
				percent = Mathf.Lerp(minFillPercent, 1f, percent);
			}

			if (meterFill.type == Image.Type.Filled)
			{
				meterFill.fillAmount = percent;
				return;
			}
			
			// The full width is read from the rect on first use when it is unset (NaN) or zero,
			// and then kept.
			if (float.IsNaN(fullFillWidth) || fullFillWidth == 0f)
			{
				fullFillWidth = meterFill.rectTransform.rect.width;
			}
			
			var width = fullFillWidth * percent;
			if (minFillWidth > 0f
				&& percent > 0f)
			{
				width = Mathf.Max(minFillWidth, width);
			}

			meterFill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
		}
	}
}
