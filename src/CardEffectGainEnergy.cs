/*
 * Grants the player energy when a card effect resolves, with an option to allow it only during the
 * monster turn. TestEffect and ApplyEffect both check the same phase gate, so an effect that is
 * applied without passing the test still does nothing. ApplyEffect rolls the amount from the
 * effect state, shows a popup over the self target or the triggering character, and then adds the
 * energy through the player manager. The notification helper returns without showing anything when
 * it has no character, the character is destroyed, or there is no popup manager.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Ember")]
public sealed class CardEffectGainEnergy : CardEffectBase
{
    /// <summary>
    /// Both flags are false, so the effect is not allowed once the boss is dead and is not applied
    /// in preview mode.
    /// </summary>
    public override bool CanPlayAfterBossDead => false;
    public override bool CanApplyInPreviewMode => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Energy Amount", "Must be positive") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Energy Amount") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Energy Amount", "Must be positive") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Energy Amount", "Must be positive") }, 
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool), new PropDescription("Allow Only During Monster Turn") },
        };
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The gate rejects only when ParamBool is set and the phase is not MonsterTurn. With
        // ParamBool false, every phase passes.
        if (coreGameManagers.GetCombatManager().GetCombatPhase() != CombatManager.Phase.MonsterTurn)
        {
            if (cardEffectState.GetParamBool())
            {
                return false;
            }
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (coreGameManagers.GetCombatManager().GetCombatPhase() != CombatManager.Phase.MonsterTurn)
        {
            if (cardEffectState.GetParamBool())
            {
                yield break;
            }
        }

        // A rolled amount of zero or less grants no energy and shows no popup.
        int addEnergy = cardEffectState.GetIntInRange();
        if (addEnergy > 0)
        {
            // Prefers the self target and falls back to the character that triggered the card.
            // Both may be null, and ShowCharacterNotification tolerates that.
            CharacterState target = cardEffectParams.selfTarget ?? cardEffectParams.cardTriggeredCharacter;
            ShowCharacterNotification(addEnergy, target, sysManagers.GetPopupNotificationManager());
            // The energy is added after the popup has been requested.
            coreGameManagers.GetPlayerManager().AddEnergy(addEnergy, false);
        }

        yield break;
    }

    public void ShowCharacterNotification(int magnitude, CharacterState triggeredCharacter, PopupNotificationManager popupNotificationManager)
    {
        if (triggeredCharacter == null)
        {
            return;
        }

        if (triggeredCharacter.IsDestroyed)
        {
            return;
        }

        if (popupNotificationManager == null)
        {
            return;
        }

        PopupNotificationUI.NotificationData notificationData = new PopupNotificationUI.NotificationData();
        // The localized text is used as a format string, with the amount as its only argument.
        notificationData.text = string.Format("CardEffectGainEnergy_Activated".Localize(), magnitude);
        notificationData.colorType = ColorDisplayData.ColorType.Default;
        notificationData.source = PopupNotificationUI.Source.General;
        popupNotificationManager.ShowNotification(notificationData, triggeredCharacter.GetCharacterUI());
    }
}
