/*
 * Base for input sources: each driver records when it last saw input, is set up, torn down and
 * polled once per late update, and by default reports no buttons and passes axis and button values
 * through unchanged.
 */
using UnityEngine;

namespace LansaLix
{
    public abstract class CoreInputDriver : MonoBehaviour
    {
        public virtual float lastInputTime { get; protected set; }

        public virtual bool ReceivedInputThisFrame()
        {
            // The check that the time is above zero keeps an unset time of zero from counting as
            // input while Time.time is also zero.
            if (lastInputTime > 0 && lastInputTime == Time.time)
            {
                return true;
            }

            return false;
        }

        public abstract void Initialize();
        public abstract void Dispose();
        public abstract void OnLateUpdate();

        public virtual CoreInputDataButton GetButton(KeyCode code)
        {
            return CoreInput.invalidButtonData;
        }

        public virtual bool IsButtonSignaled(KeyCode btn, InputGesture gesture)
        {
            return false;
        }

        public virtual float ModifyAxisRaw(string axisName, float unmodifiedValue)
        {
            return unmodifiedValue;
        }

        public virtual bool ModifyButtonDown(string buttonName, bool unmodifiedValue)
        {
            return unmodifiedValue;
        }

        public virtual void DrawDebug()
        {
        }
    }
}
