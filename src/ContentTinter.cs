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

    [SerializeField]
    private bool dontTintColoredGraphics = true;

    public void Toggle(bool tintOn)
    {
        foreach (Graphic item in graphicsToTint)
        {
            // With dontTintColoredGraphics on, only white or already tinted graphics change, so
            // colours set elsewhere are left alone. Alpha is kept.
            if (item && (!dontTintColoredGraphics || item.color == Color.white || item.color == tintColor))
            {
                item.color = (tintOn ? tintColor : Color.white).SetAlpha(item.color.a);
            }
        }
        foreach (Graphic item2 in overlaysToShow)
        {
            if (item2)
            {
                item2.color = (tintOn ? overlayColor : Color.clear);
            }
        }
        if (!controlChildContentTinters)
        {
            return;
        }
        // GetComponentsInChildren also returns this component, which is skipped to avoid endless
        // recursion.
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
