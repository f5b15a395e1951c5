/*
 * Queues notification dialogs for corrupt assets, file I/O errors, signing out and DLC mount
 * failures in response to global and static signals, and shows each through the screen manager
 * once it is safe to draw. Start registers with the dependency injector and subscribes the
 * handlers, and OnDestroy undoes both and stops pending coroutines. The injector fills
 * _screenManager and _platformServices through NewProviderAvailable and clears them in
 * ProviderRemoved. Each handler starts at most one coroutine of its kind, tracked in a
 * CoroutineController field that the coroutine nulls when done. Every coroutine waits for
 * CanDisplayDialog, pauses 0.3 seconds, then checks the screen manager again before showing its
 * dialog.
 */
using System;
using System.Collections;
using LansaLix;
using LansaLix.Loading;
using UnityEngine;

public class AppDialogNotifications : MonoBehaviour, IClient
{
    /// <summary>
    /// Raised to request the signing-out dialog; the action is handed to the dialog data as
    /// dialogInstantiated.
    /// </summary>
    public static Signal<Action<Dialog>> ShowSignOutDialogSignal = new Signal<Action<Dialog>>();
    /// <summary>
    /// Carries the DLC, the product name and error code for the message, and the action bound to
    /// the dialog's first (Yes) button.
    /// </summary>
    public static Signal<DLC, string, string, Action> ShowDlcMountFailedDialogSignal = new Signal<DLC, string, string, Action>();

    /// <summary>
    /// A non-null controller marks a coroutine in flight; the handlers use it to drop repeat
    /// signals until the coroutine clears it.
    /// </summary>
    private CoroutineController _coroutineCorruptAsset;
    private CoroutineController _coroutineCopyingMetagame;
    private CoroutineController _coroutineFileIOError;
    private CoroutineController _coroutineSigningOut;
    private CoroutineController _coroutineDlcMountFailed;

    private ScreenManager _screenManager;
    private LansaLix.IPlatformServices _platformServices;

    // Static so the dialog only shows once across screen loads to prevent it from reappearing
    // if the user returns to the title screen.
    private static bool _hasShownCorruptAssetDialog = false;
    private static bool _hasShownCopyingMetagameDialog = false;
    private static bool _hasShownIOErrorDialog = false;
    /// <summary>
    /// One bit per DLC value, indexed by casting the DLC to int. Static like the flags above, so it
    /// outlives any one instance.
    /// </summary>
    private static BitArray _hasShownDlcMountFailedDialogBit = new(8);

    void Start()
    {
        // Registration is what makes the provider callbacks below arrive.
        DepInjector.AddClient(this);

        CoreSignals.CorruptAssetSignal.AddListener(HandleCorruptAssetSignal);
        CoreSignals.FileIOErrorSignal.AddListener(HandleFileIOErrorSignal);
        ShowSignOutDialogSignal.AddListener(ShowSigningOutDialog);
        ShowDlcMountFailedDialogSignal.AddListener(ShowDlcMountFailedDialog);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<AppDialogNotifications>(this);

        CoreSignals.CorruptAssetSignal.RemoveListener(HandleCorruptAssetSignal);
        CoreSignals.FileIOErrorSignal.RemoveListener(HandleFileIOErrorSignal);
        ShowSignOutDialogSignal.RemoveListener(ShowSigningOutDialog);
        ShowDlcMountFailedDialogSignal.RemoveListener(ShowDlcMountFailedDialog);

        _coroutineCorruptAsset?.Stop();
        _coroutineCorruptAsset = null;

        _coroutineCopyingMetagame?.Stop();
        _coroutineCopyingMetagame = null;

        _coroutineFileIOError?.Stop();
        _coroutineFileIOError = null;

        _coroutineDlcMountFailed?.Stop();
        _coroutineDlcMountFailed = null;
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        // The fields are passed by ref so the injector can assign them when a matching provider
        // arrives; both may stay null until then, which CanDisplayDialog and the coroutines check.
        DepInjector.MapProvider(newProvider, ref _screenManager);
        DepInjector.MapProvider(newProvider, ref _platformServices);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider(removeProvider, ref _screenManager);
        DepInjector.UnmapProvider(removeProvider, ref _platformServices);
    }

    private bool CanDisplayDialog()
    {
        // With no screen manager there is nothing to show a dialog on; waiting coroutines keep
        // polling until one is mapped.
        if (_screenManager == null)
        {
            return false;
        }

        // Don't display on top of the loading screen
        if (LoadingScreen.IsDisplaying() && LoadingScreen.GetDisplayStyle() == LoadingScreen.DisplayStyle.FullScreen)
        {
            return false;
        }

        // Don't display while the engagement screen is up
        if (_screenManager.GetScreenActive(ScreenName.IntroFmv) ||
            _screenManager.GetScreenActive(ScreenName.IntroStart))
        {
            return false;
        }

        return true;
    }

    private void HandleCorruptAssetSignal()
    {
        if (_hasShownCorruptAssetDialog == false && _coroutineCorruptAsset == null)
        {
            // Both the static flag and the running coroutine block a second request, so repeated
            // corrupt-asset signals yield one dialog.
            _coroutineCorruptAsset = this.StartCoroutineController(ShowCorruptAssetDialog());
        }
    }

