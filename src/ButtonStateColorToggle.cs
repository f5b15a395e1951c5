using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Swaps an image between two colours depending on button state.
/// </summary>
public class ButtonStateColorToggle : ButtonStateSubComponent
{
    [SerializeField]
    private Image image;

    [SerializeField]
    private Color defaultColor;

    [SerializeField]
    private Color activeColor;

    protected override void SetActive(bool active)
    {
        // Default colour is used in every state not listed.
        image.color = (active ? activeColor : defaultColor);
    }
}
