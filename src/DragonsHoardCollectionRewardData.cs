/*
 * Grants the Dragon's Hoard reward by opening its screen and treating the screen's completion as a
 * skip followed by interaction completion. On the first showing, a coroutine waits until no screen
 * that delays first-time tips is active. It then shows a one-time dialog over a cutout of the
 * screen's header, with the confirm and cancel buttons restyled to look enabled until the dialog
 * closes.
 */
using LansaLix;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "NewDragonsHoardCollectionRewardData", menuName = "Data/Reward/DragonsHoardCollectionRewardData")]
public sealed class DragonsHoardCollectionRewardData : GrantableRewardData {
    public override void GrantReward(GrantParams grantParams) {
        var screenManager = grantParams.systemManagers.GetScreenManager();

        // The completion handler is registered before the screen is shown. Completion reports a
        // skip and then completes the interaction, so this reward grants nothing itself.
        screenManager.OnScreenCompleted(ScreenName.DragonsHoard, (IScreen) => {
            grantParams.rewardSkippedCallback?.Invoke();
            grantParams.interactionCompleteCallback?.Invoke();
        });

        screenManager.ShowScreen(ScreenName.DragonsHoard, (IScreen screen) => {
            DragonsHoardScreen dragonHoardScreen = screen as DragonsHoardScreen;
                
            // A screen of another type gets no tutorial, but it stays shown.
            if (dragonHoardScreen == null) {
                return;
            }

            if (!saveManager.HasSeenOneTimeMessage(OneTimeMessage.DragonHoardRewards)) {
                GlobalMonoBehavior.Inst.StartCoroutine(ShowDragonsHoardRewardCoroutine(dragonHoardScreen, screenManager));
            }
        });
    }

    private IEnumerator ShowDragonsHoardRewardCoroutine(DragonsHoardScreen dragonHoardScreen, ScreenManager screenManager) {
        yield return new WaitUntil(() => { return !screenManager.IsScreenActiveThatCausesWaitBeforeShowingFtue(); });

        // The first-time-tip state lasts only for this using block, which ends right after the
        // dialog opens.
        using (var ftueSequenceActive = new GameStateManager.FtueSequenceActive().SetActive()) {
            var headerRectTransform = dragonHoardScreen.TutorialCutoutRect;

            GameUISelectableButton lootButton = dragonHoardScreen.GetConfirmButton();
            GameUISelectableButton saveButton = dragonHoardScreen.GetCancelButton();

            // Cached before editing so the dialog's close callback can restore the button colors.
            var colorBlockCache = lootButton.colors;

            // for the tutorial overlay, make the buttons used normal, since they will be 'select buttons' to proceed.
            var colorBlock = lootButton.colors;
            // The disabled color takes the normal color at full alpha, so the buttons look usable
            // under the tutorial overlay.
            colorBlock.disabledColor = colorBlock.normalColor;
            colorBlock.disabledColor = colorBlock.disabledColor.SetAlpha(255);

            lootButton.colors = colorBlock;
            saveButton.colors = colorBlock;

            screenManager.ShowDialog(new Dialog.Data() {
                content = OneTimeMessageUtil.GetLocalizedText(OneTimeMessage.DragonHoardRewards),
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
                overlayBlocksInteraction = false,
                callbackClose = (Dialog dialog) => {
                    lootButton.colors = colorBlockCache;
                    saveButton.colors = colorBlockCache;
                },
                sfxCueToPlayOnOpen = "FTUE_DialogOpen"
            }, new CutoutOverlay.Data() {
                shape = CutoutOverlay.Shape.Rectangle,
                targetRectTransform = headerRectTransform,
                overlayOpacity = 0.85f
            });

            // The message is marked complete as soon as the dialog is shown, not when it closes.
            saveManager.MarkOneTimeMessageComplete(OneTimeMessage.DragonHoardRewards);

        }
    }
}
