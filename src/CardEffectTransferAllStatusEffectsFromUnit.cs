/*
 * Moves or copies status effect stacks from one unit onto other units chosen by a configured
 * targeting mode. ApplyEffect picks the source and the room to search, then builds a list of
 * status ids with stack counts through GatherStatusEffectsToTransfer. It scales those counts by
 * the stack percentage, removes them from the source unless told not to, and hands the list to one
 * targeting branch. Each branch fills a pooled target list through TryGatherStatusEffectTargets,
 * then sends stacks through CopyStatusEffects, DistributeStatusEffectsEvenly,
 * DistributeStatusEffectsRandomly or straight through TransferStatusEffect. The field
 * allowStackModificationOnTransfer is set at the start of ApplyEffect and read by
 * TransferStatusEffect, so it must be set before any transfer runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Status Effects")]
public sealed class CardEffectTransferAllStatusEffectsFromUnit : CardEffectBase {
    /// <summary>
    /// Stored as an integer in ParamInt and cast back in ApplyEffect and HasRandomTarget, so
    /// inserting or reordering members changes what existing card data selects. Every member has a
    /// case in the ApplyEffect switch.
    /// </summary>
    public enum TransferTarget {
        RandomSingleUnitOnOpposingTeam,
        RandomlyDistributedAcrossOpposingTeam,
        FrontFriendlyUnit,
        FrontOpposingUnit,
        CopyToEachUnitOnOpposingTeam,

        RandomlyDistributedAcrossFriendlyTeam,
        RandomlyDistributedAcrossHeroTeam,
        RandomSingleUnitOnHeroTeam,
        CopyToEachUnitOnFriendlyTeam,
        CopyToEachUnitOnHeroTeam,
        EvenlyDistributedAcrossOpposingTeam,
        EvenlyDistributedAcrossFriendlyTeam,
        EvenlyDistributedAcrossHeroTeam
    }

    /// <summary>
    /// Read from AdditionalParamInt by cast. It only matters when no explicit status list is
    /// configured; the Positive display category counts as a buff and Negative as a debuff.
    /// </summary>
    public enum AllowedStatusEffectType {
        BuffsAndDebuffs,
        DebuffsOnly,
        BuffsOnly
    }

    /// <summary>
    /// Read from AdditionalParamInt1. SourceRoomOnly resolves a room in ApplyEffect, while
    /// AllRoomsInTower leaves the room null, which makes TryGatherStatusEffectTargets search the
    /// whole tower through the hero and monster managers.
    /// </summary>
    public enum TransferRoomType {
        SourceRoomOnly,
        AllRoomsInTower,
    }

    /// <summary>
    /// Instance state set from ParamBool at the start of each ApplyEffect and passed on every
    /// AddStatusEffect call in TransferStatusEffect.
    /// </summary>
    private bool allowStackModificationOnTransfer;

    /// <summary>
    /// Lists the five modes whose outcome depends on the battle RNG; the Front, Copy and Evenly
    /// modes are deterministic and return false.
    /// </summary>
    private bool IsRandomTransferTargeting(TransferTarget transferTarget) {
        return transferTarget switch {
            TransferTarget.RandomSingleUnitOnOpposingTeam or
                TransferTarget.RandomlyDistributedAcrossOpposingTeam or
                TransferTarget.RandomlyDistributedAcrossFriendlyTeam or
                TransferTarget.RandomlyDistributedAcrossHeroTeam or
                TransferTarget.RandomSingleUnitOnHeroTeam
                => true,
            _ => false,
        };
    }

    /// <summary>
    /// Labels the generic parameter slots for the editor; the int slots carry the enums above, and
    /// ParamFloat carries the stack percentage read in ApplyEffect.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions() {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamStatusEffects),
                new PropDescription("Status Effects To Transfer", "Only consider Status Effects in this list (if none provided, consider all)", null)
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseStatusEffectStackMultiplier),
                new PropDescription("Use Status Effect Stack Multiplier", "Multiply the number of stacks added by the number of this type of status effect the target already has.")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Transfer Targets", "", typeof(TransferTarget))
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt),
                new PropDescription("Allowed Status Types", "", typeof(AllowedStatusEffectType))
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1),
                new PropDescription("Allowed Transfer Rooms", "Which Rooms will Status Effect targets be collected from?", typeof(TransferRoomType))
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Allow Stack Modification on Transfer", "")
             },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2),
                new PropDescription("Skip Remove", "By default this effect removes statuses from the source. This flag suppresses that.")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamFloat),
                new PropDescription("Stack Percentage", "Multiplier for stack counts before transfer. Defaults to 1.0 (100%). Can exceed 1.0 to increase stacks. Results less than 1 are rounded up to 1.")
            },
        };
    }

    /// <summary>
    /// ApplyEffect also calls this to skip the whole effect while previewing.
    /// </summary>
    public override bool HasRandomTarget(CardEffectState cardEffectState, CombatManager combatManager) {
        TransferTarget transferTarget = (TransferTarget) cardEffectState.GetParamInt();
        return IsRandomTransferTargeting(transferTarget);
    }

    /// <summary>
    /// Adds no checks of its own beyond the base class.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers) {
        return base.TestEffect(cardEffectState, cardEffectParams, coreGameManagers);
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        allowStackModificationOnTransfer = cardEffectState.GetParamBool();
        bool skipRemove = cardEffectState.GetParamBool2();

        // A random mode can't show a fixed outcome in a preview, so nothing runs, including the
        // removal from the source.
        if (coreGameManagers.GetSaveManager().PreviewMode && HasRandomTarget(cardEffectState, coreGameManagers.GetCombatManager())) {
            yield break;
        }
    
        // The first selected target is the unit whose statuses move; with no targets, the caster
        // itself is the source.
        CharacterState source = cardEffectParams.targets.Count > 0 ? cardEffectParams.targets[0] : cardEffectParams.selfTarget;
        if (source == null) {
            Log.Warning(LogGroups.Gameplay, "[CardEffectTransferAllStatusEffectsFromUnit] Cannot transfer status effects, no source unit was provided");
            yield break;
        }

        // For AllRoomsInTower the room stays null, which TryGatherStatusEffectTargets treats as
        // the whole tower.
        int roomType = cardEffectState.GetAdditionalParamInt1();
        RoomState room = null;

        if (roomType == (int)TransferRoomType.SourceRoomOnly) {
            room = source.GetCurrentRoom();
            // A source outside any room falls back to the room selected for the card.
            if (room == null) {
                room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
            }
        }

        // Pooled list of (status id, stack count) pairs; the using declaration returns it to the
        // pool when the coroutine ends.
        using var _ = GenericPools.GetList<(string, int)>(out List<(string, int)> statusEffectsToDistribute);
        AllowedStatusEffectType allowedTypes = (AllowedStatusEffectType) cardEffectState.GetAdditionalParamInt();
        GatherStatusEffectsToTransfer(source, cardEffectState.GetSourceCardEffectData().GetParamStatusEffects(), allowedTypes, coreGameManagers, statusEffectsToDistribute);
        
        // Nothing matched, so the source is left untouched.
        if (statusEffectsToDistribute.Count == 0) {
            yield break;
        }

        // Apply stack percentage multiplier
        float statusPercentageParam = cardEffectState.GetParamFloat();
        // Zero or negative percentages act as 100%.
        if (statusPercentageParam <= 0f) {
            statusPercentageParam = 1.0f; // Default to 100%
        }

        // At 100% the counts are kept exactly as gathered.
        if (!Mathf.Approximately(statusPercentageParam, 1.0f)) {
            for (int i = 0; i < statusEffectsToDistribute.Count; i++) {
                (string statusId, int stacks) effectData = statusEffectsToDistribute[i];
                // Ceiling with a floor of 1, so no status drops out. For example, 3 stacks at 0.5
                // gives 2, and 1 stack at 0.1 gives 1. At 2.0, 3 stacks gives 6. A status the
                // source does not have (0 stacks) stays at 0.
                int multipliedStacks = effectData.stacks <= 0 ? effectData.stacks : Mathf.Max(1, Mathf.CeilToInt(effectData.stacks * statusPercentageParam));
                statusEffectsToDistribute[i] = (effectData.statusId, multipliedStacks);
            }
        }
        
        // Removal asks for the scaled counts, not the original ones: 3 stacks at 0.5 removes 2. It
        // runs before any target is gathered, so the source loses the stacks even when no unit
        // qualifies to receive them.
        if (!skipRemove) {
            using var __ = GenericPools.Get(out CharacterState.RemoveStatusEffectParams removeParams);
            removeParams.ApplyEffectParams<CardEffectTransferAllStatusEffects>(cardEffectParams);
            removeParams.showNotification = true;
            foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
                source.RemoveStatusEffect(statusId, stacks, removeParams, true);
            }
        }
        
        // One pooled add-params object is shared by every AddStatusEffect call in the switch
        // below.
        using var ___ = GenericPools.Get(out CharacterState.AddStatusEffectParams addParams);
        addParams.ApplyEffectParams<CardEffectTransferAllStatusEffects>(cardEffectState, cardEffectParams);

        // Only one branch runs and fills this list once, so it is empty when that branch starts.
        using var ____ = GenericPools.GetList(out List<CharacterState> targetResults);
        RngId rng = RngId.Battle;
        // Friendly and opposing modes are relative to the source's team, while Hero modes always
        // target Team.Type.Heroes whatever team the source is on.
        Team.Type sourceTeamType = source.GetTeamType();
        TransferTarget transferTarget = (TransferTarget) cardEffectState.GetParamInt();
        // Optional subtype filter applied to every gathered target.
        SubtypeData subtypeData = cardEffectState.GetTargetCharacterSubtype();
        switch (transferTarget) {
            // All stacks go to one unit, picked by index with the battle RNG.
            case TransferTarget.RandomSingleUnitOnOpposingTeam:
                if (TryGatherStatusEffectTargets(Team.GetOppositeTeam(sourceTeamType), subtypeData, room, coreGameManagers, targetResults)) {
                    int index = RandomManager.Range(0, targetResults.Count, rng);
                    CharacterState target = targetResults[index];
                    foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
                        TransferStatusEffect(target, statusId, stacks, addParams, coreGameManagers, source);
                    }
                }
                break;
            case TransferTarget.RandomSingleUnitOnHeroTeam:
                if (TryGatherStatusEffectTargets(Team.Type.Heroes, subtypeData, room, coreGameManagers, targetResults)) {
                    int index = RandomManager.Range(0, targetResults.Count, rng);
                    CharacterState target = targetResults[index];
                    foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
                        TransferStatusEffect(target, statusId, stacks, addParams, coreGameManagers, source);
                    }
                }
                break;
            // Each status's stacks are split at random; see DistributeStatusEffectsRandomly.
            case TransferTarget.RandomlyDistributedAcrossOpposingTeam:
                if (TryGatherStatusEffectTargets(Team.GetOppositeTeam(sourceTeamType), subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsRandomly(targetResults, statusEffectsToDistribute, rng, addParams, coreGameManagers, source);
                }
                break;
            // Front means the first unit in the gathered list. The source is not excluded, so it
            // can be its own front friendly unit and receive its statuses back.
            case TransferTarget.FrontFriendlyUnit:
                if (TryGatherStatusEffectTargets(sourceTeamType, subtypeData, room, coreGameManagers, targetResults)) {
                    CharacterState target = targetResults[0];
                    foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
                        TransferStatusEffect(target, statusId, stacks, addParams, coreGameManagers, source);
                    }
                }
                break;

            case TransferTarget.FrontOpposingUnit:
                if (TryGatherStatusEffectTargets(Team.GetOppositeTeam(sourceTeamType), subtypeData, room, coreGameManagers, targetResults)) {
                    CharacterState target = targetResults[0];
                    foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
                        TransferStatusEffect(target, statusId, stacks, addParams, coreGameManagers, source);
                    }
                }
                break;

            // Every target receives the full stack count, so the total number of stacks grows with
            // team size.
            case TransferTarget.CopyToEachUnitOnOpposingTeam:
                if (TryGatherStatusEffectTargets(Team.GetOppositeTeam(sourceTeamType), subtypeData, room, coreGameManagers, targetResults)) {
                    CopyStatusEffects(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;

            case TransferTarget.CopyToEachUnitOnFriendlyTeam:
                if (TryGatherStatusEffectTargets(sourceTeamType, subtypeData, room, coreGameManagers, targetResults)) {
                    CopyStatusEffects(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;

            case TransferTarget.RandomlyDistributedAcrossFriendlyTeam:
                if (TryGatherStatusEffectTargets(sourceTeamType, subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsRandomly(targetResults, statusEffectsToDistribute, rng, addParams, coreGameManagers, source);
                }
                break;
            case TransferTarget.RandomlyDistributedAcrossHeroTeam:
                if (TryGatherStatusEffectTargets(Team.Type.Heroes, subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsRandomly(targetResults, statusEffectsToDistribute, rng, addParams, coreGameManagers, source);
                }
                break;
            case TransferTarget.CopyToEachUnitOnHeroTeam:
                if (TryGatherStatusEffectTargets(Team.Type.Heroes, subtypeData, room, coreGameManagers, targetResults)) {
                    CopyStatusEffects(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;
            // Each target gets a ceiling share of every status; see DistributeStatusEffectsEvenly.
            case TransferTarget.EvenlyDistributedAcrossOpposingTeam:
                if (TryGatherStatusEffectTargets(Team.GetOppositeTeam(sourceTeamType), subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsEvenly(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;
            case TransferTarget.EvenlyDistributedAcrossFriendlyTeam:
                if (TryGatherStatusEffectTargets(sourceTeamType, subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsEvenly(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;
            case TransferTarget.EvenlyDistributedAcrossHeroTeam:
                if (TryGatherStatusEffectTargets(Team.Type.Heroes, subtypeData, room, coreGameManagers, targetResults)) {
                    DistributeStatusEffectsEvenly(targetResults, statusEffectsToDistribute, addParams, coreGameManagers, source);
                }
                break;
        }
    }

    /// <summary>
    /// Builds (status id, stacks) pairs from the source. With an explicit list, each listed id is
    /// added with whatever the source currently has, even zero, and the horde, hidden and
    /// buff/debuff filters are not applied. Without a list, every status the source holds is
    /// considered and then filtered.
    /// </summary>
    private void GatherStatusEffectsToTransfer(CharacterState character, StatusEffectStackData[] stacks, AllowedStatusEffectType allowedTypes, ICoreGameManagers coreGameManagers, List<(string statusId, int stacks)> results) {
        if (stacks.Length != 0) {
            foreach (StatusEffectStackData effectStack in stacks) {
                int currentStacks = character.GetStatusEffectStacks(effectStack.statusId);
                string statusId = effectStack.statusId;
                results.Add(new(statusId, currentStacks));
            }
        } else {
            using var _ = GenericPools.GetList(out List<CharacterState.StatusEffectStack> sourceStatuses);
            character.GetStatusEffects(ref sourceStatuses);
            foreach (CharacterState.StatusEffectStack sourceStatus in sourceStatuses) {
                if (sourceStatus.State.GetStatusId() == "horde") continue; //this card is not supposed to copy Horde
                // Statuses without source data can't be checked for hidden or category, so they
                // are skipped.
                if (sourceStatus.State.GetSourceStatusEffectData() == null) continue;
                if (sourceStatus.State.GetSourceStatusEffectData().IsHidden()) continue;
                // Only the Positive and Negative categories can pass; any other display category
                // is always skipped, even for BuffsAndDebuffs.
                switch (sourceStatus.State.GetDisplayCategory()) {
                    case StatusEffectData.DisplayCategory.Positive: {
                        if (allowedTypes == AllowedStatusEffectType.DebuffsOnly) {
                            continue;
                        }
                        break;
                    }
                    case StatusEffectData.DisplayCategory.Negative: {
                        if (allowedTypes == AllowedStatusEffectType.BuffsOnly) {
                            continue;
                        }

                        break;
                    }
                    default: {
                        continue;
                    }
                }

                // The source's full current stack count for this status is taken.
                int stackCount = sourceStatus.Count;
                string statusId = sourceStatus.State.GetStatusId();
                results.Add(new(statusId, stackCount));
            }
        }
    }

    /// <summary>
    /// Appends candidate units to targetResultsOut and filters them in place, then returns whether
    /// at least one is left. The list is not cleared here, so callers pass an empty one.
    /// </summary>
    private bool TryGatherStatusEffectTargets(Team.Type targetTeamType, SubtypeData subtype, RoomState room, ICoreGameManagers coreGameManagers, List<CharacterState> targetResultsOut) {
        if (room != null) {
            room.AddCharactersToList(targetResultsOut, targetTeamType);
        } else {
            HeroManager heroManager = coreGameManagers.GetHeroManager();
            MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
            // No room given, so just add every character on the team
            if (targetTeamType.HasFlag(Team.Type.Heroes)) {
                heroManager.AddCharactersInTowerToList(targetResultsOut);
            }

            if (targetTeamType.HasFlag(Team.Type.Monsters)) {
                monsterManager.AddCharactersInTowerToList(targetResultsOut);
            }
        }

        // Don't allow applying statuses to untouchable characters
        targetResultsOut.RemoveAll(static i => i.HasStatusEffect("untouchable"));

        // A null or None subtype disables this filter.
        if (subtype != null && !subtype.IsNone) {
            // filter out non matching subtypes
            for (int i = targetResultsOut.Count - 1; i >= 0; --i) {
                // The loop walks backwards so that RemoveAt doesn't shift entries that have not
                // been visited yet.
                CharacterState target = targetResultsOut[i];
                if (!target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, subtype)) {
                    targetResultsOut.RemoveAt(i);
                }
            }
        }

        return targetResultsOut.Count > 0;
    }

    /// <summary>
    /// Looks up the status definition by id, and unknown ids are dropped. A non-stackable status is
    /// only added to a target that doesn't already have it. The instance flag set in ApplyEffect is
    /// passed as the last argument.
    /// </summary>
    private void TransferStatusEffect(CharacterState target, string statusId, int stacks, CharacterState.AddStatusEffectParams addParams, ICoreGameManagers coreGameManagers, CharacterState triggeringCharacter) {
        StatusEffectData data = coreGameManagers.GetStatusEffectManager().GetStatusEffectDataById(statusId);
        if (data != null) {
            if (data.IsStackable() || !target.HasStatusEffect(statusId)) {
                target.AddStatusEffect(statusId, stacks, addParams, triggeringCharacter, allowStackModificationOnTransfer);
            }
        }
    }

    /// <summary>
    /// Gives every target the full count of each status. For example, 4 stacks copied to 3 units
    /// adds 4 to each unit, 12 in total.
    /// </summary>
    private void CopyStatusEffects(List<CharacterState> allTargets, List<(string statusId, int stacks)> statusEffectsToDistribute, CharacterState.AddStatusEffectParams addParams, ICoreGameManagers coreGameManagers, CharacterState triggeringCharacter) {
        if (allTargets.Count == 0) {
            return;
        }

        foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
            for (int i = allTargets.Count - 1; i >= 0; --i) {
                CharacterState target = allTargets[i];
                TransferStatusEffect(target, statusId, stacks, addParams, coreGameManagers, triggeringCharacter);
            }
        }
    }
    
    /// <summary>
    /// Splits each status by ceiling division and gives every target that share, so the total can
    /// exceed the original. For example, 5 stacks over 2 units gives 3 each, 6 in total, and 1
    /// stack over 3 units gives 1 each.
    /// </summary>
    private void DistributeStatusEffectsEvenly(List<CharacterState> allTargets, List<(string statusId, int stacks)> statusEffectsToDistribute, CharacterState.AddStatusEffectParams addParams, ICoreGameManagers coreGameManagers, CharacterState triggeringCharacter) {
        if (allTargets.Count == 0) {
            return;
        }

        foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
            // The float cast keeps integer division from truncating before the ceiling is taken.
            int stacksPerTarget = Mathf.CeilToInt((float)stacks / allTargets.Count);

            for (int i = allTargets.Count - 1; i >= 0; --i) {
                CharacterState target = allTargets[i];
                // Each target gets the full evenly divided amount, not diminishing remaining
                TransferStatusEffect(target, statusId, stacksPerTarget, addParams, coreGameManagers, triggeringCharacter);
            }
        }
    }

    /// <summary>
    /// Hands out each status's stacks across targets from last to first. Each target except the
    /// first draws a random share of what remains, and the first target in the list takes
    /// everything left. With 5 stacks and 3 targets, the last might draw 2 (3 left) and the middle
    /// 3 (0 left); the loop then stops, so the first gets none.
    /// </summary>
    private void DistributeStatusEffectsRandomly(List<CharacterState> allTargets, List<(string statusId, int stacks)> statusEffectsToDistribute, RngId rngId, CharacterState.AddStatusEffectParams addParams, ICoreGameManagers coreGameManagers, CharacterState triggeringCharacter) {
        if (allTargets.Count == 0) {
            return;
        }

        foreach ((string statusId, int stacks) in statusEffectsToDistribute) {
            int stacksToDistribute = stacks;
            for (int i = allTargets.Count - 1; i >= 0; --i) {
                CharacterState target = allTargets[i];
                // The upper bound is the remainder plus one, the same form used for the index
                // draws above, so the whole remainder can be drawn. A draw of 0 still calls
                // TransferStatusEffect with 0 stacks.
                int stacksForCurrentTarget = i == 0 ? stacksToDistribute : RandomManager.Range(0, stacksToDistribute + 1, rngId);
                TransferStatusEffect(target, statusId, stacksForCurrentTarget, addParams, coreGameManagers, triggeringCharacter);
                stacksToDistribute -= stacksForCurrentTarget;
                // Stops once everything is handed out, so lower-index targets get no call at all.
                if (stacksToDistribute == 0) {
                    break;
                }
            }
        }
    }
}
