/*
 * A row button for one logbook enemy entry. Set binds the entry, shows the row, stripes its
 * background by index and resets its discovered and chosen state. Clear hides the row and drops
 * the entry. SetIsDiscovered picks the label text, and SetIsChosen dims the label when the row is
 * not chosen.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(GameUISelectableButton))]
public sealed class CharacterButtonUI : MonoBehaviour, IDataView<EnemyLogbookSortData.LogbookEnemyEntry>, IDataViewBase, IGameUISubComponent
{
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI nameLabel;

	[SerializeField]
	[AssertNotNull]
	private ColorSwapper bgColorSwapper;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string undiscoveredKey = string.Empty;

	public GameUISelectableButton Button => button;

	public EnemyLogbookSortData.LogbookEnemyEntry CharacterEntry { get; private set; }

	public List<bool> VariantsDiscovered { get; } = new List<bool>();

	public bool IsChosen { get; private set; }

	public bool IsDiscovered { get; private set; }

	public ColorSwapper BgColorSwapper => bgColorSwapper;

	public void Clear()
	{
		base.gameObject.SetActive(value: false);
		CharacterEntry = null;
		IsDiscovered = false;
	}

	public void Set(EnemyLogbookSortData.LogbookEnemyEntry entry, int index)
	{
		CharacterEntry = entry;
		base.gameObject.SetActive(value: true);
		// Even indices (0, 2, 4...) pass true and odd ones pass false, so neighbouring rows
		// alternate background colours.
		bgColorSwapper.SetAlternativeColor(index % 2 == 0, 0f, Ease.Unset, 0f);
		// Set does not touch the label text, so the caller must call SetIsDiscovered afterwards or
		// the row keeps the previous entry's text.
		IsDiscovered = false;
		SetIsChosen(setIsChosen: false);
	}

	public void SetIsDiscovered(bool setIsDiscovered)
	{
		IsDiscovered = setIsDiscovered;
		// The real name shows only when the row is discovered and has character data; a cleared
		// row with a null entry falls back to the localized undiscovered text.
		TextMeshProHelper.SetTextSafe(nameLabel, (IsDiscovered && CharacterEntry?.CharacterData != null) ? CharacterEntry.CharacterData.GetName() : undiscoveredKey.Localize());
	}

	public void SetVariantsDiscovered(List<bool> discovered)
	{
		// Clearing before AddRange replaces the flags instead of appending to them; the same list
		// instance is kept because the property has no setter.
		VariantsDiscovered.Clear();
		VariantsDiscovered.AddRange(discovered);
	}

	public string GetCurrentDisplayName()
	{
		return nameLabel.text;
	}

	public void SetIsChosen(bool setIsChosen)
	{
		IsChosen = setIsChosen;
		// Only the alpha changes, so the label keeps its colour: 1 when chosen, 0.5 otherwise.
		float alpha = (setIsChosen ? 1f : 0.5f);
		nameLabel.color = nameLabel.color.SetAlpha(alpha);
	}
}
