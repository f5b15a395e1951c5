/*
 * Carries a monster's HP across battles by storing it on the modifiers of the card that spawned
 * it. A character counts only if it is on the monster team, is not the pyre heart, passes the
 * configured subtype check and has a spawner card. Death resets the stored value to 0, while heals
 * and hits record the current HP. At the end of a battle, every qualifying monster in the tower
 * records its HP. When such a monster is added again, its HP is moved to the stored value.
 */
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Serialization;
using static MetagameSaveData.TrackedValue;

public sealed class RelicEffectPersistMonsterHp : RelicEffectBase, ICharacterActionRelicEffect, ITurnPhaseEndOfBattleRelicEffect
{
    /// <summary>
    /// This stays None until Initialize reads the required subtype.
    /// </summary>
    private SubtypeData subtypeData = SubtypeData.None;

    public override bool SkipPrePostFireWaits() { return true; }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions {
                [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamCharacterSubtype)] = new PropDescription ("Required Subtype")
            };
        return propDescriptions;
    }
    
    public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, srcRelicData, relicEffectData);
        subtypeData = relicEffectData.GetParamCharacterSubtype();
    }

    public override IEnumerator OnCharacterAdded(CharacterState character, CardState fromCard, ICoreGameManagers coreGameManagers)
    {
        if (!IsCharacterOfInterest(character, out CardStateModifiers cardModifiers))
        {
            yield break;
        }

        // A stored 0 means no value was recorded or the unit died last time, so the character
        // keeps the HP it spawned with.
        int persistentHp = cardModifiers.GetPersistentHP();
        if (persistentHp > 0)
        {
            // Cap at max HP, then debuff if we're above
            if (character.GetHP() > persistentHp)
            {
                // For example, a unit spawned at 10 HP with 6 stored is debuffed by 4, down to 6.
                character.DebuffHP(character.GetHP() - persistentHp);
            }
            // Otherwise let's buff up to our persisted value
            else
            {
                // For example, a unit spawned at 10 with 14 stored has its max HP buffed by 4,
                // with this relic's state as the source. With equal values, the buff amount is 0.
                yield return character.BuffMaxHP(persistentHp - character.GetHP(), false, _srcRelicState);
            }
        }
    }

    /// <summary>
    /// This is the filter for ApplyCharacterTriggerEffect: only death, heal or hit on a qualifying
    /// character passes.
    /// </summary>
    public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // Only activate on death, heal or hit
        if (relicEffectParams.trigger != CharacterTriggerData.Trigger.OnDeath && relicEffectParams.trigger != CharacterTriggerData.Trigger.OnHeal && relicEffectParams.trigger != CharacterTriggerData.Trigger.OnHit)
        {
            return false;
        }

        CharacterState characterState = relicEffectParams.characterState;
        if (!IsCharacterOfInterest(characterState, out CardStateModifiers cardModifiers))
        {
            return false;
        }

        return true;
    }

    public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        CharacterState characterState = relicEffectParams.characterState;

        // The check is repeated here to get the card modifiers to write to.
        if (!IsCharacterOfInterest(characterState, out CardStateModifiers cardModifiers))
        {
            yield break;
        }

        switch (relicEffectParams.trigger)
        {
            case CharacterTriggerData.Trigger.OnDeath:
                // Storing 0 on death makes the next spawn skip the HP adjustment in
                // OnCharacterAdded.
                cardModifiers.SetPersistentHP(0);
                break;
            case CharacterTriggerData.Trigger.OnHeal:
            case CharacterTriggerData.Trigger.OnHit:
                // The HP after the heal or hit becomes the value restored next time.
                cardModifiers.SetPersistentHP(characterState.GetHP());
                break;
        }
    }

    // Run one last check at the end of battle - store the current health of every monster in the tower
    public void ApplyEffectEndOfBattle(ScenarioData completedScenario, RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        // The pooled list is given back when this block ends.
        using (LansaLix.GenericPools.GetList(out List<CharacterState> monsters))
        {
            coreGameManagers.GetMonsterManager().AddCharactersInTowerToList(monsters);

            foreach (var monster in monsters)
            {
                if (IsCharacterOfInterest(monster, out CardStateModifiers cardModifiers))
                {
                    // This overwrites whatever a trigger stored earlier in the battle with the HP
                    // the monster ends on.
                    cardModifiers.SetPersistentHP(monster.GetHP());
                }
            }
        }
    }

    /// <summary>
    /// A check to approve a character and return cardModifiers if so
    /// </summary>
    private bool IsCharacterOfInterest(CharacterState characterState, out CardStateModifiers cardModifiers)
    {
        cardModifiers = null;

        if (characterState == null)
        {
            return false;
        }

        if (characterState.GetTeamType() != Team.Type.Monsters)
        {
            return false;
        }

        if (characterState.IsPyreHeart())
        {
            return false;
        }

        // check the character in this stage against the subtype requirements
        if (!characterState.GetCharacterManager().DoesCharacterPassSubtypeCheck(characterState, subtypeData))
        {
            return false;
        }

        // grab the card modifiers, found on the card that spawned this character
        CardState card = characterState.GetSpawnerCard();
        // Characters without a spawner card have nowhere to store HP, so they are excluded.
        // cardModifiers stays null on every false return.
        if (card == null)
        {
            return false;
        }
        cardModifiers = card.GetCardStateModifiers();

        return true;
    }
}
