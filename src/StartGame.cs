/*
 * Registers with DepInjector on Start. Once a screen manager provider is mapped, it shows the
 * intro screen one frame later.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Serialization;

public class StartGame : MonoBehaviour, IClient {
    private ScreenManager screenManager;

    private void Start() {
        DepInjector.AddClient(this);
    }

    private void OnDestroy() {
        DepInjector.Remove<StartGame>(this);
    }

    public void NewProviderAvailable(IProvider newProvider) {
        // A true result from MapProvider means the screen manager reference was filled from this
        // provider.
        bool screenProvAvailable = DepInjector.MapProvider(newProvider, ref screenManager);
        if (screenProvAvailable) {
            StartCoroutine(GoToNextScreen());
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider) {
    }

    public void ProviderRemoved(IProvider removeProvider) {
    }


    IEnumerator GoToNextScreen() {
        // Waits one frame so the screen switch runs after the provider callback returns, not
        // inside it.
        yield return null;
        screenManager.ShowScreen(ScreenName.IntroStart);
    }
}
