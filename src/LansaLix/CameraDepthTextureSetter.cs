/*
 * On Start, copies the serialized depth texture mode onto the Camera on this GameObject, and does
 * nothing if there is no Camera.
 */
using LansaLix.Logging;
using UnityEngine;

namespace LansaLix
{
    public sealed class CameraDepthTextureSetter : MonoBehaviour
    {
        [SerializeField] private DepthTextureMode depthTextureMode;

        private void Start()
        {
            if ( TryGetComponent<Camera>( out Camera cam ) )
            {
                cam.depthTextureMode = depthTextureMode;
            }
        }
    }
}
