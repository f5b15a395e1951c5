/*
 * Turns an Ink story choice into display text. The choice's text and optional text are replaced by
 * localized strings, and brace-delimited reward tokens such as "{Relic: key}" are parsed out of
 * the optional text. Each token is then swapped for a readable name, looked up through a delegate
 * chosen by the token's preview type. Set drives the whole sequence and must run first. The parsed
 * reward list and the displayable subset are cached on first request and reused on every later
 * call.
 */
using System.Collections.Generic;
using UnityEngine;
using Ink.Runtime;
using LansaLix.Logging;
using System;
using static StoryManager;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

[Serializable]
public class StoryChoiceData
{
	/// <summary>
	/// The names of these members double as the literal type tags written before the colon in
	/// reward tokens, and parsing is case-sensitive. None has no name getter, so a token that
	/// resolves to it is logged as an error.
	/// </summary>
	public enum PreviewType
	{
		None,
		Card,
		Relic,
		Upgrade,
		Reward,
		Coin,
		DeckReward,
		DelayedEnhanceReward,
		Relic_Name,
		DeckRewards,
	}

	public class RewardInfo
	{
		public PreviewType previewType;
		public string dataKey;
		public string sourceString;
	}

	/// <summary>
	/// Set replaces this choice's text and optionalText in place with localized, token-substituted
	/// strings.
	/// </summary>
	public Choice choice { get; private set; }

	public bool choiceSeen;

	static readonly string CHOICE_TEXT_PREFIX = "EventChoice_";
	static readonly string OPTIONAL_CHOICE_TEXT_SUFFIX = "_Optional";
	static readonly string PREDETERMINED_RANDOM_RELIC_TO_REMOVE = "PREDETERMINED_RANDOM_RELIC_TO_REMOVE";
	static readonly string STORY_REWARD_GETGOLD_TEMPLATE_ID = "StoryReward_GetCoins";

	public static readonly string PREDETERMINED_RANDOM_RELIC_TO_REMOVE_FALLBACK = "EventChoice_PredeterminedRandomRelic_Fallback";

	readonly char[] REWARD_INFO_DELIMETERS =
		new char[] { '{', '}' };

	readonly char REWARD_TYPE_DELIMETER = ':';
	/// <summary>
	/// Maps each preview type to the function that produces the text replacing its token. Both deck
	/// reward types map to an empty string, so their tokens are removed from the visible text.
	/// </summary>
	readonly Dictionary<PreviewType, GetRewardName> rewardNameGetters = new Dictionary<PreviewType, GetRewardName>
	{
		{ PreviewType.Relic, GetRelicName },
		{ PreviewType.Relic_Name, GetRelicName },
		{ PreviewType.Card, GetCardName },
		{ PreviewType.Upgrade, GetUpgradeName },
		{ PreviewType.Reward, GetSpecificRewardName },
		{ PreviewType.Coin, GetCoinCount },
		{ PreviewType.DeckReward, GetEmptyString },
		{ PreviewType.DeckRewards, GetEmptyString },
		{ PreviewType.DelayedEnhanceReward, GetCachedCardName },
	};

	string currentKnotName;
	List<RewardInfo> rewards;
	List<RewardInfo> displayableRewards;

	RelicState predeterminedRandomRelicToRemove;

	/// <summary>
	/// The order matters: PopulateChoiceText must run before ReplaceRewardName, because reward
	/// tokens are parsed from the localized optional text. setRandomRelicCost is stored first so
	/// that PopulateChoiceText can substitute its name.
	/// </summary>
	public void Set( Choice choice, string currentKnot, SaveManager saveManager, StatusEffectManager statusEffectManager, RelicState setRandomRelicCost = null )
	{
		this.choice = choice;
		this.currentKnotName = currentKnot;
		this.choiceSeen = saveManager.GetStoryChoiceSeen( choice );
		this.predeterminedRandomRelicToRemove = setRandomRelicCost;
		PopulateChoiceText();
		ReplaceRewardName( saveManager, statusEffectManager );
	}

	/// <summary>
	/// Checks only the first '{'...'}' pair at or after startingIndex. The pair counts as a reward
	/// when its contents contain a colon and the part before the colon parses as a PreviewType.
	/// Without that colon, or with an unknown type, parsing stops at that point.
	/// </summary>
	private bool HasRewardInfo( int startingIndex = 0 )
	{
		if ( string.IsNullOrEmpty( choice.optionalText ) )
		{
			return false;
		}
		var optionalText = choice.optionalText.Substring( startingIndex );

		int rewardStartingIndex = optionalText.IndexOf( REWARD_INFO_DELIMETERS[0] ) + 1;
		int rewardEndIndex = optionalText.IndexOf( REWARD_INFO_DELIMETERS[1] );

		if ( rewardEndIndex <= rewardStartingIndex )
		{
			return false;
		}
		var rewardString = optionalText.Substring( rewardStartingIndex, rewardEndIndex - rewardStartingIndex );
		int rewardTypeStartingIndex = rewardString.IndexOf( REWARD_TYPE_DELIMETER );

		if ( rewardTypeStartingIndex == -1 )
		{
			return false;
		}

		string previewTypeString = rewardString.Substring( 0, rewardTypeStartingIndex );
		PreviewType previewType = PreviewType.None;
		if ( !Enum.TryParse( previewTypeString, out previewType ) )
		{
			return false;
		}
		return true;
	}

