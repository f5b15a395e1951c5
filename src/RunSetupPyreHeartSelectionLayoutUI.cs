/*
 * Builds and drives the list of pyre heart options shown in the picker. SetAvailablePyreHearts
 * turns the given characters into PyreHeartOptionData entries and marks each one locked or not
 * from the metagame save. It then appends a random entry, rebuilds the item views and restores the
 * previous choice by index. ApplyScreenInput maps input back to an item index through
 * TrySetIndexFromIcon. SetIndex stores CurrentIndex and CurrentPyreHeart and refreshes which item
 * is activated; for a confirmed click it also moves the selected marker and raises
 * PyreHeartSelectedSignal, while a hover raises PointerEnterSignal instead.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public sealed class RunSetupPyreHeartSelectionLayoutUI : NavigationGroup
{
	public RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData CurrentPyreHeart { get; private set; }

	public int CurrentIndex { get; private set; }

	public IGameUIComponent GetDefaultGameSelectable()
	{
		// Falls back to the first icon when CurrentIndex has no icon, such as after a pointer exit
		// sets it to -1; with no icons at all, nothing is returned.
		RunSetupPyreHeartSelectionItemUI runSetupPyreHeartSelectionItemUI = this.pyreHeartIcons.GetValueOrDefault(this.CurrentIndex);
		if (runSetupPyreHeartSelectionItemUI == null)
		{
			runSetupPyreHeartSelectionItemUI = this.pyreHeartIcons.GetValueOrDefault(0);
		}
		if (runSetupPyreHeartSelectionItemUI == null)
		{
			return null;
		}
		return runSetupPyreHeartSelectionItemUI.Button;
	}

	protected override IExplicitNavElement GetPriorityNavigationTarget()
	{
		// Unlike GetDefaultGameSelectable there is no fallback to the first icon, so an index of
		// -1 yields no priority target.
		RunSetupPyreHeartSelectionItemUI runSetupPyreHeartSelectionItemUI = this.pyreHeartIcons.GetValueOrDefault(this.CurrentIndex);
		if (runSetupPyreHeartSelectionItemUI == null)
		{
			return null;
		}
		return runSetupPyreHeartSelectionItemUI.Button;
	}

	public void SetAvailablePyreHearts(IReadOnlyList<CharacterData> pyreHearts, SaveManager saveManager)
	{
		MetagameSaveData metagameSave = saveManager.GetMetagameSave();
		this.availablePyreHearts.Clear();
		using (IEnumerator<CharacterData> enumerator = pyreHearts.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				CharacterData characterData = enumerator.Current;
				// Characters that are not pyre hearts are skipped, so positions in this list need
				// not equal positions in the input list.
				if (characterData.IsPyreHeart())
				{
					bool setLocked = !metagameSave.HasUnlockedPyreHeart(characterData.GetID());
					this.availablePyreHearts.Add(new RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData(characterData, setLocked));
				}
			}
		}
		// The random option has null character data and is never locked, and it is always the last
		// entry.
		this.availablePyreHearts.Add(new RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData(null, false));
		int num = -1;
		if (this.CurrentPyreHeart != null)
		{
			// Matches compares character data by reference, so the previous choice survives a
			// rebuild only when the same CharacterData object is passed again; otherwise selection
			// resets to index 0.
			for (int i = 0; i < this.availablePyreHearts.Count; i++)
			{
				if (this.CurrentPyreHeart.Matches(this.availablePyreHearts[i]))
				{
					num = i;
					break;
				}
			}
		}
		if (num == -1)
		{
			num = 0;
		}
		// Views must be rebuilt before SetIndex, because SetIndex walks pyreHeartIcons to mark the
		// activated item.
		this.RefreshPyreHearts(saveManager);
		this.SetIndex(num, false);
	}

	public IReadOnlyList<RunSetupPyreHeartSelectionItemUI> PyreHeartIcons
	{
		get
		{
			return this.pyreHeartIcons;
		}
	}

	public void SetSelectedPyreHeart(string pyreHeartID)
	{
		// An unknown ID gives -1 from FindIndex, which SetIndex turns into a null
		// CurrentPyreHeart; "random" matches the appended random option.
		int index = this.availablePyreHearts.FindIndex((RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData h) => h.GetID() == pyreHeartID);
		this.RefreshSelectedPyreHeartIndicator(pyreHeartID);
		this.SetIndex(index, false);
	}

	private void SetIndex(int index, bool close = false)
	{
		this.CurrentIndex = index;
		if (this.availablePyreHearts.HasIndex(index))
		{
			this.CurrentPyreHeart = this.availablePyreHearts[index];
		}
		else
		{
			this.CurrentPyreHeart = null;
		}
		this.RefreshSelectedPyreHeart();
		if (close)
		{
			// A null current option marks the random entry as selected, since RandomId equals the
			// ID the random option reports.
			this.RefreshSelectedPyreHeartIndicator(this.CurrentPyreHeart?.GetID() ?? RunSetupPyreHeartSelectionLayoutUI.RandomId);
			this.PyreHeartSelectedSignal.Dispatch(this.CurrentPyreHeart);
		}
	}

	private void RefreshPyreHearts(SaveManager saveManager)
	{
		this.pyreHeartIcons = GameObjectUtil.PopulateViewList<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData, RunSetupPyreHeartSelectionItemUI, SaveManager>(base.transform, this.availablePyreHearts, saveManager, null);
	}

	private void RefreshSelectedPyreHeart()
	{
		if (this.pyreHeartIcons != null)
		{
			for (int i = 0; i < this.pyreHeartIcons.Count; i++)
			{
				this.pyreHeartIcons[i].SetActivated(i == this.CurrentIndex);
			}
		}
	}

	private void RefreshSelectedPyreHeartIndicator(string pyreHeartID)
	{
		for (int i = 0; i < this.pyreHeartIcons.Count; i++)
		{
			// An item without data, such as one hidden by Clear, reports a null ID and so never
			// matches.
			this.pyreHeartIcons[i].SetSelectedIndicator(this.pyreHeartIcons[i].PyreHeartOptionData?.GetID() == pyreHeartID);
		}
	}

	private bool TrySetIndexFromIcon(IGameUIComponent triggeredUI, bool fromClick)
	{
		RunSetupPyreHeartSelectionItemUI runSetupPyreHeartSelectionItemUI;
		// Clicks on locked items are ignored, but hovers on locked items are accepted so their
		// state can still be previewed.
		if (this.pyreHeartIcons != null && triggeredUI.component.TryGetComponent<RunSetupPyreHeartSelectionItemUI>(out runSetupPyreHeartSelectionItemUI) && runSetupPyreHeartSelectionItemUI.PyreHeartOptionData != null && (!fromClick || !runSetupPyreHeartSelectionItemUI.IsLocked))
		{
			int num = this.pyreHeartIcons.IndexOf(runSetupPyreHeartSelectionItemUI);
			// Hovering the item that is already current is not handled, but clicking it still
			// counts, so the same choice can be confirmed again.
			if (num > -1 && (num != this.CurrentIndex || fromClick))
			{
				this.SetIndex(num, fromClick);
				return true;
			}
		}
		return false;
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (triggeredUI != null)
		{
			if (InputHelper.IsClickInput(triggeredMappingID, mapping) && this.TrySetIndexFromIcon(triggeredUI, true))
			{
				SoundManager.PlaySfxSignal.Dispatch("UI_Click_PyreHeartSelect");
				return true;
			}
			if (triggeredMappingID == InputManager.Controls.PointerEnter && this.TrySetIndexFromIcon(triggeredUI, false))
			{
				this.PointerEnterSignal.Dispatch(this.CurrentPyreHeart);
				return true;
			}
			if (triggeredMappingID == InputManager.Controls.PointerExit)
			{
				// Clearing the index hides the unlock objective of the item that had focus.
				this.SetIndex(-1, false);
				this.RefreshSelectedPyreHeart();
				return true;
			}
		}
		return false;
	}

	public const string RandomId = "random";

	public Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData> PyreHeartSelectedSignal = new Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>();

	public Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData> PointerEnterSignal = new Signal<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>();

	private readonly List<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData> availablePyreHearts = new List<RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData>();

	private List<RunSetupPyreHeartSelectionItemUI> pyreHeartIcons = new List<RunSetupPyreHeartSelectionItemUI>();

	public sealed class PyreHeartOptionData
	{
		public bool IsRandom
		{
			get
			{
				return this.pyreCharacterData == null;
			}
		}

		public PyreHeartOptionData(CharacterData characterData, bool setLocked)
		{
			this.pyreCharacterData = characterData;
			this.isLocked = setLocked;
		}

		public bool Matches(RunSetupPyreHeartSelectionLayoutUI.PyreHeartOptionData other)
		{
			// Compares by reference; two random options match each other because both hold null.
			return this.pyreCharacterData == other.pyreCharacterData;
		}

		public string GetID()
		{
			if (this.IsRandom)
			{
				return "random";
			}
			CharacterData characterData = this.pyreCharacterData;
			if (characterData == null)
			{
				return "random";
			}
			return characterData.GetID();
		}

		public readonly CharacterData pyreCharacterData;

		public readonly bool isLocked;
	}
}
