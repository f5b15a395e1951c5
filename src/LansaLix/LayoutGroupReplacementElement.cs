/*
 * Lets a LayoutGroup be switched off without its content losing its size in parent layouts.
 * DisableLayoutGroup snapshots the group's preferred size into this element's minimum size and
 * swaps which of the two components is enabled; EnableLayoutGroup swaps them back. Awake must have
 * run first, or DisableLayoutGroup does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    [RequireComponent(typeof(LayoutGroup))]
    public class LayoutGroupReplacementElement : MonoBehaviour, ILayoutElement
    {
        private LayoutGroup     layoutGroup;
        private RectTransform   rectTransform;

        public float minWidth { get; private set;}
        public float minHeight { get; private set;}
        public float preferredWidth => 0;
        public float flexibleWidth => 0;
        public float preferredHeight => 0;
        public float flexibleHeight => 0;
        public int layoutPriority => 0;

        /// <summary>
        /// Left empty because the minimum sizes are set once, in DisableLayoutGroup.
        /// </summary>
        public void CalculateLayoutInputHorizontal()
        {
            
        }

        public void CalculateLayoutInputVertical()
        {
            
        }

        private void Awake()
        {
            layoutGroup = GetComponent<LayoutGroup>();
            rectTransform = GetComponent<RectTransform>();
        }

        public void DisableLayoutGroup()
        {
            if ((rectTransform == null) || (layoutGroup == null))
                return;

            // Rebuilds now so the group's preferred sizes reflect its current children before they
            // are copied.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);

            minWidth = layoutGroup.preferredWidth;
            minHeight = layoutGroup.preferredHeight;

            enabled = true;
            layoutGroup.enabled = false;
        }

        public void EnableLayoutGroup()
        {
            enabled = false;
            if (layoutGroup != null)
            {
                layoutGroup.enabled = true;
            }
        }
    }
}
