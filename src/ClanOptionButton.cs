/*
 * Shows one clan (class) as a selectable tile whose presses depend on the class's required DLC
 * being installed. Set reads colours and DLC state from the class and save data. SetSelected swaps
 * the highlight and icon colour, and TryTrigger refuses input while the DLC is missing.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ClanOptionButton : MonoBehaviour
{
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button;

	[SerializeField]
	[AssertNotNull]
	private Image highlight;

	[SerializeField]
	[AssertNotNull]
	private Image clanImage;


	[SerializeField]
	[AssertNotNull]
	private Color baseDefaultColor;

	[SerializeField]
	[AssertNotNull]
	private Color baseSelectedColor;

	[SerializeField]
	[LocalizedTextKey(true)]
	private string railforgedDlcLockedKey = string.Empty;

	[SerializeField]
	[AssertNotNull]
	private TooltipProviderComponent tooltipProvider;

	/// <summary>
	/// Recorded in Set. While it is false, TryTrigger returns false without passing input to the
	/// button.
	/// </summary>
	private bool dlcInstalled;
	public ClassData ClassData { get; private set; }
	public int ClanIndex { get; private set; }

	public GameUISelectableButton Button => button;

	public void Set(ClassData classData, int clanIndex, SaveManager saveManager)
	{
		gameObject.SetActive(true);

		ClassData = classData;
		ClanIndex = clanIndex;
		clanImage.sprite = classData.GetIconSilhouette();
		clanImage.color = baseDefaultColor;
		// The serialized selected colour is replaced by the class UI colour each time Set runs.
		baseSelectedColor = classData.GetUIColor();
		highlight.color = classData.GetUIColorDark();
		dlcInstalled = saveManager.IsDlcInstalled(classData.GetRequiredDlc());
		button.SetDisablePressed(!dlcInstalled);
		// The locked tooltip, titled with the class name, is added only when the missing DLC is
		// Railforged; no other missing DLC gets a tooltip here.
		if (tooltipProvider && !dlcInstalled && classData.GetRequiredDlc() == DLC.Railforged)
		{
			tooltipProvider.ClearTooltips();
			tooltipProvider.AddTooltip(new TooltipContent(
					classData.GetTitleKey().Localize(),
					railforgedDlcLockedKey.Localize()));
		}
	}

	public void SetSelected(bool selected)
	{
		button.SetState(selected ? GameUISelectableButton.State.SelectedFallback : GameUISelectableButton.State.Normal);
		highlight.enabled = selected;
		clanImage.color = selected ? baseSelectedColor : baseDefaultColor;
	}

	public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		return (dlcInstalled && button.TryTrigger(mapping, triggeredUI, triggeredMappingID));
	}
}
