/*
 * Works out which characters or cards a card effect acts on, from a target mode, a team mask, a
 * room index and a set of filters. The effect-level CollectTargets packs an effect state and its
 * params into a CollectTargetsData value. It sends the five pile modes to CollectCardTargets and
 * every other mode to the data-level CollectTargets, which gathers candidates into a pooled
 * buffer, prunes them through ApplyTargetFilters and CheckTargetFiltered, then keeps one, some or
 * all of them. Static state persists between calls: the first effect of a played card records its
 * targets for later effects, and the last equipped and last sacrificed characters are kept until
 * overwritten or Clear runs. Preview helpers decide which rooms a card can reach, and
 * SetAttackInfo overloads fill a reusable AttackInfo record.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;


public static class TargetHelper
{
    /// <summary>
    /// Holds every input the data-level CollectTargets reads, so callers without a CardEffectState
    /// can build one and call it directly. Null list fields are swapped for shared empty lists when
    /// read, so leaving them null means "no filter" rather than an error.
    /// </summary>
    public struct CollectTargetsData
    {
        public TargetMode targetMode;
        /// <summary>
        /// Whitelist of status ids: a candidate must carry every id listed here, so one missing id
        /// removes it.
        /// </summary>
        public List<string> targetModeStatusEffectsFilter;
        /// <summary>
        /// Blacklist of status ids: a candidate carrying any one of these is removed.
        /// </summary>
        public List<string> targetModeStatusEffectsExcludedFilter;
        public CardEffectData.HealthFilter targetModeHealthFilter;
        public bool targetIgnoreBosses;
        public Team.Type targetTeamType;
        public SubtypeData targetSubtype;
        public List<SubtypeData> targetExcludedSubtypesFilter;
        public int roomIndex;
        public string statusId;
        public CharacterState selfTarget;
        public bool ignoreDead;
        public bool ignorePyre;
        /// <summary>
        /// Only true adds a requirement: candidates without equipment are then removed. Null and
        /// false both leave equipment unchecked.
        /// </summary>
        public bool? mustHaveEquipment;
        /// <summary>
        /// True makes the call clear lastSacrificedCharacter first and overwrite
        /// lastTargetedCharacters with its result afterwards. False means a later effect of the
        /// same card, which reads that saved list. Null means there is no played-card context, so
        /// nothing is recorded and the LastTargeted modes log a warning before reading the list.
        /// </summary>
        public bool? firstEffectInPlayedCard;
        public bool inCombat;
        public bool isLimitedRangeCard;
        /// <summary>
        /// Read only by LastAttackedCharacter, and only when selfTarget is set. It then replaces
        /// the room scan with this one character.
        /// </summary>
        public CharacterState overrideTargetCharacter;
        /// <summary>
        /// Applied only in the per-room fallback branch of CollectTargets, after the shared filters
        /// have run.
        /// </summary>
        public List<CharacterState> skipCharacters;
        /// <summary>
        /// Chooses the BattleTest random stream instead of Battle for the two random modes.
        /// </summary>
        public bool isTesting;
        /// <summary>
        /// When true, the final target list goes through FilterTowerBossesForMultiRoomAttack before
        /// it is recorded.
        /// </summary>
        public bool isCardEffectDamage;
        /// <summary>
        /// Keeps characters with the "untouchable" status, which are removed by default in both the
        /// shared filter and the room fallback.
        /// </summary>
        public bool includeUntouchable;
        public CharacterState dyingCharacter;
        public bool disableLastSpawnedCharacterTargeting;
        public CharacterState overrideLastSpawnedCharacter;

        /// <summary>
        /// Returns every field to its default so one struct value can be reused between
        /// collections. Dead characters are dropped by default (ignoreDead is true), the health
        /// filter allows both damaged and undamaged, and the nullable flags become null. Because
        /// this is a struct, calling Reset on a copy, such as a value read from a property, leaves
        /// the original unchanged.
        /// </summary>
        public void Reset(TargetMode setTargetMode)
        {
            targetMode = setTargetMode;
            targetModeStatusEffectsFilter = null;
            targetModeStatusEffectsExcludedFilter = null;
            targetModeHealthFilter = CardEffectData.HealthFilter.Both;
            targetIgnoreBosses = false;
            ignorePyre = false;
            targetTeamType = Team.Type.None;
            targetSubtype = SubtypeData.None;
            targetExcludedSubtypesFilter = null;
            roomIndex = 0;
            statusId = string.Empty;
            selfTarget = null;
            inCombat = false;
            ignoreDead = true;
            mustHaveEquipment = null;
            firstEffectInPlayedCard = null;
            isLimitedRangeCard = false;
            overrideTargetCharacter = null;
            skipCharacters = null;
            isTesting = false;
            isCardEffectDamage = false;
            includeUntouchable = false;
            dyingCharacter = null;
            disableLastSpawnedCharacterTargeting = false;
            overrideLastSpawnedCharacter = null;
        }
    }

    /// <summary>
    /// Shared empty lists stand in for null filter lists so the filter loops need no null checks.
    /// Every call shares them, so they must never be added to.
    /// </summary>
    private static readonly List<string> statusEffectFilterEmpty = new List<string>();
    private static readonly List<CharacterState> characterListEmpty = new List<CharacterState>();
    private static readonly List<SubtypeData> excludedSubtypesListEmpty = new List<SubtypeData>();
    /// <summary>
    /// Initial capacity for the two static lists below. It only avoids early reallocation and sets
    /// no limit.
    /// </summary>
    private static readonly int startingTargetCapacity = 8;

    /// <summary>
    /// Exposes the live static list rather than a snapshot, so its contents change whenever a first
    /// effect or CheckTargetsOverride rewrites it.
    /// </summary>
    public static IReadOnlyList<CharacterState> LastTargetedCharacters => lastTargetedCharacters;
    /// <summary>
    /// Scratch list of indices, refilled on each sacrifice effect inside PruneEffectTargets and
    /// meaningful only during that call.
    /// </summary>
    private static List<int> targetIndicesToPurge = new List<int>(startingTargetCapacity);
    /// <summary>
    /// Targets recorded by the first effect of the most recent played card, or by
    /// CheckTargetsOverride. LastTargetedCharacters and the two Strongest modes read them back for
    /// the card's later effects.
    /// </summary>
    private static List<CharacterState> lastTargetedCharacters = new List<CharacterState>(startingTargetCapacity);

    /// <summary>
    /// Set only through SetLastEquippedCharacter and read by the LastEquippedCharacter mode. Only
    /// Clear resets it, so it carries over between cards.
    /// </summary>
    private static CharacterState lastEquippedCharacter = null;
    /// <summary>
    /// Set through SetLastSacrificedCharacter. It is also reset at the start of every first-effect
    /// collection, so it only survives within one card's effects.
    /// </summary>
    private static CharacterState lastSacrificedCharacter = null;

    /// <summary>
    /// Resets all static targeting state. Without this call, references to characters from an
    /// earlier collection stay in these fields.
    /// </summary>
    public static void Clear()
    {
        targetIndicesToPurge.Clear();
        lastTargetedCharacters.Clear();
        lastEquippedCharacter = null;
        lastSacrificedCharacter = null;
    }

    /// <summary>
    /// For every sacrifice effect whose subtype param is set and not None, removes targets that
    /// fail the subtype check. Several such effects narrow the list one after another. Example:
    /// targets [A, B, C] where B and C fail gives purge indices [1, 2], which are reversed to [2,
    /// 1], so C is removed and then B, leaving [A].
    /// </summary>
    public static void PruneEffectTargets(List<CardEffectState> effects, List<CharacterState> targets)
    {
        for (int i = 0; i < effects.Count; i++)
        {
            CardEffectState effectState = effects[i];
            // The null-conditional call skips null effect states. The Count check skips the
            // subtype work once the list is already empty.
            if (effectState?.GetCardEffect() is CardEffectSacrifice && targets.Count > 0)
            {
                SubtypeData targetSubtype = effectState.GetParamSubtype();
                if (targetSubtype != null && !targetSubtype.IsNone)
                {
                    targetIndicesToPurge.Clear();
                    for (int j = 0; j < targets.Count; j++)
                    {
                        if (!targets[j].GetCharacterManager().DoesCharacterPassSubtypeCheck(targets[j], targetSubtype))
                        {
                            targetIndicesToPurge.Add(j);
                        }
                    }

                    // The indices were collected in ascending order. Sorting and then reversing
                    // makes them descending, so each RemoveAt never shifts an index still waiting
                    // to be removed; removing in ascending order would delete the wrong entries.
                    targetIndicesToPurge.Sort();
                    targetIndicesToPurge.Reverse();

                    for (int j = 0; j < targetIndicesToPurge.Count; j++)
                    {
                        targets.RemoveAt(targetIndicesToPurge[j]);
                    }
                }
            }
        }
    }

    public static void SetLastEquippedCharacter(CharacterState characterState)
    {
        lastEquippedCharacter = characterState;
    }

    public static void SetLastSacrificedCharacter(CharacterState characterState)
    {
        lastSacrificedCharacter = characterState;
    }

    /// <summary>
    /// Entry point for a single effect. It builds a CollectTargetsData from the effect state and
    /// the params, then fills cardEffectParams.targets or cardEffectParams.targetCards. A null
    /// effect or invalid managers log an error and collect nothing. cardEffectParams itself must
    /// not be null, because it is read before any check.
    /// </summary>
    public static void CollectTargets(CardEffectState effectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, bool isTesting = false)
    {
        if (effectState == null)
        {
            Log.Error(LogGroups.Engine, "[TargetHelper.CollectTargets] Invalid effectState param passed");
            return;
        }

        if (coreGameManagers.IsNullOrDestroyed())
        {
            Log.Error(LogGroups.Engine, "[TargetHelper.CollectTargets] Invalid ICoreGameManagers param passed");
            return;
        }

        // Stays null when there is no played card or its effect list is empty. The data-level
        // collector reads that as "no card context" and records nothing.
        bool? firstEffectInPlayedCard = null;
        bool isLimitedRangeCard = false;
        if (cardEffectParams.playedCard != null)
        {
            List<CardEffectState> effectStates = cardEffectParams.playedCard.GetEffectStates();
            if (effectStates?.Count > 0)
            {
                // Example: with effects [E0, E1, E2], E0 gives true and E1 gives false. An effect
                // not in the list gives an index of -1, so false.
                firstEffectInPlayedCard = effectStates.IndexOf(effectState) == 0;

                // A leading CardEffectNULL that asks to ignore the last target shifts the "first"
                // role to the second effect. With [NULL, E1], E1 becomes the recorder and the NULL
                // effect gets false.
                if (effectStates[0].GetCardEffect() is CardEffectNULL &&
                    (effectStates[0].GetCardEffect() as CardEffectNULL).ShouldIgnoreLastTarget())
                {
                    firstEffectInPlayedCard = effectStates.IndexOf(effectState) == 1;
                }
            }

            isLimitedRangeCard = cardEffectParams.playedCard.HasTrait(typeof(CardTraitLimitedRange));
        }

        // ignorePyre is true whenever the effect belongs to a card state, and inCombat is always
        // false on this path. mustHaveEquipment, skipCharacters and includeUntouchable are not set
        // here, so they stay at null or false.
        CollectTargetsData data = new CollectTargetsData
        {
            targetMode = effectState.GetTargetMode(),
            targetModeStatusEffectsFilter = effectState.GetTargetModeStatusEffectsFilter(),
            targetModeStatusEffectsExcludedFilter = effectState.GetTargetModeStatusEffectsExcludedFilter(),
            targetModeHealthFilter = effectState.GetTargetModeHealthFilter(),
            targetIgnoreBosses = effectState.GetTargetIgnoreBosses(),
            ignorePyre = effectState.GetParentCardState() != null,
            targetTeamType = effectState.GetTargetTeamType(),
            targetSubtype = effectState.GetTargetCharacterSubtype(),
            targetExcludedSubtypesFilter = effectState.GetTargetCharacterExcludedSubtypes(),

            roomIndex = cardEffectParams.selectedRoom,
            statusId = effectState.GetParamStr(),
            selfTarget = cardEffectParams.selfTarget,
            inCombat = false,
            ignoreDead = cardEffectParams.ignoreDeadInTargeting,
            firstEffectInPlayedCard = firstEffectInPlayedCard,
            isLimitedRangeCard = isLimitedRangeCard,
            overrideTargetCharacter = cardEffectParams.overrideTargetCharacter,
            isTesting = isTesting,
            isCardEffectDamage = effectState != null && effectState.GetCardEffect() is CardEffectDamage,
            dyingCharacter = cardEffectParams.dyingCharacter,
            disableLastSpawnedCharacterTargeting = cardEffectParams.disableLastSpawnedCharacterTargeting,
            overrideLastSpawnedCharacter = cardEffectParams.overrideLastSpawnedCharacter
        };

        // A targetless unit ability with a drop-target mode acts on its owner alone. The target
        // list is replaced by selfTarget and the method returns before any collection, so
        // lastTargetedCharacters is not updated. Without a selfTarget the list is left exactly as
        // it was.
        if (data.targetMode == TargetMode.DropTargetCharacter && effectState != null && effectState.GetParentCardState() != null)
        {
            CardState parentCard = effectState.GetParentCardState();
            if (parentCard != null && parentCard.IsUnitAbility() && parentCard.GetTargetless())
            {
                if (cardEffectParams != null && cardEffectParams.selfTarget != null)
                {
                    cardEffectParams.targets.Clear();
                    cardEffectParams.targets.Add(cardEffectParams.selfTarget);
                }

                return;
            }
        }

        // These five modes select cards from piles rather than characters, so their output goes to
        // targetCards.
        if (data.targetMode == TargetMode.DrawPile || data.targetMode == TargetMode.Discard || data.targetMode == TargetMode.Exhaust || data.targetMode == TargetMode.LastDrawnCard || data.targetMode == TargetMode.Eaten)
        {
            CollectCardTargets(data, coreGameManagers, ref cardEffectParams.targetCards);
        }
        else
        {
            CollectTargets(data, coreGameManagers, ref cardEffectParams.targets);
        }
    }

    /// <summary>
    /// Collects characters for data.targetMode and appends them to targetsOut. The limited-range
    /// case is the only path that empties targetsOut. All candidates for one call pass through a
    /// single pooled buffer, and the shared static state is read or written according to
    /// firstEffectInPlayedCard.
    /// </summary>
    public static void CollectTargets(CollectTargetsData data, ICoreGameManagers coreGameManagers, ref List<CharacterState> targetsOut)
    {
        if (coreGameManagers.IsNullOrDestroyed())
        {
            Log.Error(LogGroups.Engine, "[TargetHelper.CollectTargets] Invalid ICoreGameManagers param passed");
            return;
        }

        if (targetsOut == null)
        {
            Log.Error(LogGroups.Gameplay, "[TargetHelper.CollectTargets] Cannot collect targets into a null list.");
            return;
        }

        var heroManager = coreGameManagers.GetHeroManager();
        var monsterManager = coreGameManagers.GetMonsterManager();
        var roomManager = coreGameManagers.GetRoomManager();
        var combatManager = coreGameManagers.GetCombatManager();

        TargetMode targetMode = data.targetMode;
        // Null filter lists are replaced with the shared empties here, once, so every branch below
        // can loop over them without checks.
        List<string> targetModeStatusEffectsFilter = data.targetModeStatusEffectsFilter ?? statusEffectFilterEmpty;
        List<string> targetModeStatusEffectsExcludedFilter = data.targetModeStatusEffectsExcludedFilter ?? statusEffectFilterEmpty;
        CardEffectData.HealthFilter targetModeHealthFilter = data.targetModeHealthFilter;
        bool targetIgnoreBosses = data.targetIgnoreBosses;
        bool ignorePyre = data.ignorePyre;
        Team.Type targetTeamType = data.targetTeamType;
        SubtypeData targetSubtype = data.targetSubtype;
        List<SubtypeData> targetExcludedSubtypesFilter = data.targetExcludedSubtypesFilter ?? excludedSubtypesListEmpty;
        int roomIndex = data.roomIndex;
        string statusId = data.statusId;
        CharacterState selfTarget = data.selfTarget;
        bool inCombat = data.inCombat;
        bool ignoreDead = data.ignoreDead;
        // The nullable value is split in two. firstEffectInPlayedCard is its value, or false when
        // null. setTargetsForSubsequentEffectsToUse only says whether there was card context at
        // all.
        bool firstEffectInPlayedCard = data.firstEffectInPlayedCard.HasValue ? data.firstEffectInPlayedCard.Value : false;
        bool setTargetsForSubsequentEffectsToUse = data.firstEffectInPlayedCard.HasValue;
        bool isLimitedRangeCard = data.isLimitedRangeCard;
        List<CharacterState> skipCharacters = data.skipCharacters ?? characterListEmpty;
        bool isTesting = data.isTesting;
        bool includeUntouchable = data.includeUntouchable;

        // The pooled buffer goes back to the pool when the using block ends. Only the character
        // references inside it are copied to targetsOut, and the buffer itself must not be kept
        // beyond this block.
        using (GenericPools.GetList(out List<CharacterState> targetsBuffer))
        {
            // A new card's first effect forgets the previous sacrifice before any mode reads it.
            // As a result, a first effect using LastSacrificedCharacter always finds nothing.
            if (firstEffectInPlayedCard)
            {
                lastSacrificedCharacter = null;
            }

            switch (targetMode)
            {
                // These modes reuse what the card's first effect saved, so they refuse to run as
                // the first effect. When they do refuse, the recording step at the end still runs,
                // and the saved list is overwritten with targetsOut's contents.
                case TargetMode.LastTargetedCharacters:
                case TargetMode.StrongestLastTargetedCharacters:
                case TargetMode.StrongestLastTargetedCharactersRoom:
                    {
                        if (firstEffectInPlayedCard)
                        {
                            Log.Warning(LogGroups.Gameplay, $"Cannot use {targetMode} as target mode for first effect of card.");
                            break;
                        }

                        if (!setTargetsForSubsequentEffectsToUse)
                        {
                            Log.Warning(LogGroups.Gameplay, $"We are setting targets from {targetMode} even though it wasn't set by the first effect of the card.");
                        }

                        switch (targetMode)
                        {
                            case TargetMode.LastTargetedCharacters:
                                // Re-validates each saved character, requiring it not destroyed,
                                // alive and on a team included in the mask. The status, health,
                                // boss and subtype filters are not applied.
                                for (int i = 0; i < lastTargetedCharacters.Count; i++)
                                {
                                    CharacterState lastTargetCharacterState = lastTargetedCharacters[i];
                                    if (!lastTargetCharacterState.IsDestroyed &&
                                        lastTargetCharacterState.IsAlive &&
                                        targetTeamType.HasFlag(lastTargetCharacterState.GetTeamType()))
                                    {
                                        targetsOut.Add(lastTargetCharacterState);
                                    }
                                }
                                break;
                            case TargetMode.StrongestLastTargetedCharacters:
                                {
                                    // Picks the highest-HP character straight from the saved list,
                                    // with no liveness or team check. On ties the earlier entry
                                    // wins.
                                    CharacterState strongestCharacterState = GetStrongestTarget(lastTargetedCharacters);
                                    if (strongestCharacterState != null)
                                    {
                                        targetsOut.Add(strongestCharacterState);
                                    }
                                }
                                break;
                            case TargetMode.StrongestLastTargetedCharactersRoom:
                                {
                                    // With nothing saved there is no room to look in, so no target
                                    // is added.
                                    if (lastTargetedCharacters.Count <= 0)
                                    {
                                        break;
                                    }

                                    // Only the room of the first saved character is used. The room
                                    // is then rescanned, so characters that were never targeted
                                    // can also be chosen. Example: if the first saved target
                                    // stands in room 2, every filtered hero or monster in room 2
                                    // competes on HP.
                                    int roomIndexRetval = lastTargetedCharacters[0].GetCurrentRoomIndex();
                                    if (!roomManager.IsValidRoomIndex(roomIndexRetval))
                                    {
                                        break;
                                    }

                                    if (targetTeamType.HasFlag(Team.Type.Heroes))
                                    {
                                        heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndexRetval);
                                    }
                                    if (targetTeamType.HasFlag(Team.Type.Monsters))
                                    {
                                        monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndexRetval);
                                    }

                                    ApplyTargetFilters(targetsBuffer,
                                        targetModeStatusEffectsFilter,
                                        targetModeStatusEffectsExcludedFilter,
                                        targetModeHealthFilter,
                                        targetIgnoreBosses,
                                        ignorePyre,
                                        inCombat,
                                        ignoreDead,
                                        targetSubtype,
                                        targetExcludedSubtypesFilter,
                                        includeUntouchable,
                                        data.mustHaveEquipment);

                                    CharacterState strongestCharacterState = GetStrongestTarget(targetsBuffer);
                                    if (strongestCharacterState != null)
                                    {
                                        targetsOut.Add(strongestCharacterState);
                                    }
                                }
                                break;
                        }
                    }
                    break;
                default:
                    // The remaining modes are handled by an if-chain. Modes that do not match any
                    // named branch fall through to the per-room fallback at the end.
                    if (targetMode == TargetMode.DyingCharacter)
                    {
                        if (data.dyingCharacter != null)
                        {
                            targetsOut.Add(data.dyingCharacter);
                        }
                    }
                    else if (targetMode == TargetMode.Self)
                    {
                        // Self applies only the boss filter. The status, health, subtype and
                        // untouchable filters never apply to the caster.
                        if (selfTarget != null && !CheckSelfTargetFiltered(selfTarget, targetIgnoreBosses))
                        {
                            targetsOut.Add(selfTarget);
                        }
                    }
                    else if (targetMode == TargetMode.FrontInAllRooms)
                    {
                        // Walks rooms 0 up to the upgradable-room count, not the full room count.
                        // Each character that reports it is in front of its room is kept, and no
                        // shared filters run.
                        for (int roomIndexItr = 0; roomIndexItr < roomManager.GetNumUpgradableRooms(); roomIndexItr++)
                        {
                            if (targetTeamType.HasFlag(Team.Type.Heroes))
                            {
                                heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                            if (targetTeamType.HasFlag(Team.Type.Monsters))
                            {
                                monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                        }

                        for (int charIdx = 0; charIdx < targetsBuffer.Count; charIdx++)
                        {
                            CharacterState charState = targetsBuffer[charIdx];
                            if (charState.IsInFrontOfRoom(includeUntouchable))
                            {
                                targetsOut.Add(charState);
                            }
                        }
                    }
                    else if (targetMode == TargetMode.FrontInRoomAndRoomAbove)
                    {
                        // Uses the room manager's selected room, not data.roomIndex. For each team
                        // in the mask, it filters the selected room and takes the first survivor
                        // as its front, then does the same for the room above when that room
                        // exists. Example: selected 1 with 4 upgradable rooms checks rooms 1 and
                        // 2, while selected 3 checks only room 3.
                        List<CharacterState> characters;
                        using (GenericPools.GetList(out characters))
                        {
                            int selectedRoom = roomManager.GetSelectedRoom();
                            int numRoom = roomManager.GetNumUpgradableRooms();

                            if (targetTeamType.HasFlag(Team.Type.Heroes))
                            {
                                // Front in Room
                                heroManager.AddCharactersInRoomToList(characters, selectedRoom);
                                ApplyTargetFilters(characters,
                                    targetModeStatusEffectsFilter,
                                    targetModeStatusEffectsExcludedFilter,
                                    targetModeHealthFilter,
                                    targetIgnoreBosses,
                                    ignorePyre,
                                    inCombat,
                                    ignoreDead,
                                    targetSubtype,
                                    targetExcludedSubtypesFilter,
                                    includeUntouchable,
                                    data.mustHaveEquipment);
                                if (characters.Count > 0)
                                {
                                    targetsBuffer.Add(characters[0]);
                                }

                                // Front in Above Room
                                if (selectedRoom + 1 < numRoom)
                                {
                                    // Empties the reused list so that index 0 can only come from
                                    // the room above, not from what was left of the selected room.
                                    characters.Clear();

                                    heroManager.AddCharactersInRoomToList(characters, selectedRoom + 1);
                                    ApplyTargetFilters(characters,
                                        targetModeStatusEffectsFilter,
                                        targetModeStatusEffectsExcludedFilter,
                                        targetModeHealthFilter,
                                        targetIgnoreBosses,
                                        ignorePyre,
                                        inCombat,
                                        ignoreDead,
                                        targetSubtype,
                                        targetExcludedSubtypesFilter,
                                        includeUntouchable,
                                        data.mustHaveEquipment);
                                    if (characters.Count > 0)
                                    {
                                        targetsBuffer.Add(characters[0]);
                                    }
                                }

                                // Resets the list so the monster pass starts empty.
                                characters.Clear();
                            }

                            if (targetTeamType.HasFlag(Team.Type.Monsters))
                            {
                                // Front in Room
                                monsterManager.AddCharactersInRoomToList(characters, selectedRoom);
                                ApplyTargetFilters(characters,
                                    targetModeStatusEffectsFilter,
                                    targetModeStatusEffectsExcludedFilter,
                                    targetModeHealthFilter,
                                    targetIgnoreBosses,
                                    ignorePyre,
                                    inCombat,
                                    ignoreDead,
                                    targetSubtype,
                                    targetExcludedSubtypesFilter,
                                    includeUntouchable,
                                    data.mustHaveEquipment);
                                if (characters.Count > 0)
                                {
                                    targetsBuffer.Add(characters[0]);
                                }

                                // Front in Above Room
                                if (selectedRoom + 1 < numRoom)
                                {
                                    characters.Clear();

                                    monsterManager.AddCharactersInRoomToList(characters, selectedRoom + 1);
                                    ApplyTargetFilters(characters,
                                        targetModeStatusEffectsFilter,
                                        targetModeStatusEffectsExcludedFilter,
                                        targetModeHealthFilter,
                                        targetIgnoreBosses,
                                        ignorePyre,
                                        inCombat,
                                        ignoreDead,
                                        targetSubtype,
                                        targetExcludedSubtypesFilter,
                                        includeUntouchable,
                                        data.mustHaveEquipment);
                                    if (characters.Count > 0)
                                    {
                                        targetsBuffer.Add(characters[0]);
                                    }
                                }

                                characters.Clear();
                            }

                            // Resulting order is hero front, hero above, monster front, monster
                            // above, skipping any room whose filtered list was empty.
                            targetsOut.AddRange(targetsBuffer);
                        }
                    }
                    else if (targetMode == TargetMode.WeakestAllRooms)
                    {
                        // Scans from the top room down to room 0, over all rooms, adding heroes
                        // before monsters in each room. GetWeakestTarget keeps the first entry on
                        // ties, so with equal HP the character in the higher room wins. Example:
                        // HP 5 in room 2 and HP 5 in room 0 gives room 2's character.
                        for (int roomIndexItr = roomManager.GetNumRooms() - 1; roomIndexItr >= 0; roomIndexItr--)
                        {
                            if (targetTeamType.HasFlag(Team.Type.Heroes))
                            {
                                heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                            if (targetTeamType.HasFlag(Team.Type.Monsters))
                            {
                                monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                        }

                        ApplyTargetFilters(targetsBuffer,
                            targetModeStatusEffectsFilter,
                            targetModeStatusEffectsExcludedFilter,
                            targetModeHealthFilter,
                            targetIgnoreBosses,
                            ignorePyre,
                            inCombat,
                            ignoreDead,
                            targetSubtype,
                            targetExcludedSubtypesFilter,
                            includeUntouchable,
                            data.mustHaveEquipment);

                        CharacterState retVal = GetWeakestTarget(targetsBuffer);
                        if (retVal != null)
                        {
                            targetsOut.Add(retVal);
                        }

                    }
                    else if (targetMode == TargetMode.StrongestAllRooms)
                    {
                        // Same top-down scan as WeakestAllRooms, so on equal HP the higher room's
                        // character is kept as the strongest.
                        for (int roomIndexItr = roomManager.GetNumRooms() - 1; roomIndexItr >= 0; roomIndexItr--)
                        {
                            if (targetTeamType.HasFlag(Team.Type.Heroes))
                            {
                                heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                            if (targetTeamType.HasFlag(Team.Type.Monsters))
                            {
                                monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndexItr);
                            }
                        }

                        ApplyTargetFilters(targetsBuffer,
                            targetModeStatusEffectsFilter,
                            targetModeStatusEffectsExcludedFilter,
                            targetModeHealthFilter,
                            targetIgnoreBosses,
                            ignorePyre,
                            inCombat,
                            ignoreDead,
                            targetSubtype,
                            targetExcludedSubtypesFilter,
                            includeUntouchable,
                            data.mustHaveEquipment);

                        CharacterState retVal = GetStrongestTarget(targetsBuffer);
                        if (retVal != null)
                        {
                            targetsOut.Add(retVal);
                        }

                    }
                    else if (targetMode == TargetMode.LastAttackedCharacter)
                    {
                        // With a caster, the override character wins if one is set. Otherwise
                        // every character in data.roomIndex whose last attacker is the caster is
                        // added, with no further filtering. Without a caster, the combat manager's
                        // last attacked character is used.
                        if (selfTarget != null)
                        {
                            if (data.overrideTargetCharacter != null)
                            {
                                targetsOut.Add(data.overrideTargetCharacter);
                            }
                            else
                            {
                                targetsBuffer.Clear();
                                if (targetTeamType.HasFlag(Team.Type.Heroes))
                                {
                                    heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndex);
                                }
                                if (targetTeamType.HasFlag(Team.Type.Monsters))
                                {
                                    monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndex);
                                }

                                foreach (CharacterState characterState in targetsBuffer)
                                {
                                    if (characterState.GetLastAttackerCharacter() == selfTarget)
                                    {
                                        targetsOut.Add(characterState);
                                    }
                                }
                            }
                        }
                        else
                        {
                            CharacterState retVal = combatManager.GetLastAttackedCharacter();
                            if (retVal != null)
                            {
                                targetsOut.Add(retVal);
                            }
                        }

                    }
                    else if (targetMode == TargetMode.LastEquippedCharacter)
                    {
                        if (lastEquippedCharacter != null)
                        {
                            targetsOut.Add(lastEquippedCharacter);
                        }
                    }
                    else if (targetMode == TargetMode.LastSacrificedCharacter)
                    {
                        if (lastSacrificedCharacter != null)
                        {
                            targetsOut.Add(lastSacrificedCharacter);
                        }
                    }
                    else if (targetMode == TargetMode.LastAttackerCharacter)
                    {
                        // Returns the caster's own last attacker, dropping it only when bosses are
                        // ignored and it is a boss.
                        if (selfTarget != null)
                        {
                            CharacterState retVal = selfTarget.GetLastAttackerCharacter();
                            if (retVal != null)
                            {
                                if (!targetIgnoreBosses || !retVal.IsAnyBoss())
                                {
                                    targetsOut.Add(retVal);
                                }
                            }
                        }
                    }
                    else if (targetMode == TargetMode.LastFeederCharacter)
                    {
                        // Returns the caster's last feeder as is, with no filters and no team
                        // check.
                        if (selfTarget != null)
                        {
                            CharacterState retVal = selfTarget.GetLastFeederCharacter();
                            if (retVal != null)
                            {
                                targetsOut.Add(retVal);
                            }
                        }
                    }
                    else if (targetMode == TargetMode.Tower || targetMode == TargetMode.RandomFromAnyRoom)
                    {
                        if (targetTeamType.HasFlag(Team.Type.Heroes))
                        {
                            heroManager.AddCharactersInTowerToList(targetsBuffer);
                        }
                        if (targetTeamType.HasFlag(Team.Type.Monsters))
                        {
                            monsterManager.AddCharactersInTowerToList(targetsBuffer);
                        }

                        if (targetMode == TargetMode.RandomFromAnyRoom)
                        {
                            // remove pyre from list for random from any room
                            for (int i = targetsBuffer.Count - 1; i >= 0; i--)
                            {
                                if (targetsBuffer[i].IsPyreHeart())
                                {
                                    targetsBuffer.RemoveAt(i);
                                }
                            }
                        }

                        ApplyTargetFilters(targetsBuffer,
                            targetModeStatusEffectsFilter,
                            targetModeStatusEffectsExcludedFilter,
                            targetModeHealthFilter,
                            targetIgnoreBosses,
                            ignorePyre,
                            inCombat,
                            ignoreDead,
                            targetSubtype,
                            targetExcludedSubtypesFilter,
                            includeUntouchable,
                            data.mustHaveEquipment);

                        switch (targetMode)
                        {
                            case TargetMode.Tower:
                                targetsOut.AddRange(targetsBuffer);
                                break;
                            case TargetMode.RandomFromAnyRoom:
                                // Tests draw from the BattleTest stream and live play from Battle,
                                // so the two kinds of collection use separate random streams.
                                RngId rngIdTestMode = isTesting ? RngId.BattleTest : RngId.Battle;
                                if (targetsBuffer.Count > 0)
                                {
                                    targetsOut.Add(targetsBuffer[RandomManager.Range(0, targetsBuffer.Count, rngIdTestMode)]);
                                }
                                break;
                            default:
                                Log.Error(LogGroups.Engine, $"Unhandled target mode: {targetMode}");
                                break;
                        }

                    }
                    else if (targetMode == TargetMode.Pyre)
                    {
                        // Takes the first monster that reports being the pyre heart. The team mask
                        // and all filters are ignored.
                        for (int i = 0; i < monsterManager.GetNumCharacters(); i++)
                        {
                            if (monsterManager.GetCharacter(i).IsPyreHeart())
                            {
                                targetsOut.Add(monsterManager.GetCharacter(i));
                                break;
                            }
                        }

                        // The error check looks at targetsOut as a whole, so it only fires when
                        // the list is still empty after the search.
                        if (targetsOut.Count == 0)
                        {
                            Log.Error(LogGroups.Gameplay, "[TargetHelper.CollectTargets] Failed to find Pyre CharacterState.");
                        }

                    }
                    else
                    {
                        // Per-room fallback for Room, DropTargetCharacter, RandomInRoom,
                        // FrontInRoom, BackInRoom and the other single-room modes. It gathers
                        // data.roomIndex for the teams in the mask, then runs the shared filters
                        // before the mode-specific selection below.
                        if (targetTeamType.HasFlag(Team.Type.Heroes))
                        {
                            heroManager.AddCharactersInRoomToList(targetsBuffer, roomIndex);
                        }
                        if (targetTeamType.HasFlag(Team.Type.Monsters))
                        {
                            monsterManager.AddCharactersInRoomToList(targetsBuffer, roomIndex);
                        }

                        ApplyTargetFilters(targetsBuffer,
                            targetModeStatusEffectsFilter,
                            targetModeStatusEffectsExcludedFilter,
                            targetModeHealthFilter,
                            targetIgnoreBosses,
                            ignorePyre,
                            inCombat,
                            ignoreDead,
                            targetSubtype,
                            targetExcludedSubtypesFilter,
                            includeUntouchable,
                            data.mustHaveEquipment);

                        // If this is a limited range card, make sure that we're in the last X rooms
                        if (isLimitedRangeCard)
                        {
                            int pyreRoom = roomManager.GetPyreRoom().GetRoomIndex();
                            // Example: with the pyre in room 3, rooms 2 and 3 keep their
                            // candidates while rooms 0 and 1 are emptied. In that case targetsOut
                            // is cleared too, which also removes anything the caller had already
                            // put in it.
                            if (roomIndex < pyreRoom - 1)
                            {
                                targetsBuffer.Clear();
                                targetsOut.Clear();
                            }
                        }

                        if (targetsBuffer.Count > 0)
                        {
                            // A second backward pass. It drops dead characters when ignoreDead is
                            // set, any entry in skipCharacters, and untouchable characters unless
                            // included. For FrontInRoom and RandomInRoom only, it also drops a
                            // character with both "pyrebane" and "lifelink" statuses at exactly 1
                            // HP.
                            for (int i = targetsBuffer.Count - 1; i >= 0; i--)
                            {
                                CharacterState targetCharacterState = targetsBuffer[i];
                                if ((ignoreDead && targetCharacterState.IsDead)
                                    || skipCharacters.Contains(targetCharacterState))
                                {
                                    targetsBuffer.RemoveAt(i);
                                }
                                else if (targetCharacterState.HasStatusEffect("untouchable") && !includeUntouchable)
                                {
                                    targetsBuffer.RemoveAt(i);
                                }
                                else if (targetCharacterState.HasStatusEffect("pyrebane") 
                                    && targetCharacterState.HasStatusEffect("lifelink") 
                                    && targetCharacterState.GetHP() == 1 
                                    && (targetMode == TargetMode.FrontInRoom || targetMode == TargetMode.RandomInRoom))
                                {
                                    targetsBuffer.RemoveAt(i);
                                }
                            }

                            // Selection step. Any fallback mode without a case here adds nothing,
                            // even though candidates survived.
                            switch (targetMode)
                            {
                                case TargetMode.Room:
                                    targetsOut.AddRange(targetsBuffer);
                                    break;
                                case TargetMode.DropTargetCharacter:
                                    targetsOut.AddRange(targetsBuffer);
                                    break;
                                case TargetMode.RandomInRoom:
                                    RngId rngIdTestMode = isTesting ? RngId.BattleTest : RngId.Battle;
                                    if (targetsBuffer.Count > 0)
                                    {
                                        targetsOut.Add(targetsBuffer[RandomManager.Range(0, targetsBuffer.Count, rngIdTestMode)]);
                                    }
                                    break;
                                case TargetMode.FrontInRoom:
                                    if (targetsBuffer.Count > 0)
                                    {
                                        // Front and back mean first and last in the order the
                                        // managers added characters to the buffer, heroes before
                                        // monsters.
                                        targetsOut.Add(targetsBuffer[0]);
                                    }
                                    break;
                                case TargetMode.BackInRoom:
                                    if (targetsBuffer.Count > 0)
                                    {
                                        targetsOut.Add(targetsBuffer[targetsBuffer.Count - 1]);
                                    }
                                    break;
                                case TargetMode.FrontWithStatus:
                                    {
                                        // Keeps only the first character, in buffer order, that
                                        // carries statusId. statusId comes from the effect's
                                        // string param.
                                        for (int i = 0; i < targetsBuffer.Count; i++)
                                        {
                                            CharacterState characterState = targetsBuffer[i];
                                            if (characterState.HasStatusEffect(statusId))
                                            {
                                                targetsOut.Add(characterState);
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                case TargetMode.RoomHealTargets:
                                    {
                                        // Keeps every filtered character that reports it can be
                                        // healed.
                                        for (int i = 0; i < targetsBuffer.Count; i++)
                                        {
                                            CharacterState characterState = targetsBuffer[i];
                                            if (characterState.GetCanBeHealed())
                                            {
                                                targetsOut.Add(characterState);
                                            }
                                        }
                                        break;
                                    }
                                case TargetMode.Weakest:
                                    {
                                        // Same tie rule as GetWeakestTarget: on equal HP the
                                        // earlier character in the buffer wins.
                                        CharacterState weakestCharacter = null;
                                        for (int i = 0; i < targetsBuffer.Count; i++)
                                        {
                                            CharacterState characterState = targetsBuffer[i];
                                            if (weakestCharacter == null || characterState.GetHP() < weakestCharacter.GetHP())
                                            {
                                                weakestCharacter = characterState;
                                            }
                                        }

                                        if (weakestCharacter != null)
                                        {
                                            targetsOut.Add(weakestCharacter);
                                        }
                                        break;
                                    }
                                case TargetMode.LastDamagedCharacters:
                                    {
                                        for (int i = 0; i < targetsBuffer.Count; i++)
                                        {
                                            CharacterState characterState = targetsBuffer[i];
                                            if (characterState.GetWasDamagedByLastAction())
                                            {
                                                targetsOut.Add(characterState);
                                            }
                                        }

                                        break;
                                    }
                                case TargetMode.LastSpawnedMorsel:
                                    {
                                        // Ignores the room and the filters, but is only reached
                                        // when at least one character in the room survived
                                        // filtering.
                                        if (monsterManager.GetLastSpawnedMorsel() != null)
                                        {
                                            targetsOut.Add(monsterManager.GetLastSpawnedMorsel());
                                        }

                                        break;
                                    }
                                case TargetMode.LastSpawnedCharacter:
                                    {
                                        // An override character takes precedence over the last
                                        // character spawned this turn. It is added only if it
                                        // currently stands in data.roomIndex.
                                        CharacterState targetCharacter = data.overrideLastSpawnedCharacter ?? monsterManager.GetLastSpawnedCharacterThisTurn();
                                        if (targetCharacter != null && data.roomIndex == targetCharacter.GetCurrentRoomIndex())
                                        {
                                            targetsOut.Add(targetCharacter);
                                        }
                                        break;
                                    }
                            }
                        }
                    }
                    break;
            }

            // Damage effects pass through the boss de-duplication so that a multi-room attack hits
            // only one copy of that boss.
            if (data.isCardEffectDamage)
            {
                FilterTowerBossesForMultiRoomAttack(targetsOut, roomManager);
            }

            if (firstEffectInPlayedCard)
            {
                // Copies targetsOut as it stands now, including any entries the caller placed
                // there before the call, for the card's later effects to read.
                lastTargetedCharacters.Clear();
                lastTargetedCharacters.AddRange(targetsOut);
            }
        }
    }

    /// <summary>
    /// When the targets include characters that are both the true final boss and an outer train
    /// boss, keeps only those in the selected room. Room 0 is used instead when the pyre room or -1
    /// is selected. Example: copies in rooms 0, 1 and 2 with room 1 selected leaves only room 1's
    /// copy. If none of them stands in that room, all of them are removed.
    /// </summary>
    private static void FilterTowerBossesForMultiRoomAttack(
        List<CharacterState> targets,
        RoomManager roomManager)
    {
        // The set only detects whether any such boss is present; only its count is read.
        using (GenericPools.GetHashSet(out HashSet<CharacterState> finalBosses))
        {
            foreach (var target in targets)
            {
                if (target.IsTrueFinalBoss() &&
                    target.IsOuterTrainBoss())
                {
                    finalBosses.Add(target);
                }
            }

            if(finalBosses.Count > 0)
            {
                // we only want to keep 1, and we'll prefer the one
                // on the same floor as the target
                int selectedRoom = roomManager.GetSelectedRoom();
                if(selectedRoom == roomManager.GetPyreRoom().GetRoomIndex() || selectedRoom == -1)
                {
                    // weird edge case, but if the pyre is selected pick the first boss:
                    selectedRoom = 0;
                }

                // Backward loop so each RemoveAt leaves the indices still to be visited unchanged.
                for (int i = targets.Count - 1; i >= 0; --i)
                {
                    CharacterState target = targets[i];
                    if (target.IsTrueFinalBoss() && 
                        target.IsOuterTrainBoss() && 
                        target.GetCurrentRoomIndex() != selectedRoom)
                    {
                        targets.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether a card can affect rooms other than the one it is played in, and which mode
    /// the preview should use. It checks the card's effects, then its OnPlayCard trigger effects,
    /// then its spawned character's OnSpawn effects, then for spells the room's CardSpellPlayed
    /// reactions, and the first match wins. A null card returns false with mode Room.
    /// </summary>
    private static bool CardImpactsMultipleRooms(CardState card, RoomManager roomManager, RoomState room, out TargetMode modeForCollection) 
    {
        modeForCollection = TargetMode.Room;
        Team.Type teamTypeForTargets = Team.Type.Heroes | Team.Type.Monsters;
        if (card != null)
        {
            foreach (CardEffectState cardEffectState in card.GetEffectStates())
            {
                if (TargetModeExtensions.GetIsMultiRoomTargeting(cardEffectState.GetTargetMode()))
                {
                    modeForCollection = cardEffectState.GetTargetMode();
                    return true;
                }

                // A listed effect type has no single multi-room target mode, so Tower is reported
                // to preview the whole tower.
                if (cardEffectsThatCanImpactMultipleRooms.Contains(cardEffectState.GetCardEffect().GetType()))
                {
                    modeForCollection = TargetMode.Tower;
                    return true;
                }
            }

            using (LansaLix.GenericPools.GetList<CardTriggerEffectState>(out var cardTriggerEffectStates))
            {
                card.GetTriggers(cardTriggerEffectStates);
                foreach (var cardTriggerEffectState in cardTriggerEffectStates)
                {
                    if (cardTriggerEffectState.GetTrigger() == CardTriggerType.OnPlayCard)
                    {
                        foreach (var effect in cardTriggerEffectState.GetCardEffectParams())
                        {
                            if(TargetModeExtensions.GetIsMultiRoomTargeting(effect.GetTargetMode()))
                            {
                                modeForCollection = effect.GetTargetMode();
                                return true;
                            }

                            if (cardEffectsThatCanImpactMultipleRooms.Contains(effect.GetCardEffect().GetType()))
                            {
                                modeForCollection = TargetMode.Tower;
                                return true;
                            }
                        }
                    }
                }

                var spawnData = card.GetSpawnCharacterData();

                // A purified card skips the spawned character's OnSpawn check.
                if (spawnData != null && !card.IsPurified)
                {
                    foreach (var data in spawnData.GetTriggers())
                    {
                        if (data.GetTrigger() == CharacterTriggerData.Trigger.OnSpawn)
                        {
                            foreach(var effect in data.GetEffects())
                            {
                                // Spawn trigger data exposes effect state names rather than
                                // instances, so the match is made on type names from the parallel
                                // name set.
                                if(cardEffectsThatCanImpactMultipleRoomsStateNames.Contains(effect.GetEffectStateName()))
                                {
                                    modeForCollection = TargetMode.Tower;
                                    return true;
                                }
                            }
                        }
                    }
                }

                // Only spells can set off characters' CardSpellPlayed reactions, so only spells
                // look at the room occupants.
                if (card.GetCardType() == CardType.Spell)
                {
                    using (LansaLix.GenericPools.GetList<CharacterState>(out List<CharacterState> characters))
                    {
                        room.AddCharactersToList(characters, teamTypeForTargets, false, true);
                        foreach (CharacterState characterState in characters)
                        {
                            if (characterState.TryGetCharacterTriggerEffectStates(CharacterTriggerData.Trigger.CardSpellPlayed, out IReadOnlyList<CardEffectState> cardSpellPlayedEffects))
                            {
                                foreach (CardEffectState cardEffectState in cardSpellPlayedEffects)
                                {
                                    if (TargetModeExtensions.GetIsMultiRoomTargeting(cardEffectState.GetTargetMode()))
                                    {
                                        modeForCollection = cardEffectState.GetTargetMode();
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Fills previewTargets with the characters a card could affect, clearing it first. A null room
    /// leaves it empty and skips the companion-boss pass as well. Multi-room modes gather every
    /// room, FrontInRoomAndRoomAbove gathers this room and the one above, and anything else gathers
    /// just this room. Companion-boss heroes from any room are then added.
    /// </summary>
    public static void CollectPreviewTargets(CardState card, RoomManager roomManager, RoomState room, ref List<CharacterState> previewTargets)
    {
        previewTargets.Clear();

        if (room == null)
            return;

        TargetMode modeForCollection = TargetMode.Room;
        Team.Type teamTypeForCollection = Team.Type.Heroes | Team.Type.Monsters;
        TargetMode targetForModeCollection;
        if (CardImpactsMultipleRooms(card, roomManager, room, out targetForModeCollection))
        {
            //  it's a card that has some kind of impact that's not just focused on one room
            modeForCollection = targetForModeCollection;
        }

        // The preview lists all characters in the reached rooms without the runtime filters, so it
        // can be wider than the targets actually collected.
        switch (modeForCollection)
        {
            case TargetMode.Tower:
            case TargetMode.Pyre:
            case TargetMode.FrontInAllRooms:
            case TargetMode.WeakestAllRooms:
            case TargetMode.StrongestAllRooms:
            case TargetMode.RandomFromAnyRoom:
                for (int roomIdx = 0; roomIdx < roomManager.GetNumRooms(); ++roomIdx)
                {
                    RoomState previewRoom = roomManager.GetRoom(roomIdx);
                    if (previewRoom != null)
                    {
                        previewRoom.AddCharactersToList(previewTargets, teamTypeForCollection, false, true);
                    }
                }
                break;
            case TargetMode.FrontInRoomAndRoomAbove:
                {
                    room.AddCharactersToList(previewTargets, teamTypeForCollection, false, true);
                    // The room above is found from the given room's index and the full room count.
                    // The runtime collection instead starts from the selected room and the
                    // upgradable-room count.
                    int roomAboveIdx = room.GetRoomIndex() + 1;
                    if (roomAboveIdx < roomManager.GetNumRooms())
                    {
                        RoomState roomAbove = roomManager.GetRoom(roomAboveIdx);
                        if (roomAbove != null)
                            roomAbove.AddCharactersToList(previewTargets, teamTypeForCollection, false, true);
                    }
                }
                break;
            default:
                room.AddCharactersToList(previewTargets, teamTypeForCollection, false, true);
                break;
        }

        // Only the hero team is searched here, so companion bosses appear in every preview.
        FindHeroesThatAlwaysRequirePreview(roomManager, Team.Type.Heroes, previewTargets);
    }

    /// <summary>
    /// Appends each companion-boss hero from every room, skipping any already in results so it is
    /// not listed twice.
    /// </summary>
    private static void FindHeroesThatAlwaysRequirePreview(RoomManager roomManager, Team.Type teamTypeForCollection, List<CharacterState> results)
    {
        for (int roomIdx = 0; roomIdx < roomManager.GetNumRooms(); ++roomIdx)
        {
            RoomState previewRoom = roomManager.GetRoom(roomIdx);
            if (previewRoom != null)
            {
                using (LansaLix.GenericPools.GetList(out List<CharacterState> characters))
                {
                    previewRoom.AddCharactersToList(characters, teamTypeForCollection, false, true);
                    foreach (CharacterState characterState in characters)
                    {
                        if (characterState != null && characterState.IsCompanionBoss() && !results.Contains(characterState))
                        {
                            results.Add(characterState);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends cards from the pile named by the mode, without clearing targetCards. LastDrawnCard
    /// adds whatever the card manager returns for it. Modes outside these five add nothing.
    /// </summary>
    public static void CollectCardTargets(CollectTargetsData data, ICoreGameManagers coreGameManagers, ref List<CardState> targetCards)
    {
        if (coreGameManagers.IsNullOrDestroyed())
        {
            Log.Error(LogGroups.Engine, "[TargetHelper.CollectCardTargets] Invalid ICoreGameManagers param passed");
            return;
        }

        var cardManager = coreGameManagers.GetCardManager();

        switch (data.targetMode)
        {
            case TargetMode.DrawPile:
                targetCards.AddRange(cardManager.GetDrawPile(false));
                break;

            case TargetMode.Discard:
                targetCards.AddRange(cardManager.GetDiscardPile(false));
                break;

            case TargetMode.Exhaust:
                targetCards.AddRange(cardManager.GetExhaustedPile(false));
                break;

            case TargetMode.LastDrawnCard:
                targetCards.Add(cardManager.GetLastDrawnCard());
                break;

            case TargetMode.Eaten:
                targetCards.AddRange(cardManager.GetEatenPile(false));
                break;
        }
    }

    /// <summary>
    /// Removes every candidate that CheckTargetFiltered rejects. It walks backwards so removals do
    /// not shift entries still to be checked.
    /// </summary>
    private static void ApplyTargetFilters(List<CharacterState> targets,
        List<string> targetModeStatusEffectsFilter,
        List<string> targetModeStatusEffectsExcludedFilter,
        CardEffectData.HealthFilter targetModeHealthFilter,
        bool targetIgnoreBosses,
        bool targetIgnorePyre,
        bool inCombat,
        bool ignoreDead,
        SubtypeData targetSubtype,
        List<SubtypeData> targetExcludedSubtypesFilter,
        bool includeUntouchable,
        bool? requireEquipment = null)
    {
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            if (CheckTargetFiltered(targets[i], targetModeStatusEffectsFilter, targetModeStatusEffectsExcludedFilter, targetModeHealthFilter, targetIgnoreBosses, targetIgnorePyre, inCombat, ignoreDead, targetSubtype, targetExcludedSubtypesFilter, includeUntouchable, requireEquipment))
            {
                targets.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Returns true when the target should be removed. Checks run in this order: null, required
    /// equipment, untouchable, dead, whitelist, blacklist, status targetability, health, boss,
    /// pyre, then subtypes, and the first failure decides. Example: a dead boss with ignoreDead set
    /// is rejected at the dead check, before the boss check runs.
    /// </summary>
    private static bool CheckTargetFiltered(CharacterState target,
        List<string> targetModeStatusEffectsFilter,
        List<string> targetModeStatusEffectsExcludedFilter,
        CardEffectData.HealthFilter targetModeHealthFilter,
        bool targetIgnoreBosses,
        bool targetIgnorePyre,
        bool inCombat,
        bool ignoreDead,
        SubtypeData targetSubtype,
        List<SubtypeData> targetExcludedSubtypesFilter,
        bool includeUntouchable,
        bool? requireEquipment = null)
    {
        if (target == null)
        {
            return true;
        }

        if (requireEquipment.HasValue && requireEquipment.Value)
        {
            if (!target.GetHasEquipment())
            {
                return true;
            }
        }

        if (target.HasStatusEffect("untouchable") && !includeUntouchable)
        {
            return true;
        }

        if (ignoreDead && target.IsDead)
        {
            return true;
        }

        // Every whitelisted status must be present, so one missing id rejects the target.
        foreach (string statusIdFilter in targetModeStatusEffectsFilter)
        {
            if (!target.HasStatusEffect(statusIdFilter))
            {
                return true;
            }
        }

        foreach (string statusIdFilter in targetModeStatusEffectsExcludedFilter)
        {
            if (target.HasStatusEffect(statusIdFilter))
            {
                return true;
            }
        }

        using (GenericPools.GetList(out List<CharacterState.StatusEffectStack> statusEffectStacks))
        {
            // Fetches the target's status stacks into a pooled list that is returned when the
            // using block ends.
            target.GetStatusEffects(ref statusEffectStacks, false);

            foreach (CharacterState.StatusEffectStack statusEffectStack in statusEffectStacks)
            {
                // Any status whose state says the unit cannot be targeted, given inCombat, rejects
                // it. The one exception is the "untouchable" status when includeUntouchable is
                // set.
                if (!statusEffectStack.State.GetUnitIsTargetable(inCombat) && !(statusEffectStack.State.GetStatusId() == "untouchable" && includeUntouchable))
                {
                    return true;
                }
            }

            if (!TargetPassesHealthFilter(target, targetModeHealthFilter))
            {
                return true;
            }

            if (targetIgnoreBosses && target.IsAnyBoss())
            {
                return true;
            }

            if (targetIgnorePyre && target.IsPyreHeart())
            {
                return true;
            }

            // When a subtype is set, its check alone decides the result and the excluded-subtypes
            // list is not read. Example: a target passing the subtype is kept even if it also
            // matches an excluded subtype.
            if (targetSubtype != null && !targetSubtype.IsNone)
            {
                return !target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, targetSubtype);
            }

            // Reached only when no subtype is required. Matching any excluded subtype rejects the
            // target.
            foreach (SubtypeData subtype in targetExcludedSubtypesFilter)
            {
                if (target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, subtype))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The reduced filter used for Self targeting: it rejects only a null target, or a boss when
    /// bosses are ignored.
    /// </summary>
    private static bool CheckSelfTargetFiltered(CharacterState target,
        bool targetIgnoreBosses)
    {
        if (target == null)
        {
            return true;
        }

        if (targetIgnoreBosses && target.IsAnyBoss())
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the highest-HP character, or null for an empty list. Only strictly greater HP
    /// replaces the current pick, so the earliest wins ties. Example: HP [5, 8, 8] returns index 1.
    /// </summary>
    private static CharacterState GetStrongestTarget(List<CharacterState> targets)
    {
        CharacterState strongestCharacter = null;
        for (int i = 0; i < targets.Count; i++)
        {
            CharacterState characterState = targets[i];
            if (strongestCharacter == null || characterState.GetHP() > strongestCharacter.GetHP())
            {
                strongestCharacter = characterState;
            }
        }

        return strongestCharacter;
    }

    /// <summary>
    /// Returns the lowest-HP character, or null for an empty list. Only strictly lower HP replaces
    /// the current pick, so the earliest wins ties. Example: HP [4, 2, 2] returns index 1.
    /// </summary>
    private static CharacterState GetWeakestTarget(List<CharacterState> targets)
    {
        CharacterState weakestCharacter = null;
        for (int i = 0; i < targets.Count; i++)
        {
            CharacterState characterState = targets[i];
            if (weakestCharacter == null || characterState.GetHP() < weakestCharacter.GetHP())
            {
                weakestCharacter = characterState;
            }
        }

        return weakestCharacter;
    }

    /// <summary>
    /// Damaged rejects a target at exactly full HP, and Undamaged rejects one below full HP. Both
    /// passes every target. Example: 10 of 10 HP fails Damaged, while 7 of 10 fails Undamaged.
    /// </summary>
    public static bool TargetPassesHealthFilter(CharacterState target, CardEffectData.HealthFilter healthFilter)
    {
        if (healthFilter == CardEffectData.HealthFilter.Damaged && target.GetHP() == target.GetMaxHP())
        {
            return false;
        }

        if (healthFilter == CardEffectData.HealthFilter.Undamaged && target.GetHP() < target.GetMaxHP())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a localization key from "TargetHelper_Unit" plus suffixes, then localizes it. A team
    /// suffix is added unless the mask covers both teams. A plural suffix follows for Room,
    /// RoomHealTargets and Tower, and for FrontInRoom and BackInRoom only when both teams are
    /// targeted. Example: Room, Monsters and no source gives "TargetHelper_Unit_Monster_Plural".
    /// </summary>
    private static string GetTargetUnitsString(TargetMode targetMode, Team.Type targetTeamType, Team.Type sourceTeamType = Team.Type.None)
    {
        string targetString = "TargetHelper_Unit";
        if (!targetTeamType.HasFlag(Team.Type.Heroes) || !targetTeamType.HasFlag(Team.Type.Monsters))
        {
            // With no source team the suffix names the team: only an exact Heroes mask gives
            // _Hero, and anything else gives _Monster. With a source team, it gives _Friendly when
            // the masks match and _Enemy otherwise.
            if (sourceTeamType == Team.Type.None)
            {
                targetString += targetTeamType == Team.Type.Heroes ? "_Hero" : "_Monster";
            }
            else
            {
                targetString += targetTeamType == sourceTeamType ? "_Friendly" : "_Enemy";
            }
        }

        switch (targetMode)
        {
            case TargetMode.Room:
            case TargetMode.RoomHealTargets:
            case TargetMode.Tower:
                targetString += "_Plural";
                break;
            case TargetMode.FrontInRoom:
            case TargetMode.BackInRoom:
                if (Team.HasFlags(targetTeamType, Team.Type.Heroes, Team.Type.Monsters))
                {
                    targetString += "_Plural";
                }
                break;
        }

        return targetString.Localize();
    }

    /// <summary>
    /// False only for DropTargetCharacter aimed at both teams. Every other combination needs a
    /// target description.
    /// </summary>
    public static bool IsTargetStringRequired(TargetMode targetMode, Team.Type targetTeamType)
    {
        return (targetMode != TargetMode.DropTargetCharacter ||
               !(Team.HasFlags(targetTeamType, Team.Type.Heroes, Team.Type.Monsters))
               );
    }

    /// <summary>
    /// When a drop-target effect has a drop spot, replaces both the targets and the recorded last
    /// targets with the single character at that spot. The character must pass the subtype, team
    /// and boss checks; otherwise both lists are left empty. Without a drop spot or that mode,
    /// nothing changes.
    /// </summary>
    public static void CheckTargetsOverride(CardEffectState effectState, List<CharacterState> targets, SpawnPoint dropLocation, SubtypeData targetSubtype)
    {
        if (effectState.GetTargetMode() == TargetMode.DropTargetCharacter 
            && dropLocation != null)
        {
            // Drop Spaces should only have 1 target for the first effect
            targets.Clear();
            lastTargetedCharacters.Clear();
            CharacterState target = dropLocation.GetCharacterState();
            if (target != null)
            {
                if(!target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, targetSubtype))
                {
                    return;
                }
                if(!effectState.GetTargetTeamType().HasFlag(target.GetTeamType()))
                {
                    return;
                }
                if(effectState.GetTargetIgnoreBosses() && target.IsAnyBoss())
                {
                    return;
                }

                targets.Add(target);
                lastTargetedCharacters.Clear();
                lastTargetedCharacters.Add(target);
            }
        }
    }

    /// <summary>
    /// True when no effect of the card targets a dropped-on character or the caster, so the card
    /// applies to the room. A null card gives false.
    /// </summary>
    public static bool IsCardDropTargetRoom(CardState card, bool fromEffectData = false)
    {
        if (card == null)
        {
            return false;
        }

        return !card.DoesAnyEffectTarget(TargetMode.DropTargetCharacter, fromEffectData) && !card.DoesAnyEffectTarget(TargetMode.Self, fromEffectData);
    }

    /// <summary>
    /// Reusable attack record whose lists are preallocated with room for 16 entries. Each
    /// SetAttackInfo overload calls Clear first, so nothing from a previous attack leaks into the
    /// next.
    /// </summary>
    public class AttackInfo
    {
        public CharacterState attacker;
        public List<CharacterState> defenders = new List<CharacterState>(16);
        public CharacterState defenderNearest;
        public List<CharacterState> othersInRoom = new List<CharacterState>(16);
        /// <summary>
        /// Set only by the overload that takes a single attacker and a hero manager, which has no
        /// defender list.
        /// </summary>
        public bool defenderIsTower;

        public void Clear()
        {
            attacker = null;
            defenders.Clear();
            defenderNearest = null;
            othersInRoom.Clear();
            defenderIsTower = false;
        }
    }

    /// <summary>
    /// Fills the record for an attack on the given targets. othersInRoom holds everyone in
    /// data.roomIndex except the attacker and the defenders. If selfTarget is null it logs and
    /// returns the cleared record.
    /// </summary>
    public static AttackInfo SetAttackInfo(AttackInfo attackInfo, CollectTargetsData data, List<CharacterState> targets, ICoreGameManagers coreGameManagers)
    {
        attackInfo.Clear();

        attackInfo.attacker = data.selfTarget;
        if (attackInfo.attacker == null)
        {
            Log.Error(LogGroups.Engine, "[TargetHelper.SetAttackInfo] Invalid attacker param passed");
            return attackInfo;
        }

        attackInfo.defenders.AddRange(targets);
        // Heroes are added before monsters, so othersInRoom keeps that order after the removals
        // below.
        coreGameManagers.GetHeroManager().AddCharactersInRoomToList(attackInfo.othersInRoom, data.roomIndex);
        coreGameManagers.GetMonsterManager().AddCharactersInRoomToList(attackInfo.othersInRoom, data.roomIndex);
        attackInfo.othersInRoom.Remove(attackInfo.attacker);

        foreach (CharacterState defender in attackInfo.defenders)
        {
            attackInfo.othersInRoom.Remove(defender);
        }

        // The starting distance is never compared, because the first defender is always taken
        // while defenderNearest is null. Only horizontal distance counts, and ties keep the
        // earlier defender. Example: attacker at x 0 and defenders at x 3 and -2 picks the one at
        // -2.
        float nearestDefenderDistance = 0f;
        foreach (CharacterState defender in attackInfo.defenders)
        {
            float distance = Mathf.Abs(attackInfo.attacker.transform.position.x - defender.transform.position.x);
            if (attackInfo.defenderNearest == null || distance < nearestDefenderDistance)
            {
                attackInfo.defenderNearest = defender;
                nearestDefenderDistance = distance;
            }
        }

        return attackInfo;
    }

    /// <summary>
    /// Sets up a record with no attacker or defenders, listing only the heroes and monsters in the
    /// room.
    /// </summary>
    public static AttackInfo SetAttackInfo(AttackInfo attackInfo, HeroManager heroManager, MonsterManager monsterManager, int roomIndex)
    {
        attackInfo.Clear();

        heroManager.AddCharactersInRoomToList(attackInfo.othersInRoom, roomIndex);
        monsterManager.AddCharactersInRoomToList(attackInfo.othersInRoom, roomIndex);

        return attackInfo;
    }

    /// <summary>
    /// Sets up an attack on the tower. There is no defender list, defenderIsTower is set, and
    /// othersInRoom holds only the room's heroes other than the attacker.
    /// </summary>
    public static AttackInfo SetAttackInfo(AttackInfo attackInfo, CharacterState attacker, HeroManager heroManager, int roomIndex)
    {
        attackInfo.Clear();

        attackInfo.attacker = attacker;
        attackInfo.defenderIsTower = true;

        heroManager.AddCharactersInRoomToList(attackInfo.othersInRoom, roomIndex);
        attackInfo.othersInRoom.Remove(attackInfo.attacker);

        return attackInfo;
    }

    /// <summary>
    /// Effect types counted as reaching beyond one room when previewing, whatever their target
    /// mode. CardImpactsMultipleRooms maps each of them to Tower.
    /// </summary>
    private static HashSet<Type> cardEffectsThatCanImpactMultipleRooms = new HashSet<Type>()
    {
        typeof(CardEffectAdjustDragonsHoard),
        typeof(CardEffectAdvanceMoonPhase),
        typeof(CardEffectSetMoonPhase),
        typeof(CardEffectBump),
        typeof(CardEffectUnitAbilityTeleport),
        typeof(CardEffectFloorRearrange),
        typeof(CardEffectRoomAbilityBumpToCurrentRoom)
    };

    /// <summary>
    /// Static field initializers run in textual order, so this set must stay below the type set it
    /// reads. Placed above it, Select would run on a null set.
    /// </summary>
    private static HashSet<string> cardEffectsThatCanImpactMultipleRoomsStateNames = new HashSet<string>(cardEffectsThatCanImpactMultipleRooms.Select(t => t.Name));

    /// <summary>
    /// Reports whether the effect's target mode counts as multi-room, as decided by
    /// TargetModeExtensions.
    /// </summary>
    public static bool GetIsMultiRoomTargeting(CardEffectState effectState)
    {
        return TargetModeExtensions.GetIsMultiRoomTargeting(effectState.GetTargetMode());
    }

    /// <summary>
    /// Extension method that removes dead or destroyed characters in place, walking backwards so
    /// each RemoveAt keeps the remaining indices valid.
    /// </summary>
    public static void PruneDeadTargets(this List<CharacterState> targets)
    {
        for (int i = targets.Count - 1; i >= 0; i--)
        {
            CharacterState character = targets[i];
            if (character.IsDead || character.IsDestroyed)
            {
                targets.RemoveAt(i);
            }
        }
    }
}
