/*
 * Displays the main and sub class icons, exile markers and two tooltips for the current run.
 * Initialize gathers every value from the save and hands them to Set, which can also be called
 * directly with explicit values. If a TooltipProviderComponent is on the same object, Set clears
 * and rebuilds its tooltips.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ChosenClassesUI : MonoBehaviour
{
	[SerializeField]
	private Image mainClassIcon;

	[SerializeField]
	private Image subClassIcon;

	[SerializeField]
	private Image mainExileIndicator;

	[SerializeField]
	private Image subExileIndicator;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string mainClassTooltipTitleKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string subClassTooltipTitleKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string classDetailsKey = string.Empty;

	private IGameUIComponent _selectableUI;

	/// <summary>
	/// The component is looked up on first access and cached in _selectableUI.
	/// </summary>
	public IGameUIComponent SelectableUI => _selectableUI ?? (_selectableUI = GetComponent<IGameUIComponent>());

	public void Initialize(SaveManager saveManager)
	{
		Set(saveManager.GetMainClass(), saveManager.GetSubClass(), saveManager.GetMainClassLevelInMetagame(), saveManager.GetSubClassLevelInMetagame(), saveManager.GetMainChampionIndex(), saveManager.GetSubChampionIndex(), saveManager.IsClassUnlockedInMetagame(saveManager.GetMainClass()), saveManager.IsClassUnlockedInMetagame(saveManager.GetSubClass()), saveManager.GetMainChampionData()?.championCardData.GetName(), saveManager.GetSubChampionData()?.championCardData.GetName());
	}

	public void Set(ClassData mainClass, ClassData subClass, int mainClassLevel, int subClassLevel, int mainChampionIndex, int subChampionIndex, bool isMainClassUnlocked, bool isSubClassUnlocked, string mainChampionDesc, string subChampionDesc)
	{
		mainClassIcon.sprite = mainClass?.GetIcon();
		subClassIcon.sprite = subClass?.GetIcon();
		mainClassIcon.enabled = mainClass != null;
		subClassIcon.enabled = subClass != null;
		// An exile marker shows for any champion index above 0.
		mainExileIndicator.enabled = mainChampionIndex > 0;
		subExileIndicator.enabled = subChampionIndex > 0;
		if (TryGetComponent<TooltipProviderComponent>(out var component))
		{
			component.ClearTooltips();
			string mainDetails = string.Empty;
			if (mainChampionDesc != null)
			{
				// When the class is unlocked, the details key is formatted with the level as {0}
				// and the champion name as {1}; otherwise only the name is shown, and a null name
				// leaves the details empty.
				mainDetails = (isMainClassUnlocked ? string.Format(classDetailsKey.Localize(), mainClassLevel, mainChampionDesc) : mainChampionDesc);
			}
			// A null class contributes an empty title, so the text then starts with the line
			// break.
			string mainDescription = mainClass?.GetTitle() + "\n" + mainDetails;
			component.AddTooltip(new TooltipContent(mainClassTooltipTitleKey.Localize(), mainDescription, mainClass?.GetIcon()));
			string subDetails = string.Empty;
			if (subChampionDesc != null)
			{
				subDetails = (isSubClassUnlocked ? string.Format(classDetailsKey.Localize(), subClassLevel, subChampionDesc) : subChampionDesc);
			}
			string subDescription = subClass?.GetTitle() + "\n" + subDetails;
			component.AddTooltip(new TooltipContent(subClassTooltipTitleKey.Localize(), subDescription, subClass?.GetIcon()));
		}
	}
}
