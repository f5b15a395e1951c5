/*
 * Gives each target the self target's unbuffed attack damage and max HP as a card upgrade, waiting
 * on each upgrade in turn. Outside preview mode, the same upgrade is also stored on the target's
 * spawner card. The public static ApplyCardUpgradeToTarget handles that card side: it adds the
 * upgrade to the card's temporary modifiers, updates the body text and refreshes the card in hand.
 * CardEffectAddStatsAndStatusEffectsFromSelf reuses it.
 */
using System.Collections;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

[SearchWindowPath("Stats")]
public sealed class CardEffectAddStatsFromSelf : CardEffectBase
{
	// ..................................................................................................................

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
	// ..................................................................................................................

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (cardEffectParams.selfTarget == null) {
            Log.Error(LogGroups.Engine, $"[{nameof(CardEffectAddStatsFromSelf)}] Expected cardEffectParams.selfTarget to be valid");
            yield break;
        }
        
        foreach (CharacterState target in cardEffectParams.targets) {
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            cardUpgradeState.Setup();
            // For example, if the self target reports 10 unbuffed attack and 20 max HP, every
            // target's upgrade carries +10 attack and +20 additional HP.
            cardUpgradeState.SetAttackDamage(cardEffectParams.selfTarget.GetUnbuffedAttackDamage());
            cardUpgradeState.SetAdditionalHP(cardEffectParams.selfTarget.GetMaxHP());

            yield return target.ApplyCardUpgrade(cardUpgradeState);

			var saveManager = coreGameManagers.GetSaveManager();
			if (!saveManager.PreviewMode)
			{
				// The same upgrade object already applied to the target is passed on to the
				// spawner card's modifiers.
				ApplyCardUpgradeToTarget(target, cardUpgradeState, coreGameManagers.GetCardManager());
			}

        }
    }

    // ..................................................................................................................
    public static void ApplyCardUpgradeToTarget(CharacterState target, CardUpgradeState cardUpgradeState, CardManager cardManager)
    {
        // A character with no spawner card is left alone, and nothing is refreshed.
        CardState spawnerCard = target.GetSpawnerCard();
        if (spawnerCard == null)
        {
            return;
        }
        spawnerCard.GetTemporaryCardStateModifiers().AddUpgrade(cardUpgradeState);
        // Body text is rebuilt after the upgrade is added, so the shown numbers include it.
        spawnerCard.UpdateCardBodyText();

        cardManager.RefreshCardInHand(spawnerCard);
        // GetCardInHand can come back null, for instance when the card is not in hand, and the
        // null-conditional call then skips the FX.
        CardUI cardInHand = cardManager.GetCardInHand(spawnerCard);
        cardInHand?.ShowEnhanceFX();
    }
}
