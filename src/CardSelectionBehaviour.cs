using LansaLix;
using UnityEngine;

/// <summary>
/// Card-hand selection. It also handles a view-characters mode, in which keyboard or controller
/// navigation moves over the characters in the room and shows their tooltips.
/// </summary>
public sealed class CardSelectionBehaviour : CommonSelectionBehavior
{
	/// <summary>
	/// This is the only character whose keyboard viewing indicator is shown.
	/// SetKeyboardViewingIndicator keeps it that way.
	/// </summary>
	private CharacterState _characterWithKeyboardViewingIndicator = null;
	private bool _isInViewCharactersMode = false;

	protected override void MapProviderToHandUI(IProvider newProvider)
	{
		DepInjector.MapProvider<HandUI, IHandUI>(newProvider, ref handUI);
	}

	protected override void OnPointerEnterSpecific(RoomState enteredRoom, CardUI enteredCardUI, SpawnPointUI enteredSpawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment)
	{
		// Relic effects are given the new spawn point before UpdateHoveringEffects runs, because
		// that call changes which card is treated as hovered.
		bool isEnteringOnSpawnPointUI = enteredSpawnPointUI != null;

		// Send in our currently selected card if we have one 
		// This is to account for a quick drag of the cursor from one SpawnPointUI to another
		// UpdateHoveringEffects() will change what card is being hovered over, so we need to do this beforehand
		if (IsCardSelected() && enteredSpawnPointUI != null)
		{
			CardState selectedCard = GetFocusedOrSelectedCardState();
			if (selectedCard != null)
			{
				relicManager.ApplySelectedCardUpdateRelicEffects(enteredSpawnPointUI.GetParentSpawnPoint(), selectedCard);
			}
		}

		UpdateHoveringEffects(enteredRoom, enteredCardUI, enteredSpawnPointUI, isEnteringOnSpawnPointUI);

		// Preview the card when we're hovering over the hand but not actually selecting a target yet
		if (!IsCardSelected() && enteredCardUI != null)
		{
			PreviewCardPlay(false, null, null, enteredCardUI.GetCardState());
		}

		if (_isInViewCharactersMode)
		{
			CharacterState hoveredCharacter = enteredSpawnPointUI?.GetParentSpawnPoint()?.GetCharacterState();
			if (!_isRoomMoving)
			{
				//Tooltips don't show up during the room movement anim, they would be the targeting UI that displays about the target-in-hand btw the 2 rooms, so we don't want to show it right away
				CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(hoveredCharacter);
			}
			// The indicator follows the hovered character even during room motion. Only the
			// tooltip waits, and OnRoomMotionEnd_CardBhv_ShowCharacterTooltips dispatches it once
			// the motion ends.
			SetKeyboardViewingIndicator(hoveredCharacter);
		}
	}

	protected override void OnPointerExitSpecific(RoomState room, CardUI cardUI, SpawnPointUI spawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment, bool targetlessOutOfHand)
	{
		// A null spawn point tells the relic effects that no character is hovered any more.
		if (IsCardSelected())
		{
			// If we're exiting the selectable area, send in the card we were using and null target, meaning we have no hovered character
			CardState selectedCard = GetFocusedOrSelectedCardState();
			if (selectedCard != null)
			{
				relicManager.ApplySelectedCardUpdateRelicEffects(null, selectedCard);
			}
		}

		if (_isInViewCharactersMode)
		{
			CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(null);
		}
		// The indicator is cleared whether or not view mode is on.
		SetKeyboardViewingIndicator(null);
	}

	protected override void OnPlayingCardRemoveSpecific(int cardIndex)
	{
		// The selected state is read before unselecting, because UnSelectCardInternal clears it
		// and UnFocusCardInternal needs the earlier value.
		bool wasCardSelected = IsCardSelected();

		// UnSelect/UnFocus the card if it still has a valid index
		if (IsValidCardIndex(GetFocusedOrSelectedCardIndex()))
		{
			UnSelectCardInternal();
			UnFocusCardInternal(wasCardSelected);
		}
	}

	protected override void OnPlayingCardEndSpecific(bool doesControlCard)
	{
		// This resets to NoFocus even when another player controls the card. Only the controller's
		// hand is refreshed and given focus again.
		SetState(BehaviorState.NoFocus);

		// It's likely that our hand will have changed, so update and readjust focus
		if (doesControlCard)
		{
			handUI.UpdateAllCardUIs();
			FocusDefaultCard(true);
		}
	}

	public override bool IsValidFocusCardIndex(int cardIndex)
	{
		// Selection UI can do all kinds of things everywhere, so check our master CardManager
		return IsValidCardIndex(cardIndex) && cardManager.CanSelectCard(cardIndex);
	}

	protected override void HandleBattleSelect_CardBhv_UnFocusCard()
	{
		UnFocusCard(false);
	}

	protected override bool PlayCard_PlayCardSpecific(SpawnPoint hoveredSpawnPoint, ref CommonSelectionBehavior.SelectionError lastSelectionError)
	{
		return cardManager.PlayCard(focusedCardIndex, hoveredSpawnPoint, ref lastSelectionError);
	}

	protected override void PlayCard_CardBhv_DropCardBackDown()
	{
		UnFocusCard(false);
		FocusDefaultCard(false);
	}

	protected override CardState FocusCardInternal_GetHandCard(int cardIndex)
	{
		return cardManager.GetHandCard(cardIndex);
	}

