using UnityEngine;

/// <summary>
/// One tile of a combat background's terrain; tiles are laid out side by side.
/// </summary>
public sealed class TerrainTile : MonoBehaviour
{
    [SerializeField, Tooltip("How far the next tile starts from this one.")]
    private float width = 20f;

    public float Width => width;
}
