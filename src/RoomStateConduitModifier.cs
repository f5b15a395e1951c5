/*
 * Room modifier that adds magic power to cards in hand while its room is selected. MagicPower and
 * CardUpgradeData are set from outside. Selecting the room, moving a unit into it, drawing a card
 * or reapplying tracking gives each card that can scale a temporary upgrade whose damage and heal
 * come from the magic power. Deselection, moving a unit out, a unit dying, discards and
 * ClearTracking remove those upgrades again. A nested ModifiedCardTracker records each card and
 * its upgrade so the exact upgrade can be removed. Preview copies keep the values for damage
 * queries but never change cards.
 */
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class RoomStateConduitModifier : RoomStateModifierBase, IRoomStateRoomSelectedModifier, IRoomStateSpawnPointsChangedModifier, IRoomStateCardManagerModifier, IRoomStateDamageModifier
{        
    public bool CanApplyInPreviewMode => false;
    public int MagicPower { get; set; }
    public CardUpgradeData CardUpgradeData { get; set; }
    public bool IsPreviewModeCopy { get; set; }
    
    /// <summary>
    /// Bookkeeping of every card this instance has upgraded; preview copies get a disabled tracker
    /// instead.
    /// </summary>
    ModifiedCardTracker _cardsWeHaveModified = new ModifiedCardTracker(false);
    
    /// <summary>
    /// Copies the base state and both magic power properties. Upgrades already on cards are not
    /// carried over, since the copy starts with a fresh tracker.
    /// </summary>
    public RoomStateConduitModifier CopyForPreview()
    {
        Log.AssertWarning(!IsPreviewModeCopy, LogGroups.Gameplay, $"{nameof(RoomStateConduitModifier)} is being copied from a preview instance");
        
        var copy = new RoomStateConduitModifier();
        CopyBaseStateForPreview(copy);
        copy.MagicPower = this.MagicPower;
        copy.CardUpgradeData = this.CardUpgradeData;
        
        copy.IsPreviewModeCopy = true; // This disables this instance from adding modifications to the cards as they are drawn
        copy._cardsWeHaveModified = new ModifiedCardTracker(true); // <-- This also disables this instance from modifying cards
        
        return copy;
    }

    public void RoomSelectionChanged(bool roomSelected, ICoreGameManagers coreGameManagers)
    {
        if (roomSelected)
        {
            AddMagicPowerModifierToCardsInHand(coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
        }
        else
        {
            // Removes every upgrade this instance added, including those on cards no longer in
            // hand.
            _cardsWeHaveModified.ClearTrackingAndResetAllMagicPower();
        }
    }
    
    public void SpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint, ICoreGameManagers coreGameManagers)
    {
        // A missing spawn point, room owner or selection all count as not selected, because the
        // result is compared with true.
        bool prevRoomSelected = prevPoint?.GetRoomOwner().OrNull()?.GetSelected() == true;
        bool roomSelected = newPoint?.GetRoomOwner().OrNull()?.GetSelected() == true;
        
        if (roomSelected)
        {
            AddMagicPowerModifierToCardsInHand(coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
        }
        else if (prevRoomSelected || characterState?.IsDead == true)
        {
            _cardsWeHaveModified.ClearTrackingAndResetAllMagicPower();
        }
    }

    public void PreCardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation, ICoreGameManagers coreGameManagers)
    {
    }

    public void CardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation, ICoreGameManagers coreGameManagers)
    {
    }

    public void CardDiscarded(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // Only removes an upgrade the tracker recorded; cards it never upgraded are left as they
        // are.
        _cardsWeHaveModified.ClearMagicPower(cardState);
    }

    public void CardDrawn(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // Drawn cards are upgraded directly; unlike AddMagicPowerModifierToCardsInHand, this path
        // does not refresh the card in hand.
        ApplyMagicPower(cardState, coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
    }

    public void CardUpdated(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // Only tracked cards are redone. The old upgrade is removed first so the tracker's
        // duplicate check allows a new one built from the current MagicPower.
        if (_cardsWeHaveModified.HaveWeAddedMagicPowerToThisCardAlready(cardState))
        {
            _cardsWeHaveModified.ClearMagicPower(cardState);
            ApplyMagicPower(cardState, coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
        }
    }

    public void ClearTracking(ICoreGameManagers coreGameManagers)
    {
        _cardsWeHaveModified.ClearTrackingAndResetAllMagicPower();
    }

    public void ReapplyTracking(ICoreGameManagers coreGameManagers)
    {
        AddMagicPowerModifierToCardsInHand(coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
    }

    private void AddMagicPowerModifierToCardsInHand(CardManager cardManager, RelicManager relicManager)
    {
        // Preview copies stop here, before the hand is read.
        if (cardManager == null) return;
        if (IsPreviewModeCopy) return;
        
        var cardsInHand = cardManager.GetHand(false);
        foreach (var cardState in cardsInHand)
        {
            // Tracked cards are skipped, so repeated selection events do not stack upgrades on the
            // same card.
            if (!_cardsWeHaveModified.HaveWeAddedMagicPowerToThisCardAlready(cardState))
            {
                ApplyMagicPower(cardState, cardManager, relicManager);
                cardManager.RefreshCardInHand(cardState, true, false); // Refresh card visual to show the upgrade data text
            }
        }
    }

    private void ApplyMagicPower(CardState cardState, CardManager cardManager, RelicManager relicManager)
    {
        // A card that cannot scale, or a modifier with no CardUpgradeData, leaves the card
        // unchanged and untracked.
        if (cardState.CanScaleWithMagicPower())
        {
            var magicPowerEffect = CardUpgradeData;
            if (magicPowerEffect != null)
            {
                _cardsWeHaveModified.AddUpgradeToCard(cardState, magicPowerEffect, MagicPower, cardManager, relicManager);
            }
        }
    }

    public int GetModifiedMagicPowerDamage(ICoreGameManagers coreGameManagers)
    {
        // Returns the raw property; the relic multiplier is only applied to the upgrades placed on
        // cards.
        return MagicPower;
    }

    public int GetModifiedAttackDamage(Damage.Type damageType, CharacterState attacker, bool requestingForCharacterStats, ICoreGameManagers coreGameManagers)
    {
        // A conduit adds nothing to attack damage.
        return 0;
    }

    public override bool GetShowTooltip()
    {
        return false;
    }

    /// <summary>
    /// Maps each upgraded card to the CardUpgradeState placed on it, and tags those upgrades with
    /// its own id so they can be found among a card's temporary upgrades.
    /// </summary>
    class ModifiedCardTracker
    {
        /// <summary>
        /// When true, AddUpgradeToCard and both clear methods return at once and
        /// GetCardUpgradeState returns null.
        /// </summary>
        bool _isPreviewModeCopy;
        /// <summary>
        /// A key here means the card carries this tracker's upgrade;
        /// HaveWeAddedMagicPowerToThisCardAlready reads only this map.
        /// </summary>
        readonly Dictionary<CardState, CardUpgradeState> _modifiedCardMagicPower = new(20);
        /// <summary>
        /// Cards whose upgrade already received the trait multiplier, so it is applied at most once
        /// per card until that card is cleared.
        /// </summary>
        readonly HashSet<CardState> _appliedMagicPowerMultiplier = new(20);
        
        /// Must use a stable ID, dont use innate Object Instance IDs
        string trackerId = System.Guid.NewGuid().ToString();

        public ModifiedCardTracker(bool isPreviewModeCopy)
        {
            _isPreviewModeCopy = isPreviewModeCopy;
        }
        
        public void AddUpgradeToCard(CardState cardState, CardUpgradeData cardUpgradeData, int magicPower, CardManager cardManager, RelicManager relicManager)
        {
            if (cardUpgradeData == null || _isPreviewModeCopy)
            {
                return;
            }
            
            // Example: MagicPower 2 with a relic multiplier of 2 gives 4.
            var relicManagerMagicPowerMultiplier = relicManager.GetRelicMagicPowerMultiplier();
            magicPower *= relicManagerMagicPowerMultiplier;
            
            // if we havent added magic power to this card already
            if (!HaveWeAddedMagicPowerToThisCardAlready(cardState))
            {
                if (cardState.CanScaleWithMagicPower())
                {
                    CardUpgradeState afterState = null;
                    
                    // Search existing modifiers, to see if a previous instance of this Conduit modifier has already been added
                    foreach (var cardStateModifiers in cardState.GetTemporaryCardStateModifiers().GetCardUpgrades())
                    {
                        if (cardStateModifiers.GetCardUpgradeDataId() == trackerId)
                        {
                            afterState = cardStateModifiers;
                            break;
                        }
                    }
                    
                    // Didn't find it? Create it and add it.
                    if (afterState == null)
                    {
                        afterState = new CardUpgradeState();
                        afterState.Setup(cardUpgradeData, false);
                        // Damage and heal both start at the relic-scaled magic power.
                        afterState.SetAttackDamage(magicPower);
                        afterState.SetAdditionalHeal(magicPower);
                        afterState.SetCardUpgradeDataId(trackerId);
                        
                        // multiply magic power based on traits
                        var traitMultiplier = cardState.GetMagicPowerMultiplierFromTraits();
                        // Overwrites both values only when the multiplier is above 1 and not yet
                        // applied to this card. Example: magic power 4 and a trait multiplier of 3
                        // give 12 for damage and heal.
                        if(traitMultiplier > 1 && !_appliedMagicPowerMultiplier.Contains(cardState))
                        {
                            afterState.SetAttackDamage(magicPower * traitMultiplier);
                            afterState.SetAdditionalHeal(magicPower  * traitMultiplier);
                            _appliedMagicPowerMultiplier.Add(cardState);
                        }
                        
                        cardState.GetTemporaryCardStateModifiers().AddUpgrade(afterState);
                    }
                    
                    // Dictionary.Add throws on a duplicate key; the earlier
                    // HaveWeAddedMagicPowerToThisCardAlready check means the card is not yet a key
                    // here.
                    _modifiedCardMagicPower.Add(cardState, afterState);
                    
                    // flat damage from traits is bound by the multiplier of magic power
                    // I really wanted to handle this better, but the check to add to the additiveData runs FIRST (SpawnPointChanged) so we dont have access to the conduit. 
                    // this is the simplest workaround for now.
                    var magicPowerAdditiveFromTraits = cardState.GetMagicPowerAdditiveFromTraits(cardManager);
                    // The trait additive is added to the current damage and heal, and the sum is
                    // scaled by the relic multiplier. Example: damage 4, additive 1 and relic
                    // multiplier 1 give 5.
                    if(magicPowerAdditiveFromTraits > 0)
                    {
                        afterState.SetAttackDamage((afterState.GetAttackDamage() + magicPowerAdditiveFromTraits) * relicManagerMagicPowerMultiplier);
                        afterState.SetAdditionalHeal((afterState.GetAdditionalHeal() + magicPowerAdditiveFromTraits) * relicManagerMagicPowerMultiplier);
                    } 
                }
            }
            
            // Text is refreshed even when nothing was added, for example when the card was already
            // tracked or cannot scale.
            cardState.UpdateDamageText();
            cardState.UpdateCardBodyText();
        }

        public void ClearTrackingAndResetAllMagicPower()
        {
            if (_isPreviewModeCopy)
            {
                return;
            }
            
            // Each tracked upgrade is removed and its card's text redrawn before both sets are
            // emptied.
            foreach (var magicPowerPair in _modifiedCardMagicPower)
            {
                var card = magicPowerPair.Key;
                var upgrade = magicPowerPair.Value;
                
                card.GetTemporaryCardStateModifiers().RemoveUpgrade(upgrade);
                card.UpdateDamageText();
                card.UpdateCardBodyText();
            }
            
            _modifiedCardMagicPower.Clear();
            _appliedMagicPowerMultiplier.Clear();
        }

        public void ClearMagicPower(CardState cardState)
        {
            if (_isPreviewModeCopy)
            {
                return;
            }
            
            // The multiplier mark is dropped along with the upgrade, so a later re-add can apply
            // the trait multiplier again.
            if (_modifiedCardMagicPower.ContainsKey(cardState))
            {
                var upgrade = _modifiedCardMagicPower[cardState];
                cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(upgrade);
                cardState.UpdateDamageText();
                cardState.UpdateCardBodyText();
                _modifiedCardMagicPower.Remove(cardState);
                _appliedMagicPowerMultiplier.Remove(cardState);
            }
        }

        public bool HaveWeAddedMagicPowerToThisCardAlready(CardState card)
        {
            return _modifiedCardMagicPower.ContainsKey(card);
        }

        /// <summary>
        /// Returns null for preview copies and for cards this tracker has not upgraded.
        /// </summary>
        public CardUpgradeState GetCardUpgradeState(CardState card)
        {
            if (_isPreviewModeCopy)
            {
                return null;
            }
            
            if (_modifiedCardMagicPower.ContainsKey(card))
            {
                return _modifiedCardMagicPower[card];
            }

            return null;
        }
    }
}
