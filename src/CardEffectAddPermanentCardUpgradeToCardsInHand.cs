/*
 * Tries to add the configured upgrade to each card in hand through the shared helper in
 * CardEffectAddTempCardUpgradeToCardsInHand. It then shows a single pyre notification if any card
 * changed. The effect is barred from preview mode and from being played after the boss is dead.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

[SearchWindowPath("Card Upgrade")]
public sealed class CardEffectAddPermanentCardUpgradeToCardsInHand : CardEffectBase
{
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Card Upgrade", onlyShowIfNotNull: false) }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
                                            ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();

        // Tracks whether any card in hand took the upgrade; an empty hand leaves it false, so no
        // notification is shown.
        bool didChange = false;
        foreach (CardState handCard in cardManager.GetHand())
        {
            // The helper is called before the OR so that every hand card is attempted; writing
            // didChange first would short-circuit the calls after the first success.
            bool didUpgradeCard = CardEffectAddTempCardUpgradeToCardsInHand.TryApplyUpgradeToCard(handCard, true, cardEffectState, cardEffectParams, coreGameManagers);
            didChange = didChange || didUpgradeCard;
        }

        if (didChange)
        {
            ShowPyreNotification(cardEffectState, coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager());
        }
        // All the work is synchronous, so the coroutine ends without yielding.
        yield break;
    }

    public override void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
        // Status ids for tooltips come from the same static helper the temporary hand-card effect
        // uses.
        CardEffectAddTempCardUpgradeToCardsInHand.GetTooltipsStatusList(cardEffectState.GetSourceCardEffectData(), ref outStatusIdList);
    }

    public override void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager)
    {
        CardUpgradeState cardUpgradeState = new CardUpgradeState();
        cardUpgradeState.Setup(cardEffectState.GetParamCardUpgradeData());
        tooltipContainer.AddTooltipsCardUpgrade(CardState.None, cardUpgradeState, saveManager);
        tooltipContainer.AddTooltipsUpgradedCardTraits(cardUpgradeState);
    }
}
