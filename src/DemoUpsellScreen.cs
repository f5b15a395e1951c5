/*
 * Drives a modal screen shown above the HUD that offers purchase and link buttons and runs a close
 * action supplied by the caller. Setup must be called before input arrives, because it stores the
 * callback that ApplyScreenInput invokes on close. When CoreUtil.IsPaxDemoBuild() is true, Setup
 * hides both buttons and the subheader, changes the header text and replaces the callback, so
 * closing goes to the intro screen.
 */
using System;
using UnityEngine;
using LansaLix;
using TMPro;

public sealed class DemoUpsellScreen : UIScreen
{
	// ----------------------------------------
	// Fields
	// ----------------------------------------

	[SerializeField, AssertNotNull] private GameUISelectableButton purchaseButton;
	[SerializeField, AssertNotNull] private GameUISelectableButton discordButton;
	[SerializeField, AssertNotNull] private TextMeshProUGUI headerText;
	[SerializeField, AssertNotNull] private RectTransform subheader;
	[SerializeField, AssertNotNull] private RectTransform upsellFeatures;

	/// <summary>
	/// Set by Setup and null until then; while it is null, a close input only plays the cancel
	/// sound.
	/// </summary>
	private Action onClose;

	// ----------------------------------------
	// Member Methods
	// ----------------------------------------
	
	public override ScreenName GetScreenName()
	{
		return ScreenName.DemoUpsell;
	}
	
	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		return ScreenManager.ScreenPriority.AboveHud;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.NONE;
	}

	public void Setup(Action onClose)
	{
		this.onClose = onClose;

		if (CoreUtil.IsPaxDemoBuild())
		{
			this.purchaseButton.gameObject.SetActive(false);
			this.discordButton.gameObject.SetActive(false);
			
			TextMeshProHelper.SetTextSafe(this.headerText, "Thanks for playing!", false);
			this.subheader.gameObject.SetActive(false);
			// Keeps the current x and fixes y at 16 only in the IsPaxDemoBuild layout, where the
			// subheader above has just been hidden.
			this.upsellFeatures.anchoredPosition = new Vector2(this.upsellFeatures.anchoredPosition.x, 16f);
			
			// Overwrites the action passed to Setup, so in this build the caller's close action is
			// never run.
			this.onClose = () => this.screenManager.PaxDemoGoToIntroScreen();
		}
	}

	/// <summary>
	/// Close input is checked before either button, so it takes precedence. Every path returns
	/// true, including the purchase branch and an unmatched input, so this screen consumes each
	/// input it is given.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// Close
		if (InputHelper.IsCloseInput(triggeredMappingID))
		{
			this.soundManager.PlaySfx("UI_Cancel");
			this.onClose?.Invoke();
			return true;
		}

		// Purchase
		if (this.purchaseButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			AppManager.PlatformServices.TryShowStoreInfo();
		}
		else if (this.discordButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
		{
			// The link behaviour is on a UrlButton sub-component. If none is found, the press is
			// still consumed.
			var button = this.discordButton.GetUISubComponent<UrlButton>();

			if (button != null)
			{
				button.Activate();
			}

			return true;
		}
		
		return true;
	}
}
