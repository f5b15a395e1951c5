/*
 * Wraps one button: shows or hides it, blocks it while activated, and forwards input triggers to
 * it.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class DotNavigation : MonoBehaviour
{
    [SerializeField, AssertNotNull] private GameUISelectableButton button;

    public void SetVisible(bool visible)
    {
        button.gameObject.SetActive(visible);
    }

    public void SetActivated(bool activated)
    {
        // Inverted: an activated dot's button is not interactable.
        button.interactable = !activated;
    }

    public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        return button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }
}
