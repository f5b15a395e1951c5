/*
 * Layout element that asks for a minimum size equal to its parent's current rect, with no
 * preferred or flexible size, so a layout group sizes it to at least fill the parent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    public class FillParentLayoutElement : MonoBehaviour, ILayoutElement
    {
        public float    minWidth        { get; private set; }
        public float    minHeight       { get; private set; }
        public float    preferredWidth  => 0;
        public float    flexibleWidth   => 0;
        public float    preferredHeight => 0;
        public float    flexibleHeight  => 0;
        public int      layoutPriority  => 0;

        public void CalculateLayoutInputHorizontal()
        {
            if (parentRectTransform == null)
            {
                // The parent lookup is cached once found; if the parent has no RectTransform, the
                // minimum stays 0.
                parentRectTransform = transform.parent.GetComponent<RectTransform>();
            }

            minWidth = parentRectTransform ? parentRectTransform.rect.width : 0;
        }
        public void CalculateLayoutInputVertical()
        {
            if (parentRectTransform == null)
            {
                parentRectTransform = transform.parent.GetComponent<RectTransform>();
            }

            minHeight = parentRectTransform ? parentRectTransform.rect.height : 0;
        }

        private RectTransform parentRectTransform;
    }
}
