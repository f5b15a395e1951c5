// Stand-in for the Unity UI's ScrollRect: the content's place inside the viewport, read and set as normalized positions.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, ILayoutGroup
    {
        [Serializable]
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content;
        [SerializeField] RectTransform m_Viewport;
        [SerializeField] bool m_Horizontal = true;
        [SerializeField] bool m_Vertical = true;
        [SerializeField] float m_ScrollSensitivity = 1f;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        protected Bounds m_ContentBounds;
        Bounds m_ViewBounds;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        protected RectTransform viewRect => m_Viewport != null ? m_Viewport : (RectTransform)transform;

        public Vector2 normalizedPosition => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);

        public float horizontalNormalizedPosition
        {
            get => GetNormalizedPosition(0);
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get => GetNormalizedPosition(1);
            set => SetNormalizedPosition(value, 1);
        }

        static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : v.y;

        /// <summary>0 when the content's start is at the viewport's start, 1 when its end is at the viewport's end.</summary>
        float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            float hidden = Axis(m_ContentBounds.size, axis) - Axis(m_ViewBounds.size, axis);
            if (hidden <= 0f)
                return Axis(m_ViewBounds.min, axis) > Axis(m_ContentBounds.min, axis) ? 1f : 0f;
            return (Axis(m_ViewBounds.min, axis) - Axis(m_ContentBounds.min, axis)) / hidden;
        }

        void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
                return;
            UpdateBounds();
            float hidden = Axis(m_ContentBounds.size, axis) - Axis(m_ViewBounds.size, axis);
            float wantedMin = Axis(m_ViewBounds.min, axis) - value * hidden;
            float offset = wantedMin - Axis(m_ContentBounds.min, axis);
            if (Mathf.Abs(offset) <= 0.01f)
                return;
            Vector3 localPosition = m_Content.localPosition;
            if (axis == 0)
                localPosition.x += offset;
            else
                localPosition.y += offset;
            m_Content.localPosition = localPosition;
            UpdateBounds();
            // Unity raises onValueChanged later, in LateUpdate, once it sees the change; this stub
            // raises it at once, both here and when the content is moved.
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        /// <summary>Moves the content; a locked axis keeps its place.</summary>
        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (m_Content == null)
                return;
            if (!m_Horizontal)
                position.x = m_Content.anchoredPosition.x;
            if (!m_Vertical)
                position.y = m_Content.anchoredPosition.y;
            if (position == m_Content.anchoredPosition)
                return;
            m_Content.anchoredPosition = position;
            UpdateBounds();
            m_OnValueChanged.Invoke(normalizedPosition);
        }

        /// <summary>The viewport's rect and the content's corners, both in the viewport's local space.</summary>
        protected void UpdateBounds()
        {
            RectTransform view = viewRect;
            Rect viewRectangle = view.rect;
            m_ViewBounds = new Bounds(viewRectangle.center, viewRectangle.size);
            if (m_Content == null)
            {
                m_ContentBounds = default;
                return;
            }

            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector3 first = view.InverseTransformPoint(corners[0]);
            var bounds = new Bounds(first, Vector3.zero);
            for (int i = 1; i < 4; i++)
                bounds.Encapsulate(view.InverseTransformPoint(corners[i]));
            // Unity widens the content bounds to at least the viewport's size around the content's
            // pivot; here smaller content keeps its own bounds, so hidden can be negative.
            m_ContentBounds = bounds;
        }

        public virtual void SetLayoutHorizontal()
        {
            UpdateBounds();
        }

        public virtual void SetLayoutVertical()
        {
            UpdateBounds();
        }
    }
}
