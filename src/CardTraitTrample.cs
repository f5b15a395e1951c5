/*
 * Sends the excess of a hit on to another unit in the same room after the damage lands.
 * OnDamageWasApplied stops when there is no target, when the hit was itself trample damage, or
 * when the target's HP is at least the damage. Otherwise GetTrampleDamage gives the overflow, and
 * the combat manager applies it as Trample damage to the unit found by StatusEffectTrampleState,
 * crediting the same card and attacker.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public sealed class CardTraitTrample : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        if (damageParams.targetCharacter == null)
        {
            yield break;
        }
        
        // Without this check, the trample damage applied below would trigger this handler again
        // and chain through the room.
        if (damageParams.damageType == Damage.Type.Trample)
        {
            yield break;
        }
        
        int damage = damageParams.damage;
        // For example, 7 damage against 5 HP continues with 2 overflow, while 5 damage against 5
        // HP stops here.
        if (damageParams.targetCharacter.GetHP() >= damage)
        {
            yield break;
        }

        int trampleDamage = GetTrampleDamage(damageParams);
        if (trampleDamage > 0)
        {
            RoomState room = damageParams.targetCharacter.GetCurrentRoom(false);
            if (room != null)
            {
                CharacterState trampleTarget = StatusEffectTrampleState.FindTrampleTarget(room, damageParams.targetCharacter);
                if (trampleTarget != null)
                {
                    yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(trampleDamage, trampleTarget, new CombatManager.ApplyDamageToTargetParameters()
                    {
                        damageType = Damage.Type.Trample,
                        playedCard = damageParams.damageSourceCard,
                        selfTarget = damageParams.attacker,
                    });
                }
            }
        }
    }

    private int GetTrampleDamage(ApplyingDamageParameters damageParams)
    {
        int trampleOverflow = damageParams.damage - damageParams.targetCharacter.GetHP();

        // When the difference is exactly zero, the damage that life link prevented is used as the
        // overflow instead.
        if (trampleOverflow == 0 && damageParams.damagePreventedByLifeLink != 0)
        {
            trampleOverflow = damageParams.damagePreventedByLifeLink;
        }

        return trampleOverflow;
    }

    public override string GetCardText()
    {
        return LocalizeTraitKey("CardTraitTrample_CardText");
    }

    public override string GetCardTooltipTitle()
    {
        return LocalizeTraitKey("CardTraitTrample_TooltipTitle");
    }

    public override string GetCardTooltipText()
    {
        return LocalizeTraitKey("CardTraitTrample_TooltipText");
    }
}
