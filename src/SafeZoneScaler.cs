/*
 * Shrinks the whole rendered frame toward the screen centre to honour a safe-zone percentage. The
 * coroutine starts only when the platform reports safe-zone support. At each frame end it runs a
 * command buffer that copies the camera target, clears it to black and redraws the copy on a
 * scaled quad. The buffer is built lazily and dropped whenever the percentage changes or the
 * component is enabled or disabled, so the next frame rebuilds it. The percentage arrives from a
 * signal or from a preferences provider.
 */
using System.Collections;
using LansaLix;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class SafeZoneScaler : MonoBehaviour, IClient
{
   [SerializeField] private Mesh   _meshQuad;
   [SerializeField] private Shader _shaderSafeZone;

   private Material        _materialSafeZone;
   private CommandBuffer   _commandBuffer;
   private float           _safeZonePct;

   private void Start()
   {
      CoreSignals.SafeZoneAdjustmentChanged.AddListener(OnSafeZoneChanged);

      _materialSafeZone = new Material(_shaderSafeZone);

      if (AppManager.PlatformServices.SupportsFeature(PlatformFeature.SafeZoneAdjustment))
      {
         StartCoroutine(ScaleScreenCoroutine());
      }

      DepInjector.AddClient( this );
   }

   private void OnDestroy()
   {
      DepInjector.Remove<SafeZoneScaler>( this );
      Clear();
      CoreSignals.SafeZoneAdjustmentChanged.RemoveListener(OnSafeZoneChanged);
   }

   public void OnEnable()  => Clear();
   public void OnDisable() => Clear();

   private void Clear()
   {
      _commandBuffer?.Dispose();
      _commandBuffer = null;
   }

   private void OnSafeZoneChanged(float safeZonePct)
   {
      _safeZonePct = safeZonePct;
      // The scale is baked into the buffer, so the buffer is dropped and the coroutine rebuilds it
      // with the new value.
      Clear();
   }

   private IEnumerator ScaleScreenCoroutine()
   {
      while(true)
      {
         // Waiting until the end of the frame lets the copy capture the finished frame.
         yield return new WaitForEndOfFrame();

         if (_commandBuffer == null)
         {
            CreateCommandBuffer();
         }
         Graphics.ExecuteCommandBuffer(_commandBuffer);
      }
   }

   private void CreateCommandBuffer()
   {
      _commandBuffer = new CommandBuffer();
      _commandBuffer.name = "Shrink rendering to safe zone";

      int tmpTexId = Shader.PropertyToID("_ScreenGrabTempTexture");
      // Sizes of -1 make the temporary texture match the camera's pixel size.
      _commandBuffer.GetTemporaryRT(tmpTexId, -1, -1, 0, FilterMode.Bilinear);
      _commandBuffer.Blit(BuiltinRenderTextureType.CameraTarget, tmpTexId);

      _commandBuffer.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
      _commandBuffer.ClearRenderTarget(false, true, Color.black);

      float scaleMult   = 2.0f;
      // A 0.1 safe zone gives scale (1 - 0.1) * 2 = 1.8, and a zero zone gives 2.
      float scale       = (1 - _safeZonePct) * scaleMult;

      // The view matrix scales only x and y, and the projection is identity, so the quad lands in
      // clip space shrunk about the centre.
      _commandBuffer.SetViewProjectionMatrices(Matrix4x4.Scale(new Vector3(scale, scale, 1)), Matrix4x4.identity);
      _commandBuffer.SetGlobalTexture("_ScreenGrabTex", tmpTexId);
      _commandBuffer.DrawMesh(_meshQuad, Matrix4x4.identity, _materialSafeZone);

      _commandBuffer.ReleaseTemporaryRT(tmpTexId);
   }

   public void NewProviderAvailable(IProvider newProvider)
   {
      PreferencesManager preferencesManager = null;
      // The preferences manager is read only when MapProvider reports a match. Its stored
      // percentage is then applied as though it had been signalled.
      if (DepInjector.MapProvider( newProvider, ref preferencesManager ))
      {
         OnSafeZoneChanged( preferencesManager.SafeZoneAdjustPct );
      }
   }

   public void NewProviderFullyInstalled(IProvider newProvider)
   {}

   public void ProviderRemoved(IProvider removeProvider)
   {}
}
