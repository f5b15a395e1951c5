/*
 * Shows floating popups over characters and rooms, drawing instances from the base class pool and
 * returning each one when its display finishes. The character overload delays later popups so that
 * popups of the same source on one character are at least timeBetweenNotifications apart. It also
 * pairs any popup carrying a sprite with a separate icon-only popup shown at the same delay.
 * ShowPyreNotification builds the pyre activation popup from the save's pyre character and routes
 * it to a character or to the current room.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class PopupNotificationManager : PopupNotificationManagerBase {
    /// <summary>
    /// Static switch that suppresses only popups shown over characters; room popups are unaffected.
    /// </summary>
    public static bool CheatDisableCharacterFloatingText { get; set; }

    public void ShowNotification(PopupNotificationUI.NotificationData notificationData, CharacterUI parentCharacter) {
        if (parentCharacter == null) {
            Log.Error(LogGroups.Gameplay, "Cannot instance a notification on a null source. All notifications must have a source.");
            return;
        }
        if (CheatDisableCharacterFloatingText) {
            return;
        }

        if (ArePopupsSilencedForTFBDeath()) {
            return;
        }

        PopupNotificationUI textNotificationInstance = GetInstanceFromPool(parentCharacter.transform);

        float delay = 0;
        float lastCharacterNotificationTime = parentCharacter.GetLastNotificationTime(notificationData.source);
        float curTime = Time.time;
        // If this source fired on the character less than timeBetweenNotifications ago, the new
        // popup is scheduled for the end of that gap. With a gap of 0.5, a last time of 10.0 and
        // Time.time at 10.2, curTime becomes 10.5 and delay 0.3.
        if (lastCharacterNotificationTime + timeBetweenNotifications > curTime) {
            curTime = lastCharacterNotificationTime + timeBetweenNotifications;
            delay = Mathf.Abs(curTime - Time.time);
        }

        // The stored time is the scheduled show time rather than now, so a third popup in quick
        // succession queues behind the second.
        parentCharacter.SetLastNotificationTime(notificationData.source, curTime);

        if (notificationData.sprite != null && notificationData.source != PopupNotificationUI.Source.IconOnly) {
            PopupNotificationUI iconNotificationInstance = GetInstanceFromPool(parentCharacter.transform);
            PopupNotificationUI.NotificationData d = notificationData.TransformSource(PopupNotificationUI.Source.IconOnly);
            // The icon source's time is recorded too, using the same scheduled time as the text
            // popup.
            parentCharacter.SetLastNotificationTime(d.source, curTime);
            // Each callback deactivates its own instance and hands it back to the pool when that
            // popup finishes.
            iconNotificationInstance.ShowNotification(d, parentCharacter, delay, () => {
                iconNotificationInstance.gameObject.SetActive(false);
                notificationsPool.Release(iconNotificationInstance);
            });
        }

        textNotificationInstance.ShowNotification(notificationData, parentCharacter, delay, () => {
            textNotificationInstance.gameObject.SetActive(false);
            notificationsPool.Release(textNotificationInstance);
        });
    }

    public void ShowNotification(PopupNotificationUI.NotificationData notificationData, float delay, RoomState roomState) {
        ShowNotification(notificationData, delay, roomState, roomState.transform);
    }

    public override void ShowPyreNotification(float delay = 0f, CharacterUI characterTarget = null) {
        CharacterData savePyreCharacterData = saveManager.GetActiveSavePyreCharacterData();
        RoomState currentRoom = roomManager?.GetRoom(roomManager.GetSelectedRoom());

        string localizationKey = savePyreCharacterData.GetPyreHeartData().GetActivatedKey();
        // Falls back to the character's name key when the activation key has no translation.
        if (!localizationKey.HasTranslation()) {
            localizationKey = savePyreCharacterData.GetNameKey();
        }
        PopupNotificationUI.NotificationData notificationData = new PopupNotificationUI.NotificationData() {
            sprite = savePyreCharacterData.GetPyreHeartData().GetHudSprite(),
            text = localizationKey.Localize(),
            colorType = ColorDisplayData.ColorType.Default,
            source = PopupNotificationUI.Source.PyreActivated,
            vfxPrefab = savePyreCharacterData.GetPyreHeartData().GetVfxActivatedPopupPrefab(),
            iconDurationOverride = PopupNotificationUI.Source.PyreActivated
        };

        if (characterTarget != null) {
            ShowNotification(notificationData, characterTarget);
        }
        else if(currentRoom != null) {
            ShowNotification(notificationData, delay, currentRoom);
        }
        // The signal fires even when there is neither a character target nor a current room to
        // show the popup in.
        saveManager.pyreActivatedSignal.Dispatch();
    }
}
