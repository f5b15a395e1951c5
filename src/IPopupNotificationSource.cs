/*
 * Source giving a popup's position and whether that position is in screen space.
 */
using UnityEngine;

public interface IPopupNotificationSource
{
	bool IsPopupNotificationPositionInScreenSpace();

	Vector3 GetPopupNotificationPosition();
}
