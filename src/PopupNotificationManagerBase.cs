/*
 * Base for popup managers: owns the pooled popup instances and the shared room-level display path.
 * It registers itself with DepInjector on Start and receives SaveManager and RoomManager
 * references as providers appear. It builds the pool only when a PreferencesManager provider
 * arrives, so no popup can be drawn from it before then. Both show paths first check
 * ArePopupsSilencedForTFBDeath and return early when it is true.
 */
using System;
using LansaLix;
using UnityEngine;

public abstract class PopupNotificationManagerBase : MonoBehaviour, IProvider, IClient
{
    [SerializeField, AssertNotNull] protected PopupNotificationUI notificationPrefab = default;
    /// <summary>
    /// Minimum spacing in seconds between popups of one source on one character; the inspector
    /// range keeps it between 0 and 1.
    /// </summary>
    [SerializeField, Range(0,1)] protected float timeBetweenNotifications;

    /// <summary>
    /// Null until NewProviderAvailable sees a PreferencesManager.
    /// </summary>
    protected ObjectPool<PopupNotificationUI> notificationsPool;
    
    protected SaveManager saveManager;
    protected RoomManager roomManager;

    public abstract void ShowPyreNotification(float delay = 0f, CharacterUI characterTarget = null);

    public void ShowNotification(PopupNotificationUI.NotificationData notificationData, float delay, IPopupNotificationSource source, Transform parentTransform) {
        
        if (ArePopupsSilencedForTFBDeath()) {
            return;
        }

        // A popup with a sprite gets a second, icon-only instance alongside it with the same
        // delay; a popup that is already icon-only is shown once.
        if (notificationData.sprite != null && notificationData.source != PopupNotificationUI.Source.IconOnly) {
            PopupNotificationUI iconNotificationInstance = GetInstanceFromPool(parentTransform);
            PopupNotificationUI.NotificationData d = notificationData.TransformSource(PopupNotificationUI.Source.IconOnly);
            iconNotificationInstance.ShowNotification(d, source, delay, () => {
                iconNotificationInstance.gameObject.SetActive(false);
                notificationsPool.Release(iconNotificationInstance);
            });
        }

        PopupNotificationUI instance = GetInstanceFromPool(parentTransform);
        instance.ShowNotification(notificationData, source, delay, () => {
            instance.gameObject.SetActive(false);
            notificationsPool.Release(instance);
        });
    }

    /// <summary>
    /// Activates a pooled instance, sets its parent to parentTransform, then leaves it parented to
    /// this manager with its world position kept, and resets its scale to one.
    /// </summary>
    protected PopupNotificationUI GetInstanceFromPool(Transform parentTransform) {
        PopupNotificationUI notification = notificationsPool.Retrieve();
        notification.gameObject.SetActive(true);
        notification.transform.SetParent(parentTransform);
        notification.transform.SetParent(transform, true);
        notification.transform.localScale = Vector3.one;
        return notification;
    }

    private void Start() {
        DepInjector.AddProvider(this);
    }
    
    void OnDestroy() {
        DepInjector.Remove(this);
        // Pooled instances are destroyed along with the manager.
        notificationsPool.DestroyAll(go => Destroy(go));
    }

    public void NewProviderAvailable(IProvider newProvider) {
        DepInjector.MapProvider(newProvider, ref saveManager);
        DepInjector.MapProvider(newProvider, ref roomManager);

        if (newProvider is PreferencesManager preferencesManager) {
            // The accessibility colours are read when each instance is created, and each new
            // instance starts inactive.
            notificationsPool = new ObjectPool<PopupNotificationUI>(() => {
                PopupNotificationUI instance = Instantiate(notificationPrefab, transform);
                instance.gameObject.SetActive(false);
                instance.SetAccessibilityColors(preferencesManager.GetAccessibilityColors());
                return instance;
            }, 20, 10);
        }
    }

    public void ProviderRemoved(IProvider removeProvider) {
        DepInjector.UnmapProvider(removeProvider, ref saveManager);
        DepInjector.UnmapProvider(removeProvider, ref roomManager);
    }

    public void NewProviderFullyInstalled(IProvider newProvider) {
    }
    
    /// <summary>
    /// True only once the main-scene managers are initialized, all scenario bosses are dead and the
    /// hero manager reports IsTrueFinalBoss; before initialization it returns false.
    /// </summary>
    public static bool ArePopupsSilencedForTFBDeath() {
        if (AllGameManagers.Instance != null && AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized()) {
            ICoreGameManagers gameManagers = AllGameManagers.Instance.GetCoreManagers();
            CombatManager combatManager = gameManagers.GetCombatManager();

            HeroManager heroManager = gameManagers.GetHeroManager();
            if (combatManager.AllScenarioBossesDead && heroManager.IsTrueFinalBoss) {
                return true;
            }
        }
        return false;
    }
}
