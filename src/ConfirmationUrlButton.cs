/*
 * A URL button that asks for confirmation in a dialog before opening its link. It registers with
 * DepInjector in Start and receives its ScreenManager through NewProviderAvailable. Activate shows
 * the dialog only once that provider is mapped; confirming calls GoToUrl, and cancel is bound to
 * the Close control.
 */
using LansaLix;
using UnityEngine;

public sealed class ConfirmationUrlButton : UrlButton, IClient
{
    /// <summary>
    /// All three keys are localized when the button is activated, not when it loads.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmationMessageKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string confirmationButtonKey = string.Empty;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string cancelButtonKey = string.Empty;

    private ScreenManager screenManager;

    private void Start()
    {
        DepInjector.AddClient(this);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<ConfirmationUrlButton>(this);
    }

    /// <summary>
    /// Until a screen manager has been mapped, activating the button does nothing at all.
    /// </summary>
    public override void Activate()
    {
        if (screenManager != null)
        {
            screenManager.ShowDialog(new Dialog.Data
            {
                content = confirmationMessageKey.Localize(),
                button1Text = confirmationButtonKey.Localize(),
                button2Text = cancelButtonKey.Localize(),
                button2ControlMapping = InputManager.Controls.Close,
                hideButtonHints = true,
                callback1 = GoToUrl
            }, null);
        }
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref screenManager);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }
}