	void PopulateChoiceText()
	{
		// The placeholder survives only when neither the knot-specific key nor the generic key has
		// a translation.
		string choiceText = "CANNOT FIND LOCALIZATION";
		string optionalText = "";

		// The lookup tries the knot-qualified key, such as EventChoice_<knot>_<text>, and falls
		// back to EventChoice_<text>. The optional key is built the same way with the _Optional
		// suffix.
		string choiceKnotStitchedText = CHOICE_TEXT_PREFIX + currentKnotName + "_" + choice.text;
		var optionalChoiceKnotStitchedText = choiceKnotStitchedText + OPTIONAL_CHOICE_TEXT_SUFFIX;

		if ( !choiceKnotStitchedText.HasTranslation() )
		{
			choiceKnotStitchedText = CHOICE_TEXT_PREFIX + choice.text;
		}

		if ( choiceKnotStitchedText.HasTranslation() )
		{
			choiceText = choiceKnotStitchedText.Localize();
		}

		if ( !optionalChoiceKnotStitchedText.HasTranslation() )
		{
			optionalChoiceKnotStitchedText = CHOICE_TEXT_PREFIX + choice.text + OPTIONAL_CHOICE_TEXT_SUFFIX;
		}

		if ( optionalChoiceKnotStitchedText.HasTranslation() )
		{
			optionalText = optionalChoiceKnotStitchedText.Localize();
		}

		choice.text = choiceText;
		choice.optionalText = optionalText;

		if ( choice.optionalText != null )
		{
			string relicName;

			if ( predeterminedRandomRelicToRemove != null )
			{
				relicName = predeterminedRandomRelicToRemove.GetName();
			}
			else
			{
				relicName = PREDETERMINED_RANDOM_RELIC_TO_REMOVE_FALLBACK.Localize();
			}
			// The removed-relic token becomes the actual relic's name when one was supplied, and
			// otherwise becomes the localized fallback text.
			choice.optionalText = choice.optionalText.Replace( PREDETERMINED_RANDOM_RELIC_TO_REMOVE, relicName );
		}
	}

	void ReplaceRewardName( SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		if ( HasRewardInfo() )
		{
			// GetRewardsInfo fills this.rewards as a side effect, so the null check that follows
			// passes once parsing has run.
			var rewards = GetRewardsInfo();

			if ( this.rewards != null )
			{
				foreach ( RewardInfo rewardInfo in rewards )
				{
					if ( rewardInfo != null && rewardNameGetters.ContainsKey( rewardInfo.previewType ) )
					{
						string rewardName = rewardNameGetters[rewardInfo.previewType].Invoke( rewardInfo, saveManager, statusEffectManager );
						// Text replacement uses the exact token including its braces, so every
						// identical token in the text is replaced at once.
						choice.optionalText = choice.optionalText.Replace( rewardInfo.sourceString, rewardName );
					}
					else
					{
						Log.Error( LogGroups.Ink, "Could not find reward name for Reward Type \"" + rewardInfo.previewType + "\" in " + currentKnotName);
					}
				}
			}
		}
	}

	/// <summary>
	/// The result is cached after the first call, so later edits to optionalText (for example by
	/// ReplaceRewardName) are not reparsed. For example, with "A {Coin: 50} B", the '{' is at 2 and
	/// the '}' is at 11. This gives rewardString "Coin: 50", type "Coin", dataKey "50" and
	/// sourceString "{Coin: 50}", and startingIndex becomes 12. The next check finds no braces in "
	/// B" and stops.
	/// </summary>
	public List<RewardInfo> GetRewardsInfo()
	{
		if ( rewards != null )
		{
			return rewards;
		}
		var newRewards = new List<RewardInfo>();

		int startingIndex = 0;
		while ( HasRewardInfo( startingIndex ) )
		{
			var optionalText = choice.optionalText.Substring( startingIndex );

			int rewardStartingIndex = optionalText.IndexOf( REWARD_INFO_DELIMETERS[0] ) + 1;
			int rewardEndIndex = optionalText.IndexOf( REWARD_INFO_DELIMETERS[1] );

			var rewardString = optionalText.Substring( rewardStartingIndex, rewardEndIndex - rewardStartingIndex );

			// rewardEndIndex is relative to the substring, so adding it plus one to startingIndex
			// moves past the closing brace within the full text.
			startingIndex += rewardEndIndex + 1;

			int rewardTypeStartingIndex = rewardString.IndexOf( REWARD_TYPE_DELIMETER );

			string previewTypeString = rewardString.Substring( 0, rewardTypeStartingIndex );
			rewardTypeStartingIndex += 1;

			string dataKey = rewardString.Substring( rewardTypeStartingIndex, rewardString.Length - rewardTypeStartingIndex ).Trim();

			RewardInfo reward = new RewardInfo();
			// HasRewardInfo already confirmed that this parse succeeds for the same pair, so the
			// result is ignored here.
			Enum.TryParse( previewTypeString, out reward.previewType );
			reward.dataKey = dataKey;
			reward.sourceString = REWARD_INFO_DELIMETERS[0].ToString() + rewardString + REWARD_INFO_DELIMETERS[1].ToString();
			newRewards.Add( reward );
		}

		rewards = newRewards;

		return newRewards;
	}

