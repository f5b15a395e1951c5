using LansaLix;
using System;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public class CardEffectAdjustAllStatusEffects : CardEffectBase, ICardEffectStatuslessTooltip
{
	public enum StatusEffectFilter
	{
		AnyInStatusEffectParamList,
		/// <summary>
		/// Propagatable statuses still honor the hero and monster exclusions for the target's team.
		/// </summary>
		AnyFlaggedIsPropagatable,
	}

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions() {
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Add or Remove Amount", "All existing status effect stacks will be adjusted by this amount") },
			{ CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Require Valid Targets", "If TRUE, there must be at least one valid target in order to cast") },
			{CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Status Effect Filter", "Which Status Effects can be affected", typeof(StatusEffectFilter))},
			{CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects), new PropDescription("Affected Status Effects", "Only Status Effects in this list will be affected\n\nNote: Only valid if 'Status Effect Filter = AnyInStatusEffectParamList'")},
		};
	}

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		// Whether the effect can be cast depends only on the Require Valid Targets rule.
		return CanApplyEffect(cardEffectState, cardEffectParams);
	}


	public override System.Collections.IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		var statusEffectStackDatas = cardEffectState.GetParamStatusEffectStackData();

		int amount = cardEffectState.GetParamInt();
		DoAdjustStatusEffect(cardEffectState, cardEffectParams, amount, cardEffectParams.targets, statusEffectStackDatas);

		// used primarily with enemies who will die if they lose all stacks
		yield return coreGameManagers.GetCombatManager().RunTriggerQueue();
	}

	/// <summary>
	/// Returns true when the list is empty, so an empty list matches every status.
	/// </summary>
	bool IsParamListStatusEffect(string statusId, StatusEffectStackData[] affectedStatusEffectList)
	{
		if(affectedStatusEffectList.Length == 0)
		{
			//If light up list is blank, just assume we affect everything.
			return true;
		}
		
		bool isParamListStatusEffect = false;
		for (int i = 0; i < affectedStatusEffectList.Length; i++)
		{
			if (affectedStatusEffectList[i].statusId == statusId)
			{
				isParamListStatusEffect = true;
			}
		}

		return isParamListStatusEffect;
	}

	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		// The sign of the amount alone picks the increase or decrease tooltip. Zero counts as an
		// increase.
		int amount = cardEffectState.GetParamInt();
		// 'Dec' is being used because GetTooltipStatusList() doesn't currently provide any params, which are needed to display numeric information.
		if (amount < 0) return "CardEffectAdjustAllStatusEffects_Dec";
		return "CardEffectAdjustAllStatusEffects_Inc";
	}

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		// If we use the value unfiltered, we'll end up listing every single status that every character currently has active
		var statusData = cardEffectState.GetParamStatusEffectStackData();
		foreach (var s in statusData)
		{
			outStatusIdList.Add(s.statusId);
		}
	}

	private bool CanApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams)
	{
		// Without the flag, casting is always allowed, even with no targets.
		if (!cardEffectState.GetParamBool())
		{
			//if param does not require valid targets, it does not matter if no targets are provided
			return true;
		}
		else if (cardEffectParams.targets.Count <= 0)
		{
			//cannot apply if we dont have any targets to affect at all.
			return false;
		}

		using UsingGenericPoolObject<List<CharacterState.StatusEffectStack>> usingStatusEffectStacks = GenericPools.GetList(out List<CharacterState.StatusEffectStack> targetStatusEffectStacks);

		var statusEffectFilter = (StatusEffectFilter)cardEffectState.GetAdditionalParamInt();
		// Returns on the first qualifying status on any target. It reports false only when no
		// target has one.
		foreach (var characterState in cardEffectParams.targets)
		{
			characterState.GetStatusEffects(ref targetStatusEffectStacks);
			switch (statusEffectFilter)
			{
				case StatusEffectFilter.AnyInStatusEffectParamList:
					// In list mode an empty list matches every status, as it does in the apply path.
					if (cardEffectState.GetParamStatusEffectStackData() != null)
					{
						var statusEffectStackDatas = cardEffectState.GetParamStatusEffectStackData();
						//Check if there are any valid status effects on any target
						foreach (var statusStack in targetStatusEffectStacks)
						{
							if (IsParamListStatusEffect(statusStack.State.GetStatusId(), statusEffectStackDatas))
							{
								return true;
							}
						}
					}
					break;
				case StatusEffectFilter.AnyFlaggedIsPropagatable:
					//Check if there are any valid status effects on any target
					foreach (var statusStack in targetStatusEffectStacks)
					{
						if (statusStack.State.IsPropagatable())
						{
							if (statusStack.State.GetExcludeHeroPropagation() && characterState.GetTeamType() == Team.Type.Heroes)
							{
								continue;
							}
							else if (statusStack.State.GetExcludeMonsterPropagation() && characterState.GetTeamType() == Team.Type.Monsters)
							{
								continue;
							}
							else
							{
								return true;
							}
						}
					}
					break;
			}

		}
		return false;
	}

	private void DoAdjustStatusEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, int amount, List<CharacterState> targets, StatusEffectStackData[] affectedStatusEffectList) 
	{
		void AdjustStatusEffectInternal(CharacterState target, CharacterState.StatusEffectStack statusStack, bool allowDualism)
		{	
			string statusId = statusStack.State.GetStatusId();

			// Zero goes through the add path with 0 stacks. Negative amounts go to removal
			// as a positive stack count.
			if (amount >= 0)
			{
				using UsingGenericPoolObject<CharacterState.AddStatusEffectParams> usingAddStatusEffectParams = GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams);
				addStatusEffectParams.ApplyEffectParams<CardEffectAdjustAllStatusEffects>(cardEffectState, cardEffectParams);
				// Dualism is allowed only for list-filtered statuses. The propagatable filter
				// passes false.
				target.AddStatusEffect(statusId, amount, addStatusEffectParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, allowDualism);
			}
			else
			{
				using UsingGenericPoolObject<CharacterState.RemoveStatusEffectParams> usingRemoveStatusEffectParams = GenericPools.Get(out CharacterState.RemoveStatusEffectParams removeStatusEffectParams);
				removeStatusEffectParams.ApplyEffectParams<CardEffectAdjustAllStatusEffects>(cardEffectParams);
				target.RemoveStatusEffect(statusId, -amount, removeStatusEffectParams);
			}
		}

		using UsingGenericPoolObject<List<CharacterState.StatusEffectStack>> usingStatusEffectStacks = GenericPools.GetList(out List<CharacterState.StatusEffectStack> targetStatusEffectStacks);
		var statusEffectFilter = (StatusEffectFilter)cardEffectState.GetAdditionalParamInt();
		// Iterate backwards through the list of targets because the addition of the status effect may have killed them. If they die, they are removed from the list of targets.
		for (int i = targets.Count - 1; i >= 0; i--)
		{
			CharacterState target = targets[i];
			// The pooled list is refilled for each target, so stacks never carry over from one
			// target to the next.
			target.GetStatusEffects(ref targetStatusEffectStacks);
			// Loop through all existing status effects on the target.
			foreach (var statusStack in targetStatusEffectStacks)
			{
				string statusId = statusStack.State.GetStatusId();
				switch (statusEffectFilter)
				{
					case StatusEffectFilter.AnyInStatusEffectParamList:
						if (IsParamListStatusEffect(statusId, affectedStatusEffectList))
						{
							AdjustStatusEffectInternal(target, statusStack, true);
						}
						break;
					case StatusEffectFilter.AnyFlaggedIsPropagatable:
						if (statusStack.State.IsPropagatable())
						{
							if (statusStack.State.GetExcludeHeroPropagation() && target.GetTeamType() == Team.Type.Heroes)
							{
								continue;
							}
							else if (statusStack.State.GetExcludeMonsterPropagation() && target.GetTeamType() == Team.Type.Monsters)
							{
								continue;
							}
							else
							{
								AdjustStatusEffectInternal(target, statusStack, false);
							}
						}
						break;
				}
			}
		}
	}

	/// <summary>
	/// Always 0; this effect has no relic-driven strength.
	/// </summary>
	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}
}
