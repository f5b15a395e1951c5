/*
 * Shows one covenant rank as a list row. Set fills the level number and description from the given
 * data and shows the row. A null item goes to Clear instead, which blanks both labels and hides
 * the row.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class CovenantRankItemUI : MonoBehaviour, IDataView<CovenantData>, IDataViewBase
{
	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI levelNumberLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI descriptionLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI disabledText;

	public CovenantData CovenantData { get; private set; }

	public void Set(CovenantData data, int index)
	{
		if (data == null)
		{
			Clear();
			return;
		}
		CovenantData = data;
		TextMeshProHelper.SetTextSafe(levelNumberLabel, LocalizationUtil.FormatNumber(data.AscensionLevel));
		TextMeshProHelper.SetTextSafe(descriptionLabel, data.GetDescription());
		base.gameObject.SetActive(value: true);
	}

	/// <summary>
	/// Toggles only the disabled marker. The labels and the row's own active state are left as they
	/// are.
	/// </summary>
	public void SetDisabled(bool isDisabled)
	{
		disabledText.gameObject.SetActive(isDisabled);
	}

	public void Clear()
	{
		TextMeshProHelper.SetTextSafe(levelNumberLabel, string.Empty, false);
		TextMeshProHelper.SetTextSafe(descriptionLabel, string.Empty, false);
		base.gameObject.SetActive(value: false);
	}
}
