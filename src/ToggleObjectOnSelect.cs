/*
 * Shows the target while this component is selected in a navigation-based input mode, and hides it
 * on enable, disable and deselect, so it starts hidden and does not stay shown after the component
 * is turned off.
 */
#nullable enable
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Used to toggle an object when it is selected via gamepad navigation
/// </summary>
public class ToggleObjectOnSelect : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    [SerializeField] private GameObject target = null!;

    void Start()
    {
    }

    private void OnEnable()
    {
        target.OrNull()?.SetActive(false);
    }

    private void OnDisable()
    {
        target.OrNull()?.SetActive(false);
    }

    public void OnSelect(BaseEventData eventData)
    {
        // When the current input mode does not use navigation, selection leaves the target hidden.
        if (enabled && InputManager.Inst.currentInputModeUsesNavigation)
        {
            target.OrNull()?.SetActive(true);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        if (enabled)
        {
            target.OrNull()?.SetActive(false);
        }
    }
}
