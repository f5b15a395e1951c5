/*
 * Puts a temporary upgrade, taken from GetParamCardUpgradeData, on non-ability spell cards in hand
 * while this room is selected, and takes it off again. Room selection changes and unit spawn point
 * moves decide whether the whole hand gains or loses the upgrade, while draw, discard and update
 * events add or remove it for one card at a time. The nested tracker maps each modified card to
 * the exact upgrade state it put there, so removal takes off that state and nothing else. Each
 * upgrade state is stamped with the tracker's random id, which lets an existing state on a card be
 * found and reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class RoomStateSpellUpgradeModifier : RoomStateModifierBase, IRoomStateRoomSelectedModifier,
    IRoomStateSpawnPointsChangedModifier, IRoomStateCardManagerModifier
{
    public bool CanApplyInPreviewMode => false;
    /// <summary>
    /// One tracker per modifier instance, shared by every add and remove path below, so it is the
    /// single record of which cards carry this room's upgrade.
    /// </summary>
    protected ModifiedCardTracker _cardsWeHaveModified = new ModifiedCardTracker();

    public void RoomSelectionChanged(bool roomSelected, ICoreGameManagers coreGameManagers)
    {
        if (roomSelected)
        {
            AddRoomUpgradeModifierToCardsInHand(coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
        }
        else
        {
            RemoveRoomUpgradeModifierFromCardsInHand();
        }
    }

    public void SpawnPointChanged(CharacterState characterState, SpawnPoint prevPoint, SpawnPoint newPoint,
        ICoreGameManagers coreGameManagers)
    {
        // A missing spawn point or room owner counts as not selected because of the ?? false
        // fallback.
        bool thisRoomSelected = (newPoint == null ? null : GameObjectUtil.OrNull(newPoint.GetRoomOwner())?.GetSelected()) ?? false;
        bool prevRoomSelected = (prevPoint == null ? null : GameObjectUtil.OrNull(prevPoint.GetRoomOwner())?.GetSelected()) ?? false;
        
        if (thisRoomSelected)
        {
            AddRoomUpgradeModifierToCardsInHand(coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
        }
        else if (prevRoomSelected || characterState?.IsDead == true)
        {
            RemoveRoomUpgradeModifierFromCardsInHand();
        }
    }

    public void PreCardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation,
        ICoreGameManagers coreGameManagers)
    {
        
    }

    public void CardPlayed(CardState cardState, int roomIndex, SpawnPoint dropLocation, ICoreGameManagers coreGameManagers)
    {
    }

    public void CardDiscarded(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // A card that was never tracked makes this a no-op.
        RemoveRoomUpgrade(cardState);
    }

    public void CardDrawn(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        ApplyRoomUpgrade(cardState, coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
    }

    public void CardUpdated(CardState cardState, ICoreGameManagers coreGameManagers)
    {
        // Removing first and then applying rebuilds the upgrade values from the card's current
        // traits and relic multiplier, instead of leaving the old values in place.
        RemoveRoomUpgrade(cardState);
        ApplyRoomUpgrade(cardState, coreGameManagers.GetCardManager(), coreGameManagers.GetRelicManager());
    }

    protected virtual void AddRoomUpgradeModifierToCardsInHand(CardManager cardManager, RelicManager relicManager)
    {
        // With no card manager there is no hand to walk, so nothing is applied.
        if (cardManager == null)
        {
            return;
        }
        
        foreach (CardState cardState in cardManager.GetHand())
        {
            // Cards that are already tracked are skipped, so the upgrade is never stacked twice on
            // one card.
            if(!_cardsWeHaveModified.HaveWeUpgradedThisCardAlready(cardState))
            {
                bool success = ApplyRoomUpgrade(cardState, cardManager, relicManager);
                if (success)
                {
                    // Only cards that actually received the upgrade are refreshed;
                    // ApplyRoomUpgrade returns false for non-spells, abilities, or missing upgrade
                    // data.
                    cardManager.RefreshCardInHand(cardState);
                }
            }
        }
    }


    protected virtual void RemoveRoomUpgradeModifierFromCardsInHand()
    {
        _cardsWeHaveModified.RemoveAllUpgrades();
    }
    protected virtual bool ApplyRoomUpgrade(CardState cardState, CardManager cardManager, RelicManager relicManager)
    {
        // Only spells that are not abilities qualify, and a null upgrade parameter also yields
        // false.
        if (cardState.GetCardType() == CardType.Spell && !cardState.IsAnyAbility())
        {
            CardUpgradeData cardUpgradeData = GetParamCardUpgradeData();
            if (cardUpgradeData != null)
            {
                _cardsWeHaveModified.AddUpgradeToCard(cardState, cardUpgradeData, cardManager, relicManager);
                return true;
            }
        }
        return false;
    }

    protected virtual void RemoveRoomUpgrade(CardState cardState)
    {
        _cardsWeHaveModified.RemoveUpgrade(cardState);
    }

    /// <summary>
    /// Keeps the card-to-upgrade-state map that ties each applied upgrade back to its card for
    /// later removal.
    /// </summary>
    protected class ModifiedCardTracker
    {
        private Dictionary<CardState, CardUpgradeState> _modifiedCardSet =
            new Dictionary<CardState, CardUpgradeState>(20);

        /// <summary>
        /// A fresh id is made for each tracker instance and written into every upgrade state it
        /// creates, which marks those states as belonging to this tracker.
        /// </summary>
        private String trackerId = Guid.NewGuid().ToString();

        public void AddUpgradeToCard(CardState cardState, CardUpgradeData cardUpgradeData, CardManager cardManager,
            RelicManager relicManager)
        {
            if (cardUpgradeData == null)
            {
                return;
            }
            
            if (!HaveWeUpgradedThisCardAlready(cardState))
            {
                CardUpgradeState upgradeState = null;

                // The card's temporary upgrades are searched for one already stamped with this
                // tracker's id; if one is found it is reused, so no second state is added to the
                // card.
                foreach (var currentUpg in cardState.GetTemporaryCardStateModifiers().GetCardUpgrades())
                {
                    if (currentUpg.GetCardUpgradeDataId() == trackerId)
                    {
                        upgradeState = currentUpg;
                        break;
                    }
                }

                if (upgradeState == null)
                {
                    upgradeState = new CardUpgradeState();
                    upgradeState.Setup(cardUpgradeData, false);
                    upgradeState.SetCardUpgradeDataId(trackerId);
                    var multiplier = cardState.GetMagicPowerMultiplierFromTraits();
                    // The trait multiplier is applied only above 1, and only while the attack
                    // damage still equals the data's bonus damage. For example, bonus 3 with
                    // multiplier 2 gives attack 6, and the heal is doubled as well.
                    if (multiplier > 1)
                    {
                        if (cardUpgradeData.GetBonusDamage() == upgradeState.GetAttackDamage())
                        {
                            upgradeState.SetAttackDamage(upgradeState.GetAttackDamage() * multiplier);
                            upgradeState.SetAdditionalHeal(upgradeState.GetAdditionalHeal() * multiplier);
                        }
                    }
                    cardState.GetTemporaryCardStateModifiers().AddUpgrade(upgradeState);
                }
                
                // Dictionary.Add would throw on a duplicate key; the HaveWeUpgradedThisCardAlready
                // check above rules that out.
                _modifiedCardSet.Add(cardState, upgradeState);
                var addativeMagicPower = cardState.GetMagicPowerAdditiveFromTraits(cardManager);
                
                // The additive trait power raises both attack and heal, so the attack of 6 from
                // the example above becomes 7.
                if (addativeMagicPower > 0)
                {
                    upgradeState.SetAttackDamage(upgradeState.GetAttackDamage() + addativeMagicPower);
                    upgradeState.SetAdditionalHeal(upgradeState.GetAdditionalHeal() + addativeMagicPower);
                }
                
                // The relic multiplier is applied last and to attack only, so in the example the
                // attack of 7 becomes 14 with a multiplier of 2, while the heal keeps its value.
                var totalRelicMultiplier = relicManager.GetRelicMagicPowerMultiplier();
                var bonusDamage = upgradeState.GetAttackDamage();
                upgradeState.SetAttackDamage(bonusDamage * totalRelicMultiplier);
            }

            // Card texts are refreshed whenever the upgrade data is non-null, including for cards
            // that were already tracked.
            cardState.UpdateDamageText();
            cardState.UpdateCardBodyText();
        }

        public void RemoveAllUpgrades()
        {
            // Each card loses only the state this tracker gave it. The map is cleared after the
            // loop because changing a Dictionary during foreach throws.
            foreach (KeyValuePair<CardState, CardUpgradeState> cardAndTrackerPair in _modifiedCardSet)
            {
                CardState modifiedCard = cardAndTrackerPair.Key;
                modifiedCard.GetTemporaryCardStateModifiers().RemoveUpgrade(cardAndTrackerPair.Value);
                modifiedCard.UpdateDamageText();
                modifiedCard.UpdateCardBodyText();
            }

            _modifiedCardSet.Clear();
        }

        public void RemoveUpgrade(CardState cardState)
        {
            if (_modifiedCardSet.ContainsKey(cardState))
            {
                cardState.GetTemporaryCardStateModifiers().RemoveUpgrade(_modifiedCardSet[cardState]);
                cardState.UpdateDamageText();
                cardState.UpdateCardBodyText();
                _modifiedCardSet.Remove(cardState);
            }
        }
        
        public bool HaveWeUpgradedThisCardAlready(CardState card)
        {
            return _modifiedCardSet.ContainsKey(card);
        }

        /// <summary>
        /// Returns null for a card this tracker has not upgraded.
        /// </summary>
        public CardUpgradeState GetCardUpgradeState(CardState card)
        {
            if (_modifiedCardSet.ContainsKey(card))
            {
                return _modifiedCardSet[card];
            }

            return null;
        }
    }
}
