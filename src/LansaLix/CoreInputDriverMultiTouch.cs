/*
 * Tracks up to three touches from Unity's legacy Input API in a CoreInputTouchSurface, matching
 * each Touch to a contact slot by fingerId. In OnLateUpdate a known finger refreshes its slot, a
 * new finger claims the first free slot, and touches beyond the free slots are ignored. A second
 * pass then releases every in-use slot not refreshed this frame and records tap history. That pass
 * must follow the matching pass, since release depends on UpdatedThisFrame.
 */
using UnityEngine;

namespace LansaLix
{
    public class CoreInputDriverMultiTouch : CoreInputDriver
    {
        protected CoreInputTouchSurface _surface = new CoreInputTouchSurface();
        protected Touch _unityTouchData;
        public const int invalidTouchIndex = -1;

        public override void Initialize()
        {
            lastInputTime = Time.time;
        }

        public override void Dispose()
        {
        }

        public CoreInputTouchSurface GetSurface()
        {
            return _surface;
        }

        public override void OnLateUpdate()
        {
            if (Input.touchCount > 0)
                lastInputTime = Time.time;
            for (int index = 0; index < Input.touchCount; ++index)
            {
                _unityTouchData = Input.GetTouch(index);
                int cachedIndex = IndexOfCachedTouchID(_unityTouchData.fingerId);
                if (cachedIndex != invalidTouchIndex)
                {
                    // Refreshes only position and hold time; positionStart stays at the first
                    // contact, so delta-based gestures measure the whole stroke.
                    CoreInputDataTouch contact = _surface.contacts[cachedIndex];
                    contact.position = _unityTouchData.position;
                    contact.timeHeld = Time.time - contact.timeDown;
                    contact.MarkAsUpdatedThisFrame();
                }
                else
                {
                    int unusedIndex = GetUnusedTouchIndex();
                    if (unusedIndex != invalidTouchIndex)
                    {
                        // Starts the slot as a new press, with the start and current positions
                        // both at the first contact point.
                        CoreInputDataTouch contact = _surface.contacts[unusedIndex];
                        contact.touchID = _unityTouchData.fingerId;
                        contact.position = _unityTouchData.position;
                        contact.positionStart = _unityTouchData.position;
                        contact.timeDown = Time.time;
                        contact.timeUp = 0.0f;
                        contact.timeHeld = 0.0f;
                        contact.frameDown = Time.frameCount;
                        contact.frameUp = 0;
                        contact.inUse = true;
                        contact.MarkAsUpdatedThisFrame();
                    }
                }
            }
            // CoreInputTouchSurface.maxContacts is also the size of the contacts array.
            for (int index = 0; index < CoreInputTouchSurface.maxContacts; ++index)
            {
                CoreInputDataTouch contact = _surface.contacts[index];
                if (contact.inUse && !contact.UpdatedThisFrame())
                {
                    contact.timeUp = Time.time;
                    contact.timeHeld = contact.timeUp - contact.timeDown;
                    contact.frameUp = Time.frameCount;
                    contact.inUse = false;
                    contact.MarkAsUpdatedThisFrame();
                }

                // Shifts tap history so that WasDoubleTapped on the next tap can measure from this
                // tap's press.
                if (contact.WasTapped())
                {
                    contact.timeTapDownPrev = contact.timeTapDown;
                    contact.timeTapDown = contact.timeDown;
                }
            }
        }

        public virtual int GetInputCount()
        {
            return Input.touchCount;
        }

        public virtual int GetInputCountMax()
        {
            return CoreInputTouchSurface.maxContacts;
        }

        /// <summary>
        /// Accepts slot indices 0 to 2 inclusive, one per contact; any other index returns the
        /// shared CoreInput.invalidButtonData.
        /// </summary>
        public virtual CoreInputDataButton GetTouchAsButton(int fingerIndex)
        {
            if (CoreUtil.INRANGE(fingerIndex, 0, 2))
                return _surface.contacts[fingerIndex];
            return CoreInput.invalidButtonData;
        }

        protected virtual void InitSysTouchInfo(int index)
        {
            _unityTouchData = Input.GetTouch(index);
        }

        protected virtual int GetSysTouchID()
        {
            return _unityTouchData.fingerId;
        }

        protected virtual Vector2 GetInputPosition()
        {
            return _unityTouchData.position;
        }

        /// <summary>
        /// Only in-use slots match, so a fingerId left on a released slot is not matched again, and
        /// a returning finger claims a slot through GetUnusedTouchIndex.
        /// </summary>
        protected int IndexOfCachedTouchID(int hardwareID)
        {
            for (int index = 0; index < CoreInputTouchSurface.maxContacts; ++index)
            {
                if (_surface.contacts[index].inUse && _surface.contacts[index].touchID == hardwareID)
                    return index;
            }
            return invalidTouchIndex;
        }

        /// <summary>
        /// Returns the lowest free slot, or invalidTouchIndex when all three are in use.
        /// </summary>
        protected int GetUnusedTouchIndex()
        {
            for (int index = 0; index < CoreInputTouchSurface.maxContacts; ++index)
            {
                if (!_surface.contacts[index].inUse)
                    return index;
            }
            return invalidTouchIndex;
        }
    }
}
