/*
 * Base for a compendium page that shows or hides its GameObject through Open, Close or Toggle, and
 * offers no default selectable.
 */
using LansaLix;
using UnityEngine;

public class CompendiumPage : MonoBehaviour
{
    public virtual IGameUIComponent GetDefaultGameUISelectable()
    {
        return null;
    }

    public void Toggle(bool open)
    {
        if (open)
            Open();
        else
            Close();
    }

    public virtual void Open()
    {
        gameObject.SetActive(true);
    }

    public virtual void Close()
    {
        gameObject.SetActive(false);
    }
}
