/*
 * Replaces the input source of the event system's input module on the same object, so UI axis and
 * button reads pass through InputManager before use. It also copies the module's key repeat timing
 * into CoreInput.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace LansaLix {
    public class GameInputModuleBridge : BaseInput
    {
        protected override void Start()
        {
            BaseInputModule inputModule = GetComponent<BaseInputModule>();
            if (inputModule != null)
            {
                inputModule.inputOverride = this;
            }

            StandaloneInputModule standaloneInput = inputModule as StandaloneInputModule;
            if (standaloneInput != null)
            {
                // The second value is the interval between repeats: at 10 actions per second it is
                // 0.1 seconds.
                CoreInput.repeatRate = new CoreInput.RepeatRate(standaloneInput.repeatDelay, 1f / standaloneInput.inputActionsPerSecond);
            }
        }

        public override bool mousePresent => AppManager.PlatformServices.SupportsFeature(PlatformFeature.MouseAndKeyboard);
        /// <summary>
        /// The base reading is taken first and then handed to InputManager to modify; with no
        /// InputManager instance the unmodified value is returned.
        /// </summary>
        public override float GetAxisRaw(string axisName)
        {
            float result = base.GetAxisRaw(axisName);
            if (InputManager.Inst != null)
            {
                result = InputManager.Inst.ModifyAxisRaw(axisName, result);
            }
            return result;
        }
        public override bool GetButtonDown(string buttonName)
        {
            bool result = base.GetButtonDown(buttonName);
            if (InputManager.Inst != null)
            {
                result = InputManager.Inst.ModifyButtonDown(buttonName, result);
            }
            return result;
        }
    }
}
