/*
 * One preview row that shows a name, description and icon for either a relic or a mutator. Both
 * Set overloads fill the same three widgets and activate the row. A null input goes to Clear
 * instead, which blanks the widgets and hides the row.
 */
using LansaLix;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class SoulPreviewItemUI : MonoBehaviour, 
    IDataView<RelicData>, 
    IDataView<MutatorState>
{
    [AssertNotNull]
    [SerializeField] TextMeshProUGUI nameLabel = null;
    [AssertNotNull]
    [SerializeField] TextMeshProUGUI descriptionLabel = null;
    [AssertNotNull]
    [SerializeField] Image iconImage = null;

    public void Set(RelicData data, int index)
    {
        if (data == null)
        {
            Clear();
            return;
        }

        nameLabel.SetTextSafe(data.GetName());
        // Relic descriptions are localized from their key using a context built from the relic,
        // while mutator descriptions are used as given.
        string desc = data.GetDescriptionKey().Localize(new CardEffectLocalizationContext(data));
        descriptionLabel.SetTextSafe(desc);
        iconImage.sprite = data.GetIcon();
        gameObject.SetActive(true);
    }
    public void Set(MutatorState data, int index)
    {
        if (data == null)
        {
            Clear();
            return;
        }

        nameLabel.SetTextSafe(data.GetName());
        descriptionLabel.SetTextSafe(data.GetDescription());
        iconImage.sprite = data.GetIcon();
        gameObject.SetActive(true);
    }

    public void Clear()
    {
        nameLabel.SetTextSafe(string.Empty, false);
        descriptionLabel.SetTextSafe(string.Empty, false);
        iconImage.sprite = null;
        gameObject.SetActive(false);
    }
}
