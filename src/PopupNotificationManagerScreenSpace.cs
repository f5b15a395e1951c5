/*
 * Shows the screen-centre popup announcing that the active save's pyre heart has been activated,
 * then dispatches the save manager's pyre-activated signal.
 */
using UnityEngine;

public sealed class PopupNotificationManagerScreenSpace : PopupNotificationManagerBase
{
	public override void ShowPyreNotification(float delay = 0, CharacterUI characterTarget = null)
	{
		// Warns when a target is passed, because this screen-space version ignores it and always
		// places the popup at the screen-centre source.
		LansaLix.Logging.Log.AssertWarning(characterTarget == null, LansaLix.Logging.LogGroups.Gameplay, "ShowPyreNotification: characterTarget is expected to be null", LansaLix.Logging.LogOptions.None, "ShowPyreNotification", "C:\\jenkins\\workspace\\LansaLix_titan_production\\TitanClient\\Assets\\Scripts\\PopupNotificationManagerScreenSpace.cs", 16);

		CharacterData characterData = saveManager.GetActiveSavePyreCharacterData();		

		string s = characterData.GetPyreHeartData().GetActivatedKey();
		// Falls back to the character's name key when the heart's activated key has no
		// translation.
		if (!s.HasTranslation())
		{
			s = characterData.GetNameKey();
		}
		
		PopupNotificationUI.NotificationData notificationData = new PopupNotificationUI.NotificationData
		{
			sprite = characterData.GetPyreHeartData().GetHudSprite(),
			text = s.Localize(),
			colorType = ColorDisplayData.ColorType.Default,
			source = PopupNotificationUI.Source.PyreActivated,
			vfxPrefab = characterData.GetPyreHeartData().GetVfxActivatedPopupPrefab(),
			iconDurationOverride = PopupNotificationUI.Source.PyreActivated 		
		};
		// The override is read only when the source is IconOnly, which holds after TransformSource
		// turns the data into IconOnly.
		ShowNotification(notificationData, delay, PopupNotificationSourceScreenCenter.Inst, base.transform);
		// Fires in this same call, once the notification has been handed on.
		saveManager.pyreActivatedSignal.Dispatch();
	}
}
