/*
 * Base for map node buttons. It fetches the button component lazily, forwards interactable and
 * navigation changes to it, and turns UI select and deselect events into SetSelected calls that
 * subclasses override.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LansaLix;

[RequireComponent(typeof(Button))]
public abstract class MapNodeUIBase : MonoBehaviour, ISelectHandler, IDeselectHandler
{
    private GameUISelectableButton _button;
    public GameUISelectableButton button => _button ?? (_button = GetComponent<GameUISelectableButton>());
    
    protected virtual void SetButtonInteractable(bool interactable)
    {
        button.interactable = interactable;
    }

    public virtual void ToggleNavigation(bool navigatable)
    {
        button.ToggleNavigation(navigatable);
    }

    public void OnSelect(BaseEventData eventData)
    {
        SetSelected(true);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        SetSelected(false);
    }

    /// <summary>
    /// Does nothing by default, so selection events have no effect unless overridden.
    /// </summary>
    protected virtual void SetSelected(bool selected){}
}
