/*
 * Keeps a character with the lifelink status from dropping below 1 HP while another qualifying
 * lifelink character is still above 1 HP. TestTrigger lowers the incoming damage, and
 * ProtectedByLifeLink searches heroes and monsters for such a partner. GetRemainingHPForCharacter
 * judges that partner by current HP, by preview HP, or by the boss battle's predicted change.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections.Generic;
using System;
using TriggerType = CharacterTriggerData.Trigger;

[SearchWindowPath("True Final Boss")]
public class StatusEffectLifeLinkState : StatusEffectState
{
    public const string StatusId = "lifelink";

    public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState attacked = inputTriggerParams.attacked;
        if (attacked == null || !attacked.IsAlive)
        {
            return false;
        }
        int damage = inputTriggerParams.damage;
        if (ProtectedByLifeLink(attacked, coreGameManagers.GetHeroManager(), coreGameManagers.GetMonsterManager(), coreGameManagers.GetCombatManager()) && attacked.GetHP() - damage <= 0)
        {
            // Example: HP 5 and damage 8 lower damage to 4, so 4 is recorded as prevented.
            damage = attacked.GetHP() - 1;
        }
        outputTriggerParams.damagePreventedByLifeLink = Math.Max(0, inputTriggerParams.damage - damage);
        outputTriggerParams.damage = damage;
        // True only when the damage was changed.
        return outputTriggerParams.damage != inputTriggerParams.damage;
    }

    public static bool ProtectedByLifeLink(CharacterState characterState, HeroManager heroManager, MonsterManager monsterManager, CombatManager combatManager, bool forTFBPrediction = false)
    {
        if (characterState == null)
        {
            return false;
        }
        if (!characterState.HasStatusEffect(StatusId))
        {
            return false;
        }

        // The pooled list is returned when the using block ends.
        using (GenericPools.GetList(out List<CharacterState> checkForLLBuff))
        {
            heroManager.AddCharactersToList(checkForLLBuff);
            monsterManager.AddCharactersToList(checkForLLBuff);
            checkForLLBuff.RemoveAll(i => !i.Initialized || !i.HasStatusEffect(StatusId));
            foreach (CharacterState otherCharacterState in checkForLLBuff)
            {
                // A partner must be a different initialized lifelink holder and must not be linked
                // to this character in either direction. It must not share this character's linked
                // character, and it must have more than 1 HP remaining.
                if (otherCharacterState != characterState && (characterState.GetLinkedCharacterState() == null || characterState.GetLinkedCharacterState() != otherCharacterState) && (otherCharacterState.GetLinkedCharacterState() == null || otherCharacterState.GetLinkedCharacterState() != characterState) && (otherCharacterState.GetLinkedCharacterState() == null || otherCharacterState.GetLinkedCharacterState() != characterState.GetLinkedCharacterState()) && otherCharacterState.HasStatusEffect(StatusId) && GetRemainingHPForCharacter(otherCharacterState, checkForLLBuff, combatManager, forTFBPrediction) > 1)
                {
                    return true;
                }
            }
            return false;
        }
    }

    private static int GetRemainingHPForCharacter(CharacterState character, List<CharacterState> otherCharacters, CombatManager combatManager, bool forTFBPrediction = false)
    {
        int remainingHP = forTFBPrediction ? character.PreviewHP() : character.GetHP();
        // For the outer train true final boss, while the combat preview is calculating, the
        // predicted HP replaces either of the other readings.
        if (character.IsTrueFinalBoss() && character.IsOuterTrainBoss() && combatManager.CombatPreviewState == CharacterState.CombatPreviewState.Calculating)
        {
            int predictedHP = character.GetHP() - combatManager.TrueFinalBossBattlePreviewHpChange;
            remainingHP = predictedHP;
        }
        return remainingHP;
    }
}
