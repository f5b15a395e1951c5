/*
 * Shows one summary entry by passing the given string to its text field through a helper.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UpgradeSummaryItemUI : MonoBehaviour
{
    [SerializeField]
    private TMP_Text descriptionText;

    public void Setup(string itemText)
    {
        TextMeshProHelper.SetTextSafe(descriptionText, itemText, true);
    }
}
