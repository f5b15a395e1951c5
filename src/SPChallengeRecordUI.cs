/*
 * Toggles between a complete and an incomplete display for one challenge record; exactly one root
 * is shown.
 */
using UnityEngine;
using UnityEngine.UI;

public class SPChallengeRecordUI : MonoBehaviour
{
    [SerializeField]
    private GameObject completeRoot;

    [SerializeField]
    private GameObject incompleteRoot;

    public void Set(bool complete)
    {
        this.completeRoot.SetActive(complete);
        this.incompleteRoot.SetActive(!complete);
    }
}
