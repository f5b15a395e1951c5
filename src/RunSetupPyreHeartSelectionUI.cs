/*
 * Runs the pyre heart picker dialog: it shows the options through the layout, previews the focused
 * heart's name and description, and reports the confirmed choice. Open must come before input. It
 * fills the layout, subscribes to the layout's selection and hover signals, marks the current
 * heart, shows its text, sets the default focus and opens the dialog. A confirmed selection
 * updates the text, is raised again on PyreHeartSelected and closes the dialog; Close hides the
 * dialog and unsubscribes. ApplyScreenInput passes input to the layout first and treats a close
 * input, or a click on no element, as cancel.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class RunSetupPyreHeartSelectionUI : MonoBehaviour
{
	public Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData> PyreHeartSelected { get; } = new Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>();

	public bool IsOpen
	{
		get
		{
			return this.dialog.Active;
		}
	}

	public void Open(CharacterData pyreHeartCharacterData, IReadOnlyList<CharacterData> pyreHearts, SaveManager saveManager)
	{
		this.pyreHeartSelectionUI.SetAvailablePyreHearts(pyreHearts, saveManager);
		this.pyreHeartSelectionUI.PyreHeartSelectedSignal.AddListener(new Action<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>(this.HandlePyreHeartSelected));
		this.pyreHeartSelectionUI.PointerEnterSignal.AddListener(new Action<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>(this.HandlePointerEnter));
		// A null heart stands for the random option, whose ID is "random".
		this.pyreHeartSelectionUI.SetSelectedPyreHeart((pyreHeartCharacterData != null) ? pyreHeartCharacterData.GetID() : "random");
		// Lock state is worked out again from the save for the heart passed in, and null is
		// treated as the unlocked random option.
		bool isLocked = pyreHeartCharacterData != null && !saveManager.GetMetagameSave().HasUnlockedPyreHeart(pyreHeartCharacterData.GetID());
		this.SetPyreHeartState(new RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData(pyreHeartCharacterData, isLocked));
		IReadOnlyList<RunSetupPyreHeartSelectionItemUI> pyreHeartIcons = this.pyreHeartSelectionUI.PyreHeartIcons;
		// When the heart is not in the given list, including null for random, focus defaults to
		// the last icon.
		int num = pyreHearts.IndexOf(pyreHeartCharacterData);
		if (num == -1)
		{
			num = pyreHeartIcons.Count - 1;
		}
		if (num >= 0 && num < pyreHeartIcons.Count)
		{
			this.layer.SetDefaultGameSelectable(pyreHeartIcons[num].Button);
		}
		this.dialog.SetActive(true, base.gameObject, null, null);
	}

	public void Close()
	{
		this.dialog.SetActive(false, base.gameObject, null, null);
		this.pyreHeartSelectionUI.PyreHeartSelectedSignal.RemoveListener(new Action<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>(this.HandlePyreHeartSelected));
		this.pyreHeartSelectionUI.PointerEnterSignal.RemoveListener(new Action<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>(this.HandlePointerEnter));
	}

	private void HandlePyreHeartSelected(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData newPyreHeartOptionData)
	{
		if (newPyreHeartOptionData != null)
		{
			this.SetPyreHeartState(newPyreHeartOptionData);
			// Raises the layout's CurrentPyreHeart, which SetIndex set just before dispatching, so
			// it is the same option as the argument.
			this.PyreHeartSelected.Dispatch(this.pyreHeartSelectionUI.CurrentPyreHeart);
			// Closing also unsubscribes, so later layout signals go unhandled until the next Open.
			this.Close();
		}
	}

	private void HandlePointerEnter(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData pyreHeartOptionData)
	{
		if (pyreHeartOptionData != null)
		{
			this.SetPyreHeartState(pyreHeartOptionData);
		}
	}

	private void SetPyreHeartState(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData newPyreHeartOptionData)
	{
		// Locked hearts show no name or description, and because this check comes first it
		// overrides the random and description cases.
		if (newPyreHeartOptionData.isLocked)
		{
			TextMeshProHelper.SetTextSafe(this.pyreHeartDescriptionLabel, string.Empty, false);
			TextMeshProHelper.SetTextSafe(this.pyreHeartNameLabel, string.Empty, false);
			return;
		}
		if (newPyreHeartOptionData.IsRandom)
		{
			TextMeshProHelper.SetTextSafe(this.pyreHeartDescriptionLabel, this.randomPyreHeartDescriptionKey.Localize(null), true);
			TextMeshProHelper.SetTextSafe(this.pyreHeartNameLabel, this.randomPyreHeartTitleKey.Localize(null), true);
			return;
		}
		ValueTuple<string, bool> currentDescription = RunSetupPyreHeartSelectionUI.GetCurrentDescription(newPyreHeartOptionData.pyreCharacterData);
		string item = currentDescription.Item1;
		// GetCurrentDescription always returns false as its second value, so this branch always
		// runs and sets both the description and the name label.
		if (!currentDescription.Item2)
		{
			TextMeshProHelper.SetTextSafe(this.pyreHeartDescriptionLabel, item, true);
			TextMeshProHelper.SetTextSafe(this.pyreHeartNameLabel, (newPyreHeartOptionData.pyreCharacterData != null) ? newPyreHeartOptionData.pyreCharacterData.GetName() : string.Empty, true);
			return;
		}
		if (newPyreHeartOptionData.pyreCharacterData != null)
		{
			PyreArtifactData pyreArtifact = newPyreHeartOptionData.pyreCharacterData.GetPyreHeartData().GetPyreArtifact();
			TextMeshProHelper.SetTextSafe(this.pyreHeartDescriptionLabel, pyreArtifact.GetDescription(), true);
			TextMeshProHelper.SetTextSafe(this.pyreHeartNameLabel, newPyreHeartOptionData.pyreCharacterData.GetName(), true);
		}
	}

	public static ValueTuple<string, bool> GetCurrentDescription(CharacterData pyreHeartCharacterData)
	{
		// With no character data the description stays null.
		string item = null;
		if (pyreHeartCharacterData != null)
		{
			item = pyreHeartCharacterData.GetPyreHeartData().GetPyreArtifact().GetDescription();
		}
		return new ValueTuple<string, bool>(item, false);
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// While the object is inactive, input passes through. While it is active, every input is
		// consumed, since the method returns true even when nothing handled it.
		if (!base.gameObject.activeSelf)
		{
			return false;
		}
		if (this.pyreHeartSelectionUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}
		// A click with no element under it counts as a click outside the options and cancels the
		// picker.
		if (InputHelper.IsCloseInput(triggeredMappingID) || (triggeredUI == null && InputHelper.IsClickInput(triggeredMappingID, mapping)))
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
			this.Close();
		}
		return true;
	}

	[SerializeField]
	[AssertNotNull]
	private ScreenDialog dialog;

	[SerializeField]
	[AssertNotNull]
	private PopupNavigationLayer layer;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI pyreHeartDescriptionLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI pyreHeartNameLabel;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string randomPyreHeartTitleKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string randomPyreHeartDescriptionKey = string.Empty;

	[SerializeField]
	[AssertNotNull]
	private RunSetupPyreHeartSelectionLayoutUI pyreHeartSelectionUI;
}
