/*
 * Forwards the EventSystem drag and drop callbacks on this object to UISignals, passing the
 * IGameUIComponent found on the same object. Each callback is dropped unless its pointer button is
 * enabled in allowedInput. allowedInput defaults to left, right and middle and can be replaced at
 * runtime through SetAllowedInput.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using LansaLix;

public class GameUIDraggableHelper : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    [SerializeField, EnumFlag]
    private InputButtonFlags allowedInput = InputButtonFlags.Left | InputButtonFlags.Right | InputButtonFlags.Middle;

    private IGameUIComponent _uiComponent;
    /// <summary>
    /// Looked up on first use and reused once a component has been found.
    /// </summary>
    private IGameUIComponent uiComponent => _uiComponent ?? (_uiComponent = GetComponent<IGameUIComponent> ());

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (IsInputAllowed(eventData.button) == false)
        {
            return;
        }

        UISignals.OnBeginDrag(eventData, uiComponent);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (IsInputAllowed(eventData.button) == false)
        {
            return;
        }

        UISignals.OnDrag(eventData, uiComponent);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (IsInputAllowed(eventData.button) == false)
        {
            return;
        }

        UISignals.OnEndDrag(eventData, uiComponent);
    }

    public void OnDrop(PointerEventData eventData)
    {
        if (IsInputAllowed(eventData.button) == false)
        {
            return;
        }

        UISignals.OnDrop(eventData, uiComponent);
    }

    public void SetAllowedInput(InputButtonFlags buttonFlags)
    {
        allowedInput = buttonFlags;
    }

    /// <summary>
    /// Maps each EventSystem button to its flag and refuses any other button value. Example: with
    /// allowedInput set to Left only (value 1), a right-button drag checks bit 2 and is ignored.
    /// </summary>
    private bool IsInputAllowed(PointerEventData.InputButton button)
    {
        switch (button)
        {
            case PointerEventData.InputButton.Left:
            {
                return allowedInput.HasFlag(InputButtonFlags.Left);
            }
            case PointerEventData.InputButton.Right:
            {
                return allowedInput.HasFlag(InputButtonFlags.Right);
            }
            case PointerEventData.InputButton.Middle:
            {
                return allowedInput.HasFlag(InputButtonFlags.Middle);
            }
            default:
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One bit per button so they combine; Left | Middle is 5.
    /// </summary>
    [System.Flags]
    public enum InputButtonFlags : byte
    {
        Left   = 1 << 0,
        Right  = 1 << 1,
        Middle = 1 << 2,
    }
}
