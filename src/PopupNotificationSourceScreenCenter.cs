/*
 * A popup notification source that always places popups at the middle of the screen, in
 * screen-space pixels.
 */
using UnityEngine;

public sealed class PopupNotificationSourceScreenCenter : IPopupNotificationSource
{
    /// <summary>
    /// A single shared instance, since the class has no state.
    /// </summary>
    public static readonly PopupNotificationSourceScreenCenter Inst = new PopupNotificationSourceScreenCenter();

    public bool IsPopupNotificationPositionInScreenSpace()
    {
        return true;
    }

    public Vector3 GetPopupNotificationPosition()
    {
        return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
    }
}
