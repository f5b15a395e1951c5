/*
 * Moves each targeted character up or down the train's rooms by a card-supplied amount. For each
 * target, Bump asks FindBumpSpawnPoint for a destination; that walk goes one room at a time and
 * stops at the first blocker, reporting a BumpError that is shown as a localized notification.
 * Moves are recorded in a pooled dictionary of old and new spawn points, and failed attempts go
 * into a separate list. A second phase then uses the dictionary. In preview mode it only sets
 * preview bump amounts and runs triggers. Otherwise it refreshes room positions, animates and
 * waits for the movers, counts stats, runs merges, relentless room destruction and triggers.
 */
using LansaLix;
using LansaLix.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
[SearchWindowPath("Movement")]
public sealed class CardEffectBump : CardEffectBase, ICardEffectChangesUnitPosition, ICardEffect, ICardEffectStatuslessTooltip
{
	/// <summary>
	/// Reasons a bump found no destination or stopped early. ImmobileCharacter is used both for the
	/// immobile status and for a relentless companion boss that has a paired boss.
	/// </summary>
	public enum BumpError
	{
		None,
		NoRoom,
		SameRoom,
		FurnaceRoom,
		DestroyedRoom,
		FullRoom,
		BossFurnaceRoom,
		ImmobileCharacter
	}

	/// <summary>
	/// Set in Setup from the card data's fixed parameters and read only by GetTooltipBaseKey. The
	/// amount rolled in ApplyEffect, not this field, decides the real direction.
	/// </summary>
	private CardEffectBump.BumpDirection cachedBumpDirection;

	/// <summary>
	/// Every BumpError value has an entry in BumpErrorToMessageKey, so the warning branch is
	/// reached only if a value is added to the enum without a key; in that case the empty
	/// messageKey is returned.
	/// </summary>
	public static string GetErrorMessage(CardEffectBump.BumpError bumpError)
	{
		string messageKey = string.Empty;
		if (CardEffectBump.BumpErrorToMessageKey.TryGetValue(bumpError, out messageKey))
		{
			return messageKey.Localize(null);
		}
		if (bumpError != CardEffectBump.BumpError.None)
		{
			Log.Warning(LogGroups.UI, string.Format("Missing localization for bump error: {0}", bumpError), LogOptions.None);
		}
		return messageKey;
	}

