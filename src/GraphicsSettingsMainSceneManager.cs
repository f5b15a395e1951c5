/*
 * Applies graphics-quality settings to scene objects: camera MSAA, effects in the camera's
 * post-process profile, and shadows on an optional light. Once the dependency injector supplies a
 * PreferencesManager, a platform with fixed quality gets that quality applied once. Otherwise the
 * component subscribes to preference changes and also applies the current preference straight
 * away. OnDestroy drops the subscription and the injector registration.
 */
using static LansaLix.AppManager;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/*
    Responsible for handling graphic settings adjustments that require the Camera and other scene references.
    The bulk of the work is done via a listener on changes to user preferences.
*/

public class GraphicsSettingsMainSceneManager : MonoBehaviour, IProvider, IClient
{
    [SerializeField]
    private Camera gameCamera = null;

    [SerializeField]
    private Light mainTrainLight = null;

    private PreferencesManager preferencesManager;
    
    private PostProcessVolume postProcessVolume;
    
    private void Start()
    {
        // Looked up before registering with the injector because every settings change writes
        // through this volume.
        postProcessVolume = gameCamera.GetComponentInChildren<PostProcessVolume>();
        DepInjector.AddProvider(this);
    }

    private void OnDestroy()
    {
        // Null-conditional because no PreferencesManager may ever have been mapped.
        preferencesManager?.graphicsQualityPreferenceChanged.RemoveListener(HandlePreferencesChanged);
        DepInjector.Remove(this);
    }
    
    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider<PreferencesManager>(newProvider, ref preferencesManager))
        {
            if (PlatformServices.HasFixedGraphicsQuality())
            {
                HandlePreferencesChanged(PlatformServices.GetGraphicsQuality());
            }
            else
            {
                preferencesManager.graphicsQualityPreferenceChanged.AddListener(HandlePreferencesChanged);
                // Applied immediately since the listener only fires on later changes.
                HandlePreferencesChanged(preferencesManager.GraphicsQuality);
            }
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider) { }

    public void ProviderRemoved(IProvider removeProvider)
    {
        DepInjector.UnmapProvider<PreferencesManager>(removeProvider, ref preferencesManager);
    }

    private void HandlePreferencesChanged(GraphicsSettingsManager.GraphicsQuality graphicsQuality)
    {
        gameCamera.allowMSAA = graphicsQuality.msaa;

        //Always enable the post process layers, and switch individual effects on/off as needed.
        EnablePostProcessLayer<AmbientOcclusion>(postProcessVolume, graphicsQuality.ambientOcclusion);
        EnablePostProcessLayer<MotionBlur>(postProcessVolume, graphicsQuality.motionBlur);
        EnablePostProcessLayer<Bloom>(postProcessVolume, graphicsQuality.bloom);
        // Fast mode is set only when a Bloom layer exists; overrideState must be true or the
        // profile keeps the default value instead of fastBloom.
        if (TryGetPostProcessLayer(postProcessVolume, out Bloom bloomLayer))
        {
            bloomLayer.fastMode.overrideState = true;
            bloomLayer.fastMode.value = graphicsQuality.fastBloom;
        }

        if (mainTrainLight != null)
        {
            mainTrainLight.shadows = graphicsQuality.LightsCastShadows ? LightShadows.Soft : LightShadows.None;
        }
    }

    private void EnablePostProcessLayer<T>(PostProcessVolume volume, bool enable) where T : PostProcessEffectSettings
    {
        if (TryGetPostProcessLayer(volume, out T layer))
        {
            layer.enabled.value = enable;
        }
    }

    private bool TryGetPostProcessLayer<T>(PostProcessVolume volume, out T layer) where T : PostProcessEffectSettings
    {
        layer = default;
        // Works on the shared profile asset, so any other volume using the same profile sees these
        // toggles too; a missing profile or effect returns false and the caller skips it.
        var profile = volume.sharedProfile;
        if (profile == null) return false;

        profile.TryGetSettings(out layer);
        return layer != null;
    }

    public void EnableCamera(bool enable)
    {
        gameCamera.enabled = enable;
    }

    public void EnablePostProcessing(bool enable)
    {
        postProcessVolume.enabled = enable;
    }
}
