/*
 * Stages the animations of an attack, runs cheat and debug hooks, writes determinism logs, starts
 * tutorial coroutines and keeps the next-turn energy and card-draw previews current. The movement
 * coroutines each start movements on several characters at once, collect MovementDoneToken values
 * and yield until all report done: background fades, a teleport and its return to spawn points,
 * and a projectile flight tweened with DOTween. Projectiles and sweeps are tracked in
 * projectileTweenGameObjects and given despawn sequences from tweenList. Adding or removing
 * characters and applying status effects recompute the energy and draw previews and dispatch them
 * to the UI, except in preview mode.
 */
#define LANSALIX_LOGGING_ENABLED

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed partial class CombatManager : MonoBehaviour, IProvider, IClient, ICharacterNotifications
{
    #region publicfunctions

    /// <summary>
    /// Starts every movement first and only then waits, so all characters animate together. With
    /// background true, living others in the room fade back using the balance data's alpha,
    /// grayscale and Z settings; with false they come out with argument 0. The attacker and
    /// defenders are pulled out of the background with arguments 2 and 1 under either flag.
    /// </summary>
    private IEnumerator DoBackgroundMoveAnimations(TargetHelper.AttackInfo attackInfo, bool background = true)
    {
        float backgroundFadeTime = ActiveTiming.BackgroundFadeTime;
        float backgroundFadeAlpha = GetBalanceData().GetCharacterAnimationData().backgroundFadeAlpha;
        float backgroundFadeDetailsAlpha = GetBalanceData().GetCharacterAnimationData().backgroundFadeDetailsAlpha;
        float backgroundFadeGrayscale = GetBalanceData().GetCharacterAnimationData().backgroundGrayscale;
        float backgroundFadeZ = GetBalanceData().GetCharacterAnimationData().backgroundFadeDistZ;
        float backgroundFadeDelayFollowUp = ActiveTiming.BackgroundFadeDelayAfter;
        // Sized for every other character, every defender and the attacker, the most tokens this
        // method can collect.
        List<CharacterState.MovementDoneToken> movingChars = new(attackInfo.othersInRoom.Count + attackInfo.defenders.Count + 1); // One attacker.

        // Start moving others in the room to the background
        foreach (CharacterState other in attackInfo.othersInRoom)
        {
            // Dead characters are neither moved nor waited on.
            if (!other.IsDead)
            {
                if (background)
                {
                    CharacterState.MovementDoneToken movementDone = other.DoMovementBackgroundIn(backgroundFadeTime, backgroundFadeAlpha, backgroundFadeDetailsAlpha, backgroundFadeGrayscale, backgroundFadeZ);
                    // A token that is already done is not stored, so an instant movement adds
                    // nothing to the wait.
                    if (!movementDone.IsDone())
                    {
                        movingChars.Add(movementDone);
                    }
                }
                else
                {
                    CharacterState.MovementDoneToken movementDone = other.DoMovementBackgroundOut(backgroundFadeTime, 0);
                    if (!movementDone.IsDone())
                    {
                        movingChars.Add(movementDone);
                    }
                }
            }
        }

        // The attacker is moved only when it is currently in the Background state.
        if (attackInfo.attacker != null && !attackInfo.attacker.IsDead)
        {
            if (attackInfo.attacker.GetMovementState() == CharacterState.MovementState.Background)
            {
                CharacterState.MovementDoneToken movementDone = attackInfo.attacker.DoMovementBackgroundOut(backgroundFadeTime, 2);
                if (!movementDone.IsDone())
                {
                    movingChars.Add(movementDone);
                }
            }
        }

        // Start moving defenders to the foreground
        foreach (CharacterState defender in attackInfo.defenders)
        {
            if (!defender.IsDead && defender.GetMovementState() == CharacterState.MovementState.Background)
            {
                CharacterState.MovementDoneToken movementDone = defender.DoMovementBackgroundOut(backgroundFadeTime, 1);
                if (!movementDone.IsDone())
                {
                    movingChars.Add(movementDone);
                }
            }
        }

        // The predicate is true only once every stored token reports done. With no stored tokens
        // it is true on the first check.
        yield return CoreUtil.WaitUntilOrBreak(() =>
        {
            foreach (CharacterState.MovementDoneToken movementDone in movingChars)
            {
                if (!movementDone.IsDone())
                {
                    return false;
                }
            }
            return true;
        });
    }

    /// <summary>
    /// Runs the same routine with background false. Others in the room leave the background, and
    /// the attacker and defenders are handled as they are in the fade-in.
    /// </summary>
    public IEnumerator DoForegroundMoveAnimations(TargetHelper.AttackInfo attackInfo)
    {
        yield return this.DoBackgroundMoveAnimations(attackInfo, false);
    }

    private IEnumerator DoTeleportAnimation(TargetHelper.AttackInfo attackInfo)
    {
        // Needs an attacker and either a nearest defender or a tower target. Otherwise there is
        // nothing to teleport beside.
        if (attackInfo.attacker == null || (attackInfo.defenderNearest == null && !attackInfo.defenderIsTower))
        {
            yield break;
        }

        float teleportTime = ActiveTiming.TeleportTime;
        bool usesTeleport = attackInfo.attacker.GetSourceCharacterData().IsAttackTeleportsToDefender();
        // The separation falls back to 3 world units unless the attacker's UI supplies its own
        // distance.
        float teleportSeparation = attackInfo.attacker.GetCharacterUI().ShouldUseTeleportSeparationDist() ? attackInfo.attacker.GetCharacterUI().GetTeleportSeparationDist() : 3f;
        float towerX = GetBalanceData().GetCharacterAnimationData().teleportTowerWorldX;
        float bossX = GetBalanceData().GetCharacterAnimationData().teleportBossWorldX;

        // Attackers whose data does not teleport end here, after the settings above are read.
        if (!usesTeleport)
        {
            yield break;
        }

        Transform attackTransform = attackInfo.attacker.transform;
        float attackerFacingDir = attackInfo.attacker.GetFacing();

        // The target X starts at the tower's balance X. A nearest defender replaces it: an outer
        // train boss uses the fixed boss X, and any other defender uses its own position.
        float defenderX = towerX;
        if (attackInfo.defenderNearest != null)
        {
            defenderX = attackInfo.defenderNearest.IsOuterTrainBoss() ? bossX : attackInfo.defenderNearest.transform.position.x;
        }

        // Only a nearest defender that is not an outer train boss moves. Tower and boss targets
        // stay where they are.
        bool defenderTeleports = attackInfo.defenderNearest != null && !attackInfo.defenderNearest.IsOuterTrainBoss();

        // Calculate positions
        float attackerPositionX = defenderX + teleportSeparation * -attackerFacingDir;
        // The attacker lands teleportSeparation behind the target on its facing side. Example:
        // defenderX 10, separation 3, facing +1 gives attackerPositionX 7 and defenderPositionX
        // 10.
        float defenderPositionX = defenderX;

        // A target spot that would send the attacker against its facing is replaced: the attacker
        // stays and the defender is placed in front of it instead. Example: attacker at 8 facing
        // +1 with a computed 7 gives (7 - 8) * 1 = -1, so the attacker stays at 8 and the defender
        // goes to 11.
        if ((attackerPositionX - attackTransform.position.x) * attackerFacingDir < 0)
        {
            attackerPositionX = attackTransform.position.x;
            defenderPositionX = attackTransform.position.x + teleportSeparation * attackerFacingDir;
        }

        // Start attacker teleport
        CharacterState.MovementDoneToken movementDoneAttacker = attackInfo.attacker.DoMovementTeleportingIn(teleportTime, attackerPositionX, true);
        // When the defender stays put, the wait below checks the default token for it.
        CharacterState.MovementDoneToken movementDoneDefender = defenderTeleports ? attackInfo.defenderNearest.DoMovementTeleportingIn(teleportTime, defenderPositionX, false) : default;

        yield return CoreUtil.WaitUntilOrBreak(() =>
        {
            return movementDoneAttacker.IsDone() && movementDoneDefender.IsDone();
        });
    }

    /// <summary>
    /// Sends the living attacker and nearest defender back to the X of their own spawn points. It
    /// does not check whether either one teleported.
    /// </summary>
    private IEnumerator DoUnTeleportAnimation(TargetHelper.AttackInfo attackInfo)
    {
        float teleportTime = ActiveTiming.TeleportTime;

        // Stays default when the attacker is missing, dead or has no spawn point. The defender
        // token below follows the same rule.
        CharacterState.MovementDoneToken movementDoneAttacker = default;
        if (attackInfo.attacker != null && !attackInfo.attacker.IsDead)
        {
            if (attackInfo.attacker.GetSpawnPoint() != null)
            {
                movementDoneAttacker = attackInfo.attacker.DoMovementTeleportingOut(teleportTime, attackInfo.attacker.GetSpawnPoint().GetPosition().x);
            }
        }

        CharacterState.MovementDoneToken movementDoneDefender = default;
        if (attackInfo.defenderNearest != null && !attackInfo.defenderNearest.IsDead)
        {
            if (attackInfo.defenderNearest.GetSpawnPoint() != null)
            {
                movementDoneDefender = attackInfo.defenderNearest.DoMovementTeleportingOut(teleportTime, attackInfo.defenderNearest.GetSpawnPoint().GetPosition().x);
            }
        }

        yield return CoreUtil.WaitUntilOrBreak(() =>
        {
            return movementDoneAttacker.IsDone() && movementDoneDefender.IsDone();
        });
    }

    /// <summary>
    /// Returns false as soon as any living attacker, defender or other character in the room is
    /// still in HitReact. Dead characters are ignored, and it returns true when none are reacting.
    /// </summary>
    private bool HitReactAnimsAreDone(TargetHelper.AttackInfo attackInfo)
    {
        if (attackInfo.attacker != null && !attackInfo.attacker.IsDead)
        {
            if (attackInfo.attacker.GetMovementState() == CharacterState.MovementState.HitReact)
            {
                return false;
            }
        }

        foreach (CharacterState defender in attackInfo.defenders)
        {
            if (!defender.IsDead && defender.GetMovementState() == CharacterState.MovementState.HitReact)
            {
                return false;
            }
        }

        foreach (CharacterState other in attackInfo.othersInRoom)
        {
            if (!other.IsDead && other.GetMovementState() == CharacterState.MovementState.HitReact)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns null whenever no projectile should fly. A boss spell cast takes the place of a
    /// projectile, and its VFX play inside CastTldSpell before the null is returned.
    /// </summary>
    private GameObject SpawnAttackerProjectile(CharacterState attacker)
    {
        if (CastTldSpell(attacker))
        { 
            return null;
        }

        if (attacker.GetSourceCharacterData().IsAttackTeleportsToDefender())
        {
            return null; // Projectiles don't make sense for teleport attacks.
        }

        // The speed depends on IsPyreHeart. A zero or negative speed turns projectiles off, which
        // also keeps FlyProjectile from dividing by a non-positive speed.
        float projectileSpeed = attacker.IsPyreHeart() ? ActiveTiming.PyreProjectileSpeed : ActiveTiming.UnitProjectileSpeed;

        if (projectileSpeed <= 0)
        {
            return null; // Shortcut from non-vfx considerations.
        }

        VfxAtLoc vfxAtLoc = attacker.GetSourceCharacterData().GetProjectilePrefab();
        // The prefab is chosen by the attacker's facing. A character without projectile data gives
        // null here and ends below.
        GameObject prefab = vfxAtLoc?.GetVfxPrefab(attacker.GetFacing());

        if (prefab == null)
        {
            return null;
        }

        // The pool is set up for this prefab before the spawn call.
        vfxManager.SetupVfxPool(prefab, null);
        Vector3 startPt = attacker.GetCharacterUI().GetProjectileStartPt(vfxAtLoc.GetSpawnLocation());
        return vfxManager.SpawnVfx(prefab, startPt, CharacterUI.GetVfxRotation(vfxAtLoc.GetFacing(), attacker.GetFacing()), true, true);
    }

    /// <summary>
    /// Tweens an already spawned projectile in a straight line to the target's hit point, then
    /// schedules its despawn. For a sweep it first continues to a team-specific end X. A null
    /// projectile ends at once, so callers can pass SpawnAttackerProjectile's result directly.
    /// </summary>
    private IEnumerator FlyProjectile(GameObject projectile, CharacterState attacker, int targetIdx, List<CharacterState> targets, bool sweep)
    {
        if (projectile == null)
        {
            yield break;
        }

        // With isSingleTargetAttack true, only target index 0 flies, and that flight also counts
        // as the last target below.
        bool isSingleTargetAttack = true;
        if (isSingleTargetAttack && targetIdx > 0)
        {
            yield break;
        }

        float projectileSpeed = attacker.IsPyreHeart() ? ActiveTiming.PyreProjectileSpeed : ActiveTiming.UnitProjectileSpeed;
        CharacterState target = targets[targetIdx];
        bool isFirstTarget = targetIdx == 0;
        bool isLastTarget = isSingleTargetAttack || targetIdx == targets.Count - 1;
        Vector3 startPt = projectile.transform.position;
        Vector3 endPt = target.GetCharacterUI().GetProjectileHitPt();

        // Pyre heart attackers and non-first targets keep the start height, so the path stays
        // flat.
        if (attacker.IsPyreHeart() || !isFirstTarget)
        {
            endPt.y = startPt.y;
        }

        // The projectile stays in projectileTweenGameObjects for as long as this tween moves it.
        projectileTweenGameObjects.Add(projectile);

        // Duration is distance over speed: 12 units at 24 units per second gives 0.5 seconds. Here
        // the speed is the same value SpawnAttackerProjectile requires to be above zero.
        float endPtSeconds = (startPt - endPt).magnitude / projectileSpeed;

        // The coroutine resumes only when the tween completes, so the code after it runs at the
        // moment of the hit.
        yield return projectile.transform.DOMove(endPt, endPtSeconds).SetEase(Ease.Linear).WaitForCompletion();
        // Hit happens.
        projectileTweenGameObjects.Remove(projectile);

        // Only the last target's flight schedules a despawn.
        if (isLastTarget)
        {
            // Read once and used by both branches: the projectile waits this long after it stops
            // moving before it is stopped.
            float projectileDespawnDelay = GetProjectileDespawnDelay(projectile);
            // A sweep carries on past the target to the team's end X at the same height, depth and
            // speed. It is skipped when the target is a pyre heart.
            if (sweep && !target.IsPyreHeart()) // Do an additional end point.
            {
                float projectileEndPtX = GetBalanceData().GetSweepProjectileEndWorldX(attacker.GetTeamType());
                Vector3 sweepEndPt = new(projectileEndPtX, endPt.y, endPt.z);
                float sweepEndPtSeconds = (projectile.transform.position - sweepEndPt).magnitude / projectileSpeed;

                // Tracked again for the sweep and the delay that follows, and removed in
                // OnComplete.
                projectileTweenGameObjects.Add(projectile);

                tweenList.Prune();
                Sequence sequence = tweenList.CreateSequence("");
                sequence.Append(projectile.transform.DOMove(sweepEndPt, sweepEndPtSeconds).SetEase(Ease.Linear));
                sequence.AppendInterval(projectileDespawnDelay);
                sequence.OnComplete(() =>
                {
                    GameVFXManager.StopVfxGently(projectile);
                    projectileTweenGameObjects.Remove(projectile);
                });
            }
            else
            {
                // Without a sweep the projectile waits at the hit point for the despawn delay. It
                // is not tracked again in projectileTweenGameObjects.
                tweenList.Prune();
                Sequence sequence = tweenList.CreateSequence("");
                sequence.AppendInterval(projectileDespawnDelay);
                sequence.OnComplete(() =>
                {
                    GameVFXManager.StopVfxGently(projectile);
                });
            }
        }
    }

    /// <summary>
    /// Reads VFXData only from the first child. A null projectile, no children or no component
    /// gives 0, so the projectile is stopped without delay.
    /// </summary>
    private static float GetProjectileDespawnDelay(GameObject projectile)
    {
        if (projectile != null)
        {
            if (projectile.transform.childCount > 0)
            {
                VFXData vfxData = projectile.transform.GetChild(0).GetComponent<VFXData>();

                if (vfxData != null)
                {
                    return vfxData.GetProjectileDespawnDelay();
                }
            }
        }
        return 0f;
    }

    /// <summary>
    /// Applies only to a character that is both IsTrueFinalBoss and IsOuterTrainBoss. It shows the
    /// caster VFX, fires the BossSpellCast note on the character that has the mesh, and shows the
    /// room VFX in the caster's current room. Returning true makes SpawnAttackerProjectile skip the
    /// projectile.
    /// </summary>
    private bool CastTldSpell(CharacterState attacker)
    {
        if (!attacker.IsTrueFinalBoss())
        {
            return false;
        }
        if (!attacker.IsOuterTrainBoss())
        {
            return false;
        }
        attacker.GetCharacterUI().ShowEffectVFX(
            attacker,
            attacker.GetCharacterStateThatHasMesh().GetSourceCharacterData().GetBossSpellCastVfx());
        attacker.GetCharacterStateThatHasMesh().GetCharacterUI().OnAnimEvent(CharacterUI.AnimNote.BossSpellCast);
        roomManager.GetRoom(attacker.GetCurrentRoomIndex()).ShowEffectVFX(
            vfxManager,
            attacker.GetCharacterStateThatHasMesh().GetSourceCharacterData().GetBossRoomSpellCastVfx());
        return true;
    }

    #endregion // publicfunctions

    #region cheatfunctions

    /// <summary>
    /// When set, every character shows its cheat id and every room shows its hitbox.
    /// Cheat_ToggleUnitInfo keeps the two in step.
    /// </summary>
    public bool CheatUnitInfoEnabled { get; private set; }

    /// <summary>
    /// Flips the flag and pushes the new value to every hero and monster, skipping null slots, and
    /// to every room.
    /// </summary>
    public void Cheat_ToggleUnitInfo()
    {
        CheatUnitInfoEnabled = !CheatUnitInfoEnabled;

        for (int i = 0; i < heroManager.GetNumCharacters(); i++)
        {
            CharacterState character = heroManager.GetCharacter(i);
            if (character != null)
                character.GetCharacterUI().DisplayCheatIds(CheatUnitInfoEnabled);
        }
        for (int i = 0; i < monsterManager.GetNumCharacters(); i++)
        {
            CharacterState character = monsterManager.GetCharacter(i);
            if (character != null)
                character.GetCharacterUI().DisplayCheatIds(CheatUnitInfoEnabled);
        }

        for (int i = 0; i < roomManager.GetNumRooms(); i++)
        {
            RoomState room = roomManager.GetRoom(i);
            room.DisplayHitbox(CheatUnitInfoEnabled);
        }
    }

    /// <summary>
    /// An id is one letter followed by an integer: 'E' looks in heroManager and 'P' in
    /// monsterManager. Example: "P3" asks monsterManager for index 3. "P", "", null, "Px" and "X2"
    /// each return UnitMarkerParseError.
    /// </summary>
    public CheatManager.CheatTestResult Cheat_TryGetCharacterById(string unitId, out CharacterState value)
    {
        value = null;

        if (string.IsNullOrEmpty(unitId) || unitId.Length < 2 || !int.TryParse(unitId[1..], out int idx))
        {
            return CheatManager.CheatTestResult.UnitMarkerParseError;
        }

        switch (unitId[0])
        {
            case 'E':
                value = heroManager.Cheat_GetCharacterById(idx);
                break;
            case 'P':
                value = monsterManager.Cheat_GetCharacterById(idx);
                break;
            default:
                return CheatManager.CheatTestResult.UnitMarkerParseError;
        }

        // Parse failures and unknown prefixes have already returned, so a null here means the
        // lookup itself found nothing.
        return value == null ? CheatManager.CheatTestResult.UnitNotFound : CheatManager.CheatTestResult.Pass;
    }

    /// <summary>
    /// The coroutine runs on this component. The callback goes through Cheat_OnEffectsFiredCallback
    /// only after SetUnitAbility has finished.
    /// </summary>
    public void Cheat_SetUnitAbility(CharacterState characterState, CardData cardData, Action callback)
    {
        StartCoroutine(Cheat_SetUnitAbilityCoroutine(characterState, cardData, callback));
    }

    IEnumerator Cheat_SetUnitAbilityCoroutine(CharacterState characterState, CardData cardData, Action callback)
    {
        yield return characterState.SetUnitAbility(cardData);
        yield return Cheat_OnEffectsFiredCallback(callback, characterState, null);
    }

    /// <summary>
    /// Lazy: heroes come first, then monsters, read from each manager's read-only list while the
    /// caller enumerates.
    /// </summary>
    public IEnumerable<CharacterState> Cheat_GetAllCharacters()
    {
        foreach (CharacterState character in heroManager.GetCharactersReadOnly())
        {
            yield return character;
        }

        foreach (CharacterState character in monsterManager.GetCharactersReadOnly())
        {
            yield return character;
        }
    }

    /// <summary>
    /// Pass only when the room exists and holds zero characters of the given team. A missing room
    /// gives Fail.
    /// </summary>
    public void Cheat_RoomValidateEmpty(Team.Type teamType, int roomIndex, out CheatManager.CheatTestResult result)
    {
        RoomState room = roomManager.GetRoom(roomIndex);
        if (room == null)
        {
            result = CheatManager.CheatTestResult.Fail;
            return;
        }

        int currentSize = room.GetNumCharacters(teamType, true);
        result = currentSize == 0 ? CheatManager.CheatTestResult.Pass : CheatManager.CheatTestResult.Fail;
    }

    /// <summary>
    /// Turns an absolute capacity into a change from the current monster maximum. Example: max 5
    /// and a request of 7 adjust by +2, and a request of 3 adjusts by -2. A missing room ends
    /// without a change.
    /// </summary>
    public IEnumerator Cheat_SetCapacity(int capacity, int roomIndex)
    {
        RoomState room = roomManager.GetRoom(roomIndex);
        if (room == null)
        {
            yield break;
        }

        int currentCapacity = room.GetCapacityInfo(Team.Type.Monsters).max;

        int difference = capacity - currentCapacity;

        yield return room.AdjustCapacity(Team.Type.Monsters, difference, true);
    }

    /// <summary>
    /// A null argument keeps the room's current value. Passing only corruptionMax, for example,
    /// leaves the current corruption as it is.
    /// </summary>
    public IEnumerator Cheat_SetCorruption(int? corruption, int? corruptionMax, int roomIndex)
    {
        RoomState room = roomManager.GetRoom(roomIndex);
        if (room == null)
        {
            yield break;
        }

        corruption ??= room.GetCurrentCorruption();
        corruptionMax ??= room.GetMaxCorruption();

        yield return room.AdjustCorruption(this, relicManager, corruption.Value, corruptionMax.Value, false);
    }

    public Vector3 Cheat_GetCameraPosition()
    {
        return gameCamera.MainCameraPosition;
    }

    /// <summary>
    /// Steps cheatShakeLevel through 0, 1, 2, 3 and back to 0 on each call: from 3, the increment
    /// gives 4 and 4 % 4 is 0. The player's camera-shake setting is still passed along.
    /// </summary>
    public void Cheat_ShakeCamera()
    {
        cheatShakeLevel = ++cheatShakeLevel % 4;
        gameCamera.DoDamageShake(saveManager.GetCameraShakeEnabled(), (CharacterState.DamageShake)cheatShakeLevel);
    }

    #endregion // cheatfunctions

    #region determinism

    /// <summary>
    /// Builds one determinism line: the tower HP, five card piles and a JSON-like array of
    /// characters. The shared builder is cleared first, so nothing left from an earlier use leaks
    /// in. The exhausted pile is logged under the label ConsumedPile.
    /// </summary>
    public void DeterminismLogTurnBegin()
    {
        StringBuilder builder = SaveManager.DeterminsimLog.stringBuilder;
        builder.Clear();

        builder.Append("Hand [");
        SaveManager.DeterminismLogSetupCards_GetCardsDesc(builder, false, cardManager.GetHand());
        builder.Append("] DrawPile [");
        SaveManager.DeterminismLogSetupCards_GetCardsDesc(builder, false, cardManager.GetDrawPile());
        builder.Append("] DiscardPile [");
        SaveManager.DeterminismLogSetupCards_GetCardsDesc(builder, false, cardManager.GetDiscardPile());
        builder.Append("] ConsumedPile [");
        SaveManager.DeterminismLogSetupCards_GetCardsDesc(builder, false, cardManager.GetExhaustedPile());
        builder.Append("] EatenPile [");
        SaveManager.DeterminismLogSetupCards_GetCardsDesc(builder, false, cardManager.GetEatenPile());

        builder.Append("] Chars [");
        builder.Append("{ \"chars\": [");
        // One loop covers both teams through a combined index. With 2 heroes and 3 monsters, j = 3
        // reads monster index 3 - 2 = 1.
        for (int j = 0; j < heroManager.GetNumCharacters() + monsterManager.GetNumCharacters(); j++)
        {
            ICharacterManager manager = j < heroManager.GetNumCharacters() ? heroManager : monsterManager;
            int index = j < heroManager.GetNumCharacters() ? j : j - heroManager.GetNumCharacters();
            CharacterState character = manager.GetCharacter(index);
            Team.Type teamType = manager.GetTeamType();

            // Only the entries after the first are preceded by a separator, which keeps the array
            // well formed.
            if (j > 0)
                builder.Append(", ");

            builder.Append("{");
            builder.Append("\"side\": \"");
            builder.Append(teamType);
            builder.Append("\", \"name\": \"");
            // Each field goes through a null-conditional chain, so a missing character, data,
            // spawn point or room logs "null" or -1 instead of throwing.
            builder.Append(GameObjectUtil.OrNull(character)?.GetSourceCharacterData()?.GetAssetKey() ?? "null");
            builder.Append("\", \"room\": \"");
            builder.Append(GameObjectUtil.OrNull(character)?.GetSpawnPoint()?.GetRoomOwner()?.GetRoomIndex() ?? -1);
            builder.Append("\", \"order\": \"");
            builder.Append(GameObjectUtil.OrNull(character)?.GetSpawnPoint()?.GetIndexInRoom() ?? -1);
            builder.Append("\", \"strength\": \"");
            builder.Append(GameObjectUtil.OrNull(character)?.GetAttackDamage() ?? -1);
            builder.Append("\", \"health\": \"");
            builder.Append(GameObjectUtil.OrNull(character)?.GetHP() ?? -1);
            builder.Append("\"}");
        }
        // Closes the chars array and its object, then the Chars bracket opened above.
        builder.Append("] }");

        builder.Append("]");

        Log.Info(LogGroups.Determinism, $"TurnBegin TowerHP [{saveManager.GetTowerHP()}] {builder}", LogOptions.None);
    }

    /// <summary>
    /// Uses the same shared builder as the turn-begin log and prefixes the output with the caller's
    /// label.
    /// </summary>
    private void DeterminismLogHand(string label)
    {
        StringBuilder builder = SaveManager.DeterminismLogSetupCards_GetCardsDesc(SaveManager.DeterminsimLog.stringBuilder, true, cardManager.GetHand());
        Log.Info(LogGroups.Determinism, $"{label} Hand [{builder}]", LogOptions.None);
    }

    #endregion // determinism

    #region FTUE
    public IEnumerator TryExhaustIntroFtue()
    {
        yield return combatFtue.TryExhaustIntroCoroutine();
    }

    /// <summary>
    /// The capacity tutorial is skipped in preview mode. The other two tutorial coroutines always
    /// pass through to combatFtue.
    /// </summary>
    public IEnumerator TryCapacityFtue()
    {
        if (!saveManager.PreviewMode)
        {
            yield return combatFtue.TryCapacityIntroCoroutine(monsterManager, roomManager);
        }
    }

    public IEnumerator TryUnitAbilityReplaceCoroutine(CharacterState character)
    { 
        yield return combatFtue.TryUnitAbilityReplaceCoroutine(character, gameCamera);
    }

    #endregion // FTUE

    #region privatefunctions

    /// <summary>
    /// Monsters are processed before heroes.
    /// </summary>
    private void ProcessRemovals()
    {
        monsterManager.ProcessRemovals();
        heroManager.ProcessRemovals();
    }

    /// <summary>
    /// Returns a sound gate handle that the caller later hands to ReleaseIgnoreDuplicateCuesHandle.
    /// With ignoreGameSpeed true a gate is always opened. Otherwise a gate opens only at Fast game
    /// speed or above, and slower speeds get INVALID_SOUND_GATE.
    /// </summary>
    public int IgnoreDuplicateSounds(bool ignoreGameSpeed = false)
    {
        bool ignoreSounds = true;

        if (!ignoreGameSpeed)
        {
            ignoreSounds = saveManager.GetActiveGameSpeed() >= SaveManager.GameSpeed.Fast;
        }
        
        if (!ignoreSounds)
        {
            return SoundManager.INVALID_SOUND_GATE;
        }

        return soundManager.IgnoreDuplicateSoundCues();
    }

    public void ReleaseIgnoreDuplicateCuesHandle(int soundGateId)
    {
        soundManager.ReleaseIgnoreDuplicateCuesHandle(soundGateId);
    }

    /// <summary>
    /// The shared updateCharacterStates list is cleared before each room is filled, so characters
    /// from the previous room are not applied again.
    /// </summary>
    private void RefreshCharacterUIVisuals()
    {
        for (int roomIdx = 0; roomIdx < roomManager.GetNumRooms(); roomIdx++)
        {
            RoomState relatedRoom = roomManager.GetRoom(roomIdx);
            updateCharacterStates.Clear();
            relatedRoom.AddCharactersToList(updateCharacterStates, Team.Type.Heroes | Team.Type.Monsters, false, true);

            foreach (CharacterState characterState in updateCharacterStates)
            {
                characterState.GetCharacterUI().ApplyStateToUI(characterState, popupNotificationManager, int.MaxValue, true, true);
            }
        }
    }

    /// <summary>
    /// In the deployment phase, energy is start-of-turn energy plus the deployment bonus. Otherwise
    /// it is start-of-turn energy, or 0 when a relic conserves energy. Temporary effects then add
    /// each room's modifier and both stored modifiers. Example: base 3, a room +1 and next turn +2
    /// give 6.
    /// </summary>
    private int GetModifiedEnergyPerTurn(bool includeTemporaryEffects = true, bool isDeploymentPhase = false)
    {
        int energy = 0;

        if (isDeploymentPhase)
        {
            energy = allGameData.GetBalanceData().GetStartOfTurnEnergy() + allGameData.GetBalanceData().GetStartOfDeploymentPhaseEnergy();
        }
        else
        {
            energy = relicManager.ShouldConserveEnergyStartOfTurn() ? 0 : allGameData.GetBalanceData().GetStartOfTurnEnergy();
        }

        if (includeTemporaryEffects)
        {
            for (int i = 0; i < roomManager.GetNumRooms(); ++i)
            {
                RoomState room = roomManager.GetRoom(i);

                if (room != null)
                {
                    energy += room.GetRoomStateModifiedEnergy(heroManager, monsterManager, roomManager);
                }
            }

            energy += modifiedEnergyNextTurn;
            energy += modifiedEnergyEveryTurn;
        }

        return energy;
    }

    /// <summary>
    /// Adds the relic's per-turn change and clamps the sum to 0 through max energy. Example: 6 plus
    /// 2 with a max of 7 gives 7. The deployment flag is never passed here, so the non-deployment
    /// base is always used.
    /// </summary>
    private int GetEnergyNextTurn(bool includeTemporaryEffects = true) => Mathf.Clamp(GetModifiedEnergyPerTurn(includeTemporaryEffects) + relicManager.GetEnergyPerTurnModification(), 0, GetBalanceData().GetMaxEnergy());

    /// <summary>
    /// The base value leaves out temporary effects and the modified value includes them. The
    /// first-turn and moon-phase relic bonuses are added after GetEnergyNextTurn clamps, so that
    /// clamp does not cover them.
    /// </summary>
    private void DispatchEnergyNextTurnSignal()
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        int energyNextTurn = GetEnergyNextTurn(false);
        int energyNextTurnWithTemporary = GetEnergyNextTurn(true);

        if (relicManager != null)
        {
            // A turnCounter of 0 marks the first player turn of the combat, the only turn that
            // gets the first-combat relic bonus.
            if (turnCounter == 0) //first player combat turn
            {
                relicManager.GetFirstCombatRelicEnergyBonus(ref energyNextTurnWithTemporary);
            }
            relicManager.GetMoonPhaseRelicEnergyBonus(ref energyNextTurnWithTemporary);
        }

        energyNextTurnChangedSignal.Dispatch(new BattleResourceIncreaseDisplay.Data()
        {
            baseValue = energyNextTurn,
            modifiedValue = energyNextTurnWithTemporary,
            highlightModification = true
        });
    }

    /// <summary>
    /// Marks the combat state as changed only during the monster turn, with battle preview on and
    /// the trigger queue not running.
    /// </summary>
    public void OnCardPileChanged(CardManager.CardPileInformation information)
    {
        if (combatPhase == Phase.MonsterTurn && saveManager.GetBattlePreviewEnabled() && !IsRunningTriggerQueue)
        {
            combatStateChanged = true;
        }
    }

    /// <summary>
    /// The draw-count modifier counts only toward the temporary value. Both values are clamped to 0
    /// through max hand size. Example: 6 temporary plus 2 with a hand size of 7 gives 7.
    /// </summary>
    public void DispatchCardDrawNextTurnSignal()
    {
        if (saveManager.PreviewMode)
        {
            return;
        }

        int startOfTurnCards = GetStartOfTurnCards(false);
        int startOfTurnCardsWithTemporary = GetStartOfTurnCards(true);
        startOfTurnCardsWithTemporary += cardManager.GetDrawCountModifier();

        startOfTurnCards = Mathf.Clamp(startOfTurnCards, 0, GetBalanceData().GetMaxHandSize());
        startOfTurnCardsWithTemporary = Mathf.Clamp(startOfTurnCardsWithTemporary, 0, GetBalanceData().GetMaxHandSize());

        cardDrawNextTurnChangedSignal.Dispatch(new BattleResourceIncreaseDisplay.Data()
        {
            baseValue = startOfTurnCards,
            modifiedValue = startOfTurnCardsWithTemporary,
            highlightModification = true
        });
    }

    /// <summary>
    /// Refreshes both previews and, outside preview mode, records the character as discovered. It
    /// ends without yielding a frame.
    /// </summary>
    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard)
    {
        DispatchEnergyNextTurnSignal();
        DispatchCardDrawNextTurnSignal();
        if (!saveManager.PreviewMode)
            saveManager.GetMetagameSave().MarkCharacterDiscovered(character.GetSourceCharacterData());
        yield break;
    }

    public IEnumerator CharacterRemoved(CharacterState character, SpawnPoint usedPoint)
    {
        DispatchEnergyNextTurnSignal();
        DispatchCardDrawNextTurnSignal();
        yield break;
    }
    
    /// <summary>
    /// Status effects can change energy modifiers, so only the energy preview is refreshed here.
    /// </summary>
    public void CharacterStatusEffectApplied(CharacterState character, StatusEffectState statusEffect, bool spawnEffect)
    {
        DispatchEnergyNextTurnSignal();
    }

    public void CharacterSpawnPointChanged(CharacterState character, SpawnPoint prev, SpawnPoint current)
    {
    }

    public IEnumerator NoMoreHeroes()
    {
        yield break;
    }

    private void HandleScreenChanged()
    {
        monsterManager.UnhoverCharacterStats();
        heroManager.UnhoverCharacterStats();
    }

    private void HandleCardSelectionStateChanged()
    {
        bool interactableStat = handUI.ShouldCharacterStatsBeInteractable();

        monsterManager.SetCharacterStatsInteractable(interactableStat);
        heroManager.SetCharacterStatsInteractable(interactableStat);
    }

    private void OnCardEffectResolveChange(bool resolveState, CardState cardState)
    {
        cardEffectResolving = resolveState;
    }

    /// <summary>
    /// On a switch to GameOver the running battle coroutine is stopped. A null saveManager makes
    /// this a no-op.
    /// </summary>
    private void HandleGameSequenceChange(SaveData.GameSequence previousGameSequence)
    {
        if (saveManager == null)
        {
            return;
        }

        bool isGameOver = saveManager.GetGameSequence() == SaveData.GameSequence.GameOver;
        if (isGameOver)
        {
            this.ForceStopBattleCoroutine();
        }
    }

    /// <summary>
    /// The death sequence runs as a coroutine on this component. The Async method hands back
    /// PlayTfbBossDeathSequence's enumerator unchanged.
    /// </summary>
    public void MoveAllTFBBossesIntoFinalAnimation(CharacterState dyingCharacter)
    {
        StartCoroutine(MoveAllTFBBossesIntoFinalAnimationAsync(dyingCharacter));
    }

    private IEnumerator MoveAllTFBBossesIntoFinalAnimationAsync(CharacterState dyingCharacter)
    {
        return PlayTfbBossDeathSequence(dyingCharacter);
    }

    /// <summary>
    /// Adds tower characters to results, then removes those that are not IsTrueFinalBoss. It runs
    /// backward so RemoveAt does not skip entries. Results is not cleared first, so entries already
    /// in it are filtered too.
    /// </summary>
    private void GetAllTFBBosses(List<CharacterState> results, HeroManager heroManager)
    {
        heroManager.AddCharactersInTowerToList(results);
        for (int i = results.Count - 1; i >= 0; i--)
        {
            if (!results[i].IsTrueFinalBoss())
                results.RemoveAt(i);
        }
    }

    /// <summary>
    /// Compares by object reference, so a separate CardState with the same card data does not count
    /// as a match. The pooled list goes back to the pool when the using scope ends.
    /// </summary>
    public bool EquipmentAlreadyExistsOnAnyUnit(CardState equipment)
    { 
        if (equipment == null)
            return false;

        using var _ = LansaLix.GenericPools.GetList<CharacterState>(out var charList);
        heroManager.AddCharactersToList(charList);
        monsterManager.AddCharactersToList(charList);

        foreach (CharacterState character in charList)
        { 
            if (character == null)
                continue;

            foreach (CardState equipItem in character.GetEquipment())
            {
                if (equipItem != null && ReferenceEquals(equipment, equipItem))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When this exact CardState is already equipped somewhere, it is copied and the copy is added
    /// to the deck as a non-permanent card. This happens only if its card data id resolves in the
    /// game data. Returns true only when a copy was made.
    /// </summary>
    public bool DuplicateEquipmentCardIfNecessary(CardState equipmentState, out CardState duplicatedEquipment)
    {
        duplicatedEquipment = null;
        if (EquipmentAlreadyExistsOnAnyUnit(equipmentState))
        {
            bool isCardPossibleToDuplicate = allGameManagers.GetAllGameData().FindCardData(equipmentState.GetCardDataID()) != null;

            if (isCardPossibleToDuplicate)
            {
                equipmentState = CardManager.CopyCardState(equipmentState, saveManager, allGameManagers.GetAllGameData(), allGameManagers.GetCardStatistics());
                cardManager.AddNonPermanentCardToDeck(equipmentState);

                duplicatedEquipment = equipmentState;
            }
        }

        return duplicatedEquipment != null;
    }

    private static bool _debugWasSignalInitializedInCtor = true;
    private static int _debugNumSignalInitializedInCtor = 0;
    private static int _debugNumCtorCalls = 0;

    /// <summary>
    /// A tutorial can show only while no active screen calls for waiting.
    /// </summary>
    private bool CanShowFtueNow()
    {
        return !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue();
    }

    #endregion // privatefucntions
}
