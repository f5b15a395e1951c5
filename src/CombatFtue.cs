/*
 * Runs one-time combat tutorial dialogs, each as a Unity coroutine that the caller starts and
 * passes the managers it needs. Most follow one path: return unless SaveManager says the message
 * is unseen and the game state fits, wait until no screen that delays tutorials is open, hold a
 * GameStateManager.FtueSequenceActive scope, aim a cutout at a world or UI target, wait for the
 * dialog, then mark the message seen. The card tutorials share a private helper that focuses a
 * hand card and cuts it out. Two tutorials that run only with navigation input drive card movement
 * through dialog input handlers until the player makes the move. The manager fields come from
 * DepInjector provider callbacks, and a card-played listener together with ConfirmEndMonsterTurn
 * handles the warning about ending a turn with a champion still in hand.
 */
using System;
using System.Collections;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;
using UnityEngine.UI;
using LansaLix.Logging;

/// <summary>
/// Keeps no tutorial progress of its own: every check reads SaveManager and PreferencesManager at
/// call time, and all per-tutorial state lives in coroutine locals, so the same instance can start
/// any tutorial again after a restart.
/// </summary>
public class CombatFtue : IClient
{
    /// <summary>
    /// Set through NewProviderAvailable and passed to UnmapProvider in ProviderRemoved. Every
    /// coroutine below dereferences saveManager and screenManager without a null check, so none of
    /// them may run before these fields have been mapped.
    /// </summary>
    private SaveManager saveManager = null;
    private ScreenManager screenManager = null;
    /// <summary>
    /// The only injected manager with a listener attached: NewProviderAvailable subscribes
    /// HandleCardPlayedSignal when it maps this field, and OnDestroy unsubscribes it before
    /// clearing the field.
    /// </summary>
    private CardManager cardManager = null;
    private StatusEffectManager statusEffectManager = null;
    private PreferencesManager preferencesManager = null;

    /// <summary>
    /// Registers this object with DepInjector as a client; the manager fields stay null until
    /// NewProviderAvailable maps them.
    /// </summary>
    public void Initialize()
    {
        DepInjector.AddClient(this);
    }

    public void OnDestroy()
    {
        // Deregisters first so no new provider is mapped onto this object while it is being torn
        // down.
        DepInjector.Remove<CombatFtue>(this);

        if (cardManager != null)
        {
            // Unsubscribes while cardManager still points at the manager; clearing the field first
            // would leave HandleCardPlayedSignal attached with no way to reach the signal again.
            cardManager.cardPlayedSignal.RemoveListener(HandleCardPlayedSignal);
        }
        cardManager = null;
    }

