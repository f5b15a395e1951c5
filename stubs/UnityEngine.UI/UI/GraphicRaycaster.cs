// Stand-in for the Unity UI's GraphicRaycaster: hits the raycast-target graphics of its canvas whose rect holds the screen point.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        Canvas m_Canvas;

        Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponent<Canvas>());

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay)
                    return null;
                // Unity gives null for a screen-space camera canvas that has no camera; this stub
                // falls back to Camera.main.
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null)
                return;
            Camera cam = eventCamera;
            Graphic[] graphics = c.GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                Graphic graphic = graphics[i];
                if (!graphic.raycastTarget || graphic.rectTransform == null)
                    continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, cam))
                    continue;
                if (!graphic.Raycast(eventData.position, cam))
                    continue;
                // Unity uses the canvas draw depth; here depth is the hierarchy index.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    depth = i,
                    sortingOrder = c.sortingOrder,
                    index = resultAppendList.Count
                });
            }
        }
    }
}
