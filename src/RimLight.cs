/*
 * Holds the inspector settings for one rim light, identified as A or B, and exposes the stencil
 * texture rendered by its linked RimLightCamera.
 */
using UnityEngine;

public class RimLight : MonoBehaviour
{
    public enum Id
    {
        A,
        B
    }
    
    [SerializeField] private Id _id;
    [SerializeField] private bool _enabled = true;
    [SerializeField] private Color _color = new Color(1, 1, 1, 0.3f);
    [SerializeField] private float _thickness = 0.003f;
    [SerializeField] private float _angle = 0;
    [SerializeField] private RimLightCamera _camera;
    
    /// <summary>
    /// Casts the enum, so A gives 0 and B gives 1.
    /// </summary>
    public int GetId()
    {
        return (int) _id;
    }

    public Color GetColor()
    {
        return _color;
    }

    public float GetThickness()
    {
        return _thickness;
    }

    public float GetAngle()
    {
        return _angle;
    }

    private int GetTextureWidth()
    {
        // Falls back to 0 when the camera, its Camera or its target texture is missing.
        return _camera?.GetCamera()?.targetTexture?.width ?? 0;
    }

    private int GetTextureHeight()
    {
        return _camera?.GetCamera()?.targetTexture?.height ?? 0;
    }

    public Texture GetStencilTexture()
    {
        return GameObjectUtil.OrNull(_camera)?.GetCamera()?.targetTexture;
    }

    public RimLightCamera GetRimLightCamera()
    {
        return GameObjectUtil.OrNull(_camera);
    }

    public bool IsEnabled()
    {
        return _enabled;
    }
}
