/*
 * Turns EventSystem pointer and drag callbacks into dispatches on GameUITriggered. Each dispatch
 * pairs a mapping made once in advance with the UI component that raised it. Every handler
 * refreshes one shared _dragData from the event through BeginWith, UpdateWith or EndWith, then
 * attaches it to the mapping before dispatching. Real enter, exit and click events are dispatched
 * only in Mouse device mode. Fake enter and exit, and all drag events, are dispatched in every
 * mode.
 */
using UnityEngine.EventSystems;
#nullable enable

namespace LansaLix
{
    public static class UISignals
    {
        /// <summary>
        /// Listeners receive the mapping and the UI component. The component may be null, since
        /// OnPointerEnter accepts a null component.
        /// </summary>
        public static Signal<CoreInputControlMapping, IGameUIComponent?> GameUITriggered = new Signal<CoreInputControlMapping, IGameUIComponent?>();

        private static CoreInputControlMapping _mappingPointerEnter = new CoreInputControlMapping((MappingID)InputManager.Controls.PointerEnter, InputType.Axis);
        private static CoreInputControlMapping _mappingPointerExit = new CoreInputControlMapping((MappingID)InputManager.Controls.PointerExit, InputType.Axis);
        private static CoreInputControlMapping _mappingPointerClicked = new CoreInputControlMapping((MappingID)InputManager.Controls.Clicked, InputType.None);
        /// <summary>
        /// The fake mappings reuse the real control IDs. They differ only in using InputType.None
        /// and passing true as the third constructor argument.
        /// </summary>
        private static CoreInputControlMapping _mappingFakePointerEnter = new CoreInputControlMapping((MappingID)InputManager.Controls.PointerEnter, InputType.None, true);
        private static CoreInputControlMapping _mappingFakePointerExit = new CoreInputControlMapping((MappingID)InputManager.Controls.PointerExit, InputType.None, true);
        private static CoreInputControlMapping _mappingFakePointerClicked = new CoreInputControlMapping((MappingID)InputManager.Controls.Clicked, InputType.None, true);
        private static CoreInputControlMapping _mappingDragBegin = new CoreInputControlMapping((MappingID)InputManager.Controls.DragBegin, InputType.None);
        private static CoreInputControlMapping _mappingDrag = new CoreInputControlMapping((MappingID)InputManager.Controls.Drag, InputType.None);
        private static CoreInputControlMapping _mappingDragEnd = new CoreInputControlMapping((MappingID)InputManager.Controls.DragEnd, InputType.None);
        private static CoreInputControlMapping _mappingDragDroppedOn = new CoreInputControlMapping((MappingID)InputManager.Controls.DragDroppedOn, InputType.None);
        /// <summary>
        /// One data object is shared by every mapping and every event, so nothing new is made per
        /// event. A listener that keeps it will see the values of later events.
        /// </summary>
        private static CoreInputDataAxis _dragData = new CoreInputDataAxis();

        public static void OnPointerEnter(PointerEventData eventData, IGameUIComponent? triggeredUI)
        {
            // In any device mode other than Mouse, the event is dropped with no dispatch.
            if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse)
            {
                _dragData.BeginWith(eventData);
                _mappingPointerEnter.data = _dragData;
                GameUITriggered.Dispatch(_mappingPointerEnter, triggeredUI);
            }
        }

        public static void OnPointerExit(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse)
            {
                _dragData.BeginWith(eventData);
                _mappingPointerExit.data = _dragData;
                GameUITriggered.Dispatch(_mappingPointerExit, triggeredUI);
            }
        }

        public static void OnPointerClick(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse)
            {
                // The click time is recorded before the dispatch, so it is already set when
                // listeners run.
                CoreInput.lastCustomClickHandlerTime = UnityEngine.Time.time;
                _dragData.BeginWith(eventData);
                // A fake click goes through this same Mouse-mode check, unlike fake enter and
                // exit, and is told apart only by the event's runtime type.
                CoreInputControlMapping coreInputControlMapping = eventData is FakePointerEventData ? _mappingFakePointerClicked : _mappingPointerClicked;
                coreInputControlMapping.data = _dragData;
                GameUITriggered.Dispatch(coreInputControlMapping, triggeredUI);
            }
        }

        /// <summary>
        /// There is no device-mode check here, so fake enter and exit dispatch in every mode.
        /// </summary>
        public static void OnFakePointerEnter(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            _dragData.BeginWith(eventData);
            _mappingFakePointerEnter.data = _dragData;
            GameUITriggered.Dispatch(_mappingFakePointerEnter, triggeredUI);
        }

        public static void OnFakePointerExit(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            _dragData.BeginWith(eventData);
            _mappingFakePointerExit.data = _dragData;
            GameUITriggered.Dispatch(_mappingFakePointerExit, triggeredUI);
        }

        public static void OnBeginDrag(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            _dragData.BeginWith(eventData);
            _mappingDragBegin.data = _dragData;
            GameUITriggered.Dispatch(_mappingDragBegin, triggeredUI);
        }

        public static void OnDrag(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            // UpdateWith builds on the state that OnBeginDrag set up, where the begin and pointer
            // handlers reset it with BeginWith.
            _dragData.UpdateWith(eventData);
            _mappingDrag.data = _dragData;
            GameUITriggered.Dispatch(_mappingDrag, triggeredUI);
        }

        public static void OnEndDrag(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            // EndWith closes the drag state that the same shared object has carried since
            // OnBeginDrag.
            _dragData.EndWith(eventData);
            _mappingDragEnd.data = _dragData;
            GameUITriggered.Dispatch(_mappingDragEnd, triggeredUI);
        }

        public static void OnDrop(PointerEventData eventData, IGameUIComponent triggeredUI)
        {
            // A drop updates the shared drag state rather than resetting it, so listeners see the
            // drag's data at the drop target.
            _dragData.UpdateWith(eventData);
            _mappingDragDroppedOn.data = _dragData;
            GameUITriggered.Dispatch(_mappingDragDroppedOn, triggeredUI);
        }
    }
}
