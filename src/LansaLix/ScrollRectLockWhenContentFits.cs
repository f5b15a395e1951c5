/*
 * ScrollRect that stops moving its content when the content fits inside the viewport on every
 * enabled axis. At runtime it can also disable a viewport mask while locked.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LansaLix
{
    public class ScrollRectLockWhenContentFits : ScrollRect
    {
        public override void SetLayoutVertical()
        {
            base.SetLayoutVertical();

            // Uses the bounds just computed by the base layout; with the 0.01 margin, content
            // 500.005 tall in a 500 tall viewport still counts as fitting.
            canScroll = (horizontal && (m_ContentBounds.size.x > viewRect.rect.size.x + 0.01f))
                || ((vertical) && (m_ContentBounds.size.y > viewRect.rect.size.y + 0.01f));
                
            if (viewportMaskToDisableWhenLocked && Application.isPlaying)
            {
                viewportMaskToDisableWhenLocked.enabled = canScroll;
            }
        }

        protected override void SetContentAnchoredPosition(Vector2 position)
        {
            if (canScroll)
            {
                base.SetContentAnchoredPosition(position);
            }
        }

        [SerializeField] private MonoBehaviour viewportMaskToDisableWhenLocked;
        
        private bool canScroll;
    }
}