    /// <summary>
    /// Shows the pyre introduction once: it selects the engine room, waits the balance-data pause,
    /// and cuts out the pyre heart's notification point before marking the message seen.
    /// </summary>
    public IEnumerator TryPyreIntroCoroutine(RoomManager roomManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.PyreIntro))
        {
            // Unity polls this predicate every frame, so the tutorial holds back for as long as
            // any screen that delays FTUE dialogs stays open; most coroutines below repeat this
            // gate before opening their sequence scope.
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            // The object returned by SetActive is what the using statement disposes when the block
            // ends, whether it falls through or leaves by a yield break, so the sequence flag
            // spans exactly the pause, dialog and save steps.
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                RoomUI roomUI = roomManager.GetRoomUI();
                // Yields on the room selection so the positions read afterwards come from the
                // state after the selection has completed.
                yield return roomUI.SetSelectedRoom(roomUI.engineRoomIndex);

                // The pause length comes from the FTUE timing block of the balance data, so it can
                // be tuned without changing this coroutine.
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetFtueTimingData().pyreIntroPause);
                Vector3 pyreHeartNotificationLocation = roomManager.GetPyreRoom().GetPyreHeart().GetCharacterUI().GetNotificationPosition();
                // WorldToScreenPoint turns the world-space notification point into screen pixels,
                // which is the space the cutout position is given in here.
                Vector3 pyreHeartScreenLocation = roomUI.GameCamera.mainCamera.WorldToScreenPoint(pyreHeartNotificationLocation);
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = pyreHeartScreenLocation,
                    sizeFactor = new Vector2(0.35f, 0f)
                };
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.PyreIntro),
                    anchor = Dialog.Anchor.Bottom,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                // continueIfBaseScreenChanges is false for every dialog in this class that passes
                // it.
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                // Marked only after WaitForDialog returns, so a coroutine stopped while the dialog
                // is open leaves the message unseen and it shows again next time.
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.PyreIntro);
            }
        }
    }

    /// <summary>
    /// Shows the undo tutorial only outside the FTUE run and only after the deployment, boss,
    /// first-monster and trigger-unit messages have all been seen, then highlights the undo button
    /// on the game screen.
    /// </summary>
    public IEnumerator TryUndoCoroutine()
    {
        // All six conditions must hold; if any of the five prior messages is still unseen, this
        // call does nothing and marks nothing, so a later call can still show it.
        if (!saveManager.IsFtueRun &&
            !saveManager.HasSeenOneTimeMessage(OneTimeMessage.Undo) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.DeploymentPhase) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.BigBossIntro) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstMonsterPlayed) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.TriggerUnit)
        )
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                GameScreen gameScreen = screenManager.GetScreen(ScreenName.Game) as GameScreen;
                // If the game screen cannot be found or is not a GameScreen, the block is skipped
                // and the message stays unseen.
                if (gameScreen != null)
                {
                    GameUISelectableButton undoButton = gameScreen.GetUndoButton();
                    RectTransform undoButtonRT = undoButton.GetComponent<RectTransform>();
                    // On this early exit the using block disposes the sequence scope and the
                    // message is not marked, so the tutorial can run again.
                    if (undoButtonRT == null)
                    {
                        Log.Error(LogGroups.UI, $"Missing undo button reference for the Undo tutorial");
                        yield break;
                    }
                    // The button's transition is cached only after the null check, so an early
                    // exit never leaves it altered.
                    var transitionCache = undoButton.transition;
                    // Turning the transition off keeps the button's own highlight states from
                    // changing under the cutout while the dialog is up; callbackClose puts the
                    // cached value back when the dialog closes.
                    undoButton.transition = Selectable.Transition.None;

                    var data = new Dialog.Data
                    {
                        content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.Undo),
                        anchor = Dialog.Anchor.Center,
                        showOverlay = false,
                        callbackClose = (dialog) =>
                        {
                            undoButton.transition = transitionCache;
                        },
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    // The cutout follows the button's RectTransform instead of a screen point,
                    // with a 0.85 overlay opacity and an outline.
                    CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                    {
                        targetRectTransform = undoButtonRT,
                        overlayOpacity = 0.85f,
                        outline = true,
                    };
                    yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                    saveManager.MarkOneTimeMessageComplete(OneTimeMessage.Undo);
                }
            }
        }
    }

    /// <summary>
    /// Shows the enemy movement introduction once, centring the cutout on an average of hero
    /// positions.
    /// </summary>
    public IEnumerator TryEnemyMovementIntroCoroutine(HeroManager heroManager)
    {
        // Requires at least one hero, which keeps GetCharacter(0) valid and the later division by
        // the character count from being a division by zero.
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.EnemyMovementIntro) && heroManager.GetNumCharacters() > 0)
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                // Starts from hero 0's world position and adds the projectile start point of each
                // remaining hero; with three heroes, A, B and C, the sum A+B+C is divided by 3 on
                // the next lines.
                Vector3 worldPosition = heroManager.GetCharacter(0).GetWorldPosition();
                for (int i = 1; i < heroManager.GetNumCharacters(); i++)
                {
                    worldPosition += heroManager.GetCharacter(i).GetCharacterUI().GetProjectileStartPt();
                }
                // Reads the count again after the dialog-free wait, so if the count changed
                // between the loop and here the average uses the current value.
                worldPosition /= heroManager.GetNumCharacters();
                // The averaged world point becomes the screen position of the cutout, drawn with a
                // 0.5 size factor.
                Vector3 targetScreenPosition = heroManager.GameCamera.mainCamera.WorldToScreenPoint(worldPosition);
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = targetScreenPosition,
                    sizeFactor = new Vector2(0.5f, 0f)
                };
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.EnemyMovementIntro),
                    anchor = Dialog.Anchor.Bottom,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.EnemyMovementIntro);
            }
        }
    }

    /// <summary>
    /// Shows the big-boss introduction once, cutting out a spot just below the given character's
    /// centre; the caller supplies both the character and the camera.
    /// </summary>
    public IEnumerator TryBigBossIntroCoroutine(CharacterState character, CameraControls gameCamera)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.BigBossIntro))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                Camera cam = gameCamera.mainCamera;
                // Get a spot near the boss's lower chest
                Vector3 bossCenter = character.GetCharacterUI().GetProjectileStartPt();
                Vector3 bossBottom = character.GetCharacterUI().GetProjectileStartPt(VfxAtLoc.Location.CharacterBottom);
                // Lerp with 0.15 moves 15% of the way from the centre point toward the bottom
                // point; with a centre at y=2 and a bottom at y=0 the spot lands at y=1.7.
                Vector3 bossChestSpot = Vector3.Lerp(bossCenter, bossBottom, 0.15f);

                // Converted with the passed camera, not one read from a manager, so the result
                // depends on which camera the caller passes.
                Vector3 screenChestSpot = cam.WorldToScreenPoint(bossChestSpot);

                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.BigBossIntro),
                    anchor = Dialog.Anchor.Left,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = screenChestSpot,
                    sizeFactor = new Vector2(0.5f, 0f)
                };
                // The dialog is anchored left while the cutout sits on the boss.
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.BigBossIntro);
            }
        }
    }

    /// <summary>
    /// Shows the relentless status introduction once, when some hero carries that status, after the
    /// balance-data pause.
    /// </summary>
    public IEnumerator TryRelentlessIntroCoroutine(HeroManager heroManager)
    {
        // The same id feeds the presence check, the character lookup, the localized name and the
        // sprite tag, so changing it here changes all four.
        const string statusId = "relentless";
        // Without a hero that has the status, the call does nothing and leaves the message unseen.
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.RelentlessIntro) && heroManager.HasCharacterWithStatusEffect(statusId))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetFtueTimingData().relentlessIntroPause);
                // Looked up again after the pause rather than reused from the check, so it picks
                // whichever hero has the status at that moment.
                CharacterState character = heroManager.GetCharacterWithStatusEffect(statusId);
                Vector3 charCenter = character.GetCharacterUI().GetProjectileStartPt();
                Vector3 charBottom = character.GetCharacterUI().GetProjectileStartPt(VfxAtLoc.Location.CharacterBottom);
                // A factor of 0.1 stays closer to the centre than the boss intro's 0.15; with a
                // centre at y=2 and a bottom at y=0 the spot is at y=1.8.
                Vector3 charEyeSpot = Vector3.Lerp(charCenter, charBottom, 0.1f);

                Camera cam = heroManager.GameCamera.mainCamera;
                Vector3 screenEyeSpot = cam.WorldToScreenPoint(charEyeSpot);

                string headerTitle = TooltipUI.FormatTitleWithIcon(
                    StatusEffectManager.GetLocalizedName(statusId, 1),
                    statusEffectManager.GetTMPSpriteTag(statusId));
                // The localized message is a format string; the status title with its icon is
                // inserted at its first placeholder.
                string content = string.Format(OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.RelentlessIntro), headerTitle);

                var data = new Dialog.Data
                {
                    content = content,
                    anchor = Dialog.Anchor.Bottom,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = screenEyeSpot,
                    sizeFactor = new Vector2(0.4f, 0f)
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.RelentlessIntro);
            }
        }
    }

    /// <summary>
    /// Not an iterator itself: it returns the helper's iterator directly, so GetChampionIndexInHand
    /// is read when this method is called, and there is no screen wait or sequence scope of its
    /// own.
    /// </summary>
    public IEnumerator TryMonsterIntroCoroutine(HandUI handUI)
    {
        return TryCardTutorialCoroutine(
            handUI,
            OneTimeMessage.FirstMonsterPlayed,
            cardManager.GetChampionIndexInHand());
    }

    /// <summary>
    /// Shows the capacity tutorial once, when at least two monsters are on the field and the room
    /// capacity UI is visible.
    /// </summary>
    public IEnumerator TryCapacityIntroCoroutine(MonsterManager monsterManager, RoomManager roomManager)
    {
        // Fewer than two monsters means no call here has any effect.
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.Capacity) && monsterManager.GetNumCharacters() >= 2)
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                RoomUI roomUI = roomManager.GetRoomUI();
                var roomCapacityUI = roomManager.GetRoomUI()?.GetRoomCapacityUI();

                // If the capacity UI is hidden, the coroutine leaves without marking, so a later
                // call can try again.
                if (!roomCapacityUI.Visible)
                    yield break;

                RectTransform targetTransform = roomCapacityUI.GetContentRectTransform();

                // A fixed one-second pause, not a balance-data value like the other intros use.
                yield return CoreUtil.WaitForSecondsOrBreak(1.0f);
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.Capacity),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                // Cuts out the capacity UI's content rect with an outline and the default opacity.
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    targetRectTransform = targetTransform,
                    outline = true,
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.Capacity);
            }
        }
    }

    /// <summary>
    /// Shows the first-wurmkin message once, highlighting the first visible blessing on the HUD;
    /// unlike most tutorials here, it does not wait for blocking screens or open a sequence scope,
    /// and it plays no open sound.
    /// </summary>
    public IEnumerator TryWurmkinFirstPlayedIntroCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstWurmkinPlayed))
        {
            Hud hudScreen = screenManager.GetScreen(ScreenName.Hud) as Hud;
            // The null-conditional covers a HUD that is missing or not a Hud, which leaves
            // blessingTransform null.
            RectTransform blessingTransform = hudScreen?.GetFirstVisibleBlessingTransform();
            if (blessingTransform == null)
            {
                // With no visible blessing, the message stays unseen so a later call can show it.
                yield break;
            }

            var data = new Dialog.Data
            {
                content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.FirstWurmkinPlayed),
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
            };
            CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
            {
                targetRectTransform = blessingTransform,
                outline = true,
            };
            yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.FirstWurmkinPlayed);
        }
    }

    /// <summary>
    /// Shows the charged-echoes capacity message once, pointing at the room corruption UI; it skips
    /// the blocking-screen wait and the sequence scope.
    /// </summary>
    public IEnumerator TryChargedEchoesCapacityIntroCoroutine(RoomManager roomManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.ChargedEchoesCapacity))
        {
            var roomCorruptionUI = roomManager.GetRoomUI()?.GetRoomCorruptionUI();
            // A missing room UI, a missing corruption UI or a hidden one all end the coroutine
            // without marking the message.
            if (roomCorruptionUI == null || !roomCorruptionUI.Visible)
                yield break;

            RectTransform targetTransform = roomCorruptionUI.GetContentRectTransform();

            var data = new Dialog.Data
            {
                content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.ChargedEchoesCapacity),
                anchor = Dialog.Anchor.Right,
                showOverlay = false,
            };
            CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
            {
                targetRectTransform = targetTransform,
                outline = true,
            };
            yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.ChargedEchoesCapacity);
        }
    }

    /// <summary>
    /// Shows the unit-ability tutorial once, for a monster whose ability is available, outside the
    /// placement phase.
    /// </summary>
    public IEnumerator TryUnitAbilitiesCoroutine(MonsterManager monsterManager, RoomManager roomManager, CombatManager combatManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnitAbilities))
        {
            CharacterState character = monsterManager.GetCharacterWithAvailableAbility();
            if (character == null)
            {
                // With no such monster, nothing is marked, so the tutorial can show on a later
                // call.
                yield break;
            }
            if (combatManager.IsPlacementPhase)
            {
                // Leaves during the placement phase, again without marking.
                yield break;
            }
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                RoomUI roomUI = roomManager.GetRoomUI();
                // A short fixed pause, then the room holding the character is selected before its
                // position is read.
                yield return CoreUtil.WaitForSecondsOrBreak(0.25f);
                yield return roomUI.SetSelectedRoom(character.GetCurrentRoomIndex());
                RectTransform unitAbilityActiveRect = character.GetCharacterUI().GetUnitAbilityActiveRect();
                // The ability rect's world position is projected through the room UI's camera to
                // place the small 0.05 cutout.
                Vector3 characterScreenPos = roomUI.GameCamera.mainCamera.WorldToScreenPoint(unitAbilityActiveRect.position);
                // With navigation input, a separate localized key replaces the standard message
                // text.
                string content = InputManager.Inst.currentInputModeUsesNavigation ?
                    "FTUE_UnitAbilities_Navigation".Localize() :
                    OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnitAbilities);
                // Marked before the dialog opens, unlike most intros here, so the message counts
                // as seen even if the coroutine is stopped during the dialog.
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnitAbilities);

                var data = new Dialog.Data
                {
                    content = content,
                    anchor = Dialog.Anchor.Bottom,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = characterScreenPos,
                    sizeFactor = new Vector2(0.05f, 0f),
                    overlayOpacity = 0.9f,
                    outline = true
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
            }
        }
    }

    /// <summary>
    /// Shows the unit-ability replacement message once, using the same chest-spot maths as the boss
    /// intro but anchoring the dialog on the right.
    /// </summary>
    public IEnumerator TryUnitAbilityReplaceCoroutine(CharacterState character, CameraControls gameCamera)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.UnitAbilityReplace))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                Camera cam = gameCamera.mainCamera;
                Vector3 bossCenter = character.GetCharacterUI().GetProjectileStartPt();
                Vector3 bossBottom = character.GetCharacterUI().GetProjectileStartPt(VfxAtLoc.Location.CharacterBottom);
                // Lerp with 0.15: with a centre at y=2 and a bottom at y=0 the cutout point is at
                // y=1.7.
                Vector3 bossChestSpot = Vector3.Lerp(bossCenter, bossBottom, 0.15f);

                Vector3 screenChestSpot = cam.WorldToScreenPoint(bossChestSpot);

                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.UnitAbilityReplace),
                    anchor = Dialog.Anchor.Right,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = screenChestSpot,
                    sizeFactor = new Vector2(0.5f, 0f)
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.UnitAbilityReplace);
            }
        }
    }

    /// <summary>
    /// Shows the exhaust introduction once, pointing at the game screen's consume pile after the
    /// balance-data pause.
    /// </summary>
    public IEnumerator TryExhaustIntroCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.ExhaustIntro))
        {
            // These screens require user input and are inappropriate for an FTUE.
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetFtueTimingData().exhaustIntroPause);
                var gameScreen = screenManager.GetScreen(ScreenName.Game) as GameScreen;
                // Used as the cutout position as returned, without the world-to-screen conversion
                // applied to character points elsewhere.
                Vector3 exhaustPileLoc = gameScreen.GetConsumePileLocation();
                // The overlay does not block interaction and any click closes the dialog, so play
                // can go on while it is shown.
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.ExhaustIntro),
                    anchor = Dialog.Anchor.Top,
                    showOverlay = false,
                    overlayBlocksInteraction = false,
                    clickAnywhereToClose = true,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = exhaustPileLoc,
                    sizeFactor = new Vector2(0.1f, 0f),
                    overlayOpacity = 0.9f,
                    outline = true,
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);

                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.ExhaustIntro);
            }
        }
    }

    /// <summary>
    /// Offers the game-speed tip once, from distance 1 onward, only to players still on normal
    /// speed.
    /// </summary>
    public IEnumerator TrySpeedUpCombatIntroCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.SpeedUpCombat) && saveManager.GetCurrentDistance() > 0)
        {
            SaveManager.GameSpeed gameSpeedModeCache = preferencesManager.GameSpeedMode;
            // A player already on a faster speed has nothing to learn here, so the message is
            // marked seen without any dialog.
            if (gameSpeedModeCache != SaveManager.GameSpeed.Normal)
            {
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SpeedUpCombat);
            }
            else
            {

                yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());

                using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
                {
                    // The HUD cast is used directly; the cutout targets the speed button's
                    // RectTransform.
                    RectTransform speedButtonTransform = (screenManager.GetScreen(ScreenName.Hud) as Hud).GetGameSpeedButtonTransform();

                    // Like the exhaust intro, this dialog leaves input open and closes on any
                    // click.
                    var data = new Dialog.Data
                    {
                        content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.SpeedUpCombat),
                        anchor = Dialog.Anchor.Center,
                        showOverlay = false,
                        overlayBlocksInteraction = false,
                        clickAnywhereToClose = true,
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                    {
                        targetRectTransform = speedButtonTransform,
                        overlayOpacity = 0.9f,
                        outline = true,
                    };
                    yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);

                    saveManager.MarkOneTimeMessageComplete(OneTimeMessage.SpeedUpCombat);
                }
            }
        }
    }

    /// <summary>
    /// Shows the trigger-unit message once, when some hero has a visible trigger, selecting that
    /// hero's room before the cutout.
    /// </summary>
    public IEnumerator TryShowTriggerUnitIntroCoroutine(HeroManager heroManager, RoomManager roomManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.TriggerUnit) && heroManager.HasCharacterWithVisibleTrigger())
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                CharacterState character = heroManager.GetCharacterWithVisibleTrigger();
                yield return roomManager.GetRoomUI().SetSelectedRoom(character.GetCurrentRoomIndex());
                // The pause runs after the room selection, so the character is measured after both
                // the selection and the pause.
                yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetFtueTimingData().triggerUnitIntroPause);
                Vector3 charCenter = character.GetCharacterUI().GetProjectileStartPt();
                // The hero's projectile start point, in screen space, centres a 0.275 cutout.
                Vector3 charScreenSpot = heroManager.GameCamera.mainCamera.WorldToScreenPoint(charCenter);
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.TriggerUnit),
                    anchor = Dialog.Anchor.Left,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = charScreenSpot,
                    sizeFactor = new Vector2(0.275f, 0f)
                };
                yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.TriggerUnit);
            }
        }
    }

    /// <summary>
    /// Accepts a room for the battle preview only if it is not the pyre room and holds at least one
    /// hero and at least one monster.
    /// </summary>
    private bool ValidateRoomForBattlePreview(RoomState room)
    {
        // Intro only applicable for combat rooms that already have some health applied.
        // Doesn't make sense to apply yet for the pyre room.
        if (room.GetIsPyreRoom())
        {
            return false;
        }

        // Either team missing is enough to reject the room.
        if (!room.HasCharacters(Team.Type.Heroes) ||
            !room.HasCharacters(Team.Type.Monsters))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Shows the battle-preview tutorial once, from distance 1 onward, on the health preview of a
    /// monster in a room where both teams are present; the screenManager parameter hides the field
    /// of the same name, so the wait and the dialog use the passed instance.
    /// </summary>
    public IEnumerator TryShowBattlePreviewIntroCoroutine(MonsterManager monsterManager, RoomManager roomManager, ScreenManager screenManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.BattlePreviewIntro) && saveManager.GetCurrentDistance() > 0)
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                RoomUI roomUI = roomManager.GetRoomUI();
                // Prefers the room the player has selected; only if it fails validation are the
                // rooms scanned.
                RoomState targetRoom = roomManager.GetRoom(roomUI.GetSelectedRoom());
                if (!ValidateRoomForBattlePreview(targetRoom))
                {
                    targetRoom = null;
                    // Scans room indexes from 0 upward and selects the first valid room; if rooms
                    // 0 and 2 are empty and room 1 holds both teams, room 1 is selected and the
                    // loop stops.
                    for (int i = 0; i < roomManager.GetNumRooms(); ++i)
                    {
                        RoomState room = roomManager.GetRoom(i);
                        if (ValidateRoomForBattlePreview(room))
                        {
                            targetRoom = room;
                            yield return roomUI.SetSelectedRoom(i);
                            break;
                        }
                    }
                }

                // Stays null when no room passed or the room has no filled monster point; the
                // null-conditionals cover both.
                CharacterState character = targetRoom?.GetFirstFilledMonsterPoint()?.GetCharacterState();
                if (character == null)
                {
                    // Leaves without marking, so the tutorial can show on a later call once a
                    // fitting room exists.
                    yield break;
                }

                RectTransform healthPreviewTransform = character.GetCharacterUI().GetHealthBarUI().GetHealthPreviewTransform();
                // The health preview transform's world position is projected to screen space for a
                // small 0.05 cutout at 0.9 opacity.
                Vector3 healthScreenPos = roomUI.GameCamera.mainCamera.WorldToScreenPoint(healthPreviewTransform.position);
                var dialogData = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.BattlePreviewIntro),
                    anchor = Dialog.Anchor.Top,
                    showOverlay = false,
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    pos = healthScreenPos,
                    sizeFactor = new Vector2(0.05f, 0f),
                    overlayOpacity = 0.9f,
                    outline = true
                };
                yield return screenManager.WaitForDialog(dialogData, cutoutData, continueIfBaseScreenChanges: false);
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.BattlePreviewIntro);
            }
        }
    }

    /// <summary>
    /// Shows the full-room message once, on the first room that has reached its per-floor spawn
    /// count for either team; it never runs in preview mode.
    /// </summary>
    public IEnumerator TryShowFullRoomCoroutine(RoomManager roomManager)
    {
        if (saveManager.PreviewMode)
        {
            yield break;
        }
        if (saveManager.HasSeenOneTimeMessage(OneTimeMessage.FullRoomSituation))
        {
            yield break;
        }
        // Spawn-point counts per floor for each team serve as the fullness thresholds; they are
        // read before the blocking-screen wait.
        int numHeroesPerSpawnRoom = saveManager.GetNumSpawnPointsPerFloor(Team.Type.Heroes);
        int numMonstersPerSpawnRoom = saveManager.GetNumSpawnPointsPerFloor(Team.Type.Monsters);

        yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
        using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
        {
            // Stops one short of the room count, so the room with the highest index is never
            // checked.
            for (int i = 0; i < roomManager.GetNumRooms() - 1; ++i)
            {
                RoomState room = roomManager.GetRoom(i);
                // Either team alone can make a room full; with 4 monster spawn points per floor, a
                // room counting 4 monsters matches whatever its hero count.
                if (room.GetNumCharacters(Team.Type.Monsters, true) >= numMonstersPerSpawnRoom
                    || room.GetNumCharacters(Team.Type.Heroes, false) >= numHeroesPerSpawnRoom)
                {
                    yield return roomManager.GetRoomUI().SetSelectedRoom(i);

                    var dialogData = new Dialog.Data
                    {
                        content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.FullRoomSituation),
                        anchor = Dialog.Anchor.Bottom,
                        showOverlay = false,
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    // This overload takes no cutout, so the dialog shows with the room selected
                    // but nothing cut out.
                    yield return screenManager.WaitForDialog(dialogData, continueIfBaseScreenChanges: false);
                    saveManager.MarkOneTimeMessageComplete(OneTimeMessage.FullRoomSituation);
                    // Only the first full room gets the message; if no room is full, the message
                    // stays unseen and a later call checks again.
                    yield break;
                }
            }
        }
    }

    /// <summary>
    /// Shows the moon-phase message once, only when its HUD element is active, and marks it before
    /// the dialog opens.
    /// </summary>
    public IEnumerator TryMoonPhaseCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.MoonPhase))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                var hudScreen = screenManager.GetScreen(ScreenName.Hud) as Hud;

                // only show if already unlocked
                if (hudScreen != null && hudScreen.GetLunaCovenUITransform().gameObject.activeSelf)
                {
                    yield return CoreUtil.WaitForSecondsOrBreak(0.5f);
                    // Marked before the dialog rather than after it, so stopping the coroutine
                    // during the dialog does not bring it back.
                    saveManager.MarkOneTimeMessageComplete(OneTimeMessage.MoonPhase);
                    var data = new Dialog.Data
                    {
                        content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.MoonPhase),
                        anchor = Dialog.Anchor.Bottom,
                        showOverlay = false,
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    // The transform is fetched again from the HUD for the cutout rather than
                    // reused from the check.
                    CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                    {
                        targetRectTransform = hudScreen.GetLunaCovenUITransform(),
                        outline = true
                    };
                    yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                }
            }
        }
    }
    /// <summary>
    /// Shows the forge-points message once under the same rules as the moon-phase message, with a
    /// navigation-specific text when that input mode is active.
    /// </summary>
    public IEnumerator TryForgePointsCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.ForgePoints))
        {
            yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
            using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
            {
                var hudScreen = screenManager.GetScreen(ScreenName.Hud) as Hud;

                // only show if already unlocked
                if (hudScreen != null && hudScreen.GetForgePointsUITransform().gameObject.activeSelf)
                {
                    yield return CoreUtil.WaitForSecondsOrBreak(0.5f);
                    string content = InputManager.Inst.currentInputModeUsesNavigation ?
                           "FTUE_ForgePoints_Navigation".Localize() :
                           OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.ForgePoints);
                    // Marked before the dialog, as in the moon-phase message.
                    saveManager.MarkOneTimeMessageComplete(OneTimeMessage.ForgePoints);
                    var data = new Dialog.Data
                    {
                        content = content,
                        anchor = Dialog.Anchor.Bottom,
                        showOverlay = false,
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                    {
                        targetRectTransform = hudScreen.GetForgePointsUITransform(),
                        outline = true
                    };
                    yield return screenManager.WaitForDialog(data, cutoutData, continueIfBaseScreenChanges: false);
                }
            }
        }
    }

    /// <summary>
    /// Waits for blocking screens on every call, even if the message was already seen, because the
    /// seen check happens inside the helper; the card index is read only after the wait.
    /// </summary>
    public IEnumerator TryEquipmentCardCoroutine(HandUI handUI)
    {
        yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
        using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
        {
            // A negative index from the lookup makes the helper skip the tutorial.
            yield return TryCardTutorialCoroutine(
                handUI,
                OneTimeMessage.EquipmentCard,
                cardManager.GetFirstCardOfTypeInHand(CardType.Equipment));
        }
    }

    /// <summary>
    /// Same flow as the equipment card tutorial, for the first train-room attachment card in hand.
    /// </summary>
    public IEnumerator TryRoomCardCoroutine(HandUI handUI)
    {
        yield return new WaitUntil(() => !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue());
        using (GameStateManager.FtueSequenceActive ftueSeqenceActive = new GameStateManager.FtueSequenceActive().SetActive())
        {
            yield return TryCardTutorialCoroutine(
                handUI,
                OneTimeMessage.TrainRoomCard,
                cardManager.GetFirstCardOfTypeInHand(CardType.TrainRoomAttachment));
        }
    }

    /// <summary>
    /// Shows the deployment-phase message once as a centred dialog with an overlay; it does not
    /// wait for blocking screens or open a sequence scope.
    /// </summary>
    public IEnumerator TryDeploymentTutorialCoroutine()
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.DeploymentPhase))
        {
            // Set only by callbackClose, so the wait below ends on close and on nothing else.
            bool dialogClosed = false;
            var data = new Dialog.Data
            {
                content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.DeploymentPhase),
                anchor = Dialog.Anchor.Center,
                showOverlay = true,
                callbackClose = delegate (Dialog _)
                {
                    dialogClosed = true;
                },
                sfxCueToPlayOnOpen = "FTUE_DialogOpen"
            };
            // ShowDialog returns at once, so the coroutine polls the flag instead of waiting on a
            // return value.
            screenManager.ShowDialog(data);
            yield return new WaitUntil(() => dialogClosed);
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.DeploymentPhase);
        }
    }

    /// <summary>
    /// Shared flow of the card tutorials: after a pause it waits for the card to settle, shows the
    /// dialog, focuses the card, cuts out its frame, and on close marks the message seen; a
    /// negative index means no such card and nothing happens.
    /// </summary>
    private IEnumerator TryCardTutorialCoroutine(HandUI handUI, OneTimeMessage oneTimeMessage, int cardIndexInHand)
    {
        if (!saveManager.HasSeenOneTimeMessage(oneTimeMessage) && cardIndexInHand >= 0)
        {
            // Every card tutorial uses the monster intro pause from balance data, whichever card
            // type it covers.
            yield return CoreUtil.WaitForSecondsOrBreak(saveManager.GetBalanceData().GetFtueTimingData().monsterIntroPause);

            // Captured once before the wait so the three-second limit inside the predicate is
            // measured from here.
            float timeBegainWaiting = Time.time;
            // WaitWhile keeps waiting while the predicate returns true; each early return of false
            // ends the wait. At most about three seconds pass before the dialog shows even if none
            // of the card conditions is met.
            yield return new WaitWhile(() =>
            {
                ICardUI focusedCardUI = handUI.GetCardUI(cardIndexInHand);
                if (focusedCardUI == null) // SW-194470 hand UI lost the card, most likely because while we were waiting a screen popup got in the middle of us.
                {
                    return false; // No idea what happened so we force the dialog and hope it resolved.
                }

                // Wait until the card is left interactable before showing the dialog
                if (focusedCardUI.IsCardInteractable())
                {
                    return false;
                }

                // Wait until the card is moved, so both dialogs do not sit right on top of each other
                if (handUI.GetSelectionBehaviour().IsCardFocusedOrSelected()
                    && handUI.GetSelectionBehaviour().GetFocusedOrSelectedCardIndex() == cardIndexInHand)
                {
                    return false;
                }
                // SW-133499 This was never resolved, and it's unclear why its here.
                // This tutorial could wait for a really really long time.
                // If its been three seconds, assume to have hit a de-sync somehow, but still show the dialog.
                if (Time.time - timeBegainWaiting > 3f)
                {
                    return false;
                }
                return true;
            });

            // Grab hold of the DialogScreen and display the dialog
            DialogScreen dialogScreen = null;
            bool dialogClosed = false;
            // ShowScreen hands the dialog screen to this callback, which may run later;
            // dialogScreen and the dialog therefore appear asynchronously, and the code below
            // waits for dialogScreen.
            screenManager.ShowScreen(ScreenName.Dialog, delegate (IScreen screen)
            {
                dialogScreen = screen as DialogScreen;
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(oneTimeMessage),
                    anchor = Dialog.Anchor.Top,
                    showOverlay = false,
                    callbackClose = delegate (Dialog _)
                    {
                        dialogClosed = true;
                    },
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                dialogScreen.ShowDialog(data);
            });

            // Focus hand to the monster card
            IGameUIComponent previousUIComponent = InputManager.Inst.GetSelectedGameUIComponent();
            // The input manager's selected component is saved before FocusCard and restored after
            // it, so focusing the card does not leave navigation on a different UI element.
            handUI.GetSelectionBehaviour().FocusCard(cardIndexInHand, true);
            if (InputManager.Inst.currentInputModeUsesNavigation)
            {
                // With navigation input the focused card is also raised; the close step below
                // depends on this mode as well.
                handUI.ShiftFocusedCardUp();
            }
            handUI.HideFocusedCardTooltips();
            InputManager.Inst.SelectGameUIComponent(previousUIComponent);
            yield return CoreUtil.WaitForSecondsOrBreak(0.2f);

            // Wait for the dialogScreen to have loaded, then add the cutout
            yield return new WaitWhile(() => dialogScreen == null);
            // Reads the card now focused in the hand, which the FocusCard call above set to the
            // card at cardIndexInHand.
            RectTransform focusedCardFrameRectTransform = handUI.GetFocusedCardUI().GetCardFrameRectTransform();
            dialogScreen.ShowCutout(new CutoutOverlay.Data
            {
                targetRectTransform = focusedCardFrameRectTransform,
                shape = CutoutOverlay.Shape.Rectangle

            });

            // Wait until the dialog is closed, then deselect the card (we still have the focus)
            yield return new WaitUntil(() => dialogClosed);
            // The cutout is cleared after close; the null-conditional covers a dialogScreen that
            // became null.
            dialogScreen?.ClearCutout();
            if (!InputManager.Inst.currentInputModeUsesNavigation)
            {
                // In controller mode, do not deselect the card or the select will not work on the callback, break the hand
                handUI.GetSelectionBehaviour().UnFocusCard();
            }
            // Marked at the very end, so a coroutine stopped earlier leaves the card tutorial
            // unseen.
            saveManager.MarkOneTimeMessageComplete(oneTimeMessage);
        }
    }

    /// <summary>
    /// Teaches lowering and raising a focused card with navigation input: the first dialog waits
    /// for a Down press to lower the card, the second waits for Up to raise it again, and only then
    /// is the message marked seen.
    /// </summary>
    public IEnumerator TryCardDownCoroutine(HandUI handUI, CombatManager combatManager)
    {
        // Requires the deployment and first-monster messages already seen, navigation input, no
        // undo mode, turn 2 or later, a raised focused card, a hidden card index above 1, and at
        // least one key bound for both Down and Up.
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.CardDown) &&
        saveManager.HasSeenOneTimeMessage(OneTimeMessage.DeploymentPhase) &&
        saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstMonsterPlayed) &&
        InputManager.Inst.currentInputModeUsesNavigation && // Banned for touch
        !saveManager.IsInUndoMode &&
        combatManager.GetTurnCount() > 1 && // Going up on turn one cannot be bugged.
        handUI.IsFocusedCardUp() && // The card is raised
        handUI.GetHiddenCardIndex() > 1 && // We are targeting a monster card. If the card cannot be lowered, we are targeting a champion card, teaching this causes an infinite loop.
        KeyBindingHasAnyUserMapping("Down") &&
        KeyBindingHasAnyUserMapping("Up"))
        {
            // The card is captured here so the loops below can keep refocusing that same card by
            // its state.
            CardUI focusedCardUI = handUI.GetFocusedCardUI();
            RectTransform focusedCardFrameRectTransform = focusedCardUI.GetCardFrameRectTransform();
            // animate is false because ShowCutout is called again every frame in the loops below.
            CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
            {
                animate = false,
                targetRectTransform = focusedCardFrameRectTransform,
                shape = CutoutOverlay.Shape.Rectangle
            };

            // Grab hold of the DialogScreen and display the dialog
            DialogScreen dialogScreen = null;
            Dialog tutorialDialog = null;
            // The dialog hides its buttons, does not close on its own or by key, and reports its
            // Dialog object through dialogInstantiated so the coroutine can close it.
            screenManager.ShowScreen(ScreenName.Dialog, delegate (IScreen screen)
            {
                dialogScreen = screen as DialogScreen;
                var data = new Dialog.Data
                {
                    content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.CardDown),
                    anchor = Dialog.Anchor.Top,
                    showOverlay = false,
                    closeAutomatically = false,
                    hideAllButtons = true,
                    allowKeyToClose = false,
                    dialogInstantiated = (dialog) => { tutorialDialog = dialog; },
                    applyScreenInput = delegate (CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
                    {
                        // Only Down is consumed and acted on here; returning false for other
                        // controls leaves them unhandled by this dialog.
                        if (triggeredMappingID == InputManager.Controls.Down)
                        {
                            handUI.ShiftFocusedCardDown();
                            return true;
                        }
                        return false;
                    },
                    sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                };
                dialogScreen.ShowDialog(data);
            });

            // Wait for the dialogScreen to have loaded, then add the cutout
            yield return new WaitUntil(() => dialogScreen != null);
            // Refocuses the captured card before each check so the loop tests that card's raised
            // state and no other.
            handUI.FocusCardFromHand(focusedCardUI.GetCardState());
            // Loops one frame at a time until the player has lowered the card, reapplying the
            // cutout each frame.
            while (handUI.IsFocusedCardUp())
            {
                dialogScreen.ShowCutout(cutoutData);
                yield return null;
                handUI.FocusCardFromHand(focusedCardUI.GetCardState());
            }
            // Closing relies on dialogInstantiated having run; the field is cleared so the second
            // dialog's callback can set it afresh.
            tutorialDialog.Close(false);
            tutorialDialog = null;

            // The second dialog reuses dialogScreen from the first for its cutout and consumes
            // only Up presses.
            screenManager.ShowDialog(new Dialog.Data
            {
                content = LocalizationExtensions.Localize("FTUE_CardUp"),
                anchor = Dialog.Anchor.Top,
                showOverlay = false,
                closeAutomatically = false,
                hideAllButtons = true,
                allowKeyToClose = false,
                dialogInstantiated = (dialog) => { tutorialDialog = dialog; },
                applyScreenInput = delegate (CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
                {
                    if (triggeredMappingID == InputManager.Controls.Up)
                    {
                        handUI.ShiftFocusedCardUp();
                        return true;
                    }
                    return false;
                },
                sfxCueToPlayOnOpen = "FTUE_DialogOpen"
            });

            handUI.FocusCardFromHand(focusedCardUI.GetCardState());
            // Waits, frame by frame, until the card is raised again, then closes the dialog and
            // marks the tutorial seen.
            while (!handUI.IsFocusedCardUp())
            {
                dialogScreen.ShowCutout(cutoutData);
                yield return null;
                handUI.FocusCardFromHand(focusedCardUI.GetCardState());
            }
            tutorialDialog.Close(false);
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.CardDown);
        }
    }

    /// <summary>
    /// Reports whether a key mapping exists with at least one key, looking first at the player's
    /// stored mappings and then at the default mapping for that name.
    /// </summary>
    private bool KeyBindingHasAnyUserMapping(string mappingDefName)
    {
        // A stored user mapping wins; the default is consulted only when none is stored.
        UserKeyMapping userMapping = preferencesManager.KeyMappings.FindMappingDef(mappingDefName);
        if (userMapping == null)
        {
            UserKeyMappingHelper helper = InputManager.Inst.GetUserKeyMappingHelper();
            UserKeyMappingHelper.MappingDef keymappingDef = helper.GetMappingDef(mappingDefName);
            // An unknown mapping name yields no definition, leaves userMapping null and makes the
            // result false.
            if (keymappingDef != null)
            {
                userMapping = helper.GetDefaultUserMapping(keymappingDef);
            }
        }

        // A mapping found but with no keys also gives false.
        return userMapping != null && userMapping.HasAnyKeys();
    }

    /// <summary>
    /// Teaches moving a selected room-target card with direction keys: the dialog stays until one
    /// valid move is made, then navigation returns to the tower and the message is marked seen.
    /// </summary>
    public IEnumerator TryCardRoomTargetingMoveCoroutine(HandUI handUI, CombatManager combatManager)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.CardRoomTargetingMove) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.DeploymentPhase) &&
            saveManager.HasSeenOneTimeMessage(OneTimeMessage.FirstMonsterPlayed) &&
            InputManager.Inst.currentInputModeUsesNavigation && // Banned for touch
            !saveManager.IsInUndoMode &&
            handUI.IsRoomTargetCardSelected())
        {
            // Counts how many of the four directions have a key; with only Up and Left bound the
            // count is 2, enough to go ahead, while one bound direction skips the tutorial without
            // marking it.
            int numberKeysBound = 0;
            numberKeysBound += KeyBindingHasAnyUserMapping("Down") ? 1 : 0;
            numberKeysBound += KeyBindingHasAnyUserMapping("Up") ? 1 : 0;
            numberKeysBound += KeyBindingHasAnyUserMapping("Left") ? 1 : 0;
            numberKeysBound += KeyBindingHasAnyUserMapping("Right") ? 1 : 0;
            if (numberKeysBound >= 2)
            {
                // Stop the FocusCardChangedSignal sending us into a hand reload
                handUI.SetIgnoreScreenChangeSignal(true);

                CardUI focusedCardUI = handUI.GetFocusedCardUI();
                RectTransform focusedCardFrameRectTransform = focusedCardUI.GetCardFrameRectTransform();
                // animate is false because the cutout is reapplied every frame while waiting.
                CutoutOverlay.Data cutoutData = new CutoutOverlay.Data
                {
                    animate = false,
                    targetRectTransform = focusedCardFrameRectTransform,
                    shape = CutoutOverlay.Shape.Rectangle
                };

                // Grab hold of the DialogScreen and display the dialog
                DialogScreen dialogScreen = null;
                Dialog tutorialDialog = null;
                int tutorialMoveCount = 0;
                screenManager.ShowScreen(ScreenName.Dialog, delegate (IScreen screen)
                {
                    dialogScreen = screen as DialogScreen;
                    var data = new Dialog.Data
                    {
                        content = "FTUE_CardRoomTargetingMove".Localize(),
                        anchor = Dialog.Anchor.Top,
                        showOverlay = false,
                        closeAutomatically = false,
                        hideAllButtons = true,
                        allowKeyToClose = false,
                        dialogInstantiated = (dialog) => { tutorialDialog = dialog; },
                        applyScreenInput = delegate (CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
                        {
                            // Any of the four directions is consumed even when it cannot move the
                            // card, so no direction press reaches other handlers while this dialog
                            // is open.
                            bool handled = false;
                            if (triggeredMappingID == InputManager.Controls.Up || triggeredMappingID == InputManager.Controls.Down ||
                            triggeredMappingID == InputManager.Controls.Left || triggeredMappingID == InputManager.Controls.Right)
                            {
                                RoomTargetPos roomTargetPos = handUI.GetRoomTargetPos();
                                bool validKeypress = false;
                                switch (triggeredMappingID)
                                {
                                    case InputManager.Controls.Up:
                                        // Each direction is refused at one position: Up at Center,
                                        // Down at Low, Left at Left, Right at Right; a refused
                                        // press is consumed but does not count.
                                        if (roomTargetPos != RoomTargetPos.Center)
                                        {
                                            handUI.ShiftSelectedRoomTargetCardUp();
                                            validKeypress = true;
                                        }
                                        break;
                                    case InputManager.Controls.Down:
                                        if (roomTargetPos != RoomTargetPos.Low)
                                        {
                                            handUI.ShiftSelectedRoomTargetCardDown();
                                            validKeypress = true;
                                        }
                                        break;
                                    case InputManager.Controls.Left:
                                        if (roomTargetPos != RoomTargetPos.Left)
                                        {
                                            handUI.ShiftSelectedRoomTargetCardLeft();
                                            validKeypress = true;
                                        }
                                        break;
                                    case InputManager.Controls.Right:
                                        if (roomTargetPos != RoomTargetPos.Right)
                                        {
                                            handUI.ShiftSelectedRoomTargetCardRight();
                                            validKeypress = true;
                                        }
                                        break;
                                }
                                // Only a press that actually shifted the card counts toward
                                // finishing the tutorial.
                                if (validKeypress)
                                {
                                    tutorialMoveCount++;
                                }
                                handled = true;
                            }
                            return handled;
                        },
                        sfxCueToPlayOnOpen = "FTUE_DialogOpen"
                    };
                    dialogScreen.ShowDialog(data);
                });

                // Waits for the ShowScreen callback to hand over the dialog screen before touching
                // it.
                yield return new WaitWhile(() => dialogScreen == null);

                // Loops one frame at a time, reapplying the cutout, until the input handler has
                // counted one valid move.
                while (tutorialMoveCount < 1) // FtueDialog will hide this dialog after they have done the required amount of recentering, we should reshow it.
                {
                    dialogScreen.ShowCutout(cutoutData);
                    yield return null;
                }

                // Relies on dialogInstantiated having set tutorialDialog by this point.
                tutorialDialog.Close(false);

                handUI.SetIgnoreScreenChangeSignal(false);
                GameScreen gameScreen = screenManager.GetScreen(ScreenName.Game) as GameScreen;
                // Navigation moves to the tower here, and again after two frame ends below.
                gameScreen.MoveNavigationToTower();
                // Marked after the first move to the tower, before the two-frame wait, so stopping
                // the coroutine during that wait still counts the tutorial as seen.
                saveManager.MarkOneTimeMessageComplete(OneTimeMessage.CardRoomTargetingMove);

                // Wait two frames, this is when SW-185567 can occur so we need to repeat this
                yield return new WaitForEndOfFrame();
                yield return new WaitForEndOfFrame();
                gameScreen.MoveNavigationToTower();
            }
        }
    }

    /// <summary>
    /// Either runs endTurnCallback at once or, the first time a champion is still in hand, shows a
    /// confirmation that leads to endTurnCallback or cancelCallback.
    /// </summary>
    public void ConfirmEndMonsterTurn(Action endTurnCallback, Action cancelCallback)
    {
        if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.EndTurnWithoutPlayingChampion) && cardManager.HasChampionInHand())
        {
            // Marked before the confirmation shows, so whichever button the player picks, the
            // warning is never shown again.
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.EndTurnWithoutPlayingChampion);
            screenManager.ShowConfirmationDialog(
                OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.EndTurnWithoutPlayingChampion),
                endTurnCallback,
                cancelCallback);
        }
        else
        {
            // Carry on with the room action since the player already saw this tutorial.
            endTurnCallback();
        }
    }
    /// <summary>
    /// Playing any champion card marks the warning seen, so ConfirmEndMonsterTurn never shows it to
    /// that player afterwards.
    /// </summary>
    private void HandleCardPlayedSignal(CardState playedCard)
    {
        if (playedCard.IsChampionCard())
        {
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.EndTurnWithoutPlayingChampion);
        }
    }

    /// <summary>
    /// Maps each manager this class uses from the new provider; a provider that supplies only some
    /// of them leaves the other fields as they were.
    /// </summary>
    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider<SaveManager>(newProvider, ref saveManager);
        DepInjector.MapProvider<ScreenManager>(newProvider, ref screenManager);
        DepInjector.MapProvider<StatusEffectManager>(newProvider, ref statusEffectManager);
        DepInjector.MapProvider<PreferencesManager>(newProvider, ref preferencesManager);
        // The listener is added only when MapProvider reports that cardManager was mapped from
        // this provider.
        if (DepInjector.MapProvider<CardManager>(newProvider, ref cardManager))
        {
            cardManager.cardPlayedSignal.AddListener(HandleCardPlayedSignal);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {

    }

    /// <summary>
    /// Passes every manager field to UnmapProvider for the removed provider.
    /// </summary>
    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider<SaveManager>(removeProvider, ref saveManager);
        DepInjector.UnmapProvider<ScreenManager>(removeProvider, ref screenManager);
        DepInjector.UnmapProvider<StatusEffectManager>(removeProvider, ref statusEffectManager);
        DepInjector.UnmapProvider<CardManager>(removeProvider, ref cardManager);
        DepInjector.UnmapProvider<PreferencesManager>(removeProvider, ref preferencesManager);
    }
}
