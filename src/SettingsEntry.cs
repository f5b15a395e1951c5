using UnityEngine;
using UnityEngine.UI;

/* Because the entries will have a nonstandard background color (purple instead of navy),
 * I want to be able to toggle the display of the BG image attached to this object. */
public class SettingsEntry : MonoBehaviour{
    [SerializeField]
    private Image bg;

    /// <summary>
    /// Only odd indices show the background, so rows alternate: index 0 has none, 1 has it, 2 has
    /// none, and so on. A negative odd index gives a remainder of -1 and also hides it.
    /// </summary>
    public void SetIndex(int index){
        this.bg.enabled = (index % 2) > 0;
    }
}
