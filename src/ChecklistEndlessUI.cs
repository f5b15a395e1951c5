/*
 * Shows a count with a localized tooltip and toggles an optional selectable. Set fills the label
 * and tooltip and enables the selectable, while Clear removes the tooltips and disables it.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ChecklistEndlessUI : MonoBehaviour
{
	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string labelFormatKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipTitleKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipBodyKey = string.Empty;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI countLabel;

	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent tooltipProvider;

	[SerializeField]
	[AssertNotNull]
	private Selectable optionalSelectable;

	public void Set(int setCount)
	{
		// The label uses plain ToString, while the tooltip uses localized number formatting.
		TextMeshProHelper.SetTextSafe(countLabel, setCount.ToString());
		RefreshTooltip(setCount);
		if (optionalSelectable != null)
		{
			optionalSelectable.interactable = true;
		}
	}

	private void RefreshTooltip(int streak)
	{
		string title = string.Empty;
		string body = string.Empty;
		// Each part is filled only when its key has a translation; otherwise it stays empty.
		if (LocalizationExtensions.HasTranslation(tooltipTitleKey))
		{
			// The count is format argument {0}.
			title = string.Format(LocalizationExtensions.Localize(tooltipTitleKey), LocalizationUtil.FormatNumber(streak), title);
		}
		if (LocalizationExtensions.HasTranslation(tooltipBodyKey))
		{
			body = LocalizationExtensions.Localize(tooltipBodyKey);
		}
		SetTooltip(title, body);
	}

	protected void SetTooltip(string title, string body)
	{
		if (tooltipProvider != null)
		{
			// The body is wrapped in italics even when it is empty.
			tooltipProvider.SetTooltipLocalized(title, "<i>" + body + "</i>");
		}
	}

	/// <summary>
	/// The count label keeps its last text.
	/// </summary>
	public virtual void Clear()
	{
		if (tooltipProvider != null)
		{
			tooltipProvider.ClearTooltips();
		}
		if (optionalSelectable != null)
		{
			optionalSelectable.interactable = false;
		}
	}
}
