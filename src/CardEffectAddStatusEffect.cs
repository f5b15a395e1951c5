/*
 * Adds a status effect from the effect's configured list to targets, with an optional percent
 * chance and stack multipliers. GetStatusEffectStack is the shared builder: it picks the entry, at
 * random when there are several, and scales its count by the sum of the enabled multipliers.
 * TestEffect uses it on the BattleTest stream to decide whether the effect can go ahead.
 * ApplyEffect uses it on the Battle stream, rolls the chance per target, adds the status, then
 * runs the combat trigger queue once. Subclasses reuse both the builder and the test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public class CardEffectAddStatusEffect : CardEffectBase
{
	// ..................................................................................................................

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions()
		{
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] = new PropDescription("Strict Target Checking", "TRUE - Always Fail Test if Zero Targets\nFALSE - Zero Targets allowed unless Target Mode is 'Drop Target'"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects)] = new PropDescription("Status Effect To Add", "If more than one provided, chooses one at random"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseStatusEffectStackMultiplier)] = new PropDescription("Use Status Effect Stack Multiplier", "Multiply the number of stacks added by the number of this type of status effect the target already has."),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseHealthMissingStackMultiplier)] = new PropDescription("Use Health Missing Stack Multiplier", "Multiply the number of stacks added by the number of hp the target is missing."),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseMagicPowerMultiplier)] = new PropDescription("Use Magic Power Multiplier", "Multiply the number of stacks added by the amount of magic power in the room."),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply", null, true),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange)] = new PropDescription("Use Range For Chance"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt)] = new PropDescription("Min Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt)] = new PropDescription("Max Chance To Apply Effect", "If 1-99, the chance to apply. If 0 or >= 100, always will apply"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier)] = new PropDescription("Range Multiplier"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype)] = new PropDescription("Target Subtype"),
			[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2)] = new PropDescription("Ignore Dualism"),
		};
	}
	// ..................................................................................................................

	public static StatusEffectStackData GetStatusEffectStack(CardEffectData cardEffectData, CardEffectState cardEffectState, IReadOnlyList<CharacterState> targets, CharacterState selfTarget, ICoreGameManagers coreGameManagers, bool isTest = false)
	{
		// It starts from the data's configured list but uses the state's own list when the state
		// was built from this same data object.
		var paramStatusEffectDatas = cardEffectData.GetParamStatusEffects();
		if (cardEffectState?.GetSourceCardEffectData() == cardEffectData)
		{
			paramStatusEffectDatas = cardEffectState.GetParamStatusEffectStackData();
		}

		// A null or empty list logs an error and returns null, which makes TestEffect fail and
		// ApplyEffect end.
		if (paramStatusEffectDatas == null || paramStatusEffectDatas.Length == 0)
		{
			LansaLix.Logging.Log.Error(LogGroups.Gameplay, $"[CardEffectAddStatusEffect] [Card: {cardEffectState?.GetParentCardState()}] GetParamStatusEffects() list is empty!");
			return null;
		}

		var statusEffectStack = paramStatusEffectDatas[0];
		if (paramStatusEffectDatas.Length > 1)
		{
			// Test calls draw from BattleTest, keeping them apart from the Battle stream that
			// ApplyEffect uses.
			var rngId = isTest ? RngId.BattleTest : RngId.Battle;
			statusEffectStack = CoreUtil.RandomElement(paramStatusEffectDatas, rngId);
		}

		if (cardEffectState != null)
		{
			// Each multiplier counts only when its input exists: the stack multiplier needs a self
			// target, and the health and magic power ones read targets[0].
			bool multiplyByStackEffect = cardEffectState.GetUseStatusEffectStackMultiplier() && selfTarget != null;
			bool multiplyByMissing = cardEffectState.GetUseHealthMissingStackMultiplier() && targets.Count > 0;
			bool multiplyByMagicPower = cardEffectState.GetUseMagicPowerMultiplier() && targets.Count > 0;

			if (multiplyByStackEffect || multiplyByMissing || multiplyByMagicPower)
			{
				// The count is scaled on the result of Copy() rather than on the list entry
				// itself.
				statusEffectStack = statusEffectStack.Copy();
				// The multipliers are summed from 0. For example, 3 stacks on the self target plus
				// 4 HP missing on the first target gives 7, so a base count of 2 becomes 14. If
				// every enabled input is 0, the count becomes 0.
				int multiplier = 0;
				if (multiplyByStackEffect)
				{
					int numStatus = selfTarget.GetStatusEffectStacks(cardEffectState.GetStatusEffectStackMultiplier());
					multiplier += numStatus;
				}
				if (multiplyByMissing)
				{
					CharacterState target = targets[0];
					int hp = target.GetHP();
					int maxHp = target.GetMaxHP();
					// Clamped at 0, so HP above max never gives a negative multiplier.
					int missing = Math.Max(0, maxHp - hp);
					multiplier += missing;
				}
				if (multiplyByMagicPower)
				{
					CharacterState target = targets[0];
					RoomState room = target.GetCurrentRoom();
					// A target with no current room adds nothing for magic power.
					if (room != null)
					{
						int magicPower = room.GetRoomStateModifiedMagicPower(target.GetTeamType(), coreGameManagers);
						// The relic manager's magic power modification is added on top of the
						// room's own value.
						magicPower += coreGameManagers.GetRelicManager().GetMagicPowerModification();
						multiplier += magicPower;
					}
				}
				statusEffectStack.count *= multiplier;
			}
		}
		return statusEffectStack;
	}
	// ..................................................................................................................

	public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
	{
		var statusEffectStack = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers, true);

		if (statusEffectStack == null)
		{
			return false;
		}

		// Non-strict checking outside drop-target mode passes without looking at targets; strict
		// checking or drop-target mode needs at least one target.
		if (!cardEffectState.GetParamBool() && cardEffectState.GetTargetMode() != TargetMode.DropTargetCharacter)
		{
			return true;
		}
		else if (cardEffectParams.targets.Count <= 0)
		{
			return false;
		}

		// A stackable status passes as long as there is a target. A non-stackable one needs some
		// target that lacks it and passes IsTargetValid.
		StatusEffectData stacable = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(statusEffectStack.statusId);
		if (stacable != null && stacable.IsStackable())
		{
			return true;
		}

		foreach (CharacterState target in cardEffectParams.targets)
		{
			if (!target.HasStatusEffect(statusEffectStack.statusId) && IsTargetValid(cardEffectState, target))
			{
				return true;
			}
		}
		return false;
	}
	// ..................................................................................................................

	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		var statusEffectStack = GetStatusEffectStack(cardEffectState.GetSourceCardEffectData(), cardEffectState, cardEffectParams.targets, cardEffectParams.selfTarget, coreGameManagers);
		if (statusEffectStack == null)
		{
			yield break;
		}

		// This is the chance value. 0 means always apply; otherwise a roll from Range(0, 100) must
		// be below it, so 30 applies only on rolls under 30.
		var cardEffectId = cardEffectState.GetIntInRange();
		var ignoreDualism = cardEffectState.GetParamBool2();


		using (GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams))       
		{
			addStatusEffectParams.ApplyEffectParams(cardEffectState, cardEffectParams);
	
			
			// Pyre target mode forces the immunity override on, and an override already set to
			// true is kept.
			addStatusEffectParams.overrideImmunity = addStatusEffectParams.overrideImmunity || cardEffectState.GetTargetMode() == TargetMode.Pyre;

		
			for (int index = cardEffectParams.targets.Count - 1; index >= 0; index--)			
			{			
				CharacterState target = cardEffectParams.targets[index];					
				RngId rngId = coreGameManagers.GetSaveManager().PreviewMode ? RngId.BattleTest : RngId.Battle;					
				// Each target rolls on its own, so with a chance of 50 some targets may get the
				// status and others not. In preview mode the roll uses BattleTest.
				if (cardEffectId == 0 || RandomManager.Range(0, 100, rngId) < cardEffectId)	
				{	
					int newIntRange = statusEffectStack.count;		
					// The count is the already-scaled stack count, and dualism is passed on unless
					// the Ignore Dualism flag is set.
					target.AddStatusEffect(statusEffectStack.statusId, newIntRange, addStatusEffectParams, cardEffectParams.selfTarget, true, cardEffectParams.isFromHiddenTrigger, !ignoreDualism);	
				}							
			}		
		
			// The trigger queue runs once after all targets, still inside the pooled params scope.
			yield return coreGameManagers.GetCombatManager().RunTriggerQueue();
		}																
	}
	// ..................................................................................................................

	public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
	{
		// Tooltips list every configured status, not only the one a random pick would choose.
		GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
	}

	public static void GetTooltipsStatusList(CardEffectData cardEffectData, ref List<string> outStatusIdList)
	{
		foreach (StatusEffectStackData item in cardEffectData.GetParamStatusEffects())
		{
			outStatusIdList.Add(item.statusId);
		}
	}
	// ..................................................................................................................
}
