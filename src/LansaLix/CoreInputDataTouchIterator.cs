using System.Collections.Generic;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// The contacts of a touch surface that made a gesture inside a hitbox, found by the last
    /// PerformNewQuery. The hitbox is in normalized screen coordinates (0..1).
    /// </summary>
    public class CoreInputDataTouchIterator
    {
        private readonly List<CoreInputDataTouch> _found = new List<CoreInputDataTouch>(CoreInputTouchSurface.maxContacts);

        public int Count => _found.Count;

        public CoreInputDataTouch First => _found.Count > 0 ? _found[0] : null;

        public void PerformNewQuery(CoreInputTouchSurface surface, InputGesture gesture, Rect hitboxNrml)
        {
            _found.Clear();
            if (surface == null)
                return;
            foreach (CoreInputDataTouch contact in surface.contacts)
            {
                if (contact == null || !contact.IsGestureSignaled(gesture, InputFilter.None, false))
                    continue;
                var normalized = new Vector2(contact.position.x / Mathf.Max(1, Screen.width), contact.position.y / Mathf.Max(1, Screen.height));
                if (hitboxNrml.Contains(normalized))
                    _found.Add(contact);
            }
        }
    }

    /// <summary>
    /// The input system as a whole.
    /// </summary>
    public interface ICoreInput
    {
    }
}