	protected override void FocusCardInternal_CardBhv_NavSelect(int cardIndex)
	{
		//With keyboard/controller we would also highlight the card
		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			// The card is made interactive for navigation input even when the screen blocks UI
			// navigation. Only the selection move depends on that flag.
			handUI.GetCardUI(cardIndex).EnableInteractivity(true);
			if (gamescreen != null && gamescreen.AllowUINavigation())
			{
				InputManager.Inst.SelectGameUIComponent(handUI.GetCardUI(cardIndex).SelectableUI);
			}
		}
	}

	protected override void SetupTargetingCursor_SetHasMovedTargetingCursorOutOfHand()
	{
		hasMovedTargetingCursorOutOfHand = false;
	}

	protected override void OnRoomChangedSpecific()
	{
		if (_isInViewCharactersMode)
		{
			//Whenever we swap rooms, we need to reset our view character mode and refresh our targets (so we get the correct ones for that room), and refocus on some target
			ExitViewCharactersMode();
			EnterViewCharactersMode();
		}
		else if (IsViewingRoomTooltips())
		{
			//Whenever we swap rooms, we need to refocus on the tooltips, if we were viewing it, so we no longer target the character in the previous room
			FocusOnTower();
		}
	}

	protected override void HandleCombatPhaseSignal_CardBhv_ExitViewCharactersMode()
	{
		ExitViewCharactersMode();
	}

	protected override void OnInputModeChanged_CardBhv_ExitViewCharacters()
	{
		// View mode is only left when the input switches to a mode without navigation, such as the
		// mouse.
		if (!InputManager.Inst.currentInputModeUsesNavigation && _isInViewCharactersMode)
		{
			ExitViewCharactersMode();
		}
	}

	protected override void OnRoomMotionEnd_CardBhv_ShowCharacterTooltips(SpawnPointUI hoveredSpawnPointUI)
	{
		CharacterState hoveredCharacter = hoveredSpawnPointUI?.GetParentSpawnPoint()?.GetCharacterState();
		CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(hoveredCharacter);
	}

	protected override bool CanViewRoomTooltips()
	{
		return roomTooltipTarget != null && roomTooltipTarget.gameObject.activeInHierarchy;
	}

	public void NavigateToFocusedCard()
	{
		if (InputManager.Inst.currentInputModeUsesNavigation && gamescreen != null && gamescreen.AllowUINavigation())
		{
			// If we're currently on the tower component, don't change to the card (give that to the room tooltips after we exit the tower)
			IGameUIComponent currentSelectable = InputManager.Inst.GetSelectedGameUIComponent();
			// When the tower is selected, the current selection is kept, so leaving the tower can
			// hand focus to the room tooltips.
			if (!(currentSelectable?.IsGameUIComponent(towerSelectable) ?? false))
			{
				if (IsCardFocusedOrSelected() && IsValidCardIndex(GetFocusedOrSelectedCardIndex()))
				{
					InputManager.Inst.SelectGameUIComponent(handUI.GetCardUI(GetFocusedOrSelectedCardIndex()).SelectableUI);
				}
			}
		}
	}

	protected override void FocusOnTower()
	{
		InputManager.Inst.SelectGameUIComponent(towerSelectable);
	}

	protected override void FocusOnRoomTooltips()
	{
		InputManager.Inst.SelectGameUIComponent(roomTooltipTarget);
	}

	protected override void FocusOnRoomAttachment()
	{
		InputManager.Inst.SelectGameUIComponent(roomAttachmentTarget);
	}

	public bool IsInViewCharactersMode()
	{
		return _isInViewCharactersMode;
	}

	protected override bool IsHighlightPossibleTargetsEnabled()
	{
		// Possible targets are not highlighted while a card is only focused.
		if (IsCardFocused())
		{
			return false;
		}

		return true;
	}
	private void SetKeyboardViewingIndicator(CharacterState character)
	{
		// The old indicator is hidden before the new one is shown. Passing the same character
		// again does nothing, and passing null only hides the current indicator.
		if (character != _characterWithKeyboardViewingIndicator)
		{
			_characterWithKeyboardViewingIndicator?.GetCharacterUI()?.SetKeyboardViewingIndictorVisible(false);
			_characterWithKeyboardViewingIndicator = character;
			_characterWithKeyboardViewingIndicator?.GetCharacterUI()?.SetKeyboardViewingIndictorVisible(true);
		}
	}

	public void EnterViewCharactersMode()
	{
		_isInViewCharactersMode = true;

		// Refresh our targets every time we enter, in case we enter on a new room
		UpdatePossibleTargets(null);
		// Every entry into the mode starts on the default target, even when re-entering the same
		// room.
		keyboardSelectedTargetIndex = keyboardDefaultTargetIndex;

		roomTargetingUI?.ShowRoomKeyboardViewingCharacterHighlight(true);
		handUIMain.ViewCharacterModeChangedSignal.Dispatch(true);
	}

	public void ExitViewCharactersMode()
	{
		_isInViewCharactersMode = false;
		// Tooltips and the indicator are cleared before the mode-change signal is sent.
		CharacterTooltipContainer.CharacterTooltipSignal.Dispatch(null);
		SetKeyboardViewingIndicator(null);

		roomTargetingUI?.ShowRoomKeyboardViewingCharacterHighlight(false);
		handUIMain.ViewCharacterModeChangedSignal.Dispatch(false);
	}

	public void SetViewCharacter(CharacterState characterStateToView)
	{
		if (IsInViewCharactersMode() && characterStateToView != null)
		{
			// Only the first matching target is used. A character that is not among the possible
			// targets leaves the current index unchanged.
			for (int i = 0; i < possibleTargets.Count; ++i)
			{
				if (possibleTargets[i].GetParamCharacterState() == characterStateToView)
				{
					keyboardSelectedTargetIndex = i;
					break;
				}
			}
		}
	}
}
