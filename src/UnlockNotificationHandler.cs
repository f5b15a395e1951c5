/*
 * Shows a pop-up when the save manager signals that a class or a pyre heart has been unlocked. The
 * handler subscribes to both signals once dependency injection supplies the save manager. Each
 * message is a localized format string filled with the colored name, and the notification is
 * animated in. OnDestroy removes the registration and both listeners.
 */
using LansaLix;
using UnityEngine;


public class UnlockNotificationHandler : MonoBehaviour, IClient
{
    [SerializeField] private BalanceData balanceData;
    [SerializeField] private TransformResizer transformResizer;
    [SerializeField] private NotificationUI notificationUI;
    [SerializeField, LocalizedTextKey] private string unlockNotificationFormatKey;
    [SerializeField, LocalizedTextKey] private string unlockPyreNotificationFormatKey;

    private SaveManager saveManager;

    protected void Start()
    {
        DepInjector.AddClient(this);
        notificationUI.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<UnlockNotificationHandler>(this);
        // The save manager may never have been supplied, hence the null-conditional calls.
        saveManager?.unlockClassSignal.RemoveListener(HandleUnlockClassSignal);
        saveManager?.unlockPyreHeartSignal.RemoveListener(HandleUnlockPyreSignal);
    }

    private void HandleUnlockClassSignal(ClassData classData)
    {
        ShowContent(string.Format(unlockNotificationFormatKey.Localize(), notificationUI.ColorText(classData.GetTitle())));
    }

    private void HandleUnlockPyreSignal(CharacterData pyreData)
    {
        ShowContent(string.Format(unlockPyreNotificationFormatKey.Localize(), notificationUI.ColorText(pyreData.GetName())));
    }

    private void ShowContent(string content)
    {
        // The sound plays only during a run; outside a run the notification appears without sound.
        if(saveManager != null && saveManager.GetRunType() != RunType.None) 
        {
          SoundManager.PlaySfxSignal.Dispatch("UI_MultiplayerNotif");
        }
        notificationUI.transform.SetAsFirstSibling();
        notificationUI.Show(content, balanceData.GetAnimationTimingData());
        // The first call applies the alternative dimensions with zero duration. The second call
        // uses the opposite flag and tweens with OutBack over the balance-data duration, so the
        // size animates from the alternative state.
        transformResizer.ApplyAlternativeDimensions(true, 0f, DG.Tweening.Ease.Unset);
        transformResizer.ApplyAlternativeDimensions(false, balanceData.GetAnimationTimingData().presenceNotificationTweenDuration, DG.Tweening.Ease.OutBack);
    }

    #region IClient

    public void NewProviderAvailable(IProvider newProvider)
    {
        // Listeners are added only when MapProvider reports that it assigned the save manager.
        if (DepInjector.MapProvider(newProvider, ref saveManager))
        {
            saveManager.unlockClassSignal.AddListener(HandleUnlockClassSignal);
            saveManager.unlockPyreHeartSignal.AddListener(HandleUnlockPyreSignal);
        }
    }
    public void NewProviderFullyInstalled(IProvider newProvider) { }
    public void ProviderRemoved(IProvider removeProvider) { }

    #endregion
}
