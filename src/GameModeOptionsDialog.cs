/*
 * Base for mode selection dialogs. Initialize stores the managers that subclasses use, so it must
 * run before Open or any input handling. Open shows the dialog through its screen transition and
 * keeps a callback, which Close invokes after hiding the dialog. Screen input closes the dialog on
 * any close input and otherwise passes to TryTriggerButtons, which subclasses override.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LansaLix;
using UnityEngine;

public class GameModeOptionsDialog : MonoBehaviour, INavigationLayer
{
	public delegate void OnDialogCompleted();

	[SerializeField]
	private ScreenTransition screenTransition;

	[SerializeField]
	private List<Transform> includeInNavigationLayer = new List<Transform>();

	protected GameStateManager gameStateManager;

	protected ScreenManager screenManager;

	protected SaveManager saveManager;

	protected SoundManager soundManager;

	protected OnDialogCompleted completedAction;

	public bool IsOpen => base.gameObject.activeSelf;

	public IGameUIComponent PreviouslySelectedUI { get; set; }

	public virtual void Initialize(ScreenManager screenManager, GameStateManager gameStateManager, SaveManager saveManager, SoundManager soundManager)
	{
		this.screenManager = screenManager;
		this.gameStateManager = gameStateManager;
		this.saveManager = saveManager;
		this.soundManager = soundManager;
	}

	public virtual bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (InputHelper.IsCloseInput(triggeredMappingID))
		{
			Close();
			// Every path returns true, so the dialog consumes all screen input whether or not a
			// button fired.
			return true;
		}

		TryTriggerButtons(mapping, triggeredUI, triggeredMappingID);
		return true;
	}

	public virtual void Open(OnDialogCompleted callback = null)
	{
		screenTransition.SetActive(setActive: true, base.gameObject);
		// Each Open replaces the stored callback, and opening with none means Close then calls
		// nothing.
		completedAction = callback;
	}

	public void Close()
	{
		SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
		screenTransition.SetActive(setActive: false, base.gameObject);
		completedAction?.Invoke();
	}

	protected virtual void TryTriggerButtons(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
	}

	public void SetLayerNavigatable(bool navigatable)
	{
		InputManager.ToggleSelectableNavigation(base.transform, navigatable);
		// The extra transforms are only added to navigation when enabling; disabling touches only
		// this dialog's own hierarchy.
		if (!navigatable || includeInNavigationLayer.IsNullOrEmpty())
		{
			return;
		}

		foreach (Transform force in includeInNavigationLayer)
		{
			InputManager.ToggleSelectableNavigation(force, navigatable);
		}
	}

	public virtual IGameUIComponent GetDefaultGameUISelectable()
	{
		return null;
	}
}
