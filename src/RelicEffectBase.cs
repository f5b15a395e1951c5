/*
 * Provides the shared state and helpers that relic effects build on. Initialize stores the source
 * relic state, relic data and effect data, and rebuilds a private list of reset copies of the
 * effect's conditions. AreConditionsTrue, OnTrigger and UpdateConditionsOnDurationEnd then read or
 * update only that list. The NotifyRelicTriggered overloads report a trigger to the relic manager
 * and can show an activation popup at a character, the screen center or a room. Most members
 * dereference the stored source objects, so Initialize must run first; IsInitialized reports
 * whether it has.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;

public abstract class RelicEffectBase : IRelicEffect, IOverridesEditorInspectorDescriptions
{
	protected RelicState _srcRelicState = null;

	protected RelicData _srcRelicData = null;

	protected RelicEffectData _srcRelicEffectData = null;

	protected List<RelicEffectCondition> _effectConditions = new List<RelicEffectCondition>();

	public abstract PropDescriptions CreateEditorInspectorDescriptions();

	public RelicData SourceRelicData => _srcRelicData;

	public RelicState SourceRelicState => _srcRelicState;

	public RelicEffectData SourceRelicEffectData => _srcRelicEffectData;

	public virtual bool CanApplyInPreviewMode => false;

	public virtual bool ContainsMetaCondition => false;

	public virtual bool CanShowNotifications => _srcRelicData.CanShowNotifications && !_srcRelicEffectData.IsNotificationSuppressed();

	public virtual bool SkipPrePostFireWaits() => false;

	public bool IsInitialized()
	{
		return _srcRelicState != null
		       && _srcRelicData != null
		       && _srcRelicEffectData != null;
	}

	public virtual void Initialize
	(
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		_srcRelicState = relicState;
		_srcRelicData = relicData;
		_srcRelicEffectData = relicEffectData;

		// Clearing first makes a repeat Initialize replace the conditions rather than append a
		// second set.
		_effectConditions.Clear();

		foreach (RelicEffectCondition condition in relicEffectData.GetEffectConditions())
		{
			_effectConditions.Add(condition.Copy());
		}

		// Each copy is reset only after all are added, so every condition in the list begins in
		// its reset state for this effect.
		foreach (RelicEffectCondition condition in _effectConditions)
		{
			condition.Reset();
		}
	}

	public string GetRelicDataId()
	{
		return _srcRelicData.GetID();
	}

	public IReadOnlyList<CardEffectData> GetParamCardEffectData()
	{
		if (_srcRelicEffectData != null)
		{
			return _srcRelicEffectData.GetParamCardEffectData();
		}

		return null;
	}

	public virtual void RegisterUpdateTrackedValuesForUnlocks
	(
		RelicState relicState,
		SaveManager saveManager
	)
	{
		//
		// override to handle updating unlock progress
		//
	}

	/// <summary>
	/// Every condition must hold. An empty list returns true, so an effect with no conditions
	/// always passes.
	/// </summary>
	public virtual bool AreConditionsTrue(CardStatistics cardStatistics)
	{
		if (_effectConditions != null)
		{
			foreach (RelicEffectCondition condition in _effectConditions)
			{
				if (!condition.IsTrue(cardStatistics))
				{
					return false;
				}
			}
		}

		return true;
	}

	public virtual void OnTrigger(CardStatistics cardStatistics)
	{
		foreach (RelicEffectCondition condition in _effectConditions)
		{
			condition.RecordEffectTrigger(cardStatistics);
		}
	}

	public virtual void UpdateConditionsOnDurationEnd(CardStatistics.EntryDuration duration)
	{
		foreach (RelicEffectCondition condition in _effectConditions)
		{
			condition.HandleDurationEnd(duration);
		}
	}

	public virtual IEnumerator OnCharacterAdded
	(
		CharacterState character,
		CardState fromCard,
		ICoreGameManagers coreGameManagers
	)
	{
		yield break;
	}

	public virtual void OnCharacterStatusEffectApplied
	(
		CharacterState character,
		StatusEffectState statusEffect,
		ICoreGameManagers coreGameManagers,
        RelicManager relicManager,
        SaveManager saveManager,
        bool spawnEffect
	)
	{
	}

	public virtual string GetActivatedDescription()
	{
		return _srcRelicState.GetRelicActivatedKey().Localize();
	}

	public AdditionalTooltipData[] GetAdditionalTooltips()
	{
		return _srcRelicEffectData.GetAdditionalTooltips();
	}

	public virtual bool CreateAdditionalDynamicTooltips
	(
		List<TooltipContent> content,
		StatusEffectManager statusEffectManager,
		SaveManager saveManager
	)
	{
		return false;
	}

	public bool GetTriggerTooltipsSuppressed()
	{
		return _srcRelicEffectData.GetTriggerTooltipsSuppressed();
	}
	
	/// <summary>
	/// Skips blank strings and separates entries with ", ", including before the first entry when
	/// the builder already holds text. With "x" already present and strings "2/3" and "1/5", the
	/// result is "x, 2/3, 1/5".
	/// </summary>
	public virtual void AppendConditionCountDisplay(StringBuilder stringBuilder, CardStatistics cardStatistics)
	{
		foreach (RelicEffectCondition condition in _effectConditions)
		{
			string conditionString = condition.GetCountDisplayString(cardStatistics);
			if (!string.IsNullOrWhiteSpace(conditionString))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(", ");
				}

				stringBuilder.Append(conditionString);
			}
		}
	}

	protected void NotifyRelicTriggered
	(
		RelicManager relicManager,
		CharacterUI characterSource = null,
		string activatedTextOverride = "",
		bool screenCenter = false,
		float delay = 0f
	)
	{
		// With no relic manager, or in preview mode, nothing is reported or shown.
		if ((relicManager != null) && !relicManager.PreviewMode)
		{
			//
			// Always notify trigger succeeded
			//
			relicManager.NotifyRelicTriggered(_srcRelicState, this);

			// The | operator binds tighter than &&, so this reads CanShowNotifications &&
			// (characterSource != null | screenCenter). A popup needs notifications to be allowed
			// and either a character or a screen-center request.
			if (CanShowNotifications && characterSource != null |screenCenter)
			{
				string activatedText = string.IsNullOrEmpty(activatedTextOverride) ? GetActivatedDescription() : activatedTextOverride;

				// A character source wins over screenCenter when both are given.
				if (characterSource != null)
				{
					relicManager.ShowRelicActivated(_srcRelicData, _srcRelicState.GetIcon(), activatedText, delay, characterSource);
				}
				else
				{
					relicManager.ShowRelicActivatedInScreenCenter(_srcRelicData, _srcRelicState.GetIcon(), activatedText, delay);
				}
			}
		}
	}

	protected void NotifyRelicTriggered
	(
		RelicManager relicManager,
		CharacterState character
	)
	{
		// A destroyed character is treated as absent, so no popup is anchored to it. Since
		// screenCenter stays false, no popup appears at all, but the trigger is still reported.
		if (character != null && character.IsDestroyed)
		{
			character = null;
		}

		NotifyRelicTriggered(relicManager, character?.GetCharacterUI());
	}

	public void NotifyRelicTriggeredScreenCenter(RelicManager relicManager, float delay = 0f)
	{
		NotifyRelicTriggered(relicManager, null, "", true, delay);
	}

	protected void NotifyRelicTriggerAttempted( RelicManager relicManager)
	{
		if ((relicManager != null) && !relicManager.PreviewMode)
		{
			relicManager.NotifyRelicTriggerAttempted(_srcRelicState, this);
		}
	}

	public virtual bool TryGetAdditionalDescription(out string description)
	{
		description = string.Empty;
		return false;
	}

	public void NotifyRoomRelicTriggered(ICoreGameManagers coreGameManagers)
	{
		// Uses whichever room is currently selected in the room manager.
		int selectedRoomIndex = coreGameManagers.GetRoomManager().GetSelectedRoom();
		RoomState roomState = coreGameManagers.GetRoomManager().GetRoom(selectedRoomIndex);
		NotifyRelicTriggered(coreGameManagers.GetRelicManager(), roomState);
	}

	/// <summary>
	/// Unlike the other overloads, this one shows the popup first without checking PreviewMode or
	/// CanShowNotifications. For covenant data it returns before reporting the trigger.
	/// </summary>
	protected void NotifyRelicTriggered(RelicManager relicManager, RoomState roomState)
	{
		relicManager.ShowRelicActivated(_srcRelicData, _srcRelicState.GetIcon(), GetActivatedDescription(), 0f, roomState);

		// hack for covenant
		if (_srcRelicData is CovenantData)
			return;
		relicManager.NotifyRelicTriggered(_srcRelicState, this);
	}

	public ICardEffectDataOrState GetCardEffectDataOrState()
	{
		return _srcRelicEffectData;
	}

	protected enum TimingContext
	{
		PreFire,
		PostFire
	}

	protected IEnumerator TimingYieldIfNonCovenant
	(
		TimingContext timingContext,
		SaveManager saveManager
		)
	{
		//
		// Dont' Return Pre/Post wait if we're a Covenant
		//
		if (_srcRelicData is CovenantData || saveManager == null)
			yield break;

		// Pre-fire and post-fire waits come from the active timing settings, and the wait goes
		// through CoreUtil.WaitForSecondsOrBreak.
		float waitTime = (timingContext == TimingContext.PreFire) ? saveManager.GetActiveTiming().RelicEffectPreFire
			: saveManager.GetActiveTiming().RelicEffectPostFire;

		yield return CoreUtil.WaitForSecondsOrBreak(waitTime);
	}

	public virtual void CollectCharacterSubstitutions(ICollection<CharacterSubstitution> collected)
	{
	}
}
