/*
 * Maps replay entry type values to entry objects. CreateInstance builds a new object of the class
 * that matches a type. GetPlaybackInstance keeps one object per type in a static dictionary and
 * creates it through CreateInstance the first time that type is requested. IsDeckScreenChoice
 * separately groups the hand-selection and choose-card types. The dictionary is the only mutable
 * state and lasts for the life of the process, so every caller asking for the same type gets the
 * same object.
 */
using System.Collections.Generic;

public static class ReplayEntryTypeHelper
{
	/// <summary>
	/// Filled lazily by GetPlaybackInstance; keys are added once and never removed in this class.
	/// </summary>
	private static Dictionary<ReplayEntryType, ReplayEntry> playbackInstances = new Dictionary<ReplayEntryType, ReplayEntry>();

	public static EnumValuesCache<ReplayEntryType> ReplayEntryTypes = new EnumValuesCache<ReplayEntryType>();

	/// <summary>
	/// Returns true for exactly seven types: the two hand-selection entries and the purge, upgrade,
	/// merge, duplicate and selection choose-card entries; any other value, for example PlayCard,
	/// falls to default and returns false.
	/// </summary>
	public static bool IsDeckScreenChoice(this ReplayEntryType entryType)
	{
		switch (entryType)
		{
		case ReplayEntryType.HandSelectionCard:
		case ReplayEntryType.HandSelectionDone:
		case ReplayEntryType.ChooseCardPurge:
		case ReplayEntryType.ChooseCardApplyUpgrade:
		case ReplayEntryType.ChooseCardMerge:
		case ReplayEntryType.ChooseCardDuplicate:
		case ReplayEntryType.ChooseCardSelection:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// Looks up first, then creates and stores on a miss, so a second call with ClickMapNode
	/// returns the object made by the first call rather than a new one.
	/// </summary>
	public static ReplayEntry GetPlaybackInstance(this ReplayEntryType entryType)
	{
		if (!playbackInstances.TryGetValue(entryType, out var value))
		{
			// A type with no arm in CreateInstance yields null here, and that null is stored too,
			// so later calls return null straight from the dictionary.
			value = entryType.CreateInstance();
			playbackInstances.Add(entryType, value);
		}
		return value;
	}

	/// <summary>
	/// Unlike GetPlaybackInstance, each call allocates a fresh object and stores nothing.
	/// </summary>
	public static ReplayEntry CreateInstance(this ReplayEntryType entryType)
	{
		// Each named type maps to the class with the same suffix; values with no arm, including
		// numeric values outside the enum, hit the discard and return null.
		return entryType switch
		{
			ReplayEntryType.ClickMapNode => new ReplayEntryClickMapNode(), 
			ReplayEntryType.RelicDraftChoice => new ReplayEntryRelicDraftChoice(), 
			ReplayEntryType.ChampionUpgradeChoice => new ReplayEntryChampionUpgradeChoice(), 
			ReplayEntryType.ClickBattleNode => new ReplayEntryClickBattleNode(), 
			ReplayEntryType.StartBattle => new ReplayEntryStartBattle(), 
			ReplayEntryType.EndTurn => new ReplayEntryEndTurn(), 
			ReplayEntryType.PlayCard => new ReplayEntryPlayCard(), 
			ReplayEntryType.PlayAbility => new ReplayEntryPlayAbility(), 
			ReplayEntryType.CardDraftChoice => new ReplayEntryCardDraftChoice(), 
			ReplayEntryType.ChooseMapSide => new ReplayEntryChooseMapSide(), 
			ReplayEntryType.MerchantButtonReroll => new ReplayEntryMerchantButtonReroll(), 
			ReplayEntryType.MerchantButtonPurge => new ReplayEntryMerchantButtonPurge(), 
			ReplayEntryType.ChooseCardPurge => new ReplayEntryChooseCardPurge(), 
			ReplayEntryType.ChooseCardApplyUpgrade => new ReplayEntryChooseCardApplyUpgrade(), 
			ReplayEntryType.MerchantButtonBuyEnhancer => new ReplayEntryMerchantButtonBuyEnhancer(), 
			ReplayEntryType.CheatCommand => new ReplayEntryCheatCommand(), 
			ReplayEntryType.MerchantButtonBuyCard => new ReplayEntryMerchantButtonBuyCard(), 
			ReplayEntryType.MerchantButtonBuyRelic => new ReplayEntryMerchantButtonBuyRelic(), 
			ReplayEntryType.MerchantButtonMerge => new ReplayEntryMerchantButtonMerge(), 
			ReplayEntryType.ChooseCardMerge => new ReplayEntryChooseCardMerge(), 
			ReplayEntryType.ChooseCardDuplicate => new ReplayEntryChooseCardDuplicate(), 
			ReplayEntryType.ChooseCardPurify => new ReplayEntryChooseCardPurify(), 
			ReplayEntryType.ChooseCardSelection => new ReplayEntryChooseCardSelection(), 
			ReplayEntryType.EndlessMutatorChoice => new ReplayEntryEndlessMutatorChoice(), 
			ReplayEntryType.HandSelectionCard => new ReplayEntryHandSelectionCard(), 
			ReplayEntryType.HandSelectionDone => new ReplayEntryHandSelectionDone(), 
			ReplayEntryType.DragonsHoardConfirm => new ReplayEntryDragonsHoardConfirm(), 
			ReplayEntryType.DragonsHoardCancel => new ReplayEntryDragonsHoardCancel(), 
			ReplayEntryType.StoryChoiceButton => new ReplayEntryStoryChoiceButton(), 
			ReplayEntryType.ElixirDraftChoice => new ReplayEntryElixirDraftChoice(), 
			ReplayEntryType.GameOver => new ReplayEntryGameOver(), 
			ReplayEntryType.AbandonRun => new ReplayEntryAbandonRun(), 
			ReplayEntryType.BuildChanged => new ReplayEntryBuildChanged(), 
			ReplayEntryType.RewardScreenChoice => new ReplayEntryRewardScreenChoice(), 
			ReplayEntryType.MerchantButtonDuplicate => new ReplayEntryMerchantButtonDuplicate(), 
			ReplayEntryType.MerchantButtonDeployableUpgrade => new ReplayEntryMerchantButtonDeployableUpgrade(), 
			ReplayEntryType.Language => new ReplayEntryLanguage(), 
			ReplayEntryType.IndirectlyPlayCard => new ReplayEntryIndirectlyPlayCard(), 
			ReplayEntryType.NoEntries => new ReplayEntryNoEntries(), 
			ReplayEntryType.RecastPlayCard => new ReplayEntryRecastPlayCard(), 
			ReplayEntryType.RegionChoice => new ReplayEntryRegionChoice(), 
			ReplayEntryType.PlayRoomAbility => new ReplayEntryPlayRoomAbility(), 
			ReplayEntryType.SoulDraftChoice => new ReplayEntrySoulDraftChoice(), 
			ReplayEntryType.ForgeOnPlayCard => new ReplayEntryForgeOnPlayCard(), 
			ReplayEntryType.ReassignSoul => new ReplayEntryReassignSoul(), 
			ReplayEntryType.ForgeEndOfCombatTurn => new ReplayEntryForgeEndOfCombatTurn(), 
			_ => null, 
		};
	}
}
