/*
 * Anchor whose only behavior of its own is naming its gizmo icon.
 */
using UnityEngine;

namespace LansaLix
{
    public sealed class DoorAnchor : BaseAnchor
    {
        public override void OnDrawGizmos()
        {
            DrawAnchorGizmos("DoorAnchor.png");
        }
    }
}
