using UnityEngine;
using UnityEngine.UI;

namespace LansaLix {
    // click receiver for 2d graphics
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class Graphic2DInvisRaycastTarget : Graphic {
        /// <summary>
        /// No geometry is built, so nothing is drawn, but the graphic's rect still receives
        /// raycasts.
        /// </summary>
        protected override void UpdateGeometry() {}
    }
}
