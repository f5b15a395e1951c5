/*
 * Shows one champion of a class as a selectable tile. Set fills the tile from the class data and
 * save state and decides whether the champion counts as unlocked. SetSelected then toggles the
 * highlights and colours, using the selected colour that Set stored, so Set has to run first.
 * Input is passed straight through to the wrapped button.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChampionOptionButton : MonoBehaviour
{
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button;

	[SerializeField]
	[AssertNotNull]
	private Image highlight;

	[SerializeField]
	[AssertNotNull]
	private Image championHighlight;

	[SerializeField]
	[AssertNotNull]
	private Image championImage;

	[SerializeField]
	[AssertNotNull]
	private Image championLockedImage;

	[SerializeField]
	[AssertNotNull]
	private ColorSwapper championColorSwapper;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI championName;

	[SerializeField]
	[AssertNotNull]
	private GameObject lockedRoot;

	[SerializeField]
	[AssertNotNull]
	private Image classIcon;

	[SerializeField]
	[AssertNotNull]
	private Color unselectedColor = Color.black;

	/// <summary>
	/// Set by Set. A locked champion shows its locked icon, hides its name and gets a
	/// non-interactable button.
	/// </summary>
	private bool unlocked;
	/// <summary>
	/// Taken from the class UI colour in Set and applied to the class icon only while the tile is
	/// selected.
	/// </summary>
	private Color selectedColor;
	public ClassData ClassData { get; private set; }
	public int ChampionIndex { get; private set; }

	public GameUISelectableButton Button => button;
	public void Set(ClassData classData, int championIndex, SaveManager saveManager)
	{
		gameObject.SetActive(true);

		ClassData = classData;
		ChampionIndex = championIndex;
		// A champion counts as unlocked if it is available at run start or if any of its upgrades
		// has been discovered; either condition is enough.
		unlocked = saveManager.IsChampionUnlockedWhenStartingRun(classData, championIndex) || saveManager.HasAnyDiscoveredUpgrades(classData, championIndex);
		championImage.sprite = classData.GetChampionIcon(championIndex);
		championLockedImage.sprite = classData.GetChampionLockedIcon(championIndex);
		championImage.enabled = unlocked;
		championLockedImage.enabled = !unlocked;
		championName.gameObject.SetActive(unlocked);
		championName.SetLocKey(classData.GetChampionCard(championIndex).GetNameKey());
		championName.gameObject.SetActive(unlocked);
		button.interactable = unlocked;
		lockedRoot.SetActive(!unlocked);
		// Highlights are switched off on every Set, and only SetSelected turns them back on.
		highlight.enabled = false;
		championHighlight.enabled = false;
		highlight.color = classData.GetUIColorDark();
		championHighlight.color = classData.GetUIColorDark();
		classIcon.sprite = classData.GetIconSilhouette();
		classIcon.color = unselectedColor;
		selectedColor = classData.GetUIColor();
	}

	public void SetSelected(bool selected)
	{
		button.SetState(selected ? GameUISelectableButton.State.SelectedFallback : GameUISelectableButton.State.Normal);
		highlight.enabled = selected;
		championHighlight.enabled = selected;
		classIcon.color = selected ? selectedColor : unselectedColor;
		championColorSwapper.SetAlternativeColor(selected, 0f, Ease.Unset);
	}

	public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		return button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
	}
}
