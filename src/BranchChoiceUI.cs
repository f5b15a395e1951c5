/*
 * Presents branch buttons and turns input on them into highlight and choice signals. A button's
 * list index is cast straight to MapScreen.BranchSelection, so the list order must match the enum
 * order.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LansaLix;
using UnityEngine;

public class BranchChoiceUI : MonoBehaviour
{
	[SerializeField]
	private List<GameUISelectableButton> branchButtons;

	/// <summary>
	/// Updated only on PointerEnter, so selections made by Show leave it unchanged.
	/// </summary>
	private int lastHighlightedBranch;
	
	public bool Active { get; private set; }

	public Signal<MapScreen.BranchSelection> BranchHighlightedSignal { get; } = new();
	
	public Signal<MapScreen.BranchSelection> BranchChosenSignal { get; } = new();

	public IGameUIComponent GetDefaultGameUISelectable()
	{
		return branchButtons.GetValueOrDefault(lastHighlightedBranch);
	}
	
	public void Show(MapScreen.BranchSelection branch, bool allowNavigation)
	{
		gameObject.SetActive(true);
		Active = true;

		if (allowNavigation)
		{
			// Clamp keeps an out-of-range enum value on a real button: value 5 with 3 buttons
			// selects index 2, and the highlight signal then reports 2, not 5.
			int num = Mathf.Clamp((int)branch, 0, branchButtons.Count - 1);
			InputManager.Inst.SelectGameUIComponent(branchButtons[num]);
			BranchHighlightedSignal.Dispatch((MapScreen.BranchSelection)num);
		}
	}

	public void Hide()
	{
		gameObject.SetActive(false);
		Active = false;
	}

	public bool ApplyInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (!gameObject.activeSelf || triggeredUI == null)
		{
			return false;
		}

		for (int i = 0; i < branchButtons.Count; i++)
		{
			if (!triggeredUI.IsGameUIComponent(branchButtons[i]))
			{
				continue;
			}

			MapScreen.BranchSelection value = (MapScreen.BranchSelection)i;
			switch (triggeredMappingID)
			{
				case InputManager.Controls.PointerEnter:
					lastHighlightedBranch = i;
					BranchHighlightedSignal.Dispatch(value);
					return true;
				case InputManager.Controls.Submit:
					// Submit always consumes the input, but the choice signal fires only when the
					// mapping is not held.
					if (mapping.IsNotHeld())
					{
						BranchChosenSignal.Dispatch(value);
					}
					return true;
			}
		}
		return false;
	}
}
