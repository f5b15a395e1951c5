/*
 * Hosts a pool of Dialog instances and a stack of open ones, whose last entry is the top dialog
 * that gets input and navigation focus. Each Show method takes a closed instance or creates one,
 * shows it, pushes it and refocuses. OnDialogClose, attached as the close callback, removes the
 * dialog and closes the whole screen once the stack is empty. A base screen change closes every
 * dialog not marked to stay and removes each one from the stack directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

public sealed class DialogScreen : UIScreen
{
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string notificationButtonKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string confirmationButton1Key = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string confirmationButton2Key = string.Empty;

	[SerializeField]
	[AssertNotNull]
	private CutoutOverlay cutoutOverlay;

	[SerializeField]
	[AssertNotNull]
	private Dialog dialogPrefab;

	private readonly List<Dialog> dialogInstances = new List<Dialog>();

	private readonly List<Dialog> activeDialogStack = new List<Dialog>();

	private void Awake()
	{
		foreach (Dialog dialogInstance in dialogInstances)
		{
			dialogInstance.gameObject.SetActive(value: false);
		}
		HideCutout();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		foreach (Dialog dialogInstance in dialogInstances)
		{
			UnityEngine.Object.Destroy(dialogInstance.gameObject);
		}
		dialogInstances.Clear();
	}

	public override ScreenName GetScreenName()
	{
		return ScreenName.Dialog;
	}

	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		return ScreenManager.ScreenPriority.Top;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.NONE;
	}

	public void ShowDialog(Dialog.Data data)
	{
		// Without button text, the notification label fills it.
		if (string.IsNullOrEmpty(data.button1Text))
		{
			data.button1Text = notificationButtonKey.Localize();
		}
		// The caller's close callback is kept and OnDialogClose is added after it, so both run on
		// close.
		data.callbackClose = (Action<Dialog>)Delegate.Combine(data.callbackClose, new Action<Dialog>(OnDialogClose));
		Dialog instance = GetOrInstantiateDialog().Show(data);
		UpdateTopDialog(instance);
	}

	public void ShowNotificationDialog(string content, Action callback = null, Dialog.Anchor anchor = Dialog.Anchor.Center)
	{
		Dialog instance = GetOrInstantiateDialog().Show(new Dialog.Data
		{
			content = content,
			button1Text = notificationButtonKey.Localize(),
			callback1 = callback,
			callbackKeyToClose = callback,
			callbackClose = OnDialogClose,
			anchor = anchor
		});
		UpdateTopDialog(instance);
	}

	public void ShowConfirmationDialog(string content, Action confirmCallback = null, Action cancelCallback = null, Dialog.Anchor anchor = Dialog.Anchor.Center, bool defaultIsButton1 = false)
	{
		Dialog instance = GetOrInstantiateDialog().Show(new Dialog.Data
		{
			content = content,
			button1Text = confirmationButton1Key.Localize(),
			button2Text = confirmationButton2Key.Localize(),
			button2ControlMapping = InputManager.Controls.Close,
			hideButtonHints = true,
			callback1 = confirmCallback,
			callback2 = cancelCallback,
			callbackKeyToClose = cancelCallback,
			callbackClose = OnDialogClose,
			anchor = anchor,
			defaultIsButton1 = defaultIsButton1
		});
		UpdateTopDialog(instance);
	}

	public void ShowCutout(CutoutOverlay.Data data)
	{
		cutoutOverlay.Show(data);
	}

	public void HideCutout()
	{
		cutoutOverlay.gameObject.SetActive(value: false);
	}

	public void ClearCutout()
	{
		cutoutOverlay.AnimateOut();
	}

	public GameUISelectableButton GetButton1()
	{
		GameUISelectableButton result = null;
		if (TryPeekTopDialog(out var dialog))
		{
			result = dialog.GetButton1();
		}
		return result;
	}

	private Dialog GetOrInstantiateDialog()
	{
		// Reuses any instance whose close transition has finished; otherwise it creates a new one
		// under this screen.
		Dialog dialog = dialogInstances.FirstOrDefault((Dialog d) => d.IsClosed());
		if (dialog != null)
		{
			HideCutout();
			// Clearing the event system selection means nothing stays selected when the reused
			// dialog opens.
			UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
		}
		else
		{
			dialog = UnityEngine.Object.Instantiate(dialogPrefab, base.transform);
			dialogInstances.Add(dialog);
		}
		dialog.gameObject.SetActive(value: true);
		// Moving it to the last sibling draws it above earlier dialogs.
		dialog.transform.SetAsLastSibling();
		return dialog;
	}

	private void UpdateTopDialog(Dialog instance)
	{
		if (instance != null)
		{
			activeDialogStack.Add(instance);
		}
		if (TryPeekTopDialog(out var dialog))
		{
			SetNavigationLayer(dialog);
		}
	}

	private void OnDialogClose(Dialog closedDialog)
	{
		activeDialogStack.Remove(closedDialog);
		UpdateTopDialog(null);
		if (!TryPeekTopDialog(out var _))
		{
			Close();
		}
	}

	public override bool HandleBaseScreenChange()
	{
		Dialog[] componentsInChildren = GetComponentsInChildren<Dialog>();
		foreach (Dialog dialog in componentsInChildren)
		{
			if (!dialog.IsKeptActiveAcrossBaseScreenChange())
			{
				dialog.Close(isBaseScreenChange: true);
				// Closing for a base screen change calls the base-screen-changed callback instead
				// of callbackClose, so OnDialogClose never runs and the stack entry has to be
				// removed here.
				activeDialogStack.Remove(dialog);
			}
		}
		UpdateTopDialog(null);
		// True tells the caller that dialogs are still open after the change.
		return TryPeekTopDialog(out var _);
	}

	private bool TryPeekTopDialog(out Dialog dialog)
	{
		dialog = null;
		if (activeDialogStack.Count > 0)
		{
			dialog = activeDialogStack[activeDialogStack.Count - 1];
		}
		return dialog != null;
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (TryPeekTopDialog(out var dialog))
		{
			// Only the top dialog sees input; with none open, the input is not consumed.
			return dialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID);
		}
		return false;
	}
}
