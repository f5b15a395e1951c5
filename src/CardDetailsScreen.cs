/*
 * Displays one or more cards enlarged with tooltips, lets the player cycle through a list with
 * Submit, and scrolls the tooltip panel smoothly. ShowCards and ShowCard fill the card list and
 * both go through ShowCardImpl, which rebuilds the card UI and starts a coroutine that measures
 * the scroll range two frames later. Scroll inputs only move a clamped target position, and Update
 * eases the real position toward it every frame. Closing hides the content and, in navigation
 * input modes, reselects the shown card in the game screen's hand.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Audio;
using LansaLix.Logging;
using TMPro;
using UnityEngine;

public sealed class CardDetailsScreen : UIScreen
{
	[SerializeField]
	[AssertNotNull]
	private CardUI cardUI;

	[SerializeField]
	private int overrideTooltipTitleFontSize = 22;

	[SerializeField]
	private int overrideTooltipBodyFontSize = 18;

	[SerializeField]
	[AssertNotNull]
	private CardFrameOptionUI cardFrameOptionUI;

	[SerializeField]
	[AssertNotNull]
	private GameUISelectableButton nextButton;
	
	[SerializeField]
	[AssertNotNull]
	private BidirectionalButtonHint scrollButtonHint;

	[SerializeField]
	[AssertNotNull]
	private GameObject artistAttribution;

	[SerializeField]
	[AssertNotNull]
	private TMP_Text artistName;

    private SaveManager SaveManager => AllGameManagers.Instance.GetSaveManager();

    /// <summary>
    /// Each scroll step moves the target 150 units; the motion is eased over roughly 0.0625 seconds
    /// at up to 3000 units per second.
    /// </summary>
    private const float scrollAmountPerIndex = 150;
    private const float scrollSmoothTime = 0.0625f;
    private const float scrollMaxSpeed = 3000;
    /// <summary>
    /// ScrollTooltip keeps the target between 0 and scrollPositionMax; the velocity is SmoothDamp's
    /// running state.
    /// </summary>
    private float scrollPositionTarget;
    private float scrollPositionVelocity;
    private float scrollPositionMax;
    
    private CardState selectedCardState;
    private int selectedCardStateIndex = -1;
    private List<CardState> cardStates = new List<CardState>();

	/// <summary>
	/// Moves the actual tooltip scroll toward the target every frame, so a change of target shows
	/// as a glide rather than a jump.
	/// </summary>
	public void Update()
	{
		cardUI.SetTooltipScrollPosition(Mathf.SmoothDamp(cardUI.GetTooltipScrollPosition(), scrollPositionTarget, ref scrollPositionVelocity, scrollSmoothTime, scrollMaxSpeed));
	}

	public void ShowCards(List<CardState> cardStates)
	{
		// The assert only reports an empty list; the count check below then leaves the screen
		// without showing any card.
		LansaLix.Logging.Log.Assert(cardStates.Count > 0, LogGroups.Gameplay, "Card details requires at least one card");
		selectedCardStateIndex = 0;
		this.cardStates.Clear();
		this.cardStates.AddRange(cardStates);
		nextButton.gameObject.SetActive(cardStates.Count > 1);
		if (cardStates.Count > 0)
		{
			// Cards shown from a list get no statistics, managers or art pool, unlike the single
			// card passed to ShowCard.
			ShowCardImpl(cardStates[0], null, null, null, null, null);
		}
	}

	public void ShowCard(CardState cardState, CardStatistics cardStatistics = null, MonsterManager monsterManager = null, HeroManager heroManager = null, RelicManager relicManager = null, CardArtPool cardArtPool = null)
	{
		selectedCardStateIndex = 0;
		cardStates.Clear();
		cardStates.Add(cardState);
		nextButton.gameObject.SetActive(false);
		ShowCardImpl(cardState, cardStatistics, monsterManager, heroManager, relicManager, cardArtPool);
	}
	
	/// <summary>
	/// The previous art and special edge VFX instances are cleaned up before the new state is
	/// applied, so switching cards leaves none of the old card's visuals behind.
	/// </summary>
	private void ShowCardImpl(CardState cardState, CardStatistics cardStatistics, MonsterManager monsterManager, HeroManager heroManager, RelicManager relicManager, CardArtPool cardArtPool)
	{
		selectedCardState = cardState;
		DeactivateAllContent();
		cardUI.gameObject.SetActive(true);
		cardUI.SetUIState(CardUI.CardUIState.Screen);
		cardUI.CleanUpCardArtInstance();
		cardUI.CleanUpSpecialEdgeVfxInstance();

		cardUI.ApplyStateToUI(
			cardState, 
			cardStatistics, 
			monsterManager, 
			heroManager, 
			relicManager,
			SaveManager,
			SaveManager.GetMastery(cardState),
			true, false, null, cardArtPool
		);
		
		cardUI.SetTooltipSide(TooltipSide.Right);
		// With lore tooltips always shown, the callback applies this screen's font sizes once
		// focus has set up the tooltips.
		cardUI.SetFocus(null, true, CardTooltipContainer.LoreTooltipSetting.Always, true, () => cardUI.OverrideTooltipsFontSize(overrideTooltipTitleFontSize, overrideTooltipBodyFontSize));
		SetupTooltipDimensions();

		bool hasArtist = !string.IsNullOrEmpty(cardState.GetArtistAttribution());
		artistAttribution.gameObject.SetActive(hasArtist);
		if (hasArtist)
		{
			artistName.SetTextSafe(cardState.GetArtistAttribution());
		}

		scrollButtonHint.EnableDirections(true, true);
		soundManager.PlaySfx("UI_ClickLight");
	}
	
	private void SetupTooltipDimensions()
	{
		// Zeroing the maximum clamps any scroll to 0 until the coroutine has measured the new
		// card's tooltips.
		scrollPositionTarget = scrollPositionVelocity = scrollPositionMax = 0;
		StartCoroutine(GetTooltipScrollDimensions());
	}
	
	private IEnumerator GetTooltipScrollDimensions()
	{
		// Must wait two frames for the size to properly update
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		scrollPositionMax = cardUI.GetTooltipScrollMaxPosition();
		scrollButtonHint.gameObject.SetActive(cardUI.GetTooltipCanScroll() && scrollPositionMax > 0);
	}

	private void DeactivateAllContent()
	{
		cardUI.gameObject.SetActive(false);
		cardFrameOptionUI.gameObject.SetActive(false);
	}
	
	public override ScreenName GetScreenName()
	{
		return ScreenName.CardDetails;
	}

	public override ScreenManager.ScreenPriority GetScreenPriority()
	{
		return ScreenManager.ScreenPriority.AboveHud;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.NONE;
	}

	private void CloseScreen()
	{
		soundManager.PlaySfx("UI_CancelLight");
		DeactivateAllContent();
		Close();

		// Selection goes back to the matching hand card only in navigation input modes, and the
		// reference is cleared after a successful handoff.
		if (InputManager.Inst.currentInputModeUsesNavigation && screenManager != null && selectedCardState != null)
		{
			GameScreen gameScreen = screenManager.GetScreen(ScreenName.Game) as GameScreen;
			if (gameScreen != null)
			{
				gameScreen.SelectHandUICardState(selectedCardState);
				selectedCardState = null;
			}
		}
	}

	/// <summary>
	/// Returns true for every input, so this screen consumes all input while it is open.
	/// </summary>
	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (InputHelper.IsCloseInput(triggeredMappingID))
		{
			CloseScreen();
			return true;
		}

		switch (triggeredMappingID)
		{
			case InputManager.Controls.Deck:
			case InputManager.Controls.DrawPile:
			case InputManager.Controls.ExhaustPile:
			case InputManager.Controls.DiscardPile:
			case InputManager.Controls.ShowCardPreview:
				CloseScreen();
				break;
			case InputManager.Controls.ScrollWheel:
				// A positive wheel value scrolls up (direction -1); a negative one scrolls down.
				var scrollQuantity = mapping.data.GetPos().y;
				if (scrollQuantity != 0)
				{
					ScrollTooltip(scrollQuantity > 0 ? -1 : 1);
				}
				break;
			case InputManager.Controls.ScrollUp:
				ScrollTooltip(-1);
				break;
			case InputManager.Controls.ScrollDown:
				ScrollTooltip(1);
				break;
			case InputManager.Controls.Home:
				// Sixty-four steps is 9600 units, which the clamp cuts to the top or bottom; for
				// example, End with a maximum of 400 lands at 400.
				ScrollTooltip(-64);
				break;
			case InputManager.Controls.End:
				ScrollTooltip(64);
				break;
			case InputManager.Controls.Submit:
				// Only a fresh press advances, so holding Submit does not cycle through cards.
				if (mapping.IsNotHeld())
				{
					ShowNextCard();
				}
				break;
		}

		return true;
	}

	private void ScrollTooltip(int direction)
	{
		scrollPositionTarget = Mathf.Clamp(scrollPositionTarget + scrollAmountPerIndex * direction, 0, scrollPositionMax);
	}

	private void ShowNextCard()
	{
		// A single card is never redisplayed, which avoids rebuilding its UI and replaying the
		// click sound.
		if (cardStates.Count == 1 && selectedCardStateIndex == 0)
		{
			return;
		}

		// Wraps around: with three cards, index 2 advances to 0.
		selectedCardStateIndex = (selectedCardStateIndex + 1) % cardStates.Count;
		ShowCardImpl(cardStates[selectedCardStateIndex], null, null, null, null, null);
	}
}
