/*
 * Renders one preview row from either a relic or a mutator state, filling a name, a description
 * and an icon. Both Set overloads show the row. A null input of either kind goes to Clear, which
 * blanks the labels, drops the sprite and hides the row.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MutatorPreviewItemUI : MonoBehaviour, IDataView<RelicData>, IDataViewBase, IDataView<MutatorState>
{
	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI nameLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI descriptionLabel;

	[SerializeField]
	[AssertNotNull]
	private Image iconImage;

	public void Set(RelicData data, int index)
	{
		if (data == null)
		{
			Clear();
			return;
		}
		TextMeshProHelper.SetTextSafe(nameLabel, data.GetName());
		// Relic descriptions are looked up by key and localized with a card-effect context built
		// from the relic. The mutator path instead takes its description text as it comes.
		string localizedValue = data.GetDescriptionKey().Localize(new CardEffectLocalizationContext(data));
		TextMeshProHelper.SetTextSafe(descriptionLabel, localizedValue);
		iconImage.sprite = data.GetIcon();
		base.gameObject.SetActive(value: true);
	}

	public void Set(MutatorState data, int index)
	{
		if (data == null)
		{
			Clear();
			return;
		}
		TextMeshProHelper.SetTextSafe(nameLabel, data.GetName());
		TextMeshProHelper.SetTextSafe(descriptionLabel, data.GetDescription());
		iconImage.sprite = data.GetIcon();
		base.gameObject.SetActive(value: true);
	}

	public void Clear()
	{
		TextMeshProHelper.SetTextSafe(nameLabel, string.Empty, false);
		TextMeshProHelper.SetTextSafe(descriptionLabel, string.Empty, false);
		iconImage.sprite = null;
		base.gameObject.SetActive(value: false);
	}
}