	/// <summary>
	/// Copies the cached reward list and drops the deck reward types, whose tokens render as empty
	/// text. The copy is cached separately, so the list from GetRewardsInfo is left unchanged.
	/// </summary>
	public List<RewardInfo> GetDisplayableRewardsInfo()
    {
		if ( displayableRewards != null )
        {
			return displayableRewards;
        }

		displayableRewards = new List<RewardInfo>( GetRewardsInfo() );
		displayableRewards.RemoveAll( delegate ( RewardInfo reward ) { return reward.previewType == PreviewType.DeckReward || reward.previewType == PreviewType.DeckRewards; } );

		return displayableRewards;
    }

	delegate string GetRewardName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager );

	/// <summary>
	/// Like the other name getters, this logs an error and returns the raw dataKey when the lookup
	/// fails, so the player sees the key instead of nothing.
	/// </summary>
	static string GetRelicName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		var allGameData = saveManager.GetAllGameData();
		RelicData relicData = allGameData.FindCollectableRelicDataByName( rewardInfo.dataKey );
		if ( relicData == null )
		{
			Log.Error( LogGroups.Ink, "Could not find RelicData for " + rewardInfo.dataKey );
			return rewardInfo.dataKey;
		}
		return relicData.GetName();
	}

	static string GetCardName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		var cardData = saveManager.GetAllGameData().FindCardDataByName( rewardInfo.dataKey );
		if ( cardData == null )
		{
			Log.Error( LogGroups.Ink, "Could not find CardData for " + rewardInfo.dataKey );
			return rewardInfo.dataKey;
		}
		return cardData.GetName();
	}

	/// <summary>
	/// Ignores dataKey for the lookup and uses the card state cached in the save for the current
	/// event. dataKey is used only in the error message and as the fallback text.
	/// </summary>
	static string GetCachedCardName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		var cachedCardName = saveManager.GetEventCachedCardState();
		if ( cachedCardName == null )
		{
			Log.Error( LogGroups.Ink, "Could not find cached card for " + rewardInfo.dataKey );
			return rewardInfo.dataKey;
		}
		return cachedCardName.GetTitle();
	}

	static string GetUpgradeName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		EnhancerData enhancerData = saveManager.GetAllGameData().FindEnhancerDataByName( rewardInfo.dataKey );
		if ( enhancerData == null )
		{
			Log.Error( LogGroups.Ink, "Could not find EnhancerData for " + rewardInfo.dataKey );
			return rewardInfo.dataKey;
		}
		return enhancerData.GetName();
	}

	/// <summary>
	/// Only two reward data subclasses yield a name: the upgraded cached card, which uses its card
	/// state's title, and the built card, which uses its card data's name. Any other reward type
	/// logs an error and falls back to the key.
	/// </summary>
	static string GetSpecificRewardName( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		GrantableRewardData grantableRewardData = saveManager.GetAllGameData().FindRewardDataByName( rewardInfo.dataKey );
		if ( grantableRewardData == null )
		{
			Log.Error( LogGroups.Ink, "Could not find RewardData for " + rewardInfo.dataKey );
			return rewardInfo.dataKey;
		}
		if ( grantableRewardData is GrantUpgradedCachedCardRewardData )
		{
			return ((GrantUpgradedCachedCardRewardData)grantableRewardData).GetCardState(saveManager).GetTitle();
		}
		else if ( grantableRewardData is BuildCardRewardData )
		{
			return ((BuildCardRewardData)grantableRewardData).GetCardData().GetName();
		}
		Log.Error( LogGroups.Ink, "Could not supported name replacement for RewardData " + rewardInfo.dataKey );
		return rewardInfo.dataKey;
	}

	static string GetCoinCount( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		// int.Parse throws if the dataKey is not an integer. The parsed amount is adjusted by the
		// save manager before being formatted into the localized coin template, so with a key of
		// "50" the shown number is whatever GetAdjustedGoldAmount returns for 50.
		var coinCount = int.Parse( rewardInfo.dataKey );
		coinCount = saveManager.GetAdjustedGoldAmount( coinCount );

		return STORY_REWARD_GETGOLD_TEMPLATE_ID.Localize( new LocalizedInteger( coinCount ) );
	}

	static string GetEmptyString( RewardInfo rewardInfo, SaveManager saveManager, StatusEffectManager statusEffectManager )
	{
		return string.Empty;
	}
}
