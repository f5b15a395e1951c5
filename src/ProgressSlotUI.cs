/*
 * Switches a progress slot between two exclusive icons, fire and skull, by activating one and
 * deactivating the other. EnlargeSkull separately resizes the skull's RectTransform to 75 by 65.
 */
using UnityEngine;

public class ProgressSlotUI : MonoBehaviour
{
    [SerializeField] private GameObject fire;
    [SerializeField] private GameObject skull;
    
    public void EnableFire()
    {
        fire.SetActive(true);
        skull.SetActive(false);
    }
    
    public void EnableSkull()
    {
        skull.SetActive(true);
        fire.SetActive(false);
    }

    public void EnlargeSkull()
    {
        var newSize = skull.GetComponent<RectTransform>().sizeDelta;
        newSize.x = 75;
        newSize.y = 65;
        skull.GetComponent<RectTransform>().sizeDelta = newSize;
    }
}
