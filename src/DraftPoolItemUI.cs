/*
 * Shows one draft-pool entry as a title string, coloured by the tuple's second item. Set activates
 * the object and Clear hides it.
 */
using LansaLix.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DraftPoolItemUI : MonoBehaviour, IDataView<Tuple<string, Color>>
{
    [SerializeField] private TMP_Text cardTitleText;

    public void Set(Tuple<string, Color> data, int index)
    {
        // A null tuple returns early, leaving the object's visibility and text as they were.
        if (data == null)
        {
            return;
        }
        
        gameObject.SetActive(true);
        
        TextMeshProHelper.SetTextSafe(cardTitleText, data.Item1, true);
        cardTitleText.color = data.Item2;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }
}
