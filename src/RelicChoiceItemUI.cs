/*
 * Shows one relic choice: Set fills the relic info view and shows the item, while a null argument
 * or Clear hides it and drops the relic. SetSelected toggles a highlight object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RelicChoiceItemUI : MonoBehaviour, IDataView<CollectableRelicData>, LansaLix.IGameUISubComponent
{
	public RelicData relicData { get; private set; }

	public Transform IconRoot => relicInfoUI?.IconRoot;

	/// <summary>
	/// Reads false when no button is assigned; setting it without a button does nothing.
	/// </summary>
	public bool interactable
	{
		get => button != null && button.interactable;
		set
		{
			if (button)
			{
				button.interactable = value;
			}
		}
	}

	[SerializeField] private RelicInfoUI relicInfoUI;
	[SerializeField] private GameObject selectionEffect;
	[SerializeField] private Button button;
	[SerializeField] private TextMeshProUGUI buttonLabel;

	public void Clear()
	{
		this.relicData = null;
		gameObject.SetActive(false);
	}

	public void Set(CollectableRelicData data, int index = 0)
	{
		if (data != null)
		{
			this.relicData = data;
			gameObject.SetActive(true);
			// Set re-enables interaction, so an item disabled earlier becomes clickable again when
			// it is reused.
			this.interactable = true;
			this.relicInfoUI.Set(data);
		}
		else
		{
			this.Clear();
		}
	}

	public void SetStatusEffectManager(StatusEffectManager statusEffectManager)
	{
		this.relicInfoUI.SetStatusEffectManager(statusEffectManager);
	}

	public void SetSelected(bool selected)
	{
		if (selectionEffect != null)
		{
			selectionEffect.SetActive(selected);
		}
	}
}
