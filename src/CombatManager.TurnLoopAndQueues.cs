/*
 * Runs the endless turn loop of combat and owns the effect, trigger and battle-trigger queues that
 * feed it. RunCombat is a Unity coroutine that does one-time setup and then repeats these phases
 * each turn: pre-combat, an optional boss action, the player's monster turn, combat resolution,
 * the hero turn and end-of-monster-turn, before it advances turnCounter. Card and cheat effects
 * are enqueued onto effectsQueue and drained by ManuallyProcessEffectsQueue through the
 * ApplyEffects overloads. Character triggers go onto TriggerQueue through QueueTrigger, which
 * filters them by balance data. Cached battle-trigger effects are kept in separate live and
 * preview containers, chosen by saveManager.PreviewMode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using LansaLix;
using LansaLix.Loading;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Profiling;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
	/// <summary>
	/// Clears both the flag and the queue, so that both assertions in VerifyTriggerQueueEmpty hold
	/// after a preview run.
	/// </summary>
	void ResetCombatManagerStateAfterPreview()
	{
		IsRunningTriggerQueue = false;
		TriggerQueue.Clear();
	}

	/// <summary>
	/// The loop has no exit condition and ends only when the coroutine itself is stopped. Setup
	/// runs in a fixed order: player combat start, first-turn statistics, room reset and pyre heart
	/// creation all finish before the pre-battle pause and the relic and intro displays.
	/// </summary>
	IEnumerator RunCombat()
	{
		yield return playerManager.OnCombatStart();
		cardStatistics.UpdateStatsForFirstTurn();
		roomManager.ResetRooms();
		yield return roomManager.GetPyreRoom().CreatePyreHeart();

		var timingData = saveManager == null ? null : ActiveTiming;

		yield return CoreUtil.WaitForSecondsOrBreak(timingData.PreBattlePause);

		yield return heroManager.ShowOffEnemyRelics(screenManager);
		yield return combatFtue.TryPyreIntroCoroutine(roomManager);

		var isPlacementPhase = true;
		while (true)
		{
			// Only on turn 1 do scenario-start relics, the initial hero spawn and a room-order
			// refresh run. A hero-spawn modifier relic then gives heroes extra turns. For example,
			// a HeroesStarterRoomIndex of 2 runs two rounds of pause, hero turn and hero
			// end-of-turn, and raises turnCountModifier by 2.
			if (turnCounter == 1)
			{
				yield return relicManager.ApplyTimingRelicEffects<ITurnPhaseStartOfScenarioRelicEffect>();

				yield return heroManager.BeginInitialSpawn(timingData, combatFtue);

				yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
				if (relicManager.TryGetHeroSpawnModifierRelic(out var heroSpawnModifierRelicEffect))
				{
					for (var relicEffectTurnNum = 0;
						relicEffectTurnNum < heroSpawnModifierRelicEffect.HeroesStarterRoomIndex;
						relicEffectTurnNum++)
					{
						yield return CoreUtil.WaitForSecondsOrBreak(timingData.HeroTeamTurnEnd);
						yield return RunHeroTurn();
						yield return heroManager.DoEndOfTurn(ActiveTiming);
						turnCountModifier++;
					}
				}
			}

			// This runs for any turnCounter of at most 1, so start-of-battle relics fire on both
			// the deployment turn 0 and turn 1.
			if (turnCounter <= 1)
			{
				yield return relicManager.ApplyStartOfBattleRelicEffects();
			}

			Log.Info(LogGroups.Gameplay, $"Starting combat turn {turnCounter}");

			// The spawning RNG is reset with the turn number before the determinism log marks the
			// turn start. Spawn rolls are therefore tied to this turn's reset rather than to
			// earlier random use.
			RandomManager.ResetRng(RngId.Spawning, turnCounter);

			DeterminismLogTurnBegin();

			// The deployment message appears only on turn 0, and only when the key has a
			// translation, so a missing entry shows nothing.
			if (turnCounter == 0 &&
			    LocalizationExtensions.HasTranslation("CombatMsg_DeploymentPhase"))
			{
				messageUI.ShowMessage(LocalizationExtensions.Localize("CombatMsg_DeploymentPhase"));
			}

			// Listeners receive the turn, the relic-added modifier, the wave total and whether the
			// spawn pattern loops, all before any phase of this turn runs.
			turnCountSignal.Dispatch(turnCounter, turnCountModifier, totalWaves,
				currentScenarioData.GetSpawnPattern().GetIsLoopingScenario());

			SetCombatPhase(Phase.PreCombat);
			yield return RunPreCombat();

			// The pre-combat boss action is skipped on deployment turn 0. Dead characters are
			// removed right after it so that later phases don't act on them.
			if (turnCounter > 0 && ShouldPerformBossAction())
			{
				SetCombatPhase(Phase.BossActionPreCombat);
				yield return PerformBossAction(heroManager);
				yield return RemoveDeadCharacters();
			}

			// Same flag that ManuallyProcessEffectsQueue sets after each effect entry.
			combatStateChanged = true;

			if (turnCounter > 0 && currentScenarioData != null &&
			    triggerFtueCombatScenarios.Contains(currentScenarioData))
			{
				yield return combatFtue.TryShowTriggerUnitIntroCoroutine(heroManager, roomManager);
			}

			// Phase.MonsterTurn is what IsPlayerActionPhase tests, so the player acts here.
			// isPlacementPhase is true only on the loop's first pass.
			SetCombatPhase(Phase.MonsterTurn);
			yield return MonsterTurn(isPlacementPhase);

			// Unlocks are checked after each major phase, so progress made in one phase is noticed
			// before the next one starts.
			saveManager.CheckForNewUnlocks();

			// The discard pile is shuffled back into the draw pile only after the first pass's
			// monster turn.
			if (isPlacementPhase)
			{
				cardManager.ShuffleDiscardIntoDrawPile();
			}

			SetCombatPhase(Phase.Combat);
			yield return ResolveCombat(monsterManager, heroManager);

			saveManager.CheckForNewUnlocks();

			SetCombatPhase(Phase.HeroTurn);
			yield return RunHeroTurn();

			saveManager.CheckForNewUnlocks();

			SetCombatPhase(Phase.EndMonsterTurn);
			yield return RunEndMonsterTurn();

			saveManager.CheckForNewUnlocks();

			// Unlike the pre-combat boss action, this one has no turn-0 guard, so it can run on
			// the deployment turn.
			if (ShouldPerformBossAction())
			{
				SetCombatPhase(Phase.BossActionPostCombat);
				yield return PerformBossAction(heroManager);
				yield return RemoveDeadCharacters();
			}

			saveManager.CheckForNewUnlocks();

			cardStatistics.UpdateStatsForNextTurn();

			ProcessRemovals();

			// Yields one frame at a time while IsWaitingToStopCombatLoop returns true. The next
			// turn cannot begin until it returns false.
			while (IsWaitingToStopCombatLoop())
			{
				yield return null;
			}

			// The placement flag drops and the turn advances only after the wait, and room unit
			// order is refreshed at the end of each turn.
			isPlacementPhase = false;
			turnCounter++;
			yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
		}
	}

	/// <summary>
	/// Jumps to the last wave index and records how many turns were skipped. For example, with
	/// totalWaves 10 and turnCounter 3, turnsRemainingWhenRelentlessTriggeredEarly becomes 6 and
	/// turnCounter becomes 9. At or past index 9 nothing happens. The signal here carries a
	/// modifier of 0 from the local variable, not from the turnCountModifier field.
	/// </summary>
	public void ForceRelentless()
	{
		if (turnCounter < (totalWaves - 1))
		{
			heroManager.ForceRelentless();	
			turnsRemainingWhenRelentlessTriggeredEarly = (totalWaves - 1) - turnCounter;
			turnCounter = totalWaves - 1;
			var turnCountModifier = 0;
			turnCountSignal.Dispatch(turnCounter, turnCountModifier, totalWaves,
				currentScenarioData.GetSpawnPattern().GetIsLoopingScenario());

		}
	}

	/// <summary>
	/// The outer train boss is checked first, then the companion boss. A living instance of either
	/// one is enough.
	/// </summary>
	bool ShouldPerformBossAction()
	{
		if (heroManager.GetOuterTrainBossCharacter() != null && heroManager.GetOuterTrainBossCharacter().IsAlive)
		{
			return true;
		}

		var companionBossCharacter = heroManager.FindCompanionBoss();
		if (companionBossCharacter != null && companionBossCharacter.IsAlive)
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Monster pre-combat, then hero pre-combat, then turn-start relics, each finishing before the
	/// next begins.
	/// </summary>
	IEnumerator RunPreCombat()
	{
		yield return monsterManager.PreCombat(ActiveTiming);
		yield return heroManager.PreCombat(ActiveTiming, roomUI);
		yield return relicManager.ApplyOnTurnStartRelicEffects();
	}

	/// <summary>
	/// battlePreviewStopped records that the preview coroutine was stopped.
	/// </summary>
	public void StopRunningBattlePreviewCoroutine()
	{
		battlePreviewCoroutine.Stop();
		battlePreviewStopped = true;
	}

	/// <summary>
	/// Hand input outside the action phase is turned off before any end-of-turn work.
	/// monsterManager.EndTurn is synchronous, and dead characters are removed before heroes run
	/// their end of turn.
	/// </summary>
	IEnumerator RunEndMonsterTurn()
	{
		Log.Info(LogGroups.Gameplay, "Entering monster EndTurn phase");

		allowHandUiInputOutsidePlayerActionPhase = false;

		yield return roomManager.OnEndOfMonsterTurn();
		monsterManager.EndTurn();
		yield return RemoveDeadCharacters();
		yield return heroManager.DoEndOfTurn(ActiveTiming);
		yield return combatFtue.TryRelentlessIntroCoroutine(heroManager);
		yield return playerManager.OnEndOfMonsterTurn();
	}

	/// <summary>
	/// In preview mode corruption is left unchanged. Otherwise the amount is current corruption
	/// capped at the maximum. For example, max 5 with current 7 gives 5, and max 5 with current 3
	/// gives 3.
	/// </summary>
	IEnumerator RemoveOverchargeCorruptionAtEndOfTurn(RoomState room)
	{
		if (saveManager.PreviewMode)
		{
			yield break;
		}
		
		var maxCorruption = room.GetMaxCorruption();
		var currentCorruption = room.GetCurrentCorruption();
		var overchargeCorruption = Mathf.Min(maxCorruption, currentCorruption);
		yield return room.AdjustCorruption(this, relicManager, overchargeCorruption, room.GetMaxCorruption(), false);
	}

	IEnumerator RunHeroTurn()
	{
		yield return heroManager.DoTurn(ActiveTiming, allGameData.GetBalanceData().GetAnimationTimingData());
	}

	/// <summary>
	/// The game counts as calm when no effect is queued and no hand card is animating. A missing
	/// handUI counts as not animating.
	/// </summary>
	bool HasGameCalmedDown()
	{
		return effectsQueue.IsNullOrEmpty() && (handUI == null || !handUI.AreAnyCardsAnimating());
	}

	public bool ShouldShowEndTurnButton()
	{
		return IsPlayerActionPhase() && monsterTurnPlayerHasControl;
	}

	/// <summary>
	/// External input is also allowed while IsMixing is true, even when _allowExternalInput is
	/// false.
	/// </summary>
	public bool AllowExternalInput => _allowExternalInput || IsMixing;
	public bool IsPlayerActionPhase() => combatPhase == Phase.MonsterTurn;
	public bool AllowHandUiInputOutsidePlayerActionPhase => allowHandUiInputOutsidePlayerActionPhase;

	public void SetAllowHandUiInputOutsidePlayerActionPhase(bool allow)
	{
		allowHandUiInputOutsidePlayerActionPhase = allow;
	}

	/// <summary>
	/// In MonsterTurn, combatFtue's confirmation decides the outcome. On confirm, a replay entry is
	/// recorded, external input is blocked and the phase moves to MonsterTurnQueueClear. On cancel,
	/// the phase is left unchanged. From UNUSED the phase moves to PreCombat. In every branch the
	/// callback, when not null, receives the resulting phase.
	/// </summary>
	public void EndMonsterTurn(Action<Phase> callback)
	{
		if (combatPhase == Phase.MonsterTurn)
		{
			combatFtue.ConfirmEndMonsterTurn(() =>
			{
				replayManager.RecordEntry(new ReplayEntryEndTurn());

				_allowExternalInput = false;
				SetCombatPhase(Phase.MonsterTurnQueueClear);

				callback?.Invoke(combatPhase);
			}, () =>
			{
				callback?.Invoke(combatPhase);
			});
		}
		else if (combatPhase == Phase.UNUSED)
		{
			SetCombatPhase(Phase.PreCombat);
			callback?.Invoke(combatPhase);
		}
		else
		{
			callback?.Invoke(combatPhase);
		}
	}
	
	/// <summary>
	/// Because the parameter is passed by ref, a null container is replaced in the caller's field
	/// by a new, initialized one. An existing container is cleared and reused.
	/// </summary>
	void InitializeBattleTriggerEvents(ref BattleTriggeredEvents useBattleTriggeredEvents)
	{
		if (useBattleTriggeredEvents == null)
		{
			useBattleTriggeredEvents = new BattleTriggeredEvents();
			useBattleTriggeredEvents.Init();
		}
		else
		{
			useBattleTriggeredEvents.Clear();
		}
	}

	/// <summary>
	/// The preview container is always reset first and then filled from the live container if one
	/// exists, so a preview starts from live state or from empty.
	/// </summary>
	void CopyBattleTriggerEventsToPreview()
	{
		InitializeBattleTriggerEvents(ref battleTriggeredEventsPreview);

		if (battleTriggeredEvents != null)
		{
			battleTriggeredEvents.CopyTo(battleTriggeredEventsPreview);
		}
	}
	/// <summary>
	/// Stores the effects under team and trigger in whichever container the current mode selects.
	/// Effects not targeting Self are marked to ignore the drop location, so FireCardEffectInternal
	/// later discards the drop point for them. A null list or an unknown team or trigger stores
	/// nothing. The list is copied with AddRange, but the effect objects themselves are shared.
	/// </summary>
	public void AddSuccessfulBattleTrigger(Team.Type team, CharacterTriggerData.Trigger trigger, List<CardEffectState> effects, CardState spawnerCard)
	{
		if(effects == null)
		{
			Log.Error(LogGroups.Gameplay, "Cannot cache effects from a null list");
			return;
		}

		var battleTriggers = GetBattleTriggerEffects(team, trigger);

		if (battleTriggers == null)
		{
			return;
		}

		foreach (var cardEffectState in effects)
		{
			if (cardEffectState.GetTargetMode() != TargetMode.Self)
			{
				cardEffectState.SetIgnoreDropLocation();
			}
		}
		BattleTriggeredEvents.BattleTriggeredCardEffects battleTriggeredCardEffects = new BattleTriggeredEvents.BattleTriggeredCardEffects();
		battleTriggeredCardEffects.cardEffects.AddRange(effects);
		battleTriggeredCardEffects.spawnerCard = spawnerCard;

		battleTriggers.battleTriggeredCardEffects.Add(battleTriggeredCardEffects);
	}

	/// <summary>
	/// Replays the cached entries in the order they were added. Each entry is applied with its own
	/// spawner card and with the given room, self and drop point.
	/// </summary>
	public IEnumerator ReplayBattleTriggers(Team.Type team, CharacterTriggerData.Trigger trigger, int room, CardState card, CharacterState self, SpawnPoint drop)
	{
		var battleTriggers = GetBattleTriggerEffects(team, trigger);

		// No trigger
		if (battleTriggers == null)
		{
			yield break;
		}

		for (var i = 0; i < battleTriggers.battleTriggeredCardEffects.Count; i++)
		{
			var battleTriggeredCardEffects = battleTriggers.battleTriggeredCardEffects[i];
			yield return ApplyEffects(battleTriggeredCardEffects.cardEffects, room, battleTriggeredCardEffects.spawnerCard, false, null, self, drop);
		}
	}


	/// <summary>
	/// The live or preview container is picked by PreviewMode. A missing team or trigger entry logs
	/// an error and returns null, which callers treat as nothing to do.
	/// </summary>
	BattleTriggeredEvents.BattleTriggers GetBattleTriggerEffects(Team.Type team, CharacterTriggerData.Trigger trigger)
	{
		var battleTriggeredEventsToUse = saveManager.PreviewMode ? battleTriggeredEventsPreview : battleTriggeredEvents;

		if (!battleTriggeredEventsToUse.teamTriggerDictionaries.TryGetValue(team, out var teamTriggerDictionary))
		{
			Log.Error(LogGroups.Gameplay, $"Attempted to get trigger for non-team: {team}");
			return null;
		}

		if (!teamTriggerDictionary.triggerDictionary.TryGetValue(trigger, out var battleTriggers))
		{
			Log.Error(LogGroups.Gameplay, $"Attempt to get effect for non-trigger: {trigger}");
			return null;
		}

		return battleTriggers;
	}

	/// <summary>
	/// Returns true as soon as any cached effect has a random target. A failed lookup returns
	/// false.
	/// </summary>
	public bool GetAnyBattleTriggerEffectsRandom(Team.Type team, CharacterTriggerData.Trigger trigger)
	{
		var battleTriggers = GetBattleTriggerEffects(team, trigger);
		if (battleTriggers == null)
		{
			return false;
		}

		foreach (var battleTriggered in battleTriggers.battleTriggeredCardEffects)
		{
			foreach (var effectState in battleTriggered.cardEffects)
			{
				if (effectState.HasRandomTarget(this))
				{
					return true;
				}
			}
		}

		return false;
	}

	// A target that is already destroyed takes no damage
	public IEnumerator ApplyDamageToTarget(int damage, CharacterState target, ApplyDamageToTargetParameters parameters)
	{
		if (target == null || target.IsDestroyed)
		{
			yield break;
		}

		// The target's own manager is passed as the attacking manager and the other side as
		// defending. A monster target therefore gets heroManager as defender, and any other target
		// gets monsterManager.
		var attackingCharacterManager = target.GetCharacterManager();
		ICharacterManager defendingCharacterManager = monsterManager;
		if (ReferenceEquals(attackingCharacterManager, monsterManager))
		{
			defendingCharacterManager = heroManager;
		}

		yield return ApplyDamageCoroutine(target, parameters.playedCard, parameters.finalEffectInSequence, parameters.relicState, attackingCharacterManager, parameters.selfTarget, defendingCharacterManager,
			damage, parameters.damageType, parameters.affectedVfx, parameters.appliedVfx, parameters.appliedVfxId);
	}

	public CharacterState GetLastAttackedCharacter()
	{
		return lastAttackedCharacter;
	}

	public CharacterState GetLastAbilityActivatorCharacter()
	{
		// The getter chooses by the current mode, while the setter chooses by its explicit preview
		// flag.
		return saveManager.PreviewMode ? lastAbilityActivatorCharacterPreview : lastAbilityActivatorCharacter;
	}

	public void SetLastAbilityActivatorCharacter(CharacterState character, bool preview = false)
	{
		if (!preview)
		{
			lastAbilityActivatorCharacter = character;
		}
		else
		{
			lastAbilityActivatorCharacterPreview = character;
		}
	}

	/// <summary>
	/// Returns false for a null list or when the activator cannot target the room, and true for an
	/// empty list. Otherwise the result is true only if at least one tested effect passes; effects
	/// not flagged for testing count for nothing. A failed Sacrifice or Recursion, or a failed
	/// effect flagged to fail the cast, returns false at once.
	/// </summary>
	public bool TestEffects(List<CardEffectState> effects, int selectedRoom, CardState playedCard, CharacterState selfTarget, SpawnPoint dropLocation, CharacterState characterThatActivatedAbility, RoomState roomThatActivatedAbility, out CommonSelectionBehavior.SelectionError lastFailedEffectError, bool disableLastSpawnedCharacterTargeting = false, CharacterState overrideLastSpawnedCharacter = null)
	{
		lastFailedEffectError = CommonSelectionBehavior.SelectionError.None;
		
		if (effects == null)
		{
			return false;
		}

		if (characterThatActivatedAbility != null && !characterThatActivatedAbility.CanTargetUnitAbilityInRoom(selectedRoom))
		{
			return false;
		}

		if (effects.Count == 0)
		{
			return true;
		}
		
		var cardEffectParams = new CardEffectParams
		{
			playedCard = playedCard,
			selfTarget = selfTarget,
			selectedRoom = selectedRoom,
			dropLocation = dropLocation,
			characterThatActivatedAbility = characterThatActivatedAbility,
			roomThatActivatedAbility = roomThatActivatedAbility,
			disableLastSpawnedCharacterTargeting = disableLastSpawnedCharacterTargeting,
			overrideLastSpawnedCharacter = overrideLastSpawnedCharacter,
		};
		var anyTested = false;

		for (var i = 0; i < effects.Count; i++)
		{
			var effectState = effects[i];
			
			// The params object is shared across iterations, so target lists are cleared each time
			// to keep one effect's targets from leaking into the next.
			cardEffectParams.targets.Clear();
			cardEffectParams.targetCards.Clear();

			if (effectState.GetShouldTest())
			{
				var effectSuccess = false;

				if (GameEffectHelper.TestEffect(effectState, cardEffectParams, allGameManagers.GetCoreManagers(), saveManager.PreviewMode))
				{
					effectSuccess = true;
				}

				// Once any effect has passed, anyTested stays true and failure errors are no
				// longer recorded.
				anyTested |= effectSuccess;

				if (!anyTested)
				{
					var newSelectionError = effectState.GetCardEffect().FailedEffectErrorMessageKey;

					// InvalidTarget is kept only when no other error exists. For example, the
					// errors A, InvalidTarget, B leave B, and InvalidTarget followed by A leaves
					// A.
					if (lastFailedEffectError == CommonSelectionBehavior.SelectionError.None || newSelectionError != CommonSelectionBehavior.SelectionError.InvalidTarget)
					{
						lastFailedEffectError = newSelectionError;
					}

					//Log invalid targets in general, because they are error prone
					if (lastFailedEffectError == CommonSelectionBehavior.SelectionError.InvalidTarget)
					{
						Log.Info(LogGroups.Engine, "CombatManager.TestEffects: Triggered SelectionError.InvalidTarget");
					}
				}

				if (!effectSuccess)
				{
					//A failed Sacrifice or Recursion effect fails the whole test
					if (effectState.GetCardEffect() is CardEffectSacrifice || effectState.GetCardEffect() is CardEffectRecursion)
					{
						return false;
					}
				}

				if (!effectSuccess && effectState.GetSourceCardEffectData().GetShouldFailToCastIfTestFails())
				{
					return false;
				}
			}
		}

		return anyTested;
	}

	/// <summary>
	/// The effect does not run until the queue is drained. When it fires, the wrapper runs the
	/// trigger queue, invokes the callback and then toggles the combat preview.
	/// </summary>
	public void Cheat_QueueEffectOnCharacter(CardEffectState cardEffectState, CharacterState characterState, Action callback)
	{
		var queueData = new EffectQueueData
		{
			effects = new List<CardEffectState>() { cardEffectState },
			selectedRoom = characterState.GetCurrentRoomIndex(),
			dropLocation = characterState.GetSpawnPoint(),
			selfTarget = characterState,
			onEffectsFired = (character, _) =>
			{
				return Cheat_OnEffectsFiredCallback(callback, character, _);
			}
		};
		
		effectsQueue.Enqueue(queueData);
	}

	public void Cheat_QueueEffectInRoom(CardEffectState cardEffectState, int selectedRoom, Action callback)
	{
		SpawnPoint dropLocation = null;

		// A room of -1 means the currently selected room. Only spawn effects get a drop point: the
		// first empty monster point from the back, or the first empty hero point. Other effects
		// get none.
		if (selectedRoom == -1)
		{
			selectedRoom = roomManager.GetSelectedRoom();
		}
			
		if (cardEffectState.GetCardEffect() is CardEffectSpawnMonster)
		{
			dropLocation = roomManager.GetFirstEmptyMonsterPointFromBack(selectedRoom);
		}
		else if (cardEffectState.GetCardEffect() is CardEffectSpawnHero)
		{
			dropLocation = roomManager.GetFirstEmptyHeroPoint(selectedRoom);
		}

		var queueData = new EffectQueueData
		{
			effects = new List<CardEffectState> { cardEffectState },
			selectedRoom = selectedRoom,
			dropLocation = dropLocation,
			onEffectsFired = (characterState, _) =>
			{
				return Cheat_OnEffectsFiredCallback(callback, characterState, _);
			}
		};

		effectsQueue.Enqueue(queueData);
	}

	IEnumerator Cheat_OnEffectsFiredCallback(Action callback, CharacterState characterState, List<CharacterState> targets)
	{
		yield return RunTriggerQueue();
		callback?.Invoke();

		ToggleCombatPreviewFromExternalSource();
	}

	/// <summary>
	/// All of the card's effects go in as one queue entry, with dead characters ignored in
	/// targeting and post-effects always fired.
	/// </summary>
	public void QueueEffect(CardState cardState, int roomIndex, CharacterState selfTarget, SpawnPoint dropLocation, bool fromPlayedCard, CharacterState characterThatActivatedAbility,
		RoomState roomThatActivatedAbility, ApplyPreEffectsVfxAction onPreEffectsFiredVfx, ApplyPreEffectsAction onPreEffectsFired,
		ApplyEffectsAction onEffectsFired)
	{
		effectsQueue.Enqueue(new EffectQueueData
		{
			effects = cardState.GetEffectStates(),
			selectedRoom = roomIndex,
			playedCard = cardState,
			fromPlayedCard = fromPlayedCard,
			selfTarget = selfTarget,
			dropLocation = dropLocation,
			ignoreDeadInTargeting = true,
			onPreEffectsFiredVfx = onPreEffectsFiredVfx,
			onPreEffectsFired = onPreEffectsFired,
			onEffectsFired = onEffectsFired,
			alwaysFirePostEffects = true,
			characterThatActivatedAbility = characterThatActivatedAbility,
			roomThatActivatedAbility = roomThatActivatedAbility,
		});

		// The room is marked once if any effect spawns a monster; the break stops the search after
		// the first match.
		foreach (var effectState in cardState.GetEffectStates())
		{
			if (effectState.GetCardEffect() is CardEffectSpawnMonster)
			{
				roomManager.MarkRoomWillSpawnMonster(roomIndex);
				break;
			}
		}
	}

	/// <summary>
	/// Logs an error in development builds and a warning otherwise when
	/// CoroutineController.CurrentExecuting is null.
	/// </summary>
	public IEnumerator ManuallyProcessEffectsQueue()
	{
		if (CoroutineController.CurrentExecuting == null)
		{
			Log.LogAType(CoreUtil.IsDevelopmentBuild() ?  LansaLix.Logging.LogType.Error : LansaLix.Logging.LogType.Warning, LogGroups.Engine, "ManuallyProcessEffectsQueue should not be called from inside any coroutine but RunCombat. It may have been called from inside a UI callback that started its own coroutine.");
		}

		// Entries are handled one at a time, with dead characters removed after each one, so the
		// next entry sees the updated board. Entries enqueued during application are picked up by
		// the same loop.
		while (!effectsQueue.IsNullOrEmpty())
		{
			yield return ApplyEffects(effectsQueue.Dequeue());
			
			yield return RemoveDeadCharacters();
			combatStateChanged = true;
		}
	}

	public IEnumerator ApplyEffects(EffectQueueData effectQueueData)
	{
		// Fields the queue entry lacks are fixed: no triggered or dying character, fireCount 1, no
		// override target, not from a trigger, OnDiscard as the trigger type and no source trigger
		// state.
		yield return ApplyEffects(effectQueueData.effects, effectQueueData.selectedRoom, effectQueueData.playedCard, effectQueueData.fromPlayedCard, effectQueueData.sourceRelic,
			effectQueueData.selfTarget, effectQueueData.dropLocation, effectQueueData.ignoreDeadInTargeting,
			effectQueueData.onPreEffectsFiredVfx, effectQueueData.onPreEffectsFired, effectQueueData.onEffectsFired,
			effectQueueData.alwaysFirePostEffects, null, null, 1, null, false, CardTriggerType.OnDiscard, null, effectQueueData.characterThatActivatedAbility, effectQueueData.roomThatActivatedAbility);
	}

	public IEnumerator ApplyEffects(List<CardEffectState> effects, int selectedRoom, CardState playedCard = null, bool fromPlayedCard = false, RelicState sourceRelic = null,
		CharacterState selfTarget = null, SpawnPoint dropLocation = null, bool ignoreDeadInTargeting = true, ApplyPreEffectsVfxAction onPreEffectsFiredVfx = null, ApplyPreEffectsAction onPreEffectsFired = null,
		ApplyEffectsAction onEffectsFired = null, bool alwaysFirePostEffects = false, CharacterState triggeredCharacter = null, CharacterState dyingCharacter = null,
		int fireCount = 1, CharacterState overrideTargetCharacter = null, bool fromTrigger = false, CardTriggerType triggerType = CardTriggerType.OnDiscard,
		CharacterTriggerState sourceCharacterTriggerState = null, CharacterState characterThatActivatedAbility = null, RoomState roomThatActivatedAbility = null,
		bool isFromHiddenTrigger = false, bool disableLastSpawnedCharacterTargeting = false, CharacterState overrideLastSpawnedCharacter = null)
	{
		// Arguments are reordered into the inner overload's order. Several parameters share the
		// CharacterState or bool types, so a misplaced argument would still compile.
		yield return ApplyEffects(effects, playedCard, selectedRoom, dropLocation, fromPlayedCard, selfTarget, triggeredCharacter, dyingCharacter, ignoreDeadInTargeting,
			sourceRelic, fireCount, triggerType, fromTrigger, sourceCharacterTriggerState, characterThatActivatedAbility, roomThatActivatedAbility, isFromHiddenTrigger,
			disableLastSpawnedCharacterTargeting, overrideLastSpawnedCharacter, overrideTargetCharacter, alwaysFirePostEffects, onPreEffectsFired, onPreEffectsFiredVfx, onEffectsFired);
	}


	/// <summary>
	/// The drop point is dropped for effects flagged by AddSuccessfulBattleTrigger. An effect is
	/// applied only if its test passes, with pre-effect VFX suppressed in preview. Exactly one of
	/// the two callbacks then runs.
	/// </summary>
	IEnumerator FireCardEffectInternal(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ApplyPreEffectsVfxAction onPreEffectsFiredVfx,
		Action effectsFiredAction = null, Action effectsFailedAction = null)
	{
		cardEffectParams.targets.Clear();
		cardEffectParams.targetCards.Clear();

		if (cardEffectState.GetIgnoreDropLocation())
		{
			cardEffectParams.dropLocation = null;
		}
		
		if (GameEffectHelper.TestEffect(cardEffectState, cardEffectParams, allGameManagers.GetCoreManagers(), saveManager.PreviewMode))
		{
			onPreEffectsFiredVfx = saveManager.PreviewMode  ? null : onPreEffectsFiredVfx;
			yield return GameEffectHelper.ApplyEffect(cardEffectState, cardEffectParams, onPreEffectsFiredVfx, allGameManagers.GetCoreManagers(),allGameManagers.GetSystemManagers());
			effectsFiredAction?.Invoke();
		}
		else
		{
			effectsFailedAction?.Invoke();
		}
	}

	void VerifyTriggerQueueEmpty()
	{
		Log.Assert(!IsRunningTriggerQueue, LogGroups.Gameplay, "Error: IsRunningTriggerQueue is true");
		Log.Assert(TriggerQueue.Count == 0, LogGroups.Gameplay, "Error: TriggerQueue isn't empty");
	}

	public void QueueActionForNextTurn(Action applyEffectCallback)
	{
		delayedActionsQueue.Enqueue(applyEffectCallback);
	}

	public void QueueEveryTurnsAction(Action everyTurnsAction)
	{
		everyTurnActionsList.Add(everyTurnsAction);
	}

	/// <summary>
	/// Changes accumulate, so +2 followed by -1 leaves a net +1. The signal is sent after each
	/// change.
	/// </summary>
	public void ModifyEnergyForNextTurn(int modification)
	{
		modifiedEnergyNextTurn += modification;
		DispatchEnergyNextTurnSignal();
	}
	
	public void ModifyEnergyForEveryTurn(int modification)
	{
		modifiedEnergyEveryTurn += modification;
		DispatchEnergyNextTurnSignal();
	}

	/// <summary>
	/// Drops triggers that balance data disallows on deployment turn 0, or that it disallows for a
	/// purified character. These checks are skipped when game data or balance data is missing.
	/// Accepted triggers are only enqueued; RunTriggerQueue processes them.
	/// </summary>
	public void QueueTrigger(CharacterState character, CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter = null, bool canAttackOrHeal = true, bool canFireTriggers = true, CharacterState.FireTriggersData fireTriggersData = null, int triggerCount = 1, CharacterTriggerState exclusiveTrigger = null)
	{
		if (allGameData != null)
		{
			var balanceData = allGameData.GetBalanceData();
			if (balanceData != null)
			{
				// Do not allow triggers that do something when you die if this is deployment phase
				if (turnCounter == 0 &&
					balanceData.GetDisallowedDeploymentPhaseCharacterTriggers().Contains(trigger))
				{
					return;
				}

				// When you have been purified
				if (character.IsPurified() && balanceData.GetDisallowedPurifyCharacterTriggers().Contains(trigger))
				{
					return;
				}
			}
		}

		TriggerQueue.Enqueue(new TriggerQueueData
		{
			character = character,
			dyingCharacter = dyingCharacter,
			trigger = trigger,
			canAttackOrHeal = canAttackOrHeal,
			canFireTriggers = canFireTriggers,
			fireTriggersData = fireTriggersData,
			triggerCount = triggerCount,
			exclusiveTrigger = exclusiveTrigger,
		});		
	}
	
	/// <summary>
	/// This overload applies only the deployment-turn filter, not the purified one.
	/// </summary>
	public void QueueTrigger(TriggerQueueData triggerQueueData)
	{
		if (allGameData != null)
		{
			var balanceData = allGameData.GetBalanceData();
			if ( turnCounter == 0 &&
			     balanceData.GetDisallowedDeploymentPhaseCharacterTriggers().Contains(triggerQueueData.trigger))
			{
				return;
			}
		}
		TriggerQueue.Enqueue(triggerQueueData);
	}

	public bool IsRunningTriggerQueue { get; private set; }

	/// <summary>
	/// RunTriggerQueue still runs even when the filters drop this trigger.
	/// </summary>
	public IEnumerator QueueAndRunTrigger(CharacterState character, CharacterTriggerData.Trigger trigger, CharacterState dyingCharacter = null, bool canAttackOrHeal = true, bool canFireTriggers = true, CharacterState.FireTriggersData fireTriggersData = null, int triggerCount = 1, CharacterTriggerState exclusiveTrigger = null)
	{
		QueueTrigger(character, trigger, dyingCharacter, canAttackOrHeal, canFireTriggers, fireTriggersData, triggerCount, exclusiveTrigger);
		yield return RunTriggerQueue();
	}
}
