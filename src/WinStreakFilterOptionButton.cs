/*
 * Option button for win-streak buckets that labels itself from the option's value and final-boss
 * flag, keeping a normal and a selected label and showing only the one that matches the selection
 * state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WinStreakFilterOptionButton : FilterOptionButton
{
	[SerializeField]
	private TMP_Text bucketNameLabel;

	[SerializeField]
	private TMP_Text bucketNameLabelSelected;

	public override void Set(OptionsFilter.OptionDisplay display, int index = 0)
	{
		base.Set(display, index);
		TextMeshProHelper.SetLocKey(bucketNameLabel, WinStreak.GetBucketNameKey(display.value, display.trueFinalBossFilter));
		TextMeshProHelper.SetLocKey(bucketNameLabelSelected, WinStreak.GetBucketNameKey(display.value, display.trueFinalBossFilter));
		ToggleIcon(true, null);
	}

	public override void SetSelected(bool selected, bool disableWhenSelected = false)
	{
		base.SetSelected(selected, disableWhenSelected);
		bucketNameLabel.gameObject.SetActive(!selected);
		bucketNameLabelSelected.gameObject.SetActive(selected);
		// Both colours are reapplied on every selection change, using the colours defined on the
		// base button.
		bucketNameLabel.color = defaultColor;
		bucketNameLabelSelected.color = selectedColor;
	}
}
