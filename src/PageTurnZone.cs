/*
 * Clickable zone that turns a page in its configured direction. It tracks hover from pointer enter
 * and exit, requesting the configured cursor style and showing the hover image, and on a submit
 * that is not held it dispatches pageTurnSignal with its direction. SetEnabled toggles the
 * component, its Graphic and its normal indicator, and when disabling it drops hover and resets
 * the cursor.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class PageTurnZone : GameUISelectable
{
    public enum TurnDir
    {
        /// <summary>
        /// The values double as step signs: Left is -1 and Right is +1.
        /// </summary>
        None = 0,
        Left = -1,
        Right = 1,
    }

    [SerializeField, AssertNotNull]
    private TurnDir _direction;

    [SerializeField, AssertNotNull]
    private bool resetCursorOnPointerExit = true;

    [SerializeField, AssertNotNull]
    private InputManager.CursorStyle cursorStyle;

    [SerializeField, AssertNotNull]
    private Image normalIndicator;

    [SerializeField, AssertNotNull]
    private Image hoveredIndicator;

    private Graphic graphic;

    private bool hovered;

    public Signal<TurnDir> pageTurnSignal { get; } = new Signal<TurnDir>();

    public TurnDir direction => _direction;

    public bool HandleInputMappingID(CoreInputControlMapping mapping, InputManager.Controls controls)
    {
        switch(controls)
        {
            case InputManager.Controls.PointerEnter:
                SetHovered(true);
                break;
            case InputManager.Controls.PointerExit:
                SetHovered(false);
                break;
            case InputManager.Controls.Submit:
                // Submit is always consumed, but a held submit does not turn another page.
                if(mapping.IsNotHeld())
                {
                    pageTurnSignal.Dispatch(_direction);
                }
                return true;
        }
        return false;
    }
    
    public void SetEnabled(bool setEnabled)
    {
        enabled = setEnabled;

        // The Graphic is looked up once and then reused.
        graphic = graphic != null ? graphic : GetComponent<Graphic>();
        if(graphic != null)
        {
            graphic.enabled = setEnabled;
        }

        if(normalIndicator != null)
        {
            normalIndicator.enabled = setEnabled;
        }

        if(!enabled)
        {
            SetHovered(false);
            InputManager.cursorStyleRequest.Dispatch(InputManager.CursorStyle.Default);
        }
    }

	private void SetHovered(bool setHovered)
    {
        if(hovered != setHovered)
        {
            hovered = setHovered;
            // With resetCursorOnPointerExit false, leaving only clears the flag; the cursor and
            // the hover image stay as they were.
            if(hovered || resetCursorOnPointerExit)
            {
                InputManager.cursorStyleRequest.Dispatch(hovered ? cursorStyle : InputManager.CursorStyle.Default);
                if(hoveredIndicator != null)
                {
                    hoveredIndicator.enabled = hovered;
                }
            }
        }
    }

    private void OnDestroy()
    {
         // Restores the default cursor if the zone is destroyed while hovered.
         SetHovered(false);
    }
}
