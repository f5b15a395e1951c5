/*
 * Anchor that adds nothing beyond choosing its own gizmo icon.
 */
using UnityEngine;

namespace LansaLix
{
    public sealed class FurnaceAnchor : BaseAnchor
    {
        public override void OnDrawGizmos()
        {
            DrawAnchorGizmos("FurnaceAnchor.png");
        }
    }
}
