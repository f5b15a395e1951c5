/*
 * Shows a challenge level as an icon, a rank number and an optional tooltip that lists that
 * level's covenants. Refresh reads the level and enabled DLCs from the save and passes them to
 * SetLevel, which updates the label, the icon and the tooltips. AddCovenantTooltip builds one
 * tooltip and adds it to both providers. SetIconSize and SetIconOverride only store values that
 * the next SetLevel call reads.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeCovenantUI : MonoBehaviour
{
	[SerializeField, AssertNotNull]
	private AllGameData allGameData;

	[SerializeField, AssertNotNull]
	private ChallengeCovenantDisplayData.IconSize iconSize = ChallengeCovenantDisplayData.IconSize.Medium;

	[SerializeField, AssertNotNull]
	private Image icon;

	[SerializeField, AssertNotNull]
	private TextMeshProUGUI rankLabel;

	[SerializeField]
	private TooltipProviderComponent tooltipProvider;

	[SerializeField]
	private TooltipProviderComponent tooltipProviderSelectable;

	[SerializeField]
	private string noCovenantTooltipText = "ScreenClassSelection_CovenantDisabled_Title";

	private Sprite overrideIcon;

	public TooltipProviderComponent TooltipProvider => tooltipProvider;

	public int CurrentLevel { get; private set; }

	/// <summary>
	/// This is looked up from allGameData on each access rather than cached.
	/// </summary>
	private ChallengeCovenantDisplayData ChallengeCovenantDisplayData => allGameData.GetChallengeCovenantDisplayData();

	public void Refresh(SaveManager saveManager)
	{
		int ascensionLevel = saveManager.GetAscensionLevel();
		IReadOnlyList<DLC> enabledDlcs = saveManager.GetStartingConditions().GetEnabledDlcs();
		// A negative ascension level hides the rank and then the whole object; level 0 stays
		// visible with an empty label.
		SetLevel(ascensionLevel, enabledDlcs, ascensionLevel >= 0);
		base.gameObject.SetActive(ascensionLevel >= 0);
	}

	public void SetLevel(int level, IReadOnlyList<DLC> enabledDlcs, bool showLevel = true, bool enableTooltip = true)
	{
		CurrentLevel = level;
		if (rankLabel)
		{
			rankLabel.enabled = showLevel;
			// Level 0 or below shows no number: level 3 shows "3" formatted for the locale, while
			// level 0 shows an empty string.
			if (showLevel && level > 0)
			{
				TextMeshProHelper.SetTextSafe(rankLabel, LocalizationUtil.FormatNumber(level));
			}
			else
			{
				TextMeshProHelper.SetTextSafe(rankLabel, string.Empty);
			}
		}
		bool isNoChallenge = level < 1;
		// An override sprite set through SetIconOverride wins over the lookup by size,
		// no-challenge state and showLevel.
		icon.sprite = ((overrideIcon != null) ? overrideIcon : ChallengeCovenantDisplayData.GetIcon(iconSize, isNoChallenge, showLevel));
		if (tooltipProvider != null && enableTooltip)
		{
			tooltipProvider.ClearTooltips();
			if (tooltipProviderSelectable != null)
			{
				tooltipProviderSelectable.ClearTooltips();
			}
			// This adds one tooltip to both providers, so both are cleared first and it is called once.
			AddCovenantTooltip(level, enabledDlcs);
		}
		else if (tooltipProviderSelectable != null && enableTooltip)
		{
			tooltipProviderSelectable.ClearTooltips();
			AddCovenantTooltip(level, enabledDlcs);
		}
	}

	private void AddCovenantTooltip(int level, IReadOnlyList<DLC> enabledDlcs)
	{
		if (tooltipProvider != null)
		{
			IReadOnlyList<CovenantData> allCovenantsForLevel = allGameData.GetAllCovenantsForLevel(level);
			// Levels of zero or below use the serialized localization key as the title instead of
			// a level string.
			string challengeLevelString = ((level <= 0) ? noCovenantTooltipText.Localize() : ChallengeCovenantDisplayData.GetChallengeLevelString(level));
			TooltipContent tooltip = new TooltipContent(challengeLevelString, ChallengeCovenantDisplayData.GetTooltipContent(allCovenantsForLevel, enabledDlcs))
			{
				designType = TooltipDesigner.TooltipDesignType.DefaultWide
			};
			tooltipProvider.AddTooltip(tooltip);
			if (tooltipProviderSelectable != null)
			{
				tooltipProviderSelectable.AddTooltip(tooltip);
			}
		}
	}

	public void SetIconSize(ChallengeCovenantDisplayData.IconSize iconSize)
	{
		this.iconSize = iconSize;
	}

	public void SetIconOverride(Sprite icon)
	{
		overrideIcon = icon;
	}
}
