/*
 * Trigger effect that permanently raises a card's extra damage by the trigger's integer parameter,
 * then refreshes its text and its display in hand. For single-run persistence it also records the
 * gain in run stats when the card is one of two tracked cards. Preview mode does nothing.
 */
using System.Collections;

public sealed class CardTriggerEffectBuffSpellDamage : ICardTriggerEffect
{
    public  IEnumerator ApplyTriggerEffect(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        int amount = triggerEffectState.GetParamInt();

        // the resulting upgrade shouldn't occur on a clone
        CardState cardState = triggerParams.playedCard.GetClonedFromParent() ?? triggerParams.playedCard;
        cardState.GetCardStateModifiers().IncrementAdditionalDamage(amount);
        // Body text is rebuilt after the modifier changes so the shown damage includes the new
        // amount.
        cardState.UpdateCardBodyText();
        coreGameManagers.GetCardManager().RefreshCardInHand(cardState);

        // Run stats are recorded only for single-run persistence; other modes still get the damage
        // increase above.
        if (triggerEffectState.GetPersistenceMode() == PersistenceMode.SingleRun)
        {
            RunStatsData runStatsData = coreGameManagers.GetAllGameData().GetRunStatsData();
            if (cardState.GetCardDataID() == runStatsData.GetFanningTheFlameCard().GetID())
            {
                coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.FanningTheFlameDamageGain, amount);
            }
            else if (cardState.GetCardDataID() == runStatsData.GetSubsumingBladeCard().GetID())
            {
                coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.SubsumingBladeDamageGain, amount);
            }
        }

        yield break;
    }

    public IEnumerator ApplyTriggerEffectPreviewMode(CardTriggerState triggerEffectState, CardTriggerEventParams triggerParams, ICoreGameManagers coreGameManagers)
    {
        yield break;
    }

    /// <summary>
    /// Localizes the damage-upgrade notification with the amount filled in.
    /// </summary>
    private string GetNotificationText(int additionalAmount)
    {
        return LocalizationUtil.LocalizeWithNumber("CardUpgrade_AttackDamage", additionalAmount);
    }
}
