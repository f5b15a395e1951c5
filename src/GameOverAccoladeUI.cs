/*
 * Shows one end-of-run accolade comparing a stat against a friend's value or a personal earlier
 * value. Set builds two localized lines in a pooled StringBuilder: the current value, then the
 * comparison value, each colored with statTextColor. It chooses one of four header keys from
 * comparison type and result, and picks a random sprite from the negative or positive list. Clear
 * only hides the object.
 */
using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GameOverAccoladeUI : MonoBehaviour
{
	// Color
	[SerializeField] private Color statTextColor = Color.white;

	// Images
	[Header("Sprites")]
	[SerializeField] private List<Sprite> positiveSprites = new();
	[SerializeField] private List<Sprite> negativeSprites = new();

	// Loc Keys
	[Header("Stat loc keys")]
	[SerializeField, LocalizedTextKey] private string statFormatKey = string.Empty;
	[SerializeField, LocalizedTextKey] private string friendComparisonFormatKey = string.Empty;
	[SerializeField, LocalizedTextKey] private string personalImprovementFormatKey = string.Empty;
	
	// Header Keys
	[Header("Header loc keys")]
	[SerializeField, LocalizedTextKey] private string betterPersonalHeaderKey = string.Empty;
	[SerializeField, LocalizedTextKey] private string worsePersonalHeaderKey = string.Empty;
	[SerializeField, LocalizedTextKey] private string betterThanFriendHeaderKey = string.Empty;
	[SerializeField, LocalizedTextKey] private string worseThanFriendHeaderKey = string.Empty;

	// UI
	[SerializeField] private TextMeshProUGUI headerLabel;
	[SerializeField] private Image headerIcon;
	[SerializeField] private TextMeshProUGUI accoladeLabel;

	public void Set(IStatComparisonResult data, RunAggregateData runAggregateData, AllGameData allGameData)
	{
		gameObject.SetActive(true);

		bool isFriend = data.GetComparisonType() == StatComparisonType.Friend;
		bool isResultBetter = data.GetResultType() == StatResultType.Better;
		
		// The builder goes back to its pool when the method ends, which the using declaration
		// ensures.
		using var sbUsage = GenericPools.GetStringBuilder(out var sb);

		// For friend comparisons the stat name is itself a format string whose first placeholder
		// receives the run's main class title. An unknown class gives null, which string.Format
		// inserts as empty text.
		string statName = isFriend
			? string.Format(data.GetStatName(), allGameData.FindClassData(runAggregateData.GetMainClassID())?.GetTitle())
			: data.GetStatName();
		sb.AppendFormat(statFormatKey.Localize(), statName, ColorStat(data.GetCurrentValueLocalized()));
		sb.AppendLine();
		string headerKey;
		if (isFriend)
		{
			sb.AppendFormat(friendComparisonFormatKey.Localize(), data.GetCompareFriend(), ColorStat(data.GetCompareValueLocalized()));
			headerKey = isResultBetter ? betterThanFriendHeaderKey : worseThanFriendHeaderKey;
		}
		else
		{
			sb.AppendFormat(personalImprovementFormatKey.Localize(), ColorStat(data.GetCompareValueLocalized()));
			headerKey = isResultBetter ? betterPersonalHeaderKey : worsePersonalHeaderKey;
		}
		
		headerLabel.SetTextSafe(headerKey.Localize());
		accoladeLabel.SetTextSafe(sb.ToString());
		
		// Handle Images
		List<Sprite> images = data.GetResultType() == StatResultType.Worse
			? negativeSprites
			: positiveSprites;

		if (!images.IsNullOrEmpty())
		{
			headerIcon.sprite = images.RandomElement();
		}
		else
		{
			// Nothing in this method re-enables the icon, so after an empty list it stays hidden
			// on later Set calls.
			headerIcon.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Wraps the stat in a TextMeshPro rich-text color tag built from statTextColor's RGB hex,
	/// without alpha.
	/// </summary>
	private string ColorStat(string stat) =>
		"<color=#" + ColorUtil.ToHtmlStringRGBCached(statTextColor) + ">" + stat + "</color>";

	public void Clear()
	{
		gameObject.SetActive(false);
	}

	public void ResetAnimation()
	{
		GameObjectUtil.SetScale(transform, 0.0f, 0.5f);
	}
}
