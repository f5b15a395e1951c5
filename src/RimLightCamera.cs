/*
 * Drives a secondary camera that renders the character light layer as an 8-bit single-channel mask
 * for rim lighting. Awake copies the game camera and then overrides its settings. Each frame the
 * target texture is recreated if the screen size has changed, and RimLightingChangedSignal then
 * tells listeners to fetch the new texture. Enabling and disabling the component toggles the
 * global CHARACTER_RIM_LIGHTING_ON shader keyword.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.Rendering;

[RequireComponent(typeof(Camera))]
public class RimLightCamera : MonoBehaviour
{
    public static bool EnabledInEditor { get; private set; }
    
    public Signal RimLightingChangedSignal { get; } = new Signal();

    [SerializeField] private Camera _gameCamera;
    [SerializeField] private Shader _stencilShader;

    private Camera _camera;
    
    private void Awake()
    {
        _camera = GetComponent<Camera>();
        UpdateCameraSettings();
        UpdateRenderTexture(Screen.width, Screen.height);
    }

    private void OnEnable()
    {
        Shader.EnableKeyword("CHARACTER_RIM_LIGHTING_ON");
    }

    private void OnDisable()
    {
        Shader.DisableKeyword("CHARACTER_RIM_LIGHTING_ON");
    }

    private void OnDestroy()
    {
        // Clears the global keyword and releases the mask texture.
        OnDisable();
        DestroyRenderTexture();
    }

    public Camera GetCamera()
    {
        return _camera;
    }

    private void Update()
    {
        UpdateRenderTexture(Screen.width, Screen.height);
    }

    private void UpdateCameraSettings()
    {
        // CopyFrom also copies the game camera's target texture, so the current one is saved here
        // and restored after the copy.
        var targetTexture = _camera.targetTexture;
        _camera.CopyFrom(_gameCamera);
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = Color.black;
        // Only the Character_Lights layer is drawn, on a black background, so unlit pixels stay
        // zero in the mask.
        _camera.cullingMask = 1 << LayerMask.NameToLayer("Character_Lights");
        _camera.targetTexture = targetTexture;
        _camera.SetReplacementShader(_stencilShader, null);
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.allowDynamicResolution = false;
    }

    private void UpdateRenderTexture(int width, int height)
    {
        if (_camera != null && (_camera.targetTexture == null
                                || _camera.targetTexture.width != width
                                || _camera.targetTexture.height != height))
        {
            CreateRenderTexture(width, height);
            RimLightingChangedSignal.Dispatch();
        }
    }

    private void CreateRenderTexture(int width, int height)
    {
        _camera.targetTexture?.Release();
        // R8 with a depth-buffer size of 0 gives one 8-bit channel and no depth buffer. Mips and
        // sRGB are also turned off.
        var descriptor = new RenderTextureDescriptor(width, height, RenderTextureFormat.R8, 0);
        descriptor.autoGenerateMips = false;
        descriptor.dimension = TextureDimension.Tex2D;
        descriptor.sRGB = false;
        descriptor.useMipMap = false;
        _camera.targetTexture = new RenderTexture(descriptor);
    }

    private void DestroyRenderTexture()
    {
        if (_camera?.targetTexture != null)
        {
            _camera.targetTexture.Release();
            _camera.targetTexture = null;
        }
    }
}
