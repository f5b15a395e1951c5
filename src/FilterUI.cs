/*
 * Base for one toolbar filter widget: holds the Filter it edits and a change signal. By default it
 * is never active and handles a click by passing the triggered component to TryTriggerButton,
 * which subclasses override.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class FilterUI : MonoBehaviour
{
    public Filter Filter { get; protected set; }

    public virtual bool IsActive => false;

    public Signal FilterChangedSignal { get; } = new Signal();

    public virtual IGameUIComponent GetDefaultGameUISelectable() { return null; }

    protected virtual bool TryTriggerButton(IGameUIComponent triggeredUI) { return false; }

    public virtual void Clear()
    {
        // Subclasses reset their own state first, then call this to notify listeners.
        FilterChangedSignal.Dispatch();
    }

    public virtual bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Only click input is offered to the buttons; any other input is left unconsumed.
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            if (TryTriggerButton(triggeredUI))
            {
                return true;
            }
        }
        return false;
    }
}
