/*
 * Runs relic effects at combat events as Unity coroutines. Each public method copies the current
 * relics into a pooled list and walks each relic's effects. It keeps only the effects that
 * implement the interface for that event, and it skips those that cannot run in preview mode while
 * the save manager is previewing. It also skips effects whose conditions fail against the shared
 * cardStatistics. Each remaining effect's coroutine is yielded between pre-fire and post-fire
 * waits. Callers must run these through a coroutine runner for the effects and waits to take place
 * in order.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
	/// <summary>
	/// A negative roomIndex is replaced by the selected room. Relics named in the balance data's
	/// trigger-first list run first, in that list's order, and then the rest run in
	/// GetCurrentRelics order. For example, with owned relics A, B, C and a priority list [C, X],
	/// the order is C, A, B; X is skipped because it is not owned. Only the first owned relic
	/// matching each prioritized ID runs in the first pass. The second pass skips every relic whose
	/// ID appears in the list.
	/// </summary>
	public IEnumerator ApplyCardPlayedRelicEffects(CardState cardState, int roomIndex, SpawnPoint dropLocation, List<CharacterState> targets, bool fromDirectPlay)
	{
		if (roomIndex < 0)
		{
			roomIndex = roomManager.GetSelectedRoom();
		}
		CardPlayedRelicEffectParams cardPlayedRelicEffectParams = new CardPlayedRelicEffectParams(relicEffectParams)
		{
			cardState = cardState,
			roomIndex = roomIndex,
			dropLocation = dropLocation,
			cardStatistics = cardStatistics,
			targets = targets,
			fromDirectPlay = fromDirectPlay
		};
		List<RelicState> relics;
		// The list comes from a shared pool and goes back to it when this block is disposed, so
		// the reference must not be kept after the block ends.
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			List<CollectableRelicData> relicsToTriggerFirstOnCardPlay = allGameData.GetBalanceData().GetCollectableRelicsToTriggerFirstOnCardPlay();
			foreach (CollectableRelicData priortizePlayOfRelicData in relicsToTriggerFirstOnCardPlay)
			{
				RelicState relicState = null;
				foreach (RelicState current in relics)
				{
					if (current.GetRelicDataID() == priortizePlayOfRelicData.GetID())
					{
						relicState = current;
						break;
					}
				}
				if (relicState != null)
				{
					yield return processRelicEffect(relicState, cardPlayedRelicEffectParams);
				}
			}
			// This pass is a linear search of the priority list for each relic, so the cost grows
			// with relics times priority entries.
			foreach (RelicState relicState in relics)
			{
				bool triggeredFirst = false;
				foreach (CollectableRelicData collectableRelicData in relicsToTriggerFirstOnCardPlay)
				{
					if (relicState.GetRelicDataID() == collectableRelicData.GetID())
					{
						triggeredFirst = true;
						break;
					}
				}
				if (!triggeredFirst)
				{
					yield return processRelicEffect(relicState, cardPlayedRelicEffectParams);
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// Runs the card-played effects of one relic, one after another, all sharing the same params
	/// object. Unlike ApplyCharacterTriggerRelicEffects, it does not call NotifyRelicTriggered.
	/// </summary>
	private IEnumerator processRelicEffect(RelicState relicState, CardPlayedRelicEffectParams cardPlayedRelicEffectParams)
	{
		foreach (IRelicEffect effect in relicState.GetEffects())
		{
			ICardPlayedRelicEffect relicEffect = effect as ICardPlayedRelicEffect;
			if (relicEffect != null)
			{
				// Preview mode is skipped only for effects that do not opt in with
				// CanApplyInPreviewMode.
				if (!relicEffect.CanApplyInPreviewMode && saveManager.PreviewMode)
				{
					continue;
				}
				if (relicEffect.AreConditionsTrue(cardStatistics))
				{
					// Each applied effect is bracketed by the pre-fire and post-fire delays. The
					// effect's own coroutine is yielded in between, so the next effect waits until
					// this one finishes.
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return relicEffect.ApplyEffectOnCardPlayed(cardPlayedRelicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// Runs kill effects for every current relic, with no placement-phase gate. It passes the
	/// caller's coreManagers to the effect rather than fetching them from allGameManagers.
	/// </summary>
	public IEnumerator ApplyCharacterKilledRelicEffects(CharacterState characterState, ICoreGameManagers coreManagers)
	{
		List<RelicState> relics;
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relicState in relics)
			{
				foreach (IRelicEffect relicEffect in relicState.GetEffects())
				{
					ICharacterKilledRelicEffect killedRelicEffect = relicEffect as ICharacterKilledRelicEffect;
					if (killedRelicEffect != null)
					{
						if (killedRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
						{
							if (killedRelicEffect.AreConditionsTrue(cardStatistics))
							{
								yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
								yield return killedRelicEffect.OnCharacterKilled(characterState, coreManagers);
								yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
							}
						}
					}
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// Room-change effects receive the shared relicEffectParams directly, not a per-event copy.
	/// Each effect must pass both AreConditionsTrue and TestCharacterRoomChangeEffect before the
	/// waits and the apply step run.
	/// </summary>
	public IEnumerator ApplyCharacterRoomChangeRelicEffects(CharacterState characterState, CharacterTriggerData.Trigger trigger)
	{
		List<RelicState> relics;
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relicState in relics)
			{
				// A relic is skipped only when it is marked DisallowedInPlacementPhase, a combat
				// manager exists, and that manager reports the placement phase. A null
				// combatManager lets every relic through.
				if (!relicState.DisallowedInPlacementPhase || combatManager == null || !combatManager.IsPlacementPhase)
				{
					foreach (IRelicEffect relicEffect in relicState.GetEffects())
					{
						ICharacterRoomChangeRelicEffect roomChangeRelicEffect = relicEffect as ICharacterRoomChangeRelicEffect;
						if (roomChangeRelicEffect != null)
						{
							if (roomChangeRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
							{
								if (roomChangeRelicEffect.AreConditionsTrue(cardStatistics))
								{
									if (roomChangeRelicEffect.TestCharacterRoomChangeEffect(relicEffectParams, characterState, trigger, allGameManagers.GetCoreManagers()))
									{
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
										yield return roomChangeRelicEffect.ApplyCharacterRoomChangeEffect(relicEffectParams, characterState, trigger, allGameManagers.GetCoreManagers());
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
									}
								}
							}
						}
					}
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// Builds one params object holding the trigger and its optional int and string arguments, and
	/// every matching effect shares it. NotifyRelicTriggered is called only for effects whose
	/// conditions and trigger test both pass, and only after the effect's coroutine finishes.
	/// </summary>
	public IEnumerator ApplyCharacterTriggerRelicEffects(CharacterState characterState, CharacterTriggerData.Trigger trigger, int paramInt = 0, int paramInt2 = 0, string paramString = null)
	{
		CharacterTriggerRelicEffectParams characterTriggerRelicEffectParams = new CharacterTriggerRelicEffectParams(relicEffectParams)
		{
			trigger = trigger,
			characterState = characterState,
			paramInt = paramInt,
			paramInt2 = paramInt2,
			paramString = paramString
		};
		List<RelicState> relics;
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relicState in relics)
			{
				bool allowedNow = !relicState.DisallowedInPlacementPhase || combatManager == null || !combatManager.IsPlacementPhase;
				if (allowedNow)
				{
					foreach (IRelicEffect relicEffect in relicState.GetEffects())
					{
						ICharacterActionRelicEffect actionRelicEffect = relicEffect as ICharacterActionRelicEffect;
						if (actionRelicEffect != null)
						{
							if (actionRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
							{
								if (actionRelicEffect.AreConditionsTrue(cardStatistics) && actionRelicEffect.TestCharacterTriggerEffect(characterTriggerRelicEffectParams, allGameManagers.GetCoreManagers()))
								{
									// Effects that return true from SkipPrePostFireWaits run
									// without either delay, so several of them can resolve back to
									// back.
									if (!relicEffect.SkipPrePostFireWaits())
									{
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
									}
									yield return actionRelicEffect.ApplyCharacterTriggerEffect(characterTriggerRelicEffectParams, allGameManagers.GetCoreManagers());
									if (!relicEffect.SkipPrePostFireWaits())
									{
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
									}
									NotifyRelicTriggered(relicState, relicEffect);
								}
							}
						}
					}
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// The default roomIndex of -1 is stored unchanged in the params. Unlike the card-played path,
	/// it is not replaced by the selected room here.
	/// </summary>
	public IEnumerator ApplyCorruptionAddedRelicEffects(int roomIndex = -1)
	{
		CorruptionRelicEffectParams corruptionRelicEffectParams = new CorruptionRelicEffectParams(relicEffectParams);
		corruptionRelicEffectParams.roomIndex = roomIndex;
		List<RelicState> relics;
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relicState in relics)
			{
				foreach (IRelicEffect relicEffect in relicState.GetEffects())
				{
					ICorruptionRelicEffect corruptionRelicEffect = relicEffect as ICorruptionRelicEffect;
					if (corruptionRelicEffect != null)
					{
						if (corruptionRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
						{
							if (corruptionRelicEffect.AreConditionsTrue(cardStatistics))
							{
								yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
								yield return corruptionRelicEffect.ApplyCorruptionAddedEffect(corruptionRelicEffectParams, allGameManagers.GetCoreManagers());
								yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
							}
						}
					}
				}
			}
		}
		yield break;
	}

	/// <summary>
	/// End-of-combat effects receive an EndOfTurnRelicEffectParams built from the shared params.
	/// They use the same placement-phase gate as room changes, and TestEffectEndOfCombat must pass
	/// before an effect is applied.
	/// </summary>
	public IEnumerator ApplyEndOfCombatRelicEffects()
	{
		EndOfTurnRelicEffectParams endOfTurnRelicEffectParams = new EndOfTurnRelicEffectParams(relicEffectParams);
		List<RelicState> relics;
		using (GenericPools.GetList<RelicState>(out relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relicState in relics)
			{
				if (!relicState.DisallowedInPlacementPhase || combatManager == null || !combatManager.IsPlacementPhase)
				{
					foreach (IRelicEffect relicEffect in relicState.GetEffects())
					{
						ITurnPhaseEndOfCombatRelicEffect endOfCombatRelicEffect = relicEffect as ITurnPhaseEndOfCombatRelicEffect;
						if (endOfCombatRelicEffect != null)
						{
							if (endOfCombatRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode)
							{
								if (endOfCombatRelicEffect.AreConditionsTrue(cardStatistics))
								{
									if (endOfCombatRelicEffect.TestEffectEndOfCombat(endOfTurnRelicEffectParams, allGameManagers.GetCoreManagers()))
									{
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
										yield return endOfCombatRelicEffect.ApplyEffectEndOfCombat(endOfTurnRelicEffectParams, allGameManagers.GetCoreManagers());
										yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
									}
								}
							}
						}
					}
				}
			}
		}
		yield break;
	}

}