    private IEnumerator ShowCorruptAssetDialog()
    {
        // WaitUntil re-evaluates the condition each frame, holding the dialog back until loading
        // and intro screens are gone.
        yield return new WaitUntil(() => CanDisplayDialog());

        yield return new WaitForSeconds(0.3f);

        // Checked again because ProviderRemoved may have cleared the screen manager during the
        // wait.
        if (_screenManager != null)
        {
            // WaitForDialog keeps the coroutine, and so _coroutineCorruptAsset, alive until the
            // dialog finishes.
            yield return _screenManager.WaitForDialog(new Dialog.Data
            {
                content = 
                "Message_CorruptedAssets".GetLocKeyForPlatform().Localize(), 
                anchor = Dialog.Anchor.Center, 
                showOverlay = false, 
                isKeptActiveAcrossBaseScreenChange = true
            });

            // Set only after a dialog was shown; if the screen manager vanished, the flag stays
            // false and a later signal can try again.
            _hasShownCorruptAssetDialog = true;
        }

        _coroutineCorruptAsset = null;
    }

    private void HandleFileIOErrorSignal(string message)
    {
        // Shown only when the platform supports the feature and the build is not a production
        // build.
        if (_hasShownIOErrorDialog == false && AppManager.PlatformServices.SupportsFeature(PlatformFeature.ShowFileIOErrorDialog) && !CoreUtil.IsProductionBuild() && _coroutineFileIOError == null)
        {
            _coroutineFileIOError = this.StartCoroutineController(ShowFileIOErrorDialog(message));
        }
    }

    private IEnumerator ShowFileIOErrorDialog(string message)
    {
        yield return new WaitUntil(() => CanDisplayDialog());

        yield return new WaitForSeconds(0.3f);

        if (_screenManager != null)
        {
            // Here the flag is set before the dialog is awaited, so it holds even if the coroutine
            // is stopped while the dialog is up.
            _hasShownIOErrorDialog = true;
            yield return _screenManager.WaitForDialog(new Dialog.Data
            {
                content = message,
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
                isKeptActiveAcrossBaseScreenChange = true
            });
        }

        _coroutineFileIOError = null;
    }

    private void ShowSigningOutDialog(Action<Dialog> dialogInstantiated)
    {
        // Calls made while one request is pending are dropped together with their callbacks.
        if (_coroutineSigningOut == null)
        {
            _coroutineSigningOut = this.StartCoroutineController(ShowSigningOutDialogCoroutine(dialogInstantiated));
        }
    }

    private IEnumerator ShowSigningOutDialogCoroutine(Action<Dialog> dialogInstantiated)
    {
        yield return new WaitUntil(() => CanDisplayDialog());

        yield return new WaitForSeconds(0.3f);

        if (_screenManager != null)
        {
            // ShowDialog is not awaited, so the guard field clears right after the request. With
            // all buttons hidden and key closing off, the user has no button or key to dismiss it.
            _screenManager.ShowDialog(new Dialog.Data
            {
                content = "Message_User_SigningOut".Localize(),
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
                hideAllButtons = true,
                allowKeyToClose = false,
                dialogInstantiated = dialogInstantiated,
                isKeptActiveAcrossBaseScreenChange = true
            });
        }

        _coroutineSigningOut = null;
    }

    private void ShowDlcMountFailedDialog(DLC dlc, string productName, string errorCode, Action retryCallback)
    {
        // Blocked while another DLC failure dialog is pending or when this DLC's bit is set.
        if (_coroutineDlcMountFailed == null && !_hasShownDlcMountFailedDialogBit.Get((int)dlc))
        {
            _coroutineDlcMountFailed = this.StartCoroutineController(ShowDlcMountFailedDialogCoroutine(productName, errorCode, retryCallback));
        }
    }

    private IEnumerator ShowDlcMountFailedDialogCoroutine(string productName, string errorCode, Action retryCallback)
    {
        yield return new WaitUntil(() => CanDisplayDialog());

        yield return new WaitForSeconds(0.3f);

        if (_screenManager != null)
        {
            // The localized format takes productName as {0} and errorCode as {1}; Yes runs
            // retryCallback, while No has no callback and is bound to the Close control.
            _screenManager.ShowDialog(new Dialog.Data
            {
                content = string.Format("Message_DlcMountFailed".GetLocKeyForPlatform().Localize(), productName, errorCode),
                button1Text = "Yes".Localize(),
                button2Text = "No".Localize(),
                button2ControlMapping = InputManager.Controls.Close,
                hideButtonHints = true,
                callback1 = retryCallback,
                anchor = Dialog.Anchor.Center,
                showOverlay = false,
                isKeptActiveAcrossBaseScreenChange = true
            });
        }

        _coroutineDlcMountFailed = null;
    }

    public static void ClearHasShownDlcMountFailedDialog(DLC dlc)
    {
        // Clearing the bit lets ShowDlcMountFailedDialog accept this DLC again.
        _hasShownDlcMountFailedDialogBit.Set((int)dlc, false);
    }
}
