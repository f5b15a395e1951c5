/*
 * Runs relic effects at fixed combat moments: before and after the opening draw, start of turn,
 * start of battle, after a hero group spawns, and when a character is added. Each coroutine fills
 * a pooled list with the current relics, skips some by placement phase, and picks out the effects
 * that implement the interface for its moment. Each picked effect runs only if it passes the
 * preview-mode check, its card-statistics conditions and its own test. It is then applied between
 * two timed pauses, so effects fire one after another.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
	public IEnumerator<object> DoEffectOnPostOpeningDraw()
	{
		// The pooled list is returned when the using block exits, so it must not be kept past this
		// coroutine.
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			// The relics are copied into the list once, and the loop walks that copy rather than
			// live relic state.
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				if (combatManager != null && relic.DisallowedInPlacementPhase == combatManager.IsPlacementPhase)
				{
					continue;
				}
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					// The `as` cast gives null for effects that don't implement the
					// post-opening-draw interface, and those effects are skipped.
					IPostOpeningDrawRelicEffect postOpeningDrawEffect = effect as IPostOpeningDrawRelicEffect;
					if (postOpeningDrawEffect == null)
					{
						continue;
					}
					// The checks short-circuit in order: preview mode, then the conditions on
					// cardStatistics, then the effect's own test. Apply runs only if none of them
					// rejects the effect.
					if ((!postOpeningDrawEffect.CanApplyInPreviewMode && saveManager.PreviewMode) || !postOpeningDrawEffect.AreConditionsTrue(cardStatistics) || !postOpeningDrawEffect.TestEffectOnPostOpeningDraw(relicEffectParams, allGameManagers.GetCoreManagers()))
					{
						continue;
					}
					// The pauses before and after each applied effect space effects apart in time,
					// and a skipped effect adds no wait.
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return postOpeningDrawEffect.ApplyEffectOnPostOpeningDraw(relicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	public IEnumerator<object> DoEffectOnPreOpeningDraw()
	{
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				if (combatManager != null && relic.DisallowedInPlacementPhase == combatManager.IsPlacementPhase)
				{
					continue;
				}
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					IPreOpeningDrawRelicEffect preOpeningDrawEffect = effect as IPreOpeningDrawRelicEffect;
					if (preOpeningDrawEffect == null)
					{
						continue;
					}
					if ((!preOpeningDrawEffect.CanApplyInPreviewMode && saveManager.PreviewMode) || !preOpeningDrawEffect.AreConditionsTrue(cardStatistics) || !preOpeningDrawEffect.TestEffectOnPreOpeningDraw(relicEffectParams, allGameManagers.GetCoreManagers()))
					{
						continue;
					}
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return preOpeningDrawEffect.ApplyEffectOnPreOpeningDraw(relicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	public IEnumerator<object> DoStartOfTurn()
	{
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				// Here a relic is skipped only when it is flagged and a combat manager exists and
				// reports the placement phase. For example, a flagged relic outside placement
				// still runs, and with no combat manager nothing is skipped.
				if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
				{
					continue;
				}
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					ITurnPhaseStartOfTurnRelicEffect startOfTurnEffect = effect as ITurnPhaseStartOfTurnRelicEffect;
					if (startOfTurnEffect == null)
					{
						continue;
					}
					if ((!startOfTurnEffect.CanApplyInPreviewMode && saveManager.PreviewMode) || !startOfTurnEffect.AreConditionsTrue(cardStatistics) || !startOfTurnEffect.TestEffectStartOfTurn(relicEffectParams, allGameManagers.GetCoreManagers()))
					{
						continue;
					}
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return startOfTurnEffect.ApplyEffectStartOfTurn(relicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	public IEnumerator<object> DoStartOfBattle()
	{
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				if (combatManager != null && relic.DisallowedInPlacementPhase == combatManager.IsPlacementPhase)
				{
					continue;
				}
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					ITurnPhaseStartOfBattleRelicEffect startOfBattleEffect = effect as ITurnPhaseStartOfBattleRelicEffect;
					if (startOfBattleEffect == null)
					{
						continue;
					}
					if ((!startOfBattleEffect.CanApplyInPreviewMode && saveManager.PreviewMode) || !startOfBattleEffect.AreConditionsTrue(cardStatistics) || !startOfBattleEffect.TestEffectStartOfBattle(relicEffectParams, allGameManagers.GetCoreManagers()))
					{
						continue;
					}
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return startOfBattleEffect.ApplyEffectStartOfBattle(relicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	public IEnumerator<object> DoPostHeroGroupSpawn(ICoreGameManagers coreGameManagers)
	{
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				// This uses the same skip rule as start of turn: flagged relics are dropped only
				// while a combat manager reports the placement phase.
				if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
				{
					continue;
				}
				foreach (IRelicEffect effect in relic.GetEffects())
				{
					IPostHeroGroupSpawnRelicEffect postHeroGroupSpawnEffect = effect as IPostHeroGroupSpawnRelicEffect;
					if (postHeroGroupSpawnEffect == null)
					{
						continue;
					}
					// The test and apply calls use the caller's coreGameManagers, not
					// allGameManagers.GetCoreManagers() as the other coroutines do.
					if ((!postHeroGroupSpawnEffect.CanApplyInPreviewMode && saveManager.PreviewMode) || !postHeroGroupSpawnEffect.AreConditionsTrue(cardStatistics) || !postHeroGroupSpawnEffect.TestPostHeroGroupSpawnEffect(relicEffectParams, coreGameManagers))
					{
						continue;
					}
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return postHeroGroupSpawnEffect.ApplyPostHeroGroupSpawnEffect(relicEffectParams, coreGameManagers);
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
					// The notification comes after the post-fire pause, once for each effect that
					// was applied, and only this coroutine sends it.
					NotifyRelicTriggered(relic, effect);
				}
			}
		}
	}

	private IEnumerator<object> OnCharacterAddedCo(CharacterState character, CardState fromCard, bool onlyCovenants)
	{
		using (GenericPools.GetList<RelicState>(out List<RelicState> relics))
		{
			GetCurrentRelics(relics);
			foreach (RelicState relic in relics)
			{
				// With onlyCovenants true, only CovenantState relics are handled; with false, only
				// the others. So any relic is handled by just one of the two settings.
				bool isCovenant = relic is CovenantState;
				if (isCovenant != onlyCovenants)
				{
					continue;
				}
				// Every remaining relic gets the call, with no placement-phase or preview filter,
				// and the relic's own coroutine is yielded before the next relic is handled.
				yield return relic.OnCharacterAdded(character, fromCard, allGameManagers.GetCoreManagers(), this, saveManager, cardStatistics, playerManager, roomManager, combatManager, cardManager);
			}
		}
	}
}
