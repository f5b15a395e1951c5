// Stand-in for the Unity UI's layout (ILayoutElement, LayoutGroup and its kinds, LayoutElement, LayoutRebuilder, AspectRatioFitter, CanvasScaler): sizes are worked out and reported; children are not moved.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f;
        [SerializeField] float m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        /// <summary>
        /// Unity's setters mark the layout for rebuild; these only store the values.
        /// </summary>
        public virtual float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public virtual float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public virtual float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
        public virtual int layoutPriority { get => m_LayoutPriority; set => m_LayoutPriority = value; }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    /// <summary>Reads a layout element's sizes: the highest-priority element that sets a value wins, else the rect's own size.</summary>
    static class LayoutSizes
    {
        public static float Get(RectTransform rect, int axis, bool preferred)
        {
            if (rect == null)
                return 0f;
            float best = -1f;
            int bestPriority = int.MinValue;
            foreach (ILayoutElement element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                    continue;
                float value = axis == 0
                    ? (preferred ? element.preferredWidth : element.minWidth)
                    : (preferred ? element.preferredHeight : element.minHeight);
                if (value < 0f || element.layoutPriority < bestPriority)
                    continue;
                if (element.layoutPriority > bestPriority)
                    best = value;
                else
                    best = Mathf.Max(best, value);
                bestPriority = element.layoutPriority;
            }
            if (best >= 0f)
                return best;
            // Unity's LayoutUtility returns 0 when no element sets a size; this helper returns the
            // rect's width or height for preferred.
            return preferred ? (axis == 0 ? rect.rect.width : rect.rect.height) : 0f;
        }

        public static bool Ignored(RectTransform rect)
        {
            foreach (LayoutElement element in rect.GetComponents<LayoutElement>())
            {
                if (element.isActiveAndEnabled && element.ignoreLayout)
                    return true;
            }
            return false;
        }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();
        [SerializeField] protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
        float m_MinWidth, m_MinHeight, m_PreferredWidth, m_PreferredHeight;

        public RectOffset padding { get => m_Padding; set => m_Padding = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }

        protected RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The active children that take part in the layout.</summary>
        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual float minWidth => m_MinWidth;
        public virtual float preferredWidth => m_PreferredWidth;
        /// <summary>
        /// Unity's groups report flexible sizes summed from their children; this stub always gives
        /// -1.
        /// </summary>
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => m_MinHeight;
        public virtual float preferredHeight => m_PreferredHeight;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            foreach (Transform child in rectTransform)
            {
                if (child is RectTransform rect && child.gameObject.activeInHierarchy && !LayoutSizes.Ignored(rect))
                    m_RectChildren.Add(rect);
            }
        }

        public abstract void CalculateLayoutInputVertical();

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, int axis)
        {
            if (axis == 0)
            {
                m_MinWidth = totalMin;
                m_PreferredWidth = totalPreferred;
            }
            else
            {
                m_MinHeight = totalMin;
                m_PreferredHeight = totalPreferred;
            }
        }

        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }

        /// <summary>Along the group's axis the children's sizes add up with the spacing between; across it the largest counts.</summary>
        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float paddingTotal = axis == 0 ? padding.horizontal : padding.vertical;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            float totalMin = 0f, totalPreferred = 0f;
            for (int i = 0; i < rectChildren.Count; i++)
            {
                // Unity also weighs the child-control, child-scale and force-expand settings; here
                // each child counts only by its layout sizes.
                float min = LayoutSizes.Get(rectChildren[i], axis, false);
                float preferred = Mathf.Max(min, LayoutSizes.Get(rectChildren[i], axis, true));
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(totalMin, min);
                    totalPreferred = Mathf.Max(totalPreferred, preferred);
                }
                else
                {
                    totalMin += min + (i > 0 ? spacing : 0f);
                    totalPreferred += preferred + (i > 0 ? spacing : 0f);
                }
            }
            SetLayoutInputForAxis(totalMin + paddingTotal, totalPreferred + paddingTotal, axis);
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, false);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, false);
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, true);
        }

        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }

        [SerializeField] Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] Vector2 m_CellSize = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] int m_ConstraintCount = 2;

        public Axis startAxis { get => m_StartAxis; set => m_StartAxis = value; }
        public Vector2 cellSize { get => m_CellSize; set => m_CellSize = value; }
        public Vector2 spacing { get => m_Spacing; set => m_Spacing = value; }
        public Constraint constraint { get => m_Constraint; set => m_Constraint = value; }
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }

        int Columns()
        {
            int count = rectChildren.Count;
            switch (m_Constraint)
            {
                case Constraint.FixedColumnCount:
                    return m_ConstraintCount;
                case Constraint.FixedRowCount:
                    return Mathf.CeilToInt(count / (float)m_ConstraintCount - 0.001f);
                default:
                    float width = rectTransform.rect.width - padding.horizontal + m_Spacing.x + 0.001f;
                    return Mathf.Max(1, Mathf.FloorToInt(width / (m_CellSize.x + m_Spacing.x)));
            }
        }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            // Unity's flexible grid reports a minimum of one column and a preferred of
            // ceil(sqrt(count)), and does not cap at the child count; here both come from the
            // rect's width, capped.
            int columns = Mathf.Max(1, Mathf.Min(Columns(), rectChildren.Count));
            float size = padding.horizontal + (m_CellSize.x + m_Spacing.x) * columns - m_Spacing.x;
            SetLayoutInputForAxis(size, size, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int columns = Mathf.Max(1, Columns());
            // With a fixed row count Unity reports exactly that many rows; here rows come from the
            // columns, so 4 children with 3 fixed rows give 2 columns and 2 rows.
            int rows = Mathf.CeilToInt(rectChildren.Count / (float)columns - 0.001f);
            float size = padding.vertical + (m_CellSize.y + m_Spacing.y) * rows - m_Spacing.y;
            SetLayoutInputForAxis(size, size, 1);
        }
    }

    /// <summary>
    /// Unity's fitter resizes the rect to match the aspect mode; this stub only stores the
    /// settings.
    /// </summary>
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode { get => m_AspectMode; set => m_AspectMode = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = value; }
    }

    /// <summary>
    /// Unity's scaler sets the canvas scale factor from the screen size; this stub scales nothing.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
        [SerializeField] float m_MatchWidthOrHeight;

        public Vector2 referenceResolution { get => m_ReferenceResolution; set => m_ReferenceResolution = value; }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set => m_MatchWidthOrHeight = value; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Works out the layout sizes under layoutRoot, children first, then lets the controllers apply them.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
                return;
            CalculateInputs(layoutRoot, true);
            // Unity applies the horizontal layout before working out vertical inputs, so heights
            // can follow the applied widths; here both axes are calculated before any controller
            // runs.
            CalculateInputs(layoutRoot, false);
            ApplyControllers(layoutRoot);
        }

        static void CalculateInputs(Transform rect, bool horizontal)
        {
            if (!rect.gameObject.activeInHierarchy)
                return;
            foreach (Transform child in rect)
                CalculateInputs(child, horizontal);
            foreach (ILayoutElement element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                    continue;
                if (horizontal)
                    element.CalculateLayoutInputHorizontal();
                else
                    element.CalculateLayoutInputVertical();
            }
        }

        static void ApplyControllers(Transform rect)
        {
            if (!rect.gameObject.activeInHierarchy)
                return;
            foreach (ILayoutController controller in rect.GetComponents<ILayoutController>())
            {
                if (controller is Behaviour behaviour && !behaviour.isActiveAndEnabled)
                    continue;
                controller.SetLayoutHorizontal();
                controller.SetLayoutVertical();
            }
            foreach (Transform child in rect)
                ApplyControllers(child);
        }
    }
}
