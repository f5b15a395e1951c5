/*
 * Gives the player extra cards, which are drawn at once during the monster turn and otherwise
 * added to the next draw count. The card count comes from the effect's int or int-range settings
 * shown in the inspector. The effect is barred in preview mode and after the boss is dead, and the
 * test requires tower HP above zero and a running combat.
 */
using System.Collections;

[SearchWindowPath("Cards")]
public sealed class CardEffectRewardCards : CardEffectBase, ICardEffectDrawsCards
{
    const CombatManager.Phase instantApplyPhase = CombatManager.Phase.MonsterTurn;
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Num Cards", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange),
                new PropDescription("Use Range For Num Cards", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt),
                new PropDescription("Min Num Cards", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Num Cards", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier", "")
            },

        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (cardEffectParams is not null && cardEffectState is not null)
        {
            CardManager cardManager = coreGameManagers.GetCardManager();
            // Only the monster turn draws immediately; in any other phase the count is banked as a
            // draw count modifier.
            bool drawCardsNow = coreGameManagers.GetCombatManager().GetCombatPhase() == CombatManager.Phase.MonsterTurn;

            // A single count is resolved from the int and range settings and used by both
            // branches.
            int numCards = cardEffectState.GetIntInRange();
            if (drawCardsNow)
            {
                cardManager.DrawCards(numCards, cardEffectParams.playedCard);
            }
            else
            {
                cardManager.AdjustDrawCountModifier(numCards);
            }
        }
        else
        {
            // Missing state or params are logged as an error, not thrown, and the coroutine still
            // ends normally.
            LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.Gameplay, "Reward Card Effect cardEffectParams could not be found!");
        }
        yield break;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        bool canGetRewardCards = coreGameManagers.GetPlayerManager().GetTowerHP() > 0;
        bool isInCombat = coreGameManagers.GetCombatManager().GetIsRunningCombat();
        return canGetRewardCards && isInCombat;
    }
}
