/*
 * Switches a set of UI graphics between a tint color and white, shows or hides overlay graphics,
 * and can pass the same toggle on to nested tinters.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ContentTinter : MonoBehaviour
{
    [SerializeField]
    private List<Graphic> graphicsToTint;

    [SerializeField]
    private Color tintColor;

    [Space]
    [SerializeField]
    private List<Graphic> overlaysToShow;

    [SerializeField]
    private Color overlayColor;

    [Space]
    [SerializeField]
    private bool controlChildContentTinters;

    /// <summary>
    /// When true, only graphics that are currently white or exactly the tint color change, so
    /// custom-colored graphics keep their color.
    /// </summary>
    [SerializeField]
    private bool dontTintColoredGraphics = true;

    public void Toggle(bool tintOn)
    {
        foreach (Graphic graphic in graphicsToTint)
        {
            if (graphic && (!dontTintColoredGraphics || graphic.color == Color.white || graphic.color == tintColor))
            {
                // Alpha is preserved. Example: white at 0.5 alpha becomes tintColor at 0.5 alpha.
                graphic.color = (tintOn ? tintColor : Color.white).SetAlpha(graphic.color.a);
            }
        }
        foreach (Graphic overlay in overlaysToShow)
        {
            if (overlay)
            {
                overlay.color = (tintOn ? overlayColor : Color.clear);
            }
        }
        if (!controlChildContentTinters)
        {
            return;
        }
        // The search includes this component itself, so it is skipped to avoid toggling itself
        // again.
        ContentTinter[] componentsInChildren = GetComponentsInChildren<ContentTinter>();
        foreach (ContentTinter contentTinter in componentsInChildren)
        {
            if (contentTinter != this)
            {
                contentTinter.Toggle(tintOn);
            }
        }
    }
}
