/*
 * Upgrades the card that carries this trait once a tracked card statistic reaches the threshold in
 * ParamInt, and on resource updates it also upgrades the living units that card has spawned. On a
 * player resource update the upgrade fires only when the stat equals the threshold exactly. On
 * draw it fires for any value at or above the threshold, and then only the card itself is touched.
 * Both paths build a fresh CardUpgradeState from the trait's upgrade param and pass it to
 * ApplyCardUpgrade. Spawned units go through ApplyCardUpgradeToTarget, which also pushes the
 * upgrade onto each unit's spawner card.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class CardTraitScalingAddCardUpgradeAtDragonsHoardThreshold : CardTraitState {
    public override PropDescriptions CreateEditorInspectorDescriptions() {
        var result = new PropDescriptions {
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Dragons Hoard Threshold") },
            { CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade at Threshold") }
        };

        // ParamInt holds the threshold and ParamCardUpgradeData the upgrade to apply; the shared
        // stat-source fields are appended after them.
        return result.Add(CreateStatValueDataInspectorDescriptions());
    }

    public override IEnumerator OnTraitUpdatedForPlayerResource(CardState thisCard, CharacterState thisCharacter, ICoreGameManagers coreGameManagers) {
        CardManager cardManager = coreGameManagers.GetCardManager();
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();
        CardStatistics.StatValueData statValueData = StatValueData;
        int value = cardStats.GetStatValue(statValueData);
        int threshold = GetParamInt();
        
        // Equality makes this fire on the update where the stat lands on the threshold: with
        // threshold 5, an update at 5 upgrades and a later update at 6 does not. A stat of zero or
        // below never fires, even when the threshold is 0.
        if (value > 0 && value == threshold) {
            // upgrade myself
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(GetCardTraitData().GetCardUpgradeDataParam(), false);
            ApplyCardUpgrade(thisCard, cardUpgradeState, cardManager);

            // The pooled list goes back to the pool when the using block ends, so it must not be
            // kept past the loop.
            using (LansaLix.GenericPools.GetList(out List<CharacterState> _affectedCharactersPoolContext)) {
                coreGameManagers.GetMonsterManager().AddCharactersSpawnedByCardToList(_affectedCharactersPoolContext, thisCard);
                
                foreach (CharacterState character in _affectedCharactersPoolContext) {
                    // Dead spawns are skipped. Each living unit's UI is refreshed and its upgrade
                    // coroutine is yielded before the next unit, so units are upgraded one after
                    // another.
                    if (character.IsAlive) {
                        character.UpdateCharacterStateUI();
                        yield return ApplyCardUpgradeToTarget(character, cardUpgradeState, cardManager);
                    }
                }
            }
        }
    }

    public override void OnCardDrawn(CardState thisCard, ICoreGameManagers coreGameManagers) {
        CardManager cardManager = coreGameManagers.GetCardManager();
        CardStatistics cardStats = coreGameManagers.GetCardStatistics();
        CardStatistics.StatValueData statValueData = StatValueData;
        int value = cardStats.GetStatValue(statValueData);
        int threshold = GetParamInt();

        // On draw the test is at-or-above, so a card drawn after the stat has already passed the
        // threshold still gets the upgrade, e.g. threshold 5 with stat 7. Spawned units are not
        // touched on this path.
        if (value > 0 && value >= threshold) {
            // upgrade myself
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup(GetCardTraitData().GetCardUpgradeDataParam(), false);
            ApplyCardUpgrade(thisCard, cardUpgradeState, cardManager);
        }
    }

    public override bool HasMultiWordDesc() {
        return true;
    }

    public override string GetCurrentEffectText(CardStatistics cardStats, SaveManager saveManager, RelicManager relicManager) {
        CardUpgradeData cardUpgradeData = GetCardTraitData().GetCardUpgradeDataParam();
        // The card text shows the upgrade's bonus damage, then its bonus HP, then the threshold,
        // in the order the localized format expects.
        int attackIncrease = cardUpgradeData.GetBonusDamage();
        int hpIncrease = cardUpgradeData.GetBonusHP();
        
        return string.Format(LocalizationExtensions.Localize("CardTraitScalingAddCardUpgradeAtDragonsHoard_CardText"), attackIncrease, hpIncrease, GetParamInt());
    }

    private IEnumerator ApplyCardUpgradeToTarget(CharacterState target, CardUpgradeState cardUpgradeState, CardManager cardManager) {
        // The unit's own upgrade finishes before its spawner card is changed.
        yield return target.ApplyCardUpgrade(cardUpgradeState);

        // The minion upgraded itself. We should upgrade all future spawns of that minion from the card in hand, too.
        CardState spawnerCard = target.GetSpawnerCard();
        // Units with no spawner card get only their own upgrade.
        if (spawnerCard != null) {
            var cardAnimInfo = new CardAnimator.CardUpgradeAnimationInfo(
                spawnerCard, cardUpgradeState, CardPile.None, CardPile.DeckPileTop, 1, 1);
            // Dispatches the upgrade animation for the spawner card before its state changes, then
            // adds the same upgrade to its temporary modifiers so that later spawns from that card
            // carry it.
            CardAnimator.DoAddRecentCardUpgrade.Dispatch(cardAnimInfo);
            spawnerCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState, null);
            spawnerCard.UpdateCardBodyText();
            cardManager.RefreshCardInHand(spawnerCard);
        }
    }


    private void ApplyCardUpgrade(CardState thisCard, CardUpgradeState cardUpgradeState, CardManager cardManager) {
        // The upgrade goes into the card's temporary modifiers. After that, the body text is
        // rebuilt and the hand view is refreshed so the new values show.
        thisCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState, null);
        thisCard.UpdateCardBodyText();
        cardManager.RefreshCardInHand(thisCard);
        // The enhance effect plays only when GetCardInHand returns a view for this card.
        cardManager.GetCardInHand(thisCard)?.ShowEnhanceFX();        
    }
}
