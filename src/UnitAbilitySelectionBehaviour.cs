/*
 * Controls hovering, focusing and playing of the single unit ability card. Hovering a spawn point
 * whose character has a unit ability makes that character current, loads its ability into both
 * card UIs of the UnitAbilityHandUI, and focuses card 0; leaving or losing that character clears
 * it and unfocuses the card. Character added, removed and ability-changed events that arrive while
 * a card is playing are stored in the deferred fields and replayed when play ends, followed by a
 * fresh check of what the mouse is over. A play goes through the card manager with the current
 * character as controller, and the behaviour then drops to NoFocus.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

/// <summary>
/// Specialized selection behavior for the unit ability card.
/// </summary>
public sealed class UnitAbilitySelectionBehaviour : CommonSelectionBehavior
{
	/// <summary>
	/// Mapped in MapProviderToHandUI; the same provider is also mapped into handUI as its IHandUI.
	/// </summary>
	UnitAbilityHandUI unitAbilityHandUI;

	/// <summary>
	/// Only SetCurrentCharacter gives this a value, and only ClearCurrentCharacter nulls it.
	/// </summary>
	CharacterState currentCharacterState;
	/// <summary>
	/// Each deferred field keeps only the latest event received during a play;
	/// OnPlayingCardEndSpecific replays every non-null one, and each handler nulls its own field
	/// when it runs outside a play.
	/// </summary>
	CharacterState characterAbilityChangedDeferred;
	CharacterState characterAddedDeferred;
	CharacterState characterRemovedDeferred;
	/// <summary>
	/// Stored when a play begins so that IsPlayingUnitAbility can tell plays controlled by the
	/// ability from other plays.
	/// </summary>
	bool doesControlCardPlaying;

	/// <summary>
	/// Always reads true and ignores writes, so the cursor counts as already out of the hand.
	/// </summary>
	protected override bool hasMovedTargetingCursorOutOfHand { get => true; set { } }

	protected override void MapProviderToHandUI(IProvider newProvider)
	{
		DepInjector.MapProvider<UnitAbilityHandUI, IHandUI>(newProvider, ref handUI);
		DepInjector.MapProvider(newProvider, ref unitAbilityHandUI);
	}

	protected override void OnPointerEnterSpecific(RoomState enteredRoom, CardUI enteredCardUI, SpawnPointUI enteredSpawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment)
	{
		// don't allow selecting character if mixing
		if (combatManager.IsMixing)
		{
			// While mixing, neither the current character nor the hover effects change.
			return;
		}

		CharacterState selectedCharacter = GameObjectUtil.OrNull(enteredSpawnPointUI)?.GetParentSpawnPoint().GetCharacterState();
		// The current character only changes while no card is selected, and only for characters in
		// the selected room; hovering a character without a unit ability clears it.
		if (selectedCharacter != null && !IsCardSelected() && selectedCharacter.IsInCurrentSelectedRoom())
		{
			if (selectedCharacter.HasUnitAbility())
			{
				SetCurrentCharacter(selectedCharacter);
			}
			else
			{
				ClearCurrentCharacter();
			}
		}

		bool spawnPointTriggered = enteredSpawnPointUI != null;
		// Runs on every enter that gets past the mixing check, with no card UI, whether or not the
		// current character changed.
		UpdateHoveringEffects(enteredRoom, null, enteredSpawnPointUI, spawnPointTriggered);
	}

	protected override void OnPointerExitSpecific(RoomState room, CardUI cardUI, SpawnPointUI spawnPointUI, TrainRoomAttachmentDisplay triggeredRoomAttachment, bool targetlessOutOfHand)
	{
		// When exiting the character for whom the ability card is selected ability usage...
		CharacterState character = GameObjectUtil.OrNull(spawnPointUI)?.GetParentSpawnPoint().GetCharacterState();
		// Only the current character counts, and only while no card is selected or playing, so an
		// armed ability survives the pointer leaving its owner.
		if (character != null && character == currentCharacterState && !IsCardSelected() && !IsPlayingCard())
		{
			ClearCurrentCharacter();
		}
	}

	protected override void OnCharacterAddedSpecific(CharacterState characterAdded, CardState fromCard)
	{
		if (IsPlayingCard())
		{
			// The add is held back until play ends, and then replayed with a null source card.
			characterAddedDeferred = characterAdded;
			return;
		}
		characterAddedDeferred = null;
		ReevaluateMousePositionIfNecessary();
	}

	protected override void OnCharacterRemovedSpecific(CharacterState characterRemoved)
	{
		// Removing any other character leaves the current one in place, but it still triggers a
		// mouse check.
		if (characterRemoved == currentCharacterState)
		{
			if (IsPlayingCard())
			{
				// Deferred so that the current character is not cleared while a card is playing.
				characterRemovedDeferred = characterRemoved;
				return;
			}
			characterRemovedDeferred = null;
			ClearCurrentCharacter();
		}

		ReevaluateMousePositionIfNecessary();
	}

	protected override void OnCharacterSpawnPointChangedSpecific(CharacterState character, SpawnPoint prev, SpawnPoint current)
	{
		ReevaluateMousePositionIfNecessary();
	}

	/// <summary>
	/// Works out again which character is under the mouse, so the card follows the pointer after
	/// the board changes. It does nothing in preview mode or when input uses navigation.
	/// </summary>
	void ReevaluateMousePositionIfNecessary()
	{
		if (saveManager != null && saveManager.PreviewMode)
		{
			return;
		}

		if (InputManager.Inst.currentInputModeUsesNavigation)
		{
			return;
		}

		IGameUIComponent uiTarget = CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(Input.mousePosition, false);

		HandUI.TryGetTriggeredItems(uiTarget, out CardUI cardUI, out RoomState room, out SpawnPointUI spawnPointUI, out TrainRoomAttachmentDisplay triggeredRoomAttachment);

		CharacterState character = GameObjectUtil.OrNull(spawnPointUI)?.GetParentSpawnPoint().GetCharacterState();
		if (character != null)
		{
			// A destroyed, unrevivable or ability-less character counts as no character, so
			// hovering it clears the current one.
			if (character.IsDestroyed || character.IsDeadAndUnrevivable || !character.HasUnitAbility())
			{
				character = null;
			}
		}

		// When the hovered character differs, the old one is cleared first, and a fresh pointer
		// enter runs only if a valid character is under the mouse.
		if (character != currentCharacterState)
		{
			ClearCurrentCharacter();
			if (character != null)
			{
				OnPointerEnter(room, cardUI, spawnPointUI, triggeredRoomAttachment);
			}
		}
	}

	protected override void OnPlayingCardBeginSpecific(bool doesControlCard)
	{
		this.doesControlCardPlaying = doesControlCard;

		if (doesControlCard)
		{
			// When the ability controls the play, any focused or selected ability card is
			// unselected before the play proceeds.
			if (IsValidCardIndex(GetFocusedOrSelectedCardIndex()))
			{
				UnSelectCard();
			}
		}
	}

	protected override void OnPlayingCardEndSpecific(bool doesControlCard)
	{
		if (GetState() == BehaviorState.Playing)
		{
			// Restores the state held before playing, but drops to NoFocus if the focused card no
			// longer has a card state.
			SetState(GetBehaviorStateBeforePlaying());
			if (IsCardFocusedOrSelected() && GetFocusedOrSelectedCardState() == null)
			{
				SetState(BehaviorState.NoFocus);
			}

			// After a play the ability did not control, card 0 is focused again if a character is
			// still current.
			if (!doesControlCard && currentCharacterState != null)
			{
				FocusCard(0);
			}
		}

		if (doesControlCard)
		{
			UnSelectCard();
		}

		// Deferred events replay in this order: add, then remove, then ability change.
		if (characterAddedDeferred != null)
		{
			OnCharacterAddedSpecific(characterAddedDeferred, null);
		}

		if (characterRemovedDeferred != null)
		{
			OnCharacterRemovedSpecific(characterRemovedDeferred);
		}

		if (characterAbilityChangedDeferred != null)
		{
			OnUnitAbilityChangedSpecific(characterAbilityChangedDeferred);
		}

		// A final check of the mouse, because the replayed events may have changed what is under
		// the pointer.
		ReevaluateMousePositionIfNecessary();
	}

	protected override void OnUnitAbilityChangedSpecific(CharacterState characterStateAbilityChanged)
    {
		// Does not happen during card playing.
		if (IsPlayingCard())
        {
			// Only the latest change is kept; it is replayed when play ends.
			characterAbilityChangedDeferred = characterStateAbilityChanged;
			return;
        }
		characterAbilityChangedDeferred = null;

		// The current character is always cleared here, and it is set again only if the pointer is
		// still over the changed character and that character can still use an ability.
		ClearCurrentCharacter();

		if (IsHoveringComponent(out SpawnPointUI spawnPointUI))
		{
			CharacterState characterState = GameObjectUtil.OrNull(spawnPointUI)?.GetParentSpawnPoint().GetCharacterState();

			// If the newly changed ability is on the current spawn point, set the current spawn point so it can show the unit ability card.
			if (characterState == characterStateAbilityChanged && characterStateAbilityChanged.HasUnitAbility() && !characterStateAbilityChanged.IsDestroyed && !characterStateAbilityChanged.IsDeadAndUnrevivable)
            {
				SetCurrentCharacter(characterStateAbilityChanged);
			}
		}
	}

	public override bool IsValidFocusCardIndex(int cardIndex)
	{
		return IsValidCardIndex(cardIndex);
	}

	protected override CharacterState.UnitAbilityAvailability GetCurrentAbilityAvailability()
	{
		// A turn count of 0 is reported as the deployment phase before any character is looked at.
		if (combatManager != null && combatManager.GetTurnCount() == 0)
		{
			return CharacterState.UnitAbilityAvailability.DeploymentPhase;
		}

		CharacterState currentAbilityCharacterState = GetCurrentAbilityCharacterState();

		if (currentAbilityCharacterState == null)
		{
			return CharacterState.UnitAbilityAvailability.NoAbility;
		}

		return currentAbilityCharacterState.GetUnitAbilityAvailability(combatManager);
	}

	protected override CharacterState GetCurrentAbilityCharacterState()
	{
		// There is no ability character while no card is focused or selected, and a destroyed
		// current character also counts as none.
		if (!IsCardFocusedOrSelected())
		{
			return null;
		}

		if (currentCharacterState != null && currentCharacterState.IsDestroyed)
		{
			return null;
		}

		return currentCharacterState;
	}

	protected override bool IsPlayingUnitAbility()
	{
		// True only while playing a card that the ability itself controls, as recorded at play
		// start.
		return GetState() == BehaviorState.Playing && doesControlCardPlaying;
	}

	protected override bool PlayCard_PlayCardSpecific(SpawnPoint hoveredSpawnPoint, ref SelectionError lastSelectionError)
	{
		CharacterState characterState = GetCurrentAbilityCharacterState();

		if (characterState == null)
		{
			Log.Warning(LogGroups.Engine, $"UnitAbilitySelectionBehavior.{nameof(PlayCard_PlayCardSpecific)}: {nameof(currentCharacterState)} is null");
			return false;
		}

		if (focusedCardState == null)
		{
			Log.Warning(LogGroups.Engine, $"UnitAbilitySelectionBehavior.{nameof(PlayCard_PlayCardSpecific)}: {nameof(focusedCardState)} is null");
			return false;
		}

		// The teleport flag, the character and the card are copied first, because
		// ClearCurrentCharacter nulls currentCharacterState and can unfocus the card before the
		// play.
		bool teleportCard = focusedCardState.IsTeleportCard();
		CharacterState characterStateThatControlCardPlay = characterState;
		CardState cardState = focusedCardState;
		ClearCurrentCharacter();

		// The ability's character is passed both as the controlling character and as the last
		// argument.
		bool result = cardManager.PlayAnyCard(cardState, out SelectionError cardError, characterStateThatControlCardPlay, hoveredSpawnPoint, false, false, true, characterState);

		// Unit ability cards should never be "refilled" in the hand.
		SetState(BehaviorState.NoFocus);

		if (result)
		{
			// Don't play any "end turn" action animation if the ability targeted some other unit.
			if (teleportCard)
            {
				return result;
            }

			CharacterUI characterUI = characterState.GetCharacterUI();
			// On success the caster plays its attack animation, unless the card teleports.
			characterUI.DoExecuteActionAnimation(CharacterUI.Anim.Attack);
		}
		else
		{
			// A failed play must always report an error; None becomes Invalid.
			lastSelectionError = cardError != SelectionError.None ? cardError : SelectionError.Invalid;

			// Invalid targets are also written to the info log.
			if( cardError == SelectionError.InvalidTarget )
            {
				Log.Info( LogGroups.Engine, $"{nameof( UnitAbilitySelectionBehaviour )}.{nameof( PlayCard_PlayCardSpecific )}: Triggered {nameof( SelectionError )}.{SelectionError.InvalidTarget}" );
            }
		}
		return result;
	}

	protected override CardState FocusCardInternal_GetHandCard(int cardIndex)
	{
		// The index is ignored: UnitAbilityHandUI fills its list with exactly one card UI in
		// Start, so element 0 is always read.
		return unitAbilityHandUI.GetCardUIList()[0].GetCardState();
	}

	protected override void SetAbilityCardPosition()
	{
		CharacterState characterState = GetCurrentAbilityCharacterState();
		if (characterState != null)
		{
			// The hand card and the focused card are both moved to the character's notification
			// position.
			unitAbilityHandUI.GetCardUIList()[0].SetAbilityCardPosition(characterState);
			unitAbilityHandUI.GetFocusedCardUI().SetAbilityCardPosition(characterState);
		}
	}

	protected override void SetupTargetingCursor_SetHasMovedTargetingCursorOutOfHand()
	{
		// The property ignores this write, and its getter already returns true.
		hasMovedTargetingCursorOutOfHand = true;
	}

	protected override void SetupTargetingCursor_AbilityBhv_SetTargetingSplineActive() 
	{ 
		if (ShouldUseTargetingSpline())
        {
			SetTargetingSplineActive(true);
		}
	}

	protected override void UnSelectCardInternal_AbilityBhv_ClearRoomHighlights() { ClearRoomHighlights(GetSelectedRoom()); }

	protected override bool HandleSubmit_AbilityBhv_PlayCard()
    {
		// Submit plays at once only for a selected card that needs no spline, using the current
		// character's spawn point as its target.
		return IsCardSelected() && !ShouldUseTargetingSpline() && PlayCard(GetCurrentCharacterSpawnPointUI(), null);
	}

	public bool ShouldUseTargetingSpline()
	{
		int focusedCardIndex = GetFocusedOrSelectedCardIndex();

		// A negative index means nothing is focused or selected, so no spline is used. Otherwise
		// the card UI decides: it uses a spline unless its card state is targetless, and it also
		// uses one when it has no card state.
		if (focusedCardIndex < 0)
		{
			return false;
		}

		return handUI.GetCardUI(focusedCardIndex).ShouldUseTargetingSpline();
	}

	protected override bool IsHighlightPossibleTargetsEnabled()
	{
		// Possible targets are highlighted only once the card is selected rather than just
		// focused, and only when it uses a spline.
		if (IsCardFocused() || !ShouldUseTargetingSpline())
		{
			return false;
		}

		return true;
	}

	public void DeselectAbility()
	{
		// Captured before UnSelectCard, because the lookup depends on the card still being focused
		// or selected.
		CharacterState characterStateCached = GetCurrentAbilityCharacterState();

		UnSelectCard();

		if (!InputManager.Inst.currentInputModeUsesNavigation)
		{
			IGameUIComponent uiTarget = CoreInput.GetUIComponentAtScreenPos<IGameUIComponent>(Input.mousePosition, false);

			HandUI.TryGetTriggeredItems(uiTarget, out CardUI _, out RoomState _, out SpawnPointUI spawnPointUI, out TrainRoomAttachmentDisplay _);

			CharacterState selectedCharacter = GameObjectUtil.OrNull(spawnPointUI)?.GetParentSpawnPoint().GetCharacterState();
			// With a mouse, the card stays focused only while the pointer is still over the
			// current character.
			if (selectedCharacter != currentCharacterState)
			{
				UnFocusCard(false);
			}
		}
		else
		{
			UnFocusCard(false);

			//if we're clicking inside spots with navi then we should stay highlighted and selected
			if(characterStateCached != null)
            {
				// With navigation the card is always unfocused, and the cached character is
				// requested for viewing.
				handUIMain.RequestViewCharacter(characterStateCached);
			}
		}
	}

	void SetCurrentCharacter(CharacterState characterStateNew)
	{
		currentCharacterState = characterStateNew;
		// Both card UIs load the character's ability before card 0 is focused; ApplyStateToUI does
		// nothing for a character without an ability.
		unitAbilityHandUI.GetCardUIList()[0].ApplyStateToUI(currentCharacterState, relicManager, saveManager);
		unitAbilityHandUI.GetFocusedCardUI().ApplyStateToUI(currentCharacterState, relicManager, saveManager);

		FocusCard(0);
	}

	void ClearCurrentCharacter()
	{
		currentCharacterState = null;

		// Unfocusing happens only when a card is focused or selected.
		if (IsCardFocusedOrSelected())
		{
			UnFocusCard(false);
		}
	}

	protected override void PrunePossibleTargetsSpecific(CardState cardState)
	{
		if( cardState != null && cardState.IsUnitAbility() && cardState.GetTargetless() )
		{
			// For a targetless unit ability, only the targets whose character is the current one
			// are kept.
			possibleTargets.RemoveAll(i => i.GetParamCharacterState() != currentCharacterState);
		}
	}

	SpawnPointUI GetCurrentCharacterSpawnPointUI()
	{
		// Returns null when there is no current character, or when that character has no room or
		// no spawn point.
		RoomState room = currentCharacterState?.GetCurrentRoom(false);
		if (room == null)
		{
			return null;
		}

		SpawnPoint spawnPoint = currentCharacterState?.GetSpawnPoint(false);
		if (spawnPoint == null)
		{
			return null;
		}

		return room.GetSpawnPointUIFromSpawnPoint(spawnPoint);
	}

	public override bool AllowFocusDuringCardPlay()
	{
		// Focus requests are refused while a card is being played.
		return false;
	}
}
