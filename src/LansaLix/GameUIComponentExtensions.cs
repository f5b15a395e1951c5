/*
 * Decides whether a UI element may take selection: it must be attached to a live component, be
 * active in the hierarchy, and, when it is a Selectable, be interactable with navigation other
 * than None.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LansaLix {
    public static class GameUIComponentExtensions {
        // Check whether we are allowed to select an IGameUIComponent.
        public static bool CanBeSelected(this IGameUIComponent gameUI) {
            if (gameUI?.component == null) {
                return false;
            }
            if (!gameUI.component.gameObject.activeInHierarchy) {
                return false;
            }
            if (gameUI is Selectable selectable) {
                if (!selectable.IsInteractable() || selectable.navigation.mode == Navigation.Mode.None) {
                    return false;
                }
            }
            return true;
        }
    }
}
