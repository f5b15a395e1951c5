/*
 * Routes game events and queries to the effects of the relics the player holds. Nearly every
 * method fills a pooled list with the current relics, walks each effect of each relic, and keeps
 * the effects that implement one interface or class. A kept effect then passes up to three gates:
 * the placement-phase flag on its relic, the preview-mode flag, and AreConditionsTrue against the
 * shared cardStatistics. What happens next depends on the method: it applies the effect, adds its
 * number to a running total, or returns the first match. The coroutine methods only hand back
 * enumerators from private helpers, and the caller must drive them.
 */
using LansaLix;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class RelicManager : MonoBehaviour, ICharacterNotifications, IDeckNotifications, IProvider, IClient
{
    /// <summary>
    /// Applies every boss-defeated effect. Relics flagged DisallowedInPlacementPhase are skipped
    /// only while a non-null combatManager reports the placement phase. If combatManager is null,
    /// nothing is skipped.
    /// </summary>
    public void ApplyOnBossDefeatedRelicEffects(CharacterState character)
    {
        // Built once from the shared relicEffectParams, and the same instance goes to every
        // matching effect in the loop.
        CharacterRelicEffectParams characterRelicEffectParams = new CharacterRelicEffectParams(this.relicEffectParams);

        // The using declaration releases the borrowed list when the method exits. The loop walks
        // this filled list, not the manager's own relic collection.
        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (var effect in relic.GetEffects())
            {
                if (effect is IOnBossDefeatedRelicEffect relicEffectBossDefeated)
                {
                    // The preview gate runs an effect when it opts in to preview mode or when the
                    // save is not in preview mode. The same test recurs below.
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        relicEffectBossDefeated.OnBossDefeated(characterRelicEffectParams);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only hands back the helper's enumerator. GetShouldDiscardHand reads the params this helper
    /// sets up, so call it after the enumerator has run.
    /// </summary>
    public IEnumerator ApplyEndOfTurnPreDiscardRelicEffects()
    {
        return TriggerRelicsEndTurnPreHandDiscard(allGameManagers.GetCoreManagers());
    }

    public IEnumerator ApplyEndOfTurnRelicEffects(RoomState roomState)
    {
        return TriggerRelicsEndOfTurn(roomState);
    }

    /// <summary>
    /// End-of-battle effects have no placement-phase check. Each effect that passes the preview
    /// gate and its conditions gets the scenario, the shared params and the core managers.
    /// </summary>
    public void ApplyEndOfBattleRelicEffects(ScenarioData scenario)
    {
        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is ITurnPhaseEndOfBattleRelicEffect relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            relicEffect.ApplyEffectEndOfBattle(scenario, relicEffectParams, allGameManagers.GetCoreManagers());
                        }
                    }
                }
            }
        }

        // Dispatched once per call after the loop, even when no effect applied. It carries the
        // save's full collected-relic list.
        RelicAdded.Dispatch(saveManager.GetCollectedRelics(), null, Team.Type.Monsters, false);
    }

    public IEnumerator ApplyOnMonsterCardReturnedRelicEffects(CardState card, CardPile cardPile, CharacterState characterState)
    {
        return HandleCardReturnedToMonsterDeck(card, cardPile, characterState, allGameManagers.GetCoreManagers());
    }

    /// <summary>
    /// Every matching bonus-card effect that passes the gates is told of the chosen draft card,
    /// along with the cardManager. Effects do not stop one another.
    /// </summary>
    public void OnDraftCardChosen(CardState cardState)
    {
        CardDrawnRelicEffectParams cardDrawnRelicEffectParams = new CardDrawnRelicEffectParams(relicEffectParams) { cardState = cardState, cardStatistics = cardStatistics };

        using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is IAddBonusCardToCardDrafts relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            relicEffect.OnDraftCardChosen(cardDrawnRelicEffectParams, cardManager);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every qualifying upgrade effect runs, so upgrades from several relics stack on the same
    /// card.
    /// </summary>
    public void ApplyStartingUpgradeToDraftCard(CardState cardState, bool cardIsRandomSelection)
    {
        CardDrawnRelicEffectParams cardDrawnRelicEffectParams = new CardDrawnRelicEffectParams(relicEffectParams) { cardState = cardState, cardStatistics = cardStatistics };

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is IAddStartingUpgradeToCardDrafts relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            // Effects limited to a single random card apply only when this card
                            // was the random pick. For example, ApplyToSingleRandomCard true with
                            // cardIsRandomSelection false skips the effect, while an effect with
                            // the flag false always applies.
                            if (!relicEffect.ApplyToSingleRandomCard || cardIsRandomSelection)
                            {
                                relicEffect.UpgradeCard(cardDrawnRelicEffectParams);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stops at the first effect that passes every gate, even if that effect returns null. In that
    /// case the method returns false and later bonus-card effects are never tried.
    /// </summary>
    public bool TryApplyRelicBonusCardState(
        CardState cardState, bool cardIsRandomSelection, out CardState bonusCardState)
    {
        CardDrawnRelicEffectParams cardDrawnRelicEffectParams = new CardDrawnRelicEffectParams(relicEffectParams) { cardState = cardState, cardStatistics = cardStatistics };

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is IAddBonusCardToCardDrafts relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            if (!relicEffect.ApplyToSingleRandomCard || cardIsRandomSelection)
                            {
                                bonusCardState = relicEffect.ApplyRelicDraftModification(cardDrawnRelicEffectParams);
                                return bonusCardState != null;
                            }
                        }
                    }
                }
            }
        }

        // Reached only when no effect qualified, so the out value is null and the result is false.
        bonusCardState = null;
		return false;
	}

	/// <summary>
	/// Has no preview-mode gate. Each qualifying effect overwrites mainClassData, so the value that
	/// comes out is the last qualifying effect's. The returned flag records whether any qualifying
	/// effect produced a non-null value.
	/// </summary>
	public bool TryGetReplacementMainClassData(out ClassData mainClassData)
	{
		bool replacementFound = false;
		mainClassData = null;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is RelicEffectReplaceChampion champReplaceEffect)
				{
					if (champReplaceEffect.AreConditionsTrue(cardStatistics))
					{
						mainClassData = champReplaceEffect.GetReplacementMainClassData();
						// Uses OR-assignment, so once the flag is set, a later effect cannot clear
						// it.
						replacementFound |= mainClassData != null;
					}
				}
			}
		}

		return replacementFound;
	}

	/// <summary>
	/// Returns the first effect whose conditions hold, so relic order decides which one wins when
	/// several qualify. There is no preview-mode gate.
	/// </summary>
	public bool TryGetRandomizedWaveOrderRelic(out IRandomizeWaveOrderRelicEffect randomizeWaveOrderRelicEffect)
	{
		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IRandomizeWaveOrderRelicEffect randomizeWaveOrderEffect)
				{
					if (randomizeWaveOrderEffect.AreConditionsTrue(cardStatistics))
					{
						randomizeWaveOrderRelicEffect = randomizeWaveOrderEffect;
						return true;
					}
				}
			}
		}

		randomizeWaveOrderRelicEffect = null;
		return false;
	}

	/// <summary>
	/// Works the same way as the wave-order lookup: the first effect whose conditions hold wins,
	/// and there is no preview gate.
	/// </summary>
	public bool TryGetHeroSpawnModifierRelic(out IHeroSpawnModificationRelicEffect heroSpawnModifierRelicEffect)
	{
		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IHeroSpawnModificationRelicEffect heroSpawnModificationRelicEffect)
				{
					if (heroSpawnModificationRelicEffect.AreConditionsTrue(cardStatistics))
					{
						heroSpawnModifierRelicEffect = heroSpawnModificationRelicEffect;
						return true;
					}
				}
			}
		}

		heroSpawnModifierRelicEffect = null;
		return false;
	}

	/// <summary>
	/// Checks no conditions and no preview mode. The first effect that implements the interface is
	/// returned as soon as it appears.
	/// </summary>
	public bool TryGetOverrideDraftClassTypeRelic(out IOverrideDraftClassTypeRelicEffect overrideDraftClassTypeRelicEffect)
	{
		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IOverrideDraftClassTypeRelicEffect overrideDraftClassTypeEffect)
				{
					overrideDraftClassTypeRelicEffect = overrideDraftClassTypeEffect;
					return true;
				}
			}
		}

		overrideDraftClassTypeRelicEffect = null;
		return false;
	}

	/// <summary>
	/// Appends to the caller's list without clearing it first. Each qualifying effect adds its own
	/// upgrades.
	/// </summary>
	public void GetAdditionalCardUpgrades(ISystemManagers systemManagers, List<DeckScreen.AdditionalUpgrade> cardUpgradeDatas)
	{
		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IAddAdditionalCardUpgradesRelicEffect relicEffect)
				{
					var areConditionsTrue = relicEffect.AreConditionsTrue(cardStatistics);

					if (areConditionsTrue)
					{
						relicEffect.GetAdditionalCardUpgrades(systemManagers, cardUpgradeDatas);
					}
				}
			}
		}
	}

    public IEnumerator ApplyAdjustedGoldRelicEffects()
    {
        return ApplyRelicEffectsForAdjustingGold();
    }

    /// <summary>
    /// Sums extra forge points from every qualifying effect. A negative contribution lowers the
    /// total.
    /// </summary>
    public int GetAdditionalForgePoints(int baseAmount, CardState cardStatePlayed)
    {
        // A base of zero or less returns 0 before any relic is checked, so no effect is asked and
        // no relic is notified.
        if (baseAmount <= 0)
        {
            return 0;
        }

        int toReturn = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (var effect in relic.GetEffects())
            {
                if (effect is IRelicEffectModifyForgePoints relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            int additionalForgePoints = relicEffect.GetAdditionalForgePoints(baseAmount, cardStatePlayed);
                            // Only a non-zero contribution counts as a trigger. For example, with
                            // base 2, effects returning 1 and 0 give a total of 1, and only the
                            // first relic is notified.
                            if (additionalForgePoints != 0)
                            {
                                toReturn += additionalForgePoints;
                                // Notifications are suppressed in preview mode, although effects
                                // that opt in to preview still add to the total.
                                if (!saveManager.PreviewMode)
                                {
                                    NotifyRelicTriggered(relic, relicEffect);
                                }
                            }
                        }
                    }
                }
            }
        }

        return toReturn;
    }

    /// <summary>
    /// Follows the same rules as the forge-point sum, except there is no guard on baseAmount. A
    /// base of zero or less still reaches every effect.
    /// </summary>
    public int GetAdditionalSmeltEmber(int baseAmount, CardState cardStateSmelted)
    {
        int toReturn = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (var effect in relic.GetEffects())
            {
                if (effect is IRelicEffectModifySmeltEmber relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            int additionalAmount = relicEffect.GetAdditionalSmeltEmber(baseAmount, cardStateSmelted);
                            if (additionalAmount != 0)
                            {
                                toReturn += additionalAmount;
                                if (!saveManager.PreviewMode)
                                {
                                    NotifyRelicTriggered(relic, relicEffect);
                                }
                            }
                        }
                    }
                }
            }
        }

        return toReturn;
    }

    public IEnumerator ApplyMoonPhaseChangedRelicEffects()
    {
        return TriggerRelicsMoonPhase(allGameManagers.GetCoreManagers());
    }

    /// <summary>
    /// Runs in two steps: an effect applies to the selected card only after its own test for that
    /// card returns true.
    /// </summary>
    public void ApplySelectedCardUpdateRelicEffects(SpawnPoint spawnPoint, CardState selectedCardState)
    {
        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (var effect in relic.GetEffects())
            {
                if (effect is ISelectedCardUpdateRelicEffect relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            bool testResult = relicEffect.TestEffectSelectedCardUpdate(relicEffectParams, selectedCardState, allGameManagers.GetCoreManagers());
                            if (testResult)
                            {
                                relicEffect.ApplyEffectSelectedCardUpdate(relicEffectParams, selectedCardState, spawnPoint, allGameManagers.GetCoreManagers());
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every qualifying deck-changed effect runs with the shared params.
    /// </summary>
    public void ApplyDeckChangedRelicEffects()
    {
        using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is IDeckChangedRelicEffect relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            relicEffect.ApplyDeckChanged(relicEffectParams);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns true for the first qualifying permanent-upgrade effect. hasAppliedCardModifiers
    /// comes from that effect alone and stays false when none qualifies.
    /// </summary>
    public bool HasPermanentUpgradeChangeRelicEffects(CardState cardState, out bool hasAppliedCardModifiers)
	{
        hasAppliedCardModifiers = false;

		using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IPermanentUpgradeChangeRelicEffect relicEffect)
				{
					if (relicEffect.AreConditionsTrue(cardStatistics))
					{
                        hasAppliedCardModifiers = relicEffect.HasAppliedCardStateModifiers(cardState);

                        return true;
					}
				}
			}
		}

        return false;
	}

	/// <summary>
	/// Each qualifying effect adds its preview upgrades to the caller's list. The relic manager and
	/// save manager are taken from relicEffectParams, not from this object's fields.
	/// </summary>
	public void PreviewPermanentUpgradeChangeRelicEffects(CardState cardState, List<CardUpgradeState> cardUpgradeStatesPreview)
    {
		using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IPermanentUpgradeChangeRelicEffect relicEffect)
				{
					if (relicEffect.AreConditionsTrue(cardStatistics))
					{
						relicEffect.PreviewPermanentCardStateModifiers(cardState, relicEffectParams.relicManager, relicEffectParams.saveManager, cardUpgradeStatesPreview);
					}
				}
			}
		}
	}

    /// <summary>
    /// Every qualifying permanent-upgrade effect is told of the applied upgrade. The cardManager
    /// passed in is used, not a field.
    /// </summary>
    public void OnCardPermanentUpgradeApplied(CardState cardState, CardManager cardManager)
    {
		using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IPermanentUpgradeChangeRelicEffect relicEffect)
				{
					if (relicEffect.AreConditionsTrue(cardStatistics))
					{
						relicEffect.OnPermanentCardUpgradeApplied(cardState, cardManager);
					}
				}
			}
		}
	}

    /// <summary>
    /// Returns the flag of the params that ApplyEndOfTurnPreDiscardRelicEffects last set up. It is
    /// true unless an effect cleared it.
    /// </summary>
    public bool GetShouldDiscardHand()
    {
        return cachedEndTurnPreHandDiscardRelicEffectParams.outDiscardHand;
    }

    /// <summary>
    /// Every effect of every relic hears of the duration end. There is no type filter, placement
    /// check or preview gate.
    /// </summary>
    private void OnStatDurationSignal(CardStatistics.EntryDuration duration)
    {
        using var _ = GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (IRelicEffect effect in relic.GetEffects())
            {
                effect.UpdateConditionsOnDurationEnd(duration);
            }
        }
    }

    /// <summary>
    /// Adds up the per-stack magnitude change from every qualifying magnitude effect for this
    /// status and team. The team defaults to None when the caller gives none. The sum is not
    /// clamped.
    /// </summary>
    public int GetModifiedStatusMagnitudePerStack(string statusId, Team.Type characterTeam = Team.Type.None)
    {
        int result = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is RelicEffectModifyStatusMagnitude relicEffectModifyStatusMagnitude)
                {
                    if (relicEffectModifyStatusMagnitude.AreConditionsTrue(cardStatistics))
                    {
                        result += relicEffectModifyStatusMagnitude.GetModifiedMagnitudePerStack(statusId, characterTeam);
                    }                    
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The first qualifying effect is notified before true is returned. Every call that finds a
    /// match triggers the notification again, so treat this as the actual trigger, not a passive
    /// query.
    /// </summary>
    public bool ShouldConserveEnergyStartOfTurn()
    {
        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is RelicEffectConserveEnergyStartOfTurn relicEffect)
                {
                    if (relicEffect.AreConditionsTrue(cardStatistics))
                    {
                        NotifyRelicTriggered(relic, relicEffect);
                        return true;
                    }
                }
            }
        }
		return false;
    }

    /// <summary>
    /// The relic is notified first, then the conserved amount is read from the effect. When no
    /// effect qualifies, the method returns false with an amount of 0.
    /// </summary>
    public bool ShouldConserveForgePoints(out int conservedAmount)
    {
        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is RelicEffectConserveForgePoints relicEffect)
                {
                    if (relicEffect.AreConditionsTrue(cardStatistics))
                    {
                        NotifyRelicTriggered(relic, relicEffect);
                        conservedAmount = relicEffect.GetConservedForgePoints(allGameManagers.GetCoreManagers());
                        return true;
                    }
                }
            }
        }
        conservedAmount = 0;
        return false;
    }

    /// <summary>
    /// energyRemovedFromRelics is actually the energy kept back. The method returns the remaining
    /// energy minus that amount, floored at 0.
    /// </summary>
    public int GetEnergyToRemoveAtTurnEnd(int remainingPlayerEnergy)
    {
        int energyRemovedFromRelics = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            if (relic.DisallowedInPlacementPhase && combatManager != null && combatManager.IsPlacementPhase)
            {
                continue;
            }

            foreach (var effect in relic.GetEffects())
            {
                if (effect is IConserveEnergyEndOfTurnRelicEffect relicEffect)
                {
                    if (relicEffect.AreConditionsTrue(cardStatistics))
                    {
                        int prevAmount = energyRemovedFromRelics;

                        var conserveParameters = relicEffect.GetConserveParameters();
                        switch (conserveParameters.Mode)
                        {
                            case IConserveEnergyEndOfTurnRelicEffect.ConserveMode.FlatAmount:
                                // A flat amount adds to the running total, and a null Amount
                                // counts as 0.
                                energyRemovedFromRelics += conserveParameters.Amount.GetValueOrDefault();
                                break;

                            case IConserveEnergyEndOfTurnRelicEffect.ConserveMode.All:
                                // All overwrites the running total with the remaining energy and
                                // discards earlier flat amounts. A flat effect later in the loop
                                // still adds on top.
                                energyRemovedFromRelics = remainingPlayerEnergy;
                                break;
                        }

                        // Both values are capped at the remaining energy. A relic notifies only
                        // when it raises the capped amount. For example, with 1 energy left and
                        // two flat-2 effects, the first raises the cap from 0 to 1 and notifies.
                        // The second leaves it at 1 and stays silent. The result is max(0, 1 - 4)
                        // = 0.
                        int energyRemovedToAdd = Math.Min(remainingPlayerEnergy, prevAmount);
                        int energyRemovedPlusCurrentConserve = Math.Min(remainingPlayerEnergy, energyRemovedFromRelics);

                        if (energyRemovedPlusCurrentConserve > 0 && energyRemovedPlusCurrentConserve > energyRemovedToAdd)
                        {
                            effect.NotifyRelicTriggeredScreenCenter(this);
                        }
                    }
                }
            }
        }

        return Math.Max(0, remainingPlayerEnergy - energyRemovedFromRelics);
    }

    /// <summary>
    /// Sums the deployment-phase energy change from every qualifying effect. Unlike the per-turn
    /// sum, a negative total is returned as is.
    /// </summary>
    public int GetEnergyPerDeploymentPhaseModification()
	{
		int totalEnergyModificationAmount = 0;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is ITurnPhaseDeploymentAdjustEnergyRelicEffect relicEffect)
				{
					if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
					{
						if (relicEffect.AreConditionsTrue(cardStatistics))
						{
							totalEnergyModificationAmount += relicEffect.GetModifiedEnergy();
						}
					}
				}
			}
		}

		return totalEnergyModificationAmount;
	}

	public int GetEnergyPerTurnModification()
	{
		int totalEnergyModificationAmount = 0;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IModifyEnergyPerTurnRelicEffect relicEffect)
				{
					if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
					{
						if (relicEffect.AreConditionsTrue(cardStatistics))
						{
							totalEnergyModificationAmount += relicEffect.GetEnergyModification(relicEffectParams);
						}
					}
				}
			}
		}

		// clamp to prevent negative energy from being applied
		totalEnergyModificationAmount = Math.Max(totalEnergyModificationAmount, 0);

		return totalEnergyModificationAmount;
	}

    /// <summary>
    /// Flat additions are summed first and then scaled. For example, additions of 1 and 2 with
    /// multipliers 2 and 3 give 3 × 6 = 18.
    /// </summary>
    public int GetMagicPowerModification()
    {
        int powerModification = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
        GetCurrentRelics(currentRelics);

        foreach (var relic in currentRelics)
        {
            foreach (var effect in relic.GetEffects())
            {
                if (effect is IAddMagicPowerRelicEffect relicEffect)
                {
                    if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
                    {
                        if (relicEffect.AreConditionsTrue(cardStatistics))
                        {
                            powerModification += relicEffect.GetAdditionalMagicPowerModifier();
                        }
                    }
                }
            }
        }

        // The multiplier walks the relics again with the same gates, so both passes see the same
        // relic set only if nothing changes between them.
        return powerModification * GetRelicMagicPowerMultiplier();
    }

    /// <summary>
    /// Starts at 1, so the product is 1 when no multiplier effect qualifies. A single multiplier of
    /// 0 zeroes all magic power from relics.
    /// </summary>
    public int GetRelicMagicPowerMultiplier()
	{
        int powerMultiplier = 1;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IMultiplyMagicPowerRelicEffect relicEffect)
				{
					if (effect.CanApplyInPreviewMode || !saveManager.PreviewMode)
					{
						if (relicEffect.AreConditionsTrue(cardStatistics))
						{
							powerMultiplier *= relicEffect.GetMagicPowerMultiplier();
						}
					}
				}
			}
		}

        return powerMultiplier;
	}

    /// <summary>
    /// Sums the counts of entries with this status id across every spawn status effect that impacts
    /// the pyre. This path has no condition check and no preview gate.
    /// </summary>
    public int GetPyreStatusEffectCount(string statusId)
    {
        int pyrePersistentCount = 0;

        using var _ = LansaLix.GenericPools.GetList<RelicEffectAddStatusEffectOnSpawn>(out var outRelicEffectList);

        foreach (var effect in this.GetRelicEffects<RelicEffectAddStatusEffectOnSpawn>(outRelicEffectList))
        {
            if (effect.ImpactsPyre())
            {
                foreach (var statusData in effect.GetStatusEffects())
                {
                    if (statusData.statusId == statusId)
                    {
                        pyrePersistentCount += statusData.count;
                    }
                }
            }
        }

        return pyrePersistentCount;
    }

    /// <summary>
    /// Path selection is allowed only when no autoselect effect is present.
    /// </summary>
    public bool GetMapPathSelectionAllowed()
    {
        return this.GetRelicEffect<IAutoselectTrainPathRelicEffect>() == null;
    }

    public MapScreen.BranchSelection GetAutoselectTrainPathSelection(int numBranches)
    {
        IAutoselectTrainPathRelicEffect autoselectTrainLaneEffect = this.GetRelicEffect<IAutoselectTrainPathRelicEffect>();
        // A random branch is chosen only when an autoselect effect exists and there are at least
        // two branches. A single branch, or no effect, yields NoBranch.
        if (autoselectTrainLaneEffect != null && numBranches > 1)
        {
            return autoselectTrainLaneEffect.GetRandomPathSelection(numBranches);
        }
        return MapScreen.BranchSelection.NoBranch;
    }

    /// <summary>
    /// Returns the stored modifier for this trigger, or 0 when the trigger has no entry.
    /// </summary>
    public int GetTriggerFireCountModifier(CharacterTriggerData.Trigger trigger)
    {
        if (triggerFireCountModifiers.TryGetValue(trigger, out var modifier))
        {
            return modifier;
        }
        return 0;
    }

	public int GetPlayCountForExhaustModifier()
	{
		return playCountForExhaustModifier;
	}

	/// <summary>
	/// Sums the modifiers of every qualifying cost-stat effect. This sum has no preview gate.
	/// </summary>
	public int GetCardPlayedCostStatModifier()
	{
		int toReturn = 0;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is RelicEffectModifyCardPlayedCostStat relicEffect)
				{
					if (relicEffect.AreConditionsTrue(cardStatistics))
					{
						toReturn += relicEffect.GetModifier();
					}
				}
			}
		}

		return toReturn;
	}

	/// <summary>
	/// Uses the effect's own IsResurrectionAllowed check on the save instead of AreConditionsTrue.
	/// percentage stays 0 when no effect allows resurrection.
	/// </summary>
	public bool TryApplyPyreHeartResurrection(out float percentage)
	{
		percentage = 0;

		using var _ = LansaLix.GenericPools.GetList<RelicState>(out var currentRelics);
		GetCurrentRelics(currentRelics);

		foreach (var relic in currentRelics)
		{
			foreach (var effect in relic.GetEffects())
			{
				if (effect is IPyreDeathResurrect relicEffect)
				{
					if (relicEffect.IsResurrectionAllowed(saveManager))
					{
						// Marked before the percentage is read and the relic is notified. Only the
						// first allowing effect resurrects, and later ones are never asked.
						relicEffect.MarkResurrected(saveManager);
						percentage = relicEffect.HealthResurrectionPercentage;
						NotifyRelicTriggered(relic, effect);
						return true;
					}
				}
			}
		}

		return false;
	}
}
