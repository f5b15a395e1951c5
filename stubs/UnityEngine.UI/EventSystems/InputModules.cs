// Stand-in for the Unity UI's input modules and BaseInput: each frame the event system's module turns the engine's input into UI events.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>The input that a module reads: the engine's mouse; the stand-in engine defines no input axes or virtual buttons, so those read as at rest.</summary>
    public class BaseInput : UIBehaviour
    {
        /// <summary>
        /// Unity's BaseInput reports Input.mousePresent, but this one always reports a mouse.
        /// </summary>
        public virtual bool mousePresent => true;
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
        public virtual float GetAxisRaw(string axisName) => 0f;
        public virtual bool GetButtonDown(string buttonName) => false;
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        BaseInput m_DefaultInput;

        public BaseInput inputOverride { get; set; }

        public BaseInput input
        {
            get
            {
                if (inputOverride != null)
                    return inputOverride;
                if (m_DefaultInput == null)
                {
                    foreach (BaseInput candidate in GetComponents<BaseInput>())
                    {
                        // A subclass of BaseInput on this object is there to be used as the override.
                        if (candidate != null && candidate.GetType() == typeof(BaseInput))
                        {
                            m_DefaultInput = candidate;
                            break;
                        }
                    }
                    if (m_DefaultInput == null)
                        m_DefaultInput = gameObject.AddComponent<BaseInput>();
                }
                return m_DefaultInput;
            }
        }

        protected EventSystem eventSystem => GetComponent<EventSystem>();

        public abstract void Process();
    }

    /// <summary>Keyboard/gamepad navigation (move, submit, cancel) and the mouse pointer (enter, exit, down, up, click, drag).</summary>
    public class StandaloneInputModule : BaseInputModule
    {
        [SerializeField] string m_HorizontalAxis = "Horizontal";
        [SerializeField] string m_VerticalAxis = "Vertical";
        [SerializeField] string m_SubmitButton = "Submit";
        [SerializeField] string m_CancelButton = "Cancel";
        [SerializeField] float m_InputActionsPerSecond = 10f;
        [SerializeField] float m_RepeatDelay = 0.5f;

        /// <summary>
        /// Unity reads this threshold from EventSystem.pixelDragThreshold, which defaults to 10
        /// pixels; here it is fixed.
        /// </summary>
        const float DragThreshold = 10f;

        readonly List<RaycastResult> m_RaycastResults = new List<RaycastResult>();
        PointerEventData m_Pointer;
        Vector2 m_LastMoveVector;
        int m_ConsecutiveMoveCount;
        float m_PrevActionTime;

        public float inputActionsPerSecond
        {
            get => m_InputActionsPerSecond;
            set => m_InputActionsPerSecond = value;
        }

        public float repeatDelay
        {
            get => m_RepeatDelay;
            set => m_RepeatDelay = value;
        }

        public override void Process()
        {
            EventSystem system = eventSystem;
            if (system == null)
                return;

            // Unity's module also sends an update-selected event to the selection first, and it
            // processes touches; this stub does neither.
            if (system.sendNavigationEvents)
            {
                bool used = SendMoveEvent(system);
                if (!used)
                    SendSubmitEvent(system);
            }

            if (input.mousePresent)
                ProcessMouse(system);
        }

        bool SendMoveEvent(EventSystem system)
        {
            Vector2 move = new Vector2(input.GetAxisRaw(m_HorizontalAxis), input.GetAxisRaw(m_VerticalAxis));
            if (Mathf.Approximately(move.x, 0f) && Mathf.Approximately(move.y, 0f))
            {
                m_ConsecutiveMoveCount = 0;
                return false;
            }

            bool similarDir = Vector2.Dot(move, m_LastMoveVector) > 0;
            float now = Time.unscaledTime;
            if (similarDir && m_ConsecutiveMoveCount > 0)
            {
                float wait = m_ConsecutiveMoveCount == 1 ? m_RepeatDelay : 1f / m_InputActionsPerSecond;
                if (now <= m_PrevActionTime + wait)
                    return false;
            }
            else
            {
                m_ConsecutiveMoveCount = 0;
            }

            // Unity gives MoveDirection.None and sends nothing when both axes are within a 0.6
            // dead zone, but here any nonzero axis value picks a direction.
            var axisData = new AxisEventData(system)
            {
                moveVector = move,
                moveDir = Mathf.Abs(move.x) > Mathf.Abs(move.y)
                    ? (move.x > 0 ? MoveDirection.Right : MoveDirection.Left)
                    : (move.y > 0 ? MoveDirection.Up : MoveDirection.Down)
            };
            ExecuteEvents.Execute(system.currentSelectedGameObject, axisData, ExecuteEvents.moveHandler);
            m_ConsecutiveMoveCount++;
            m_PrevActionTime = now;
            m_LastMoveVector = move;
            return axisData.used;
        }

        void SendSubmitEvent(EventSystem system)
        {
            GameObject selected = system.currentSelectedGameObject;
            if (selected == null)
                return;
            var data = new BaseEventData(system);
            if (input.GetButtonDown(m_SubmitButton))
                ExecuteEvents.Execute(selected, data, ExecuteEvents.submitHandler);
            if (input.GetButtonDown(m_CancelButton))
                ExecuteEvents.Execute(selected, data, ExecuteEvents.cancelHandler);
        }

        void ProcessMouse(EventSystem system)
        {
            if (m_Pointer == null)
                m_Pointer = new PointerEventData(system);
            PointerEventData pointer = m_Pointer;

            Vector2 position = input.mousePosition;
            pointer.delta = position - pointer.position;
            pointer.position = position;
            // Unity's module also tracks the right and middle buttons; this stub handles only the
            // left one.
            pointer.button = PointerEventData.InputButton.Left;

            system.RaycastAll(pointer, m_RaycastResults);
            GameObject over = null;
            foreach (RaycastResult result in m_RaycastResults)
            {
                if (result.gameObject != null)
                {
                    over = result.gameObject;
                    break;
                }
            }

            UpdateHover(pointer, over);

            if (input.GetMouseButtonDown(0))
            {
                pointer.eligibleForClick = true;
                pointer.delta = Vector2.zero;
                pointer.dragging = false;
                pointer.pressPosition = position;

                // Clicking somewhere that cannot be selected drops the current selection.
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != system.currentSelectedGameObject)
                    system.SetSelectedGameObject(null, pointer);

                GameObject pressed = ExecuteEvents.ExecuteHierarchy(over, pointer, ExecuteEvents.pointerDownHandler);
                if (pressed == null)
                    pressed = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);

                pointer.pointerPress = pressed;
                pointer.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            }

            // Unity sends drag events only on frames where the pointer moved, but this stub sends
            // one every frame while the drag lasts.
            if (input.GetMouseButton(0) && pointer.pointerDrag != null)
            {
                if (!pointer.dragging && (pointer.pressPosition - position).sqrMagnitude >= DragThreshold * DragThreshold)
                {
                    ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.beginDragHandler);
                    pointer.dragging = true;
                    pointer.eligibleForClick = false;
                }
                if (pointer.dragging)
                    ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.dragHandler);
            }

            if (input.GetMouseButtonUp(0))
            {
                ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerUpHandler);

                GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                if (pointer.pointerPress != null && pointer.pointerPress == clickHandler && pointer.eligibleForClick)
                    ExecuteEvents.Execute(pointer.pointerPress, pointer, ExecuteEvents.pointerClickHandler);
                else if (pointer.pointerDrag != null && pointer.dragging)
                    ExecuteEvents.ExecuteHierarchy(over, pointer, ExecuteEvents.dropHandler);

                if (pointer.pointerDrag != null && pointer.dragging)
                    ExecuteEvents.Execute(pointer.pointerDrag, pointer, ExecuteEvents.endDragHandler);

                pointer.eligibleForClick = false;
                pointer.pointerPress = null;
                pointer.pointerDrag = null;
                pointer.dragging = false;
            }
        }

        /// <summary>Sends exit to the objects the pointer left and enter to those it reached, each up to their shared parent.</summary>
        static void UpdateHover(PointerEventData pointer, GameObject over)
        {
            if (pointer.pointerEnter == over)
                return;

            Transform common = FindCommonRoot(pointer.pointerEnter, over);
            for (Transform t = pointer.pointerEnter != null ? pointer.pointerEnter.transform : null; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, pointer, ExecuteEvents.pointerExitHandler);
            }

            pointer.pointerEnter = over;
            for (Transform t = over != null ? over.transform : null; t != null && t != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, pointer, ExecuteEvents.pointerEnterHandler);
            }
        }

        static Transform FindCommonRoot(GameObject a, GameObject b)
        {
            if (a == null || b == null)
                return null;
            for (Transform ta = a.transform; ta != null; ta = ta.parent)
            {
                for (Transform tb = b.transform; tb != null; tb = tb.parent)
                {
                    if (ta == tb)
                        return ta;
                }
            }
            return null;
        }
    }
}
