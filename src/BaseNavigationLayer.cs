/*
 * Navigation layer that switches selectable navigation on or off for everything under its
 * transform and tracks a default selectable. The default is resolved lazily from a serialized
 * GameObject unless one is set explicitly. Setting it explicitly also clears the remembered
 * previous selection and dispatches UpdateSelectableSignal.
 */
using LansaLix;
using UnityEngine;

public class BaseNavigationLayer : MonoBehaviour, INavigationLayer
{
    [SerializeField]
    private GameObject defaultSelectable;

    private IGameUIComponent defaultSelectableComponent;

    public IGameUIComponent PreviouslySelectedUI { get; set; }

    public Signal<INavigationLayer> LayerEnabledSignal { get; } = new Signal<INavigationLayer>();

    public Signal<INavigationLayer> LayerDisabledSignal { get; } = new Signal<INavigationLayer>();

    public Signal<INavigationLayer, IGameUIComponent> UpdateSelectableSignal { get; } = new Signal<INavigationLayer, IGameUIComponent>();

    public void SetLayerNavigatable(bool navigatable)
    {
        InputManager.ToggleSelectableNavigation(base.transform, navigatable);
    }

    public void SetDefaultGameSelectable(IGameUIComponent selectable)
    {
        defaultSelectableComponent = selectable;
        PreviouslySelectedUI = null;
        // Listeners receive this layer along with the new selectable.
        UpdateSelectableSignal.Dispatch(this, selectable);
    }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        // An explicit value from SetDefaultGameSelectable takes precedence; if that value was
        // null, the serialized object is looked up again.
        if (defaultSelectableComponent == null && defaultSelectable != null && defaultSelectable.TryGetComponent<IGameUIComponent>(out var component))
        {
            defaultSelectableComponent = component;
        }
        return defaultSelectableComponent;
    }
}
