/*
 * Shows a map node's icon with a count label that is only visible when the count exceeds one.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;

public class RegionSelectionMapNodeDisplay : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TextMeshProUGUI label;

    public void Setup(MapNodeData mapNodeData, int count)
    {
        icon.sprite = mapNodeData.GetUIIcon();

        // The label is optional; counts of one or less hide it.
        if (label)
        {
            label.SetText(count.ToString());
            label.gameObject.SetActive(count > 1);
        }
    }
}
