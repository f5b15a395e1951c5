/*
 * Extension methods that sort input controls into close actions and click actions.
 */
using LansaLix;

public static class InputHelper
{
    public static bool IsCloseInput(this InputManager.Controls input)
    {
        switch (input)
        {
            case InputManager.Controls.Close:
            case InputManager.Controls.Cancel:
                return true;
            default:
                return false;
        }
    }

    public static bool IsClickInput(this InputManager.Controls input, CoreInputControlMapping mapping)
    {
        // Submit counts as a click only when the mapping reports IsNotHeld, while Clicked always
        // counts.
        return input == InputManager.Controls.Clicked
               || (mapping.IsNotHeld() && input == InputManager.Controls.Submit);
    }
}
