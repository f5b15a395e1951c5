/*
 * Runs, as coroutines, the relic effects that react to the end of a turn, moon phase changes, card
 * discards, monster cards returned to a deck and card purges. Each handler fills a pooled list
 * through GetCurrentRelics and walks every effect of every relic. It keeps only effects of the
 * matching interface that are allowed in preview mode and whose conditions hold against
 * cardStatistics. It then yields each chosen effect's coroutine in turn, so effects run one after
 * another, never in parallel. The purge handlers also read an out flag to report which relics
 * fired, and call onComplete at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using LansaLix;
using UnityEngine;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
	private IEnumerator TriggerRelicsEndTurnPreHandDiscard(ICoreGameManagers gameManagers)
	{
		// The params object is stored in a field rather than a local, so it outlives this
		// coroutine and is replaced on every call.
		cachedEndTurnPreHandDiscardRelicEffectParams = new EndTurnPreHandDiscardRelicEffectParams(relicEffectParams);
		// The pooled list goes back to the pool when the using scope ends, that is, when the
		// coroutine finishes or is disposed.
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		foreach (var relicState in result)
		{
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				// This check sits inside the effect loop but depends only on the relic, so it
				// skips all of a relic's effects during placement. With a null combatManager
				// nothing is skipped.
				if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
				{
					continue;
				}
				// Filters short-circuit in order: interface type, preview permission, conditions,
				// then TestEffect. TestEffect is called only for effects that passed the first
				// three. In preview mode, only effects with CanApplyInPreviewMode get through.
				if (effect is ITurnPhaseEndTurnPreHandDiscardRelicEffect turnPhaseEndTurnPreHandDiscardRelicEffect && (turnPhaseEndTurnPreHandDiscardRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && turnPhaseEndTurnPreHandDiscardRelicEffect.AreConditionsTrue(cardStatistics) && turnPhaseEndTurnPreHandDiscardRelicEffect.TestEffect(cachedEndTurnPreHandDiscardRelicEffectParams, allGameManagers.GetCoreManagers()))
				{
					// The ActiveTiming delays frame each applied effect, so a relic whose test
					// fails adds no pause.
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return turnPhaseEndTurnPreHandDiscardRelicEffect.ApplyEffect(cachedEndTurnPreHandDiscardRelicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	private IEnumerator TriggerRelicsEndOfTurn(RoomState roomState)
	{
		EndOfTurnRelicEffectParams needsToTriggerRelicParams = new EndOfTurnRelicEffectParams(relicEffectParams);
		// Unlike the pre-discard handler, this params object is local, so each end-of-turn pass
		// starts from a fresh copy.
		needsToTriggerRelicParams.roomState = roomState;
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		foreach (var relicState in result)
		{
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
				{
					continue;
				}
				if (effect is ITurnPhaseEndOfTurnRelicEffect turnPhaseEndOfTurnRelicEffect && (turnPhaseEndOfTurnRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && turnPhaseEndOfTurnRelicEffect.AreConditionsTrue(cardStatistics) && turnPhaseEndOfTurnRelicEffect.TestEffectEndOfTurn(needsToTriggerRelicParams, allGameManagers.GetCoreManagers()))
				{
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return turnPhaseEndOfTurnRelicEffect.ApplyEffectEndOfTurn(needsToTriggerRelicParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	private IEnumerator TriggerRelicsMoonPhase(ICoreGameManagers gameManagers)
	{
		using var _ = GenericPools.GetList<RelicState>(out var resultData);
		GetCurrentRelics(resultData);
		foreach (var relic in resultData)
		{
			// The placement-phase check runs once per relic here, before its effects are visited.
			if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
			{
				continue;
			}

			foreach (IRelicEffect relicEffect in relic.GetEffects())
			{
				// The shared relicEffectParams is passed directly, so no moon-phase-specific
				// fields are added.
				if (relicEffect is IMoonPhaseRelicEffect moonPhaseInteractionRelicEffect && (moonPhaseInteractionRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && moonPhaseInteractionRelicEffect.AreConditionsTrue(cardStatistics) && moonPhaseInteractionRelicEffect.TestEffectMoonPhase(relicEffectParams, allGameManagers.GetCoreManagers()))
				{
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPreFire);
					yield return moonPhaseInteractionRelicEffect.ApplyEffectMoonPhase(relicEffectParams, allGameManagers.GetCoreManagers());
					yield return CoreUtil.WaitForSecondsOrBreak(ActiveTiming.RelicEffectPostFire);
				}
			}
		}
	}

	private IEnumerator HandleCardDiscarded(CardManager.DiscardCardParams discardCardParams, ICoreGameManagers gameManagers)
	{
		// This local shadows the field of the same name, which is why the field is reached through
		// this.
		CardDiscardedRelicEffectParams relicEffectParams = new CardDiscardedRelicEffectParams(this.relicEffectParams);
		relicEffectParams.discardCardParams = discardCardParams;
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		foreach (var relicState in result)
		{
			if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
			{
				continue;
			}
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				// Effects that also implement IOnDiscardNoConditionsRelicEffect bypass
				// AreConditionsTrue but still need TestEffectOnCardDiscarded to pass. Discard
				// effects get no pre- or post-fire pauses.
				if (effect is IOnDiscardRelicEffect onDiscardRelicEffect && (onDiscardRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && ((effect is IOnDiscardNoConditionsRelicEffect) || onDiscardRelicEffect.AreConditionsTrue(cardStatistics)) && onDiscardRelicEffect.TestEffectOnCardDiscarded(relicEffectParams, allGameManagers.GetCoreManagers()))
				{
					yield return onDiscardRelicEffect.ApplyEffectOnCardDiscarded(relicEffectParams, allGameManagers.GetCoreManagers());
				}
			}
		}
	}

	private IEnumerator HandleCardReturnedToMonsterDeck(CardState card, CardPile cardPile, CharacterState characterState, ICoreGameManagers gameManagers)
	{
		OnMonsterCardReturnedRelicEffectParams onMonsterCardReturnedRelicEffectParams = new OnMonsterCardReturnedRelicEffectParams(relicEffectParams);
		onMonsterCardReturnedRelicEffectParams.card = card;
		onMonsterCardReturnedRelicEffectParams.cardPile = cardPile;
		onMonsterCardReturnedRelicEffectParams.character = characterState;
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		// This handler has no placement-phase skip and no test step. Any matching effect whose
		// conditions hold is applied.
		foreach (var relicState in result)
		{
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				if (effect is IOnMonsterCardReturnedRelicEffect onMonsterCardReturnedRelicEffect && (onMonsterCardReturnedRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && onMonsterCardReturnedRelicEffect.AreConditionsTrue(cardStatistics))
				{
					yield return onMonsterCardReturnedRelicEffect.OnMonsterCardReturned(onMonsterCardReturnedRelicEffectParams, allGameManagers.GetCoreManagers());
				}
			}
		}
	}

	private IEnumerator TriggerOnPurgeInCombat(CardState purgedCardState, ICoreGameManagers coreGameManagers, Action onComplete)
	{
		CardPurgedRelicEffectParams relicEffectParams = new CardPurgedRelicEffectParams(this.relicEffectParams);
		relicEffectParams.purgedCardState = purgedCardState;
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		foreach (var relicState in result)
		{
			if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
			{
				continue;
			}
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				if (effect is IOnPurgeRelicEffect onPurgeRelicEffect && (onPurgeRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && onPurgeRelicEffect.AreConditionsTrue(cardStatistics))
				{
					// The same params object is reused across effects, so the flag is cleared
					// before each one. Without the reset, one relic's true would make every later
					// relic be reported as triggered.
					relicEffectParams.outRelicTriggered = false;
					yield return onPurgeRelicEffect.OnCardPurgedInCombat(relicEffectParams, coreGameManagers);
					if (relicEffectParams.outRelicTriggered)
					{
						// A relic is notified only when its effect itself set outRelicTriggered.
						// For example, if two purge relics run and only the second sets the flag,
						// only the second is notified.
						NotifyRelicTriggered(relicState, onPurgeRelicEffect);
					}
				}
			}
		}
		// onComplete runs once, after every relic has been processed. It does not run if the
		// coroutine is stopped early.
		onComplete?.Invoke();
	}

	private IEnumerator TriggerOnPurgeNotInCombat(CardState purgedCardState, RelicManager relicManager, Action onComplete)
	{
		CardPurgedRelicEffectParams relicEffectParams = new CardPurgedRelicEffectParams(this.relicEffectParams);
		relicEffectParams.purgedCardState = purgedCardState;
		using var _ = GenericPools.GetList<RelicState>(out var result);
		GetCurrentRelics(result);
		foreach (var relicState in result)
		{
			if (relicState.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
			{
				continue;
			}
			foreach (IRelicEffect effect in relicState.GetEffects())
			{
				if (effect is IOnPurgeRelicEffect onPurgeRelicEffect && (onPurgeRelicEffect.CanApplyInPreviewMode || !saveManager.PreviewMode) && onPurgeRelicEffect.AreConditionsTrue(cardStatistics))
				{
					relicEffectParams.outRelicTriggered = false;
					// The out-of-combat variant receives a RelicManager instead of core managers.
					// Otherwise it filters and reports exactly like the in-combat handler.
					yield return onPurgeRelicEffect.OnCardPurgedNotInCombat(relicEffectParams, relicManager);
					if (relicEffectParams.outRelicTriggered)
					{
						NotifyRelicTriggered(relicState, onPurgeRelicEffect);
					}
				}
			}
		}
		onComplete?.Invoke();
	}
}