	/// <summary>
	/// Labels the ParamInt field as the bump amount in the editor inspector.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions propDescriptions = new PropDescriptions();
		propDescriptions[CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt)] = new PropDescription("Bump Amount", "", null, false);
		return propDescriptions;
	}

	public override void Setup(CardEffectState cardEffectState)
	{
		this.cachedBumpDirection = CardEffectBump.GetBumpDirection(cardEffectState.GetSourceCardEffectData());
		base.Setup(cardEffectState);
	}

	/// <summary>
	/// Rolls a new amount from the battle RNG within the card's range on every application, then
	/// hands off to the shared Bump routine without a teleport goal.
	/// </summary>
	public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
	{
		int bumpAmount = cardEffectState.GetSourceCardEffectData().GetIntInRange(RngId.Battle);
		yield return CardEffectBump.Bump(cardEffectState, cardEffectParams, coreGameManagers, bumpAmount, null);
		yield break;
	}

	/// <summary>
	/// Public and static, so it takes an explicit amount and an optional teleportGoalSpawnPoint.
	/// When a goal is given, a move is applied only if the landing room is the goal's room, and the
	/// unit is then rearranged to the goal's index. cardEffectState may be null; the merge step
	/// checks for it.
	/// </summary>
	public static IEnumerator Bump(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, int bumpAmount, SpawnPoint teleportGoalSpawnPoint = null)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		HeroManager heroManager = coreGameManagers.GetHeroManager();
		CombatManager combatManager = coreGameManagers.GetCombatManager();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		CharacterState bumpedCharacter;
		List<CharacterState> units;
		List<CharacterState> aliveUnits;
		Dictionary<CharacterState, CharacterState.SpawnPointAscensionData> cachedSpawnPointsByCharacter;
		// The three pooled collections are returned when the using blocks end. aliveUnits starts
		// from cardEffectParams.targets, and after the first loop it is cleared and reused as a
		// scratch list of room occupants.
		using (GenericPools.GetDictionary<CharacterState, CharacterState.SpawnPointAscensionData>(out cachedSpawnPointsByCharacter))
		using (GenericPools.GetList<CharacterState>(out units))
		using (GenericPools.GetList<CharacterState>(out aliveUnits, cardEffectParams.targets))
		{
			for (int i = 0; i < aliveUnits.Count; i++)
			{
				CardEffectBump.BumpError bumpError = CardEffectBump.BumpError.None;
				bumpedCharacter = aliveUnits[i];
				Team.Type teamType = bumpedCharacter.GetTeamType();
				SpawnPoint spawnPointWithCharacter = roomManager.GetSpawnPointWithCharacter(bumpedCharacter);
				SpawnPoint spawnPoint = null;
				// A target with no spawn point is skipped entirely. It gets no notification and is
				// added to neither collection.
				if (spawnPointWithCharacter != null)
				{
					if (bumpedCharacter.HasStatusEffect("immobile"))
					{
						bumpError = CardEffectBump.BumpError.ImmobileCharacter;
					}
					else
					{
						// Rooted units are not moved. One stack of rooted is removed and the unit
						// is counted as a failed attempt. The continue also skips the error
						// notification and the highlight reset.
						if (bumpedCharacter.HasStatusEffect("rooted"))
						{
							CharacterState.RemoveStatusEffectParams args = new CharacterState.RemoveStatusEffectParams
							{
								showNotification = true,
								sourceRelicState = cardEffectParams.sourceRelic,
								sourceCardState = cardEffectParams.playedCard
							};
							bumpedCharacter.RemoveStatusEffect("rooted", 1, args, true);
							units.Add(bumpedCharacter);
							continue;
						}
						// The pyre heart never gets a destination and its error stays None, so it
						// is silently left in place and not counted as an attempt.
						if (!bumpedCharacter.IsPyreHeart())
						{
							spawnPoint = CardEffectBump.FindBumpSpawnPoint(bumpedCharacter, bumpAmount, teleportGoalSpawnPoint, coreGameManagers, out bumpError);
						}
					}
					if (bumpError != CardEffectBump.BumpError.None)
					{
						bumpedCharacter.ShowNotification(CardEffectBump.GetErrorMessage(bumpError), PopupNotificationUI.Source.General, null);
					}
					// With a teleport goal, a destination outside the goal's room means no move,
					// no failed-attempt entry and no highlight reset. A null destination still
					// enters this block so the failure can be recorded below.
					if (teleportGoalSpawnPoint == null || spawnPoint == null || spawnPoint.GetRoomOwner() == teleportGoalSpawnPoint.GetRoomOwner())
					{
						if (spawnPoint != null)
						{
							// A relentless unit with a paired companion boss moves both bosses.
							// The pair member that is not the outer train boss moves first, with
							// its explicit destination, and the other moves second. Each
							// destination is recomputed from that boss's own position, which
							// overwrites bumpError. Each boss moves only if both its current and
							// new spawn points exist.
							if (heroManager.FindPairedCompanionBoss(bumpedCharacter) != null && bumpedCharacter.HasStatusEffect("relentless"))
							{
								CharacterState characterState = heroManager.FindPairedCompanionBoss(bumpedCharacter);
								CharacterState currentCharacter = characterState.IsOuterTrainBoss() ? characterState : bumpedCharacter;
								CharacterState nonCurrentBoss = characterState.IsOuterTrainBoss() ? bumpedCharacter : characterState;
								SpawnPoint nonCurrentBossSpawnPoint = roomManager.GetSpawnPointWithCharacter(nonCurrentBoss);
								SpawnPoint nonCurrentBossDestination = CardEffectBump.FindBumpSpawnPoint(nonCurrentBoss, bumpAmount, teleportGoalSpawnPoint, coreGameManagers, out bumpError);
								if (nonCurrentBossSpawnPoint != null && nonCurrentBossDestination != null)
								{
									yield return heroManager.ForceMoveBoss(nonCurrentBoss, nonCurrentBossSpawnPoint.GetRoomOwner(), nonCurrentBossDestination.GetRoomOwner(), CardEffectBump.GetBumpDirection(bumpAmount), nonCurrentBossDestination);
								}
								SpawnPoint currentCharacterSpawnPoint = roomManager.GetSpawnPointWithCharacter(currentCharacter);
								SpawnPoint currentCharacterDestination = CardEffectBump.FindBumpSpawnPoint(currentCharacter, bumpAmount, teleportGoalSpawnPoint, coreGameManagers, out bumpError);
								if (currentCharacterSpawnPoint != null && currentCharacterDestination != null)
								{
									yield return heroManager.ForceMoveBoss(currentCharacter, currentCharacterSpawnPoint.GetRoomOwner(), currentCharacterDestination.GetRoomOwner(), CardEffectBump.GetBumpDirection(bumpAmount), null);
								}
								currentCharacter = null;
								nonCurrentBoss = null;
								nonCurrentBossSpawnPoint = null;
								nonCurrentBossDestination = null;
							}
							else if (bumpedCharacter.IsOuterTrainBoss())
							{
								// Outer train bosses are moved through the hero manager rather
								// than by swapping spawn point occupants here.
								yield return heroManager.ForceMoveBoss(bumpedCharacter, spawnPointWithCharacter.GetRoomOwner(), spawnPoint.GetRoomOwner(), CardEffectBump.GetBumpDirection(bumpAmount), null);
							}
							else if (!StatusEffectHordeState.CanMergeCharactersInRoom(bumpedCharacter, spawnPoint.GetRoomOwner(), coreGameManagers, out _))
							{
								// In preview mode both spawn points are expected to be preview
								// copies. Only occupancy and the character's spawn point change,
								// and room positions are not recomputed.
								if (saveManager.PreviewMode)
								{
									Log.Assert(spawnPointWithCharacter.IsPreview, LogGroups.Gameplay, "Attempting to alter non-preview SpawnPoint data during Preview Mode.", LogOptions.None, "Bump", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectBump.cs", 183);
									Log.Assert(spawnPoint.IsPreview, LogGroups.Gameplay, "Attempting to alter non-preview SpawnPoint data during Preview Mode.", LogOptions.None, "Bump", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\Cards\\CardEffects\\CardEffectBump.cs", 184);
									spawnPointWithCharacter.SetCharacterState(null);
									spawnPoint.SetCharacterState(bumpedCharacter);
									bumpedCharacter.SetSpawnPoint(spawnPoint, false, false, null, 0f);
								}
								else
								{
									spawnPointWithCharacter.SetCharacterState(null);
									spawnPoint.SetCharacterState(bumpedCharacter);
									GameObjectUtil.OrNull<RoomState>(spawnPointWithCharacter.GetRoomOwner())?.UpdateSpawnPointPositions(teamType, -1, false, false);
									GameObjectUtil.OrNull<RoomState>(spawnPoint.GetRoomOwner())?.UpdateSpawnPointPositions(teamType, -1, false, false);
									bumpedCharacter.SetSpawnPoint(spawnPoint, false, false, null, 0f);
									// After landing in the goal's room, the unit is rearranged
									// from its landing index to the goal's index, and positions
									// are recomputed again.
									if (teleportGoalSpawnPoint != null)
									{
										GameObjectUtil.OrNull<RoomState>(spawnPoint.GetRoomOwner())?.RearrangeCharacter(teamType, spawnPoint.GetIndexInRoom(), teleportGoalSpawnPoint.GetIndexInRoom());
										GameObjectUtil.OrNull<RoomState>(spawnPoint.GetRoomOwner())?.UpdateSpawnPointPositions(teamType, -1, false, false);
									}
								}
							}
							// Dictionary.Add throws if the same character was already added, so
							// each character must appear in targets at most once. With a teleport
							// goal, the goal rather than the landing spot is stored as the new
							// spawn point.
							cachedSpawnPointsByCharacter.Add(bumpedCharacter, new CharacterState.SpawnPointAscensionData(spawnPointWithCharacter, teleportGoalSpawnPoint ?? spawnPoint));
						}
						else if (CardEffectBump.IsAttempt(bumpError))
						{
							units.Add(bumpedCharacter);
						}
						if (!saveManager.PreviewMode)
						{
							bumpedCharacter.GetCharacterUI().SetHighlightVisible(false, SelectionStyle.DEFAULT);
						}
					}
				}
				bumpedCharacter = null;
				spawnPointWithCharacter = null;
				spawnPoint = null;
			}
			// Preview pass. The preview bump amount is the room index difference: old room 1 and
			// new room 3 give 2. A missing room counts as index -1.
			if (saveManager.PreviewMode)
			{
				foreach (KeyValuePair<CharacterState, CharacterState.SpawnPointAscensionData> keyValuePair in cachedSpawnPointsByCharacter)
				{
					bumpedCharacter = keyValuePair.Key;
					CharacterState.SpawnPointAscensionData ascensionData = keyValuePair.Value;
					SpawnPoint oldSpawnPoint = ascensionData.oldSpawnPoint;
					SpawnPoint newSpawnPoint = ascensionData.newSpawnPoint;
					int oldRoomIndex = GameObjectUtil.OrNull<RoomState>(oldSpawnPoint.GetRoomOwner())?.GetRoomIndex() ?? -1;
					int newRoomIndex = GameObjectUtil.OrNull<RoomState>(newSpawnPoint.GetRoomOwner())?.GetRoomIndex() ?? -1;
					int previewBumpAmount = newRoomIndex - oldRoomIndex;
					bumpedCharacter.SetPreviewBumpAmount(previewBumpAmount);
					if (!bumpedCharacter.IsOuterTrainBoss())
					{
						// Shift and sentry triggers rerun for teammates in the old room and then
						// in the new room. Outer train bosses are skipped both as movers and as
						// occupants.
						aliveUnits.Clear();
						GameObjectUtil.OrNull<RoomState>(oldSpawnPoint.GetRoomOwner())?.AddCharactersToList(aliveUnits, bumpedCharacter.GetTeamType(), false, true);
						foreach (CharacterState key in aliveUnits)
						{
							if (!key.IsOuterTrainBoss())
							{
								yield return heroManager.ShiftCharacterTrigger(key);
								yield return combatManager.SentryCharacterTrigger(key, oldRoomIndex, true);
							}
						}
						aliveUnits.Clear();
						if (newSpawnPoint != null)
						{
							GameObjectUtil.OrNull<RoomState>(newSpawnPoint.GetRoomOwner())?.AddCharactersToList(aliveUnits, bumpedCharacter.GetTeamType(), false, true);
						}
						foreach (CharacterState key in aliveUnits)
						{
							if (!key.IsOuterTrainBoss())
							{
								yield return heroManager.ShiftCharacterTrigger(key);
								yield return combatManager.SentryCharacterTrigger(key, newRoomIndex, true);
							}
						}
						yield return bumpedCharacter.UpdateMoonPhaseUnderstanding();
					}
					bumpedCharacter = null;
					oldSpawnPoint = null;
					newSpawnPoint = null;
				}
				// Unit order is re-evaluated once, after every recorded move has been processed.
				yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
			}
			else
			{
				// First non-preview pass. Both rooms recompute spawn point positions for movers
				// that are neither outer train bosses nor merging, before any animation starts.
				using (Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>.Enumerator enumerator = cachedSpawnPointsByCharacter.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<CharacterState, CharacterState.SpawnPointAscensionData> keyValuePair = enumerator.Current;
						CharacterState key = keyValuePair.Key;
						CharacterState.SpawnPointAscensionData ascensionData = keyValuePair.Value;
						SpawnPoint oldSpawnPoint = ascensionData.oldSpawnPoint;
						SpawnPoint newSpawnPoint = ascensionData.newSpawnPoint;
						Team.Type teamType = key.GetTeamType();
						if (!key.IsOuterTrainBoss() && !StatusEffectHordeState.CanMergeCharactersInRoom(key, newSpawnPoint.GetRoomOwner(), coreGameManagers, out _))
						{
							GameObjectUtil.OrNull<RoomState>(oldSpawnPoint.GetRoomOwner())?.UpdateSpawnPointPositions(teamType, -1, false, true);
							GameObjectUtil.OrNull<RoomState>(newSpawnPoint.GetRoomOwner())?.UpdateSpawnPointPositions(teamType, -1, false, true);
						}
					}
				}
				// Enchantment updates stay off while units animate and stats are counted. They are
				// turned back on before merges and triggers run.
				roomManager.AllowEnchantmentUpdates = false;
				// Counts only non-boss movers and passes each one its place in the sequence. For
				// example, three units moving get 0, 1 and 2.
				int previewIndex = 0;
				using (Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>.Enumerator enumerator = cachedSpawnPointsByCharacter.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<CharacterState, CharacterState.SpawnPointAscensionData> keyValuePair = enumerator.Current;
						bumpedCharacter = keyValuePair.Key;
						CharacterState.SpawnPointAscensionData ascensionData = keyValuePair.Value;
						SpawnPoint oldSpawnPoint = ascensionData.oldSpawnPoint;
						SpawnPoint newSpawnPoint = ascensionData.newSpawnPoint;
						int oldRoomIndex = GameObjectUtil.OrNull<RoomState>(oldSpawnPoint.GetRoomOwner())?.GetRoomIndex() ?? -1;
						int newRoomIndex = GameObjectUtil.OrNull<RoomState>(newSpawnPoint.GetRoomOwner())?.GetRoomIndex() ?? -1;
						bumpedCharacter.ChatterClearedSignal.Dispatch(true);
						// For a relentless mover, the room UI selects the destination room, and
						// the coroutine waits for that before the unit moves.
						if (bumpedCharacter.HasStatusEffect("relentless"))
						{
							yield return roomManager.GetRoomUI().SetSelectedRoom(newRoomIndex, false);
						}
						// MoveUpDownTrain is not yielded, so all movements are started here and
						// can overlap. The next loop waits for each one to finish.
						if (!bumpedCharacter.IsOuterTrainBoss())
						{
							bumpedCharacter.MoveUpDownTrain(newSpawnPoint, previewIndex, oldRoomIndex, null, true);
							previewIndex++;
						}
						bumpedCharacter = null;
						oldSpawnPoint = null;
						newSpawnPoint = null;
					}
				}
				using (Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>.Enumerator enumerator = cachedSpawnPointsByCharacter.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<CharacterState, CharacterState.SpawnPointAscensionData> keyValuePair = enumerator.Current;
						CharacterState target = keyValuePair.Key;
						if (!target.IsOuterTrainBoss())
						{
							yield return new WaitUntil(() => target.IsMovementDone);
						}
						target = null;
					}
				}
				// Every recorded move counts, including outer train bosses and merges. For
				// example, two moved units add 2 to the run stat and to both tracked values.
				if (!saveManager.PreviewMode)
				{
					saveManager.IncrementRunStat(RunStat.StatType.UnitsBumped, cachedSpawnPointsByCharacter.Count, null);
					saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.UnitsMoved, cachedSpawnPointsByCharacter.Count, false);
					saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsMoved, cachedSpawnPointsByCharacter.Count, false);
					saveManager.CheckForNewUnlocks();
				}
				roomManager.AllowEnchantmentUpdates = true;
				using (Dictionary<CharacterState, CharacterState.SpawnPointAscensionData>.Enumerator enumerator = cachedSpawnPointsByCharacter.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						KeyValuePair<CharacterState, CharacterState.SpawnPointAscensionData> keyValuePair = enumerator.Current;
						bumpedCharacter = keyValuePair.Key;
						Team.Type teamType = bumpedCharacter.GetTeamType();
						CharacterState.SpawnPointAscensionData ascensionData = keyValuePair.Value;
						SpawnPoint oldSpawnPoint = ascensionData.oldSpawnPoint;
						SpawnPoint newSpawnPoint = ascensionData.newSpawnPoint;
						RoomState oldRoom = ((oldSpawnPoint != null) ? oldSpawnPoint.GetRoomOwner() : null);
						RoomState newRoom = ((newSpawnPoint != null) ? newSpawnPoint.GetRoomOwner() : null);
						int oldRoomIndex = GameObjectUtil.OrNull<RoomState>(oldRoom)?.GetRoomIndex() ?? -1;
						int newRoomIndex = GameObjectUtil.OrNull<RoomState>(newRoom)?.GetRoomIndex() ?? -1;
						// A relentless mover plays its attack and then destroys every room from
						// its old index up to but not including its new one. Moving from 1 to 3
						// destroys rooms 1 and 2. Moving down destroys nothing, because the loop
						// does not run.
						if (bumpedCharacter.HasStatusEffect("relentless"))
						{
							yield return bumpedCharacter.DoAttackAnimation(coreGameManagers.GetAllGameData().GetBalanceData().GetAnimationTimingData(), true);
							for (int i = oldRoomIndex; i < newRoomIndex; i++)
							{
								yield return roomManager.GetRoom(i).DestroyRoom();
							}
						}
						if (!bumpedCharacter.IsOuterTrainBoss())
						{
							CharacterState mergeWithCharacter;
							// The merge deferred during the first loop happens here, into the
							// horde character found in the arrival room.
							if (StatusEffectHordeState.CanMergeCharactersInRoom(bumpedCharacter, newRoom, coreGameManagers, out mergeWithCharacter))
							{
								yield return StatusEffectHordeState.MergeCharactersInRoom(bumpedCharacter, mergeWithCharacter, (cardEffectState != null) ? cardEffectState.GetCardEffect() : null, coreGameManagers);
							}
							// Heroes that moved fire the post ascension/descension trigger with
							// the failure flag false.
							if (teamType == Team.Type.Heroes)
							{
								yield return heroManager.PostAscensionDescensionSingularCharacterTrigger(bumpedCharacter, CardEffectBump.GetBumpDirection(bumpAmount), false);
							}
							aliveUnits.Clear();
							if (oldSpawnPoint != null)
							{
								GameObjectUtil.OrNull<RoomState>(oldSpawnPoint.GetRoomOwner())?.AddCharactersToList(aliveUnits, teamType, false, true);
							}
							foreach (CharacterState key in aliveUnits)
							{
								if (!key.IsOuterTrainBoss())
								{
									yield return heroManager.ShiftCharacterTrigger(key);
									yield return combatManager.SentryCharacterTrigger(key, oldRoomIndex, true);
								}
							}
							aliveUnits.Clear();
							if (newSpawnPoint != null)
							{
								GameObjectUtil.OrNull<RoomState>(newSpawnPoint.GetRoomOwner())?.AddCharactersToList(aliveUnits, teamType, false, true);
							}
							foreach (CharacterState key in aliveUnits)
							{
								if (!key.IsOuterTrainBoss())
								{
									yield return heroManager.ShiftCharacterTrigger(key);
									yield return combatManager.SentryCharacterTrigger(key, newRoomIndex, true);
								}
							}
							yield return bumpedCharacter.UpdateMoonPhaseUnderstanding();
						}
						bumpedCharacter = null;
						oldSpawnPoint = null;
						newSpawnPoint = null;
						oldRoom = null;
						newRoom = null;
					}
				}
				// Units that were rooted or failed with an attempt error get the same trigger with
				// the failure flag true, but only if they are heroes.
				using (List<CharacterState>.Enumerator enumerator = units.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						CharacterState failedCharacter = enumerator.Current;
						if (failedCharacter.GetTeamType() == Team.Type.Heroes)
						{
							yield return heroManager.PostAscensionDescensionSingularCharacterTrigger(failedCharacter, CardEffectBump.GetBumpDirection(bumpAmount), true);
						}
					}
				}
				yield return roomManager.HandleRoomUnitOrderPossiblyChanged();
			}
		}
	}

	/// <summary>
	/// Walks one room per step in the bump direction and keeps the last spawn point accepted. The
	/// first blocker sets bumpError and stops the walk, so an error can come back together with a
	/// non-null spot. For example, from room 0 with amount 2 and room 2 full, this returns room 1's
	/// spot with FullRoom. Bump then both shows the error and moves the unit.
	/// </summary>
	private static SpawnPoint FindBumpSpawnPoint(CharacterState target, int bumpAmount, SpawnPoint teleportGoalSpawnPoint, ICoreGameManagers coreGameManagers, out CardEffectBump.BumpError bumpError)
	{
		RoomManager roomManager = coreGameManagers.GetRoomManager();
		SpawnPoint spawnPointWithCharacter;
		// The target must currently hold a spawn point. The lookup result is dereferenced without
		// a check.
		RoomState roomState = (spawnPointWithCharacter = roomManager.GetSpawnPointWithCharacter(target)).GetRoomOwner();
		if (roomState == null)
		{
			bumpError = CardEffectBump.BumpError.NoRoom;
			return null;
		}
		int roomIndex = roomState.GetRoomIndex();
		bumpError = CardEffectBump.BumpError.None;
		int topRoomIndex = roomManager.GetNumRooms() - 1;
		// With 5 rooms, topRoomIndex is 4, so an amount of 10 becomes 4 and an amount of -10
		// becomes -4.
		bumpAmount = Mathf.Clamp(bumpAmount, -topRoomIndex, topRoomIndex);
		CardEffectBump.BumpDirection bumpDirection = CardEffectBump.GetBumpDirection(bumpAmount);
		bool looped = false;
		// A looping unit that is not relentless and would reach or pass the top room instead walks
		// down to room 0. From room 2 with amount 3 and top index 4, it visits rooms 1 and then 0.
		// The loop trigger is queued only at the end.
		if (target.GetLoopsBetweenTrainFloors() && !target.HasStatusEffect("relentless") && bumpDirection == CardEffectBump.BumpDirection.Up && roomIndex + bumpAmount >= topRoomIndex)
		{
			bumpDirection = CardEffectBump.BumpDirection.Down;
			bumpAmount = roomIndex;
			looped = true;
		}
		for (int i = 1; i <= Mathf.Abs(bumpAmount); i++)
		{
			// The direction's enum value, +1 or -1, is the step. The index is clamped to the valid
			// room range.
			int stepRoomIndex = Mathf.Clamp(roomIndex + i * (int)bumpDirection, 0, topRoomIndex);
			RoomState room = roomManager.GetRoom(stepRoomIndex);
			// A disabled room stops the walk with DestroyedRoom. The exception is a teleport whose
			// goal lies in a different room; then the disabled room is passed over.
			if (!room.IsRoomEnabled())
			{
				if (teleportGoalSpawnPoint != null)
				{
					if (GameObjectUtil.OrNull<RoomState>(teleportGoalSpawnPoint.GetRoomOwner())?.GetRoomIndex() != stepRoomIndex)
					{
						continue;
					}
				}
				bumpError = CardEffectBump.BumpError.DestroyedRoom;
				break;
			}
			SpawnPoint spawnPoint = null;
			// A relentless companion boss that has a paired boss cannot be bumped by this walk.
			if (target.IsCompanionBoss() && coreGameManagers.GetHeroManager().FindPairedCompanionBoss(target) != null && target.HasStatusEffect("relentless"))
			{
				bumpError = CardEffectBump.BumpError.ImmobileCharacter;
				break;
			}
			if (target.IsOuterTrainBoss())
			{
				// An outer train boss is stopped by the pyre room unless it is in its Relentless
				// attack phase.
				if (room.GetIsPyreRoom() && target.GetBossState().GetCurrentAttackPhase() != BossState.AttackPhase.Relentless)
				{
					bumpError = CardEffectBump.BumpError.BossFurnaceRoom;
					break;
				}
				spawnPoint = room.GetOuterTrainSpawnPoint();
			}
			else if (target.GetTeamType() == Team.Type.Heroes)
			{
				spawnPoint = room.GetFirstEmptyHeroPoint();
			}
			else if (target.GetTeamType() == Team.Type.Monsters)
			{
				// Monsters cannot enter the pyre room. A mergeable horde member's spot is taken as
				// the destination. Otherwise, during a teleport, rooms other than the goal's are
				// passed over without checking for space.
				if (room.GetIsPyreRoom())
				{
					bumpError = CardEffectBump.BumpError.FurnaceRoom;
					break;
				}
				CharacterState characterState;
				if (StatusEffectHordeState.CanMergeCharactersInRoom(target, room, coreGameManagers, out characterState))
				{
					spawnPoint = roomManager.GetSpawnPointWithCharacter(characterState);
				}
				else
				{
					if (teleportGoalSpawnPoint != null)
					{
						if (GameObjectUtil.OrNull<RoomState>(teleportGoalSpawnPoint.GetRoomOwner())?.GetRoomIndex() != stepRoomIndex)
						{
							continue;
						}
					}
					spawnPoint = room.GetFirstEmptyMonsterPoint();
				}
			}
			// A full room stops the walk. So does a team that is neither heroes nor monsters and
			// is not an outer train boss, because no spot is ever chosen for it.
			if (spawnPoint == null)
			{
				bumpError = CardEffectBump.BumpError.FullRoom;
				break;
			}
			// The candidate advances only after a room has been accepted.
			spawnPointWithCharacter = spawnPoint;
		}
		int? landingRoomIndex;
		if (spawnPointWithCharacter == null)
		{
			landingRoomIndex = default(int?);
		}
		else
		{
			landingRoomIndex = GameObjectUtil.OrNull<RoomState>(spawnPointWithCharacter.GetRoomOwner())?.GetRoomIndex();
		}
		int startRoomIndex = roomIndex;
		// A missing landing room counts as the start room. A walk blocked on its first step
		// therefore reports SameRoom and returns null.
		if (landingRoomIndex.GetValueOrDefault(startRoomIndex) == startRoomIndex)
		{
			bumpError = CardEffectBump.BumpError.SameRoom;
			return null;
		}
		// The loop trigger fires only when the walk finished with no error and the target is
		// alive.
		if (looped && bumpError == CardEffectBump.BumpError.None && target != null && target.IsAlive)
		{
			coreGameManagers.GetCombatManager().QueueTrigger(target, CharacterTriggerData.Trigger.OnTrainRoomLoop, null, true, true, null, 1, null);
		}
		return spawnPointWithCharacter;
	}

	/// <summary>
	/// A range that is wholly positive gives Up, and a range that is wholly negative gives Down. A
	/// range that spans zero, or no range, falls back to the sign of ParamInt, where zero counts as
	/// Down.
	/// </summary>
	private static CardEffectBump.BumpDirection GetBumpDirection(CardEffectData cardEffectData)
	{
		if (cardEffectData.GetUseIntRange())
		{
			if (cardEffectData.GetParamMinInt() > 0)
			{
				return CardEffectBump.BumpDirection.Up;
			}
			if (cardEffectData.GetParamMaxInt() < 0)
			{
				return CardEffectBump.BumpDirection.Down;
			}
		}
		if (cardEffectData.GetParamInt() <= 0)
		{
			return CardEffectBump.BumpDirection.Down;
		}
		return CardEffectBump.BumpDirection.Up;
	}

	/// <summary>
	/// An amount of zero counts as Down.
	/// </summary>
	private static CardEffectBump.BumpDirection GetBumpDirection(int bumpAmount)
	{
		if (bumpAmount > 0)
		{
			return CardEffectBump.BumpDirection.Up;
		}
		return CardEffectBump.BumpDirection.Down;
	}

	/// <summary>
	/// True for every error except None and NoRoom. Only these failures are added to the list that
	/// later receives failure triggers.
	/// </summary>
	private static bool IsAttempt(CardEffectBump.BumpError bumpError)
	{
		return bumpError == CardEffectBump.BumpError.SameRoom || bumpError == CardEffectBump.BumpError.FurnaceRoom || bumpError == CardEffectBump.BumpError.DestroyedRoom || bumpError == CardEffectBump.BumpError.FullRoom || bumpError == CardEffectBump.BumpError.BossFurnaceRoom || bumpError == CardEffectBump.BumpError.ImmobileCharacter;
	}

	/// <summary>
	/// Builds the tooltip key from the direction cached in Setup, for example "CardEffectBump_Up",
	/// so Setup must run before this.
	/// </summary>
	public string GetTooltipBaseKey(CardEffectState cardEffectState)
	{
		return "CardEffectBump_" + this.cachedBumpDirection.ToString();
	}

	public int GetDynamicStrength(CardEffectState cardEffectState, RelicManager relicManager)
	{
		return 0;
	}

	/// <summary>
	/// None maps to an empty key, so GetErrorMessage never warns for it.
	/// </summary>
	private static readonly Dictionary<CardEffectBump.BumpError, string> BumpErrorToMessageKey = new Dictionary<CardEffectBump.BumpError, string>
	{
		{
			CardEffectBump.BumpError.None,
			string.Empty
		},
		{
			CardEffectBump.BumpError.NoRoom,
			"BumpError_NoRoom"
		},
		{
			CardEffectBump.BumpError.SameRoom,
			"BumpError_SameRoom"
		},
		{
			CardEffectBump.BumpError.FurnaceRoom,
			"BumpError_FurnaceRoom"
		},
		{
			CardEffectBump.BumpError.DestroyedRoom,
			"BumpError_DestroyedRoom"
		},
		{
			CardEffectBump.BumpError.FullRoom,
			"BumpError_FullRoom"
		},
		{
			CardEffectBump.BumpError.BossFurnaceRoom,
			"BumpError_BossFurnaceRoom"
		},
		{
			CardEffectBump.BumpError.ImmobileCharacter,
			"BumpError_ImmobileCharacter"
		}
	};

	/// <summary>
	/// The values +1 and -1 are used directly as the room step multiplier in FindBumpSpawnPoint.
	/// </summary>
	public enum BumpDirection
	{
		Down = -1,
		Up = 1
	}
}
