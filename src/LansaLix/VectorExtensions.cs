/*
 * Adds DidChange to Vector4: true when the two vectors differ beyond Unity's equality tolerance.
 */
using UnityEngine;

namespace LansaLix
{
    public static class VectorExtensions
    {
        public static bool DidChange(this Vector4 previous, Vector4 current)
        {
            return previous != current;
        }
    }
}
