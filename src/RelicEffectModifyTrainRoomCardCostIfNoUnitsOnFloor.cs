/*
 * Lowers the cost of train room attachment cards in hand while the selected room is valid and has
 * no filled monster point, until one such card is played in a turn. The _isWaitingToPlayUpgrade
 * flag gates every hook. The start-of-turn phase sets the flag and applies the modifier to
 * matching cards in hand. Cards entering the hand, unit arrivals and room selection changes then
 * apply or strip the modifier as the room condition changes. Playing a matching card clears the
 * flag and strips the modifier from the whole hand until the next turn.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectModifyTrainRoomCardCostIfNoUnitsOnFloor : RelicEffectBase, ITurnPhaseStartOfPlayerTurnBeforeDrawRelicEffect, ITurnPhaseTimingRelicEffect, IRelicEffect, IOnCardAddedToHandRelicEffect, ICardPlayedRelicEffect, IOnRoomSelectionChangedRelicEffect
{
    private int _costReduction;
    /// <summary>
    /// A single upgrade instance is added to each affected card, and the same object is later
    /// checked for and removed, so all modified cards share one reduction value.
    /// </summary>
    private readonly CardUpgradeState _costModUpgradeState = new CardUpgradeState();

    private bool _isWaitingToPlayUpgrade = true;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Cost Reduction", "", null, false)
        };
	}

	public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		_costReduction = relicEffectData.GetParamInt();
		
        // Configured on every initialization: marked unique, excluded from clones and removed on
        // discard, so a discarded card loses the reduction.
        _costModUpgradeState.Setup();
        _costModUpgradeState.SetIsUnique(true);
        _costModUpgradeState.SetExcludeFromClones(true);
        _costModUpgradeState.SetCardUpgradeDataId("RelicEffectModifyFirstCardCostPerPile");
        _costModUpgradeState.SetRemoveOnDiscard(true);
        
        // Starts armed so the reduction is live even before the first turn-phase call.
        _isWaitingToPlayUpgrade = true;
    }
    
    public override bool CreateAdditionalDynamicTooltips(List<TooltipContent> content, StatusEffectManager statusEffectManager, SaveManager saveManager)
    {
		return false;
    }
    
    public bool TestEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public IEnumerator ApplyEffectTurnPhaseTiming(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Re-arms every turn before the draw, so the first matching play of each turn ends the
        // discount.
        _isWaitingToPlayUpgrade = true;
        
        ApplyAllCardCostModifiers(coreGameManagers);

        yield break;
    }
    
    public bool OnCardAdded(CardAddedToHandRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (!_isWaitingToPlayUpgrade)
        {
            return false;
        }
        
        CardState cardState = relicEffectParams.cardState;
        // The modifier is added only for a matching card while the room qualifies. The result is
        // true only when the card did not already carry the modifier.
        return IsCardOfInterest(cardState, coreGameManagers) && ApplyCardCostModifier(cardState, coreGameManagers);
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        yield return base.OnCharacterAdded(character, fromCard, coreGameManagers);
        
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        // Unit additions in preview mode do not change hand costs, and nothing is reapplied once
        // this turn's discount has been spent.
        if (!_isWaitingToPlayUpgrade || saveManager.PreviewMode)
        {
            yield break;
        }
        
        // Re-checks the room after a unit is added: if the selected room now has a filled monster
        // point, the modifier comes off every card in hand.
        if (IsRoomOfInterest(coreGameManagers))
        {
            ApplyAllCardCostModifiers(coreGameManagers);
        }
        else
        {
            RemoveAllCardCostModifiers(coreGameManagers);
        }
    }
    
    public void OnRoomSelectionChanged(int prevSelection, int newSelection, RoomState.SelectionMode mode, ICoreGameManagers coreGameManagers)
    {
        if (!_isWaitingToPlayUpgrade)
        {
            return;
        }
        
        // Applies the same re-check when another room is selected: moving from an empty room to
        // one with a monster removes the reduction, and moving back restores it.
        if (IsRoomOfInterest(coreGameManagers))
        {
            ApplyAllCardCostModifiers(coreGameManagers);
        }
        else
        {
            RemoveAllCardCostModifiers(coreGameManagers);
        }
    }
    
    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (!_isWaitingToPlayUpgrade)
        {
            return false;
        }
        
        CardState cardState = relicEffectParams.cardState;
        if (!IsCardOfInterest(cardState, coreGameManagers))
        {
            return false;
        }

        return true;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The flag is cleared before removal so the other hooks stop reapplying the modifier for
        // the rest of the turn.
        _isWaitingToPlayUpgrade = false;
        
        RemoveAllCardCostModifiers(coreGameManagers);
        
        yield break;
    }

    private bool IsRoomOfInterest(ICoreGameManagers coreGameManagers)
    {
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        int selectedRoom = roomManager.GetSelectedRoom();
        // An invalid selected index counts as not qualifying, and the check short-circuits before
        // GetRoom is called with it.
        if (!roomManager.IsValidRoomIndex(selectedRoom) || roomManager.GetRoom(selectedRoom).GetFirstFilledMonsterPoint() != null)
        {
            return false;
        }

        return true;
    }
    
    private bool IsCardOfInterest(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        if (cardState == null || !cardState.IsTrainRoomAttachmentCard())
        {
            return false;
        }
        
        if (!IsRoomOfInterest(coreGameManagers))
        {
            return false;
        }
        
        return true;
    }
    
    private void ApplyAllCardCostModifiers(ICoreGameManagers coreGameManagers)
    {
        foreach (CardState cardState in coreGameManagers.GetCardManager().GetHand())
        {
            if (IsCardOfInterest(cardState, coreGameManagers))
            {
                ApplyCardCostModifier(cardState, coreGameManagers);
            }
        }
    }

    private bool ApplyCardCostModifier(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // The reduction is written into the shared state just before adding it, for both normal
        // and X costs. A card already holding the state is left alone and the method returns
        // false.
        if (!cardState.GetTemporaryCardStateModifiers().HasUpgrade(_costModUpgradeState))
        {
            _costModUpgradeState.SetCostReduction(_costReduction);
            _costModUpgradeState.SetXCostReduction(_costReduction);
            
            cardState.GetTemporaryCardStateModifiers().AddUpgrade(_costModUpgradeState);
            
            // Refreshes the card text so it reflects the changed cost.
            cardState.UpdateCardBodyText();
            
            return true;
        }

        return false;
    }
    
    private void RemoveAllCardCostModifiers(ICoreGameManagers coreGameManagers)
    {
        foreach (CardState cardState in coreGameManagers.GetCardManager().GetHand())
        {
            // Removal checks every card in hand regardless of card type or room, so any card
            // holding the shared state loses it.
            if (cardState.GetTemporaryCardStateModifiers().HasUpgrade(_costModUpgradeState))
            {
                cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(_costModUpgradeState);
                
                cardState.UpdateCardBodyText();
            }
        }
    }
    
}
