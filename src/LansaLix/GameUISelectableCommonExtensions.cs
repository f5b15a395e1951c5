/*
 * Shared pointer and selection handlers that UI selectables forward their callbacks to, turning
 * Unity events into UISignals and tracking the mouse-highlighted element in
 * InputManager.curHighlightedByMouse. Pointer enter records that highlight, while pointer exit and
 * ClearHighlighting release it. Keyboard or controller selection of a different element clears the
 * old mouse highlight, so only one element looks highlighted. Selection changes that do not come
 * from a pointer are rewrapped as FakePointerEventData, so listeners receive them as enter and
 * exit signals.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LansaLix {
    public static class GameUISelectableCommonExtensions {
        public static void OnPointerEnterCommon(this IGameUISelectableCommon common, PointerEventData eventData) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            if (selectable.IsActive() && selectable.IsInteractable()) {
                UISignals.OnPointerEnter(eventData, gameUI);
                
                // Set only after the checks pass, so an inactive or non-interactable element never
                // becomes the mouse highlight.
                InputManager.curHighlightedByMouse = gameUI;
            }
        }

        public static void OnPointerExitCommon(this IGameUISelectableCommon common, PointerEventData eventData) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            if (selectable.IsActive() && selectable.IsInteractable()) {
                UISignals.OnPointerExit(eventData, gameUI);
            }

            if (!(common is GameUISelectableInputField)) {
                ClearHighlighting(common);
            }

            // Runs regardless of interactability, so an element that became non-interactable while
            // hovered still releases the mouse highlight.
            if (InputManager.curHighlightedByMouse == gameUI) {
                InputManager.curHighlightedByMouse = null;
            }
        }

        public static void OnPointerClickCommon(this IGameUISelectableCommon common, PointerEventData eventData) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            // Clicks pass only for the left button and only when CoreInput accepts a click at the
            // current time.
            if (selectable.IsActive() && selectable.IsInteractable() && CoreInput.CanAcceptClickAtEventTime(Time.time) && eventData.button == PointerEventData.InputButton.Left) {
                UISignals.OnPointerClick(eventData, gameUI);
            }
        }

        public static void OnSelectCommon(this IGameUISelectableCommon common, BaseEventData eventData) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            // Only selections whose event data is not a PointerEventData, such as keyboard,
            // controller or code selection, raise the fake enter; pointer hover is signalled by
            // OnPointerEnterCommon instead.
            if (!(eventData is PointerEventData) && selectable.IsActive() && selectable.IsInteractable()) {
                UISignals.OnFakePointerEnter(new FakePointerEventData(eventData), gameUI);
            }
            
            if (InputManager.curHighlightedByMouse != null && InputManager.curHighlightedByMouse != gameUI) {
                // clear the mouse highlight when another element is selected by keyboard or controller
                if (InputManager.curHighlightedByMouse is IGameUISelectableCommon highlightedBuffer) {
                    highlightedBuffer.ClearHighlighting();
                }
            }
        }
        
        public static void OnDeselectCommon(this IGameUISelectableCommon common, BaseEventData eventData) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            if (!(eventData is PointerEventData) && selectable.IsActive() && selectable.IsInteractable()) {
                UISignals.OnFakePointerExit(new FakePointerEventData(eventData), gameUI);
            }
            
            ClearHighlighting(common);
        }
        
        public static void ClearHighlighting(this IGameUISelectableCommon common) {
            Selectable selectable = common.GetSelectable();
            IGameUIComponent gameUI = common.GetGameUIComponent();
            // Only acts on an enabled selectable that reports itself highlighted; disabling and
            // re-enabling it makes Unity reset its transition state.
            if (selectable != null && common.IsCurrentlyHighlighted() && selectable.enabled) {
                // Toggle off and on to clear visual feedback that the button is highlighted.
                selectable.enabled = false;
                selectable.enabled = true;

                if (InputManager.curHighlightedByMouse == gameUI) {
                    InputManager.curHighlightedByMouse = null;
                }
            }
        }
        
        public static void ToggleNavigation(this IGameUISelectableCommon common, bool navigatable) {
            Selectable selectable = common.GetSelectable();
            // Read before navigation is overwritten: the cache captures the current navigation
            // while it is still empty, so after ToggleNavigation(false) a later
            // ToggleNavigation(true) restores the original settings.
            Navigation cachedNavigation = common.GetCachedNavigation();
            if (navigatable) {
                selectable.navigation = cachedNavigation;
            } else {
                selectable.navigation = new Navigation { mode = Navigation.Mode.None };
            }
        }
    }
}
