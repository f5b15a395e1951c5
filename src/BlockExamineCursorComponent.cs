using UnityEngine;

/// <summary>
/// Marker component; its presence alone is the signal.
/// </summary>
public class BlockExamineCursorComponent : MonoBehaviour, IBlockExamineCursor
{
}
