/*
 * Base contract for relic effects. Initialize binds a relic state, relic data and effect data, and
 * IsInitialized reports whether that has happened. The rest covers character and trigger hooks,
 * condition checks and their display, tooltips, descriptions and notifications, with flags for
 * preview mode, meta conditions and notification display.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

public interface IRelicEffect
{
	bool CanApplyInPreviewMode { get; }

	bool ContainsMetaCondition { get; }

	bool CanShowNotifications { get; }

	bool IsInitialized();

	void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData);

	void RegisterUpdateTrackedValuesForUnlocks(RelicState relicState, SaveManager saveManager);

	/// <summary>
	/// Returns IEnumerator so callers step it as a coroutine, while the status effect hook below is
	/// void and runs at once.
	/// </summary>
	IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers);

	void OnCharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, ICoreGameManagers coreGameManagers, RelicManager relicManager, SaveManager saveManager, bool spawnEffect);

	void OnTrigger(CardStatistics cardStatistics);

	void UpdateConditionsOnDurationEnd(CardStatistics.EntryDuration duration);

	AdditionalTooltipData[] GetAdditionalTooltips();

	/// <summary>
	/// Adds tooltip entries to the caller's list and returns a bool alongside them.
	/// </summary>
	bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager);

	bool GetTriggerTooltipsSuppressed();

	string GetActivatedDescription();

	/// <summary>
	/// Writes condition counts into the caller's StringBuilder rather than returning a string.
	/// </summary>
	void AppendConditionCountDisplay(StringBuilder stringBuilder, CardStatistics cardStatistics);

	bool AreConditionsTrue(CardStatistics cardStatistics);

	ICardEffectDataOrState GetCardEffectDataOrState();

	string GetRelicDataId();

	void NotifyRelicTriggeredScreenCenter(RelicManager relicManager, float delay = 0f);

	/// <summary>
	/// Try-style: the bool says whether an additional description was produced.
	/// </summary>
	bool TryGetAdditionalDescription(out string description);

	void CollectCharacterSubstitutions(ICollection<CharacterSubstitution> collected);

	bool SkipPrePostFireWaits();
}
