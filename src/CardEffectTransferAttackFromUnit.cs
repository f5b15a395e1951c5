/*
 * Adds a unit's attack damage, times a multiplier, to another unit as a card upgrade. ApplyEffect
 * resolves the giving unit and a room, then chooses the receiver by mode. It yields to
 * AddAttackToTarget, which applies the upgrade and, outside preview, passes a second matching
 * upgrade to a card manager helper. The giver's own attack is read but not changed here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class CardEffectTransferAttackFromUnit : CardEffectBase {
    /// <summary>
    /// Cast from ParamInt; ApplyEffect handles only these two members.
    /// </summary>
    public enum TransferTarget {
        FrontFriendlyUnit,
        AbilityUser
    }

    public override PropDescriptions CreateEditorInspectorDescriptions() {
        return new PropDescriptions() {
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Transfer Target", "", typeof(TransferTarget))},
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt), new PropDescription("Attack Multiplier")},
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers) {
        if (cardEffectParams.targets.Count == 0) yield break;
        // The first target is the unit whose attack is given.
        CharacterState self = cardEffectParams.targets[0];
        Team.Type selfTeamType = self.GetTeamType();
        TransferTarget transferTarget = (TransferTarget) cardEffectState.GetParamInt();

        RoomState room = self.GetCurrentRoom();
        if (room == null) {
            room = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
        }

        // Without a room the effect stops in both modes, even though AbilityUser doesn't use the
        // room.
        if (room == null) {
            yield break;
        }

        int attackMult = cardEffectState.GetAdditionalParamInt();
        // Values below 1 are treated as 1, so attack 4 with multiplier 0 gives 4, and with
        // multiplier 3 gives 12.
        if (attackMult < 1) attackMult = 1;
        using var _ = GenericPools.GetList(out List<CharacterState> targetResults);

        if (transferTarget == TransferTarget.FrontFriendlyUnit) {
            room.AddCharactersToList(targetResults, selfTeamType);
            targetResults.RemoveAll(static i => i.HasStatusEffect("untouchable"));
            if (targetResults.Count == 0) {
                yield break;
            }
            CharacterState actual = targetResults[0];
            // If the giver is first in the list, no other unit receives anything.
            if (actual == self)
                yield break;
            if (actual.HasStatusEffect("equalizer")
                || actual.HasStatusEffect("fixedattack")
                || actual.HasStatusEffect("armorattack")) {
                // Do not transfer attack from Equalized cards; it would have no benefit
                yield break; 
            }

            yield return AddAttackToTarget(actual, self.GetAttackDamage() * attackMult, coreGameManagers);
        } else if (transferTarget == TransferTarget.AbilityUser) {
            // The unit that last activated an ability, as reported by the combat manager. Unlike
            // the front mode, this branch doesn't compare it with the giver.
            CharacterState actual = coreGameManagers.GetCombatManager().GetLastAbilityActivatorCharacter();
            if (actual == null)
                yield break;
            if (actual.HasStatusEffect("equalizer")
                || actual.HasStatusEffect("fixedattack")
                || actual.HasStatusEffect("armorattack")) {
                // Do not transfer attack from Equalized cards; it would have no benefit
                yield break;
            }

            yield return AddAttackToTarget(actual, self.GetAttackDamage() * attackMult, coreGameManagers);
        }
    }

    private IEnumerator AddAttackToTarget(CharacterState target, int attack, ICoreGameManagers coreGameManagers) {
        // Zero or negative attack adds nothing.
        if (attack <= 0) yield break;
        CardUpgradeState upgradeState = new CardUpgradeState();
        upgradeState.Setup();
        upgradeState.SetAttackDamage(attack);
        yield return target.ApplyCardUpgrade(upgradeState);
        // A second, separate upgrade with the same attack goes to the card manager helper. It is
        // skipped in preview and for units with the cardless status.
        if (!coreGameManagers.GetSaveManager().PreviewMode && !target.HasStatusEffect("cardless")) {
            CardUpgradeState visualUpgradeState = new CardUpgradeState();
            visualUpgradeState.Setup();
            visualUpgradeState.SetAttackDamage(attack);
            CardEffectAddStatsFromSelf.ApplyCardUpgradeToTarget(target, visualUpgradeState, coreGameManagers.GetCardManager());
        }
    }
}
