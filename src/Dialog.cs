/*
 * Runs one pooled modal dialog. Show sets up text, buttons, hints, anchoring, width and overlay
 * from a Data object. Close plays the hide transition, then calls either the base-screen-changed
 * or the close callback and drops the data. IsClosed is true only after that transition callback
 * has cleared the data and the object is inactive, which is what makes an instance reusable.
 * ApplyScreenInput routes input, and ActivateButton runs the matching button callback and closes
 * unless the data says otherwise.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Dialog : MonoBehaviour, IDataView<Dialog.Data>, IDataViewBase, INavigationLayer
{
	public sealed class Data
	{
		/// <summary>
		/// Returning true from this handler consumes the input before any built-in handling runs.
		/// </summary>
		public delegate bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID);

		public Action callback1;

		public Action callback2;

		public Action callbackKeyToClose;

		public InputManager.Controls button1ControlMapping;

		public InputManager.Controls button2ControlMapping;

		public Action<Dialog> callbackClose;

		public Action callbackBaseScreenChanged;

		public Action<Dialog> dialogInstantiated;

		public ApplyScreenInput applyScreenInput;

		public Anchor anchor;

		public bool hideAllButtons;

		public bool hideButtonHints;

		public bool clickAnywhereToClose;

		public bool isKeptActiveAcrossBaseScreenChange;

		public float button1Delay;

		public string content = string.Empty;

		public string button1Text = string.Empty;

		public string button2Text = string.Empty;

		public bool showOverlay = true;

		public bool overlayBlocksInteraction = true;

		public bool defaultIsButton1 = true;

		public bool closeAutomatically = true;

		public bool allowKeyToClose = true;

		public string sfxCueToPlayOnOpen = string.Empty;

		public Color button1Color = Color.white;
	}

	public enum Anchor
	{
		Center,
		Top,
		Bottom,
		Left,
		Right
	}

	/// <summary>
	/// Content width to use once the text reaches minCharacterCount characters.
	/// </summary>
	[Serializable]
	private struct WidthCutoff
	{
		public int minCharacterCount;

		public float width;
	}

	[SerializeField]
	[AssertNotNull]
	private RectTransform contentRoot;

	[SerializeField]
	[AssertNotNull]
	private Image overlay;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI contentLabel;

	[SerializeField]
	[AssertNotNull]
	private RectTransform buttonsRoot;

	[Space]
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button1;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI button1Label;

	[SerializeField]
	[AssertNotNull]
	private Image button1Bg;

	[SerializeField]
	[AssertNotNull]
	private Spinner button1Spinner;

	[SerializeField]
	[AssertNotNull]
	private GameUIControlMapping button1Hint;

	[Space]
	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton button2;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI button2Label;

	[SerializeField]
	[AssertNotNull]
	private Spinner waitingSpinner;

	[SerializeField]
	[AssertNotNull]
	private GameUIControlMapping button2Hint;

	[Space]
	[SerializeField]
	private List<WidthCutoff> widthsByCharacterCount = new List<WidthCutoff>();

	[SerializeField]
	private ScreenTransition transition;

	private Data data;

	/// <summary>
	/// NaN marks that the overlay's authored alpha has not been captured yet; Show stores it on
	/// first use, so hiding the overlay with alpha 0 does not lose it for later shows.
	/// </summary>
	private float originalOverlayAlpha = float.NaN;

	public IGameUIComponent PreviouslySelectedUI { get; set; }

	public bool IsClosed()
	{
		// Data is cleared only in the close transition's completion callback, so a dialog still
		// animating out does not count as closed.
		if (base.gameObject == null || !base.gameObject.activeSelf)
		{
			return data == null;
		}
		return false;
	}

	public GameUISelectableButton GetButton1()
	{
		return button1;
	}

	public void Close(bool isBaseScreenChange = false)
	{
		SetWaiting(waiting: false);
		transition.SetActive(setActive: false, base.gameObject, null, delegate
		{
			if (isBaseScreenChange)
			{
				data?.callbackBaseScreenChanged?.Invoke();
			}
			else
			{
				data?.callbackClose?.Invoke(this);
			}
			// Dropping the data here is what lets IsClosed report this instance as free for reuse.
			data = null;
		});
	}

	public Dialog Show(Data data)
	{
		base.gameObject.SetActive(value: true);
		transition.SetActive(setActive: true);
		this.data = data;
		TextMeshProHelper.SetTextSafe(contentLabel, data.content);
		buttonsRoot.gameObject.SetActive(!data.hideAllButtons);
		TextMeshProHelper.SetTextSafe(button1Label, data.button1Text);
		TextMeshProHelper.SetTextSafe(button2Label, data.button2Text);
		button1Hint.SetDefaultMapping(data.button1ControlMapping);
		button2Hint.SetDefaultMapping(data.button2ControlMapping);
		button1Hint.SetActive(!data.hideButtonHints && data.button1ControlMapping != InputManager.Controls.NONE && !data.hideAllButtons);
		button2Hint.SetActive(!data.hideButtonHints && data.button2ControlMapping != InputManager.Controls.NONE && !string.IsNullOrEmpty(data.button2Text) && !data.hideAllButtons);
		button1.gameObject.SetActive(!data.hideAllButtons);
		button2.gameObject.SetActive(!string.IsNullOrEmpty(data.button2Text) && !data.hideAllButtons);
		if (!data.hideAllButtons)
		{
			if (button1Bg)
			{
				// An unset colour, with every channel zero, falls back to white.
				button1Bg.color = ((data.button1Color == default(Color)) ? Color.white : data.button1Color);
			}
			// With a positive delay, button1 starts disabled and its label is swapped for a
			// spinner; the delayed call restores both, and the Unity null check covers the button
			// having been destroyed first.
			bool flag = data.button1Delay > 0f;
			button1.interactable = !flag;
			button1Label.gameObject.SetActive(!flag);
			button1Spinner.Toggle(flag);
			if (flag)
			{
				DOVirtual.DelayedCall(data.button1Delay, delegate
				{
					if (button1)
					{
						button1.interactable = true;
					}
					button1Label.gameObject.SetActive(value: true);
					button1Spinner.Toggle(show: false);
				});
			}
		}
		if (contentRoot)
		{
			float anchorY = GetAnchorY(data.anchor);
			float anchorX = GetAnchorX(data.anchor);
			// Anchors and pivot share one point, so the content sits against the chosen edge; Top
			// gives (0.5, 1) and Center gives (0.5, 0.5).
			contentRoot.anchorMax = new Vector2(anchorX, anchorY);
			contentRoot.anchorMin = new Vector2(anchorX, anchorY);
			contentRoot.pivot = new Vector2(anchorX, anchorY);
			// Scanning from the end, the last entry whose minCharacterCount the content length
			// reaches sets the width. With entries {0, 400} and {100, 600}, 150 characters give
			// 600 and 50 give 400. With no match, the width stays unchanged.
			for (int num = widthsByCharacterCount.Count - 1; num >= 0; num--)
			{
				if (data.content.Length >= widthsByCharacterCount[num].minCharacterCount)
				{
					contentRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, widthsByCharacterCount[num].width);
					break;
				}
			}
		}
		if (overlay)
		{
			if (float.IsNaN(originalOverlayAlpha))
			{
				originalOverlayAlpha = overlay.color.a;
			}
			overlay.color = overlay.color.SetAlpha(data.showOverlay ? originalOverlayAlpha : 0f);
			overlay.raycastTarget = data.overlayBlocksInteraction;
		}
		data.dialogInstantiated?.Invoke(this);
		if (!string.IsNullOrEmpty(data.sfxCueToPlayOnOpen))
		{
			SoundManager.PlaySfxSignal.Dispatch(data.sfxCueToPlayOnOpen);
		}
		return this;
	}

	private bool ActivateButton(GameUISelectableButton button)
	{
		if (button != null && button.gameObject.activeInHierarchy && button.interactable)
		{
			((button == button1) ? data?.callback1 : data?.callback2)?.Invoke();
			if (data == null || data.closeAutomatically)
			{
				Close();
			}
			return true;
		}
		return false;
	}

	public IGameUIComponent GetDefaultGameUISelectable()
	{
		if (data == null)
		{
			return null;
		}
		if (!data.defaultIsButton1)
		{
			return button2;
		}
		return button1;
	}

	public void SetWaiting(bool waiting)
	{
		if (button1 != null)
		{
			button1.interactable = !waiting;
		}
		if (button2 != null)
		{
			button2.interactable = !waiting;
		}
		waitingSpinner.Toggle(waiting);
	}

	public bool AllowKeyToClose()
	{
		if (data != null)
		{
			return data.allowKeyToClose;
		}
		return true;
	}

	public bool IsKeptActiveAcrossBaseScreenChange()
	{
		if (data != null)
		{
			return data.isKeptActiveAcrossBaseScreenChange;
		}
		return false;
	}

	void IDataView<Data>.Set(Data data, int index)
	{
		Show(data);
	}

	void IDataViewBase.Clear()
	{
		Close();
	}

	private float GetAnchorY(Anchor anchor)
	{
		return anchor switch
		{
			Anchor.Top => 1f, 
			Anchor.Bottom => 0f, 
			_ => 0.5f, 
		};
	}

	private float GetAnchorX(Anchor anchor)
	{
		return anchor switch
		{
			Anchor.Left => 0f, 
			Anchor.Right => 1f, 
			_ => 0.5f, 
		};
	}

	public void SetLayerNavigatable(bool navigatable)
	{
		InputManager.ToggleSelectableNavigation(base.transform, navigatable);
	}

	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (data?.applyScreenInput != null && data.applyScreenInput(mapping, triggeredUI, triggeredMappingID))
		{
			return true;
		}
		if (AllowKeyToClose() && triggeredMappingID.IsCloseInput())
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Click");
			data?.callbackKeyToClose?.Invoke();
			Close();
			return true;
		}
		// When navigation input arrives with nothing selected, the first press only selects
		// button1 instead of activating it; the skip-dialogue control is left out of this.
		if (triggeredUI == null && button1.CanBeSelected() && InputManager.Inst.currentInputModeUsesNavigation && triggeredMappingID != InputManager.Controls.SkipDialogue)
		{
			InputManager.Inst.SelectGameUIComponent(button1);
			return true;
		}
		if (button1.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			ActivateButton(button1);
			return true;
		}
		if (button2.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			ActivateButton(button2);
			return true;
		}
		// Click-anywhere applies only to single-button dialogs, and it activates button1 so that
		// its callback still runs.
		if (mapping.IsID(InputManager.Controls.Clicked) && (data?.clickAnywhereToClose ?? false) && button1.gameObject.activeSelf && !button2.gameObject.activeSelf)
		{
			ActivateButton(button1);
		}
		// Unhandled input is reported as consumed when the overlay blocks interaction, which keeps
		// it from reaching screens below.
		return data?.overlayBlocksInteraction ?? false;
	}
}
