/*
 * Collects several small card traits that read and change room corruption, card cost and damage
 * spread. CardTraitCorruptRestricted makes a card playable only when a room has enough corruption,
 * and changes that corruption on play. CardTraitCorruptState raises corruption in the source
 * character's room on play. CardTraitCostReduceCharactersInTowerState lowers cost per character of
 * a subtype. CardTraitDamageOverflow passes damage beyond a target's HP to the other characters of
 * a chosen team in its room, and CardTraitDistinct only supplies card text.
 */
using LansaLix;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using DG.Tweening;
using LansaLix.Logging;
using System.Collections;
using I2.Loc;
using UnityEngine;

public sealed class CardTraitCorruptRestricted : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Corruption Amount Required In Room", "Cards with Corrupt Restricted may only be played in a room that has some amount of Corruption.")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new PropDescription("Check corruption amount from character room", "The corruption amount will be checked from the room the character is in (not from the destination).")},
        };
    }

    /// <summary>
    /// The hand and play checks share one test, so the two never disagree.
    /// </summary>
    public override bool GetIsPlayableFromHand(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        return SharedCheckCorrupt(roomManager, sourceCharacterRoomIndex, out selectionError);
    }

    public override bool GetIsPlayableFromPlay(CardManager cardManager, RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        return SharedCheckCorrupt(roomManager, sourceCharacterRoomIndex, out selectionError);
    }

    public override IEnumerator OnPreCardPlayed(CardState cardState, int sourceCharacterRoomIndex, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();

        RoomManager roomManager = coreGameManagers.GetRoomManager();
        // ParamBool switches from the selected room to the source character's room, matching the
        // check in SharedCheckCorrupt.
        int useRoomIndex = roomManager.GetSelectedRoom();

        if (GetParamBool())
        {
            useRoomIndex = sourceCharacterRoomIndex;
        }

        var theRoom = roomManager.GetRoom(useRoomIndex);
        // The value passed is current corruption minus the required amount, floored at 0; for
        // example, 5 corruption with 3 required gives 2. CardTraitCorruptState passes current plus
        // added corruption in this same argument.
        var toSubtract = Mathf.Max(0, theRoom.GetCurrentCorruption() - GetParamInt());

        yield return theRoom.AdjustCorruption(combatManager, relicManager, toSubtract, theRoom.GetMaxCorruption(), false);
    }

    private bool SharedCheckCorrupt(RoomManager roomManager, int sourceCharacterRoomIndex, out CommonSelectionBehavior.SelectionError selectionError)
    {
        var tempCorrupt = 0;
        // A card that also has CardTraitCorruptState gets one point of credit toward the
        // requirement; for example, 2 corruption with that trait and 3 required passes.
        if (GetCard().HasTrait(typeof(CardTraitCorruptState)))
        {
            tempCorrupt++;
        }

        int useRoomIndex = roomManager.GetSelectedRoom();

        if (GetParamBool())
        {
            useRoomIndex = sourceCharacterRoomIndex;
        }

        if (roomManager.GetRoom(useRoomIndex).GetCurrentCorruption() + tempCorrupt >= GetParamInt())
        {
            selectionError = CommonSelectionBehavior.SelectionError.None;
            return true;
        }

        // Failing the threshold reports InsufficientCorruption as the selection error.
        selectionError = CommonSelectionBehavior.SelectionError.InsufficientCorruption;
        return false;
    }

    public override string GetCardText()
    {
        string text = LocalizationExtensions.Localize("CardTraitCorruptRestricted_CardText");
        // The required amount fills the localized text's placeholder, and the result is bolded.
        text = string.Format(text, GetParamInt());
        return string.Format("<b>{0}</b>", text);
    }
}

public sealed class CardTraitCorruptState : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override IEnumerator OnPreCardPlayed(CardState cardState, int sourceCharacterRoomIndex, ICoreGameManagers coreGameManagers)
    {
        CombatManager combatManager = coreGameManagers.GetCombatManager();
        RelicManager relicManager = coreGameManagers.GetRelicManager();
        RoomManager roomManager = coreGameManagers.GetRoomManager();
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        // Corruption goes to the source character's room, not the selected room, and the per-trait
        // amount comes from the save manager.
        RoomState room = roomManager.GetRoom(sourceCharacterRoomIndex);
        int amountToAdd = saveManager.GetNumCorruptionAddedPerTraitCorrupt();
        int corruptionAmount = room.GetCurrentCorruption() + amountToAdd;
        yield return room.AdjustCorruption(combatManager, relicManager, corruptionAmount, room.GetMaxCorruption(), false);
    }

    public override string GetCardText()
    {
        string text = LocalizeTraitKey("CardTraitCorruptState_CardText");
        return text;
    }
}

public sealed class CardTraitCostReduceCharactersInTowerState : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamSubtype), new PropDescription("Character Subtype")},
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Cost Multiplier")},
        };
    }

    /// <summary>
    /// Without a monster manager, the cost is returned unchanged.
    /// </summary>
    public override int GetModifiedCost(int cost, CardState thisCard, CardStatistics cardStats, MonsterManager monsterManager)
    {        
        if(monsterManager != null)
        {
            using (GenericPools.GetList(out List<CharacterState> charactersToReduceBy))
            {
                monsterManager.AddCharactersWithSubtypeToList(charactersToReduceBy, GetParamSubtype());
                int multiplier = GetParamInt();
                // Each character the monster manager lists for the subtype lowers cost by the
                // multiplier, clamped to the card cost limits; for example, cost 5 with two
                // characters and multiplier 2 gives 1.
                cost = Mathf.Clamp(cost - (charactersToReduceBy.Count * multiplier), CardState.CostFloor, CardState.CostCeiling);
            }  
        }
           
        return cost;      
    }

    public override bool HasMultiWordDesc() { return true; }

    public override string GetCardText()
    {
        string text = string.Format(LocalizationExtensions.Localize("CardTraitCostReduceCharactersInTowerState_CardText"), GetParamSubtype());       
        return text;
    }
}

public sealed class CardTraitDamageOverflow : CardTraitState
{
    /// <summary>
    /// Chosen by ParamInt. FriendlyTeam means the team of the character that was hit and
    /// OpposingTeam the other side, while HeroTeam and MonsterTeam always use that fixed team.
    /// </summary>
    public enum OverflowTargetType
    {
        FriendlyTeam,
        OpposingTeam,
        HeroTeam,
        MonsterTeam
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new PropDescription("Overflow targets", "", typeof(OverflowTargetType))},
        };
    }

    public override IEnumerator OnDamageWasApplied(ApplyingDamageParameters damageParams, ICoreGameManagers coreGameManagers)
    {
        if (damageParams.targetCharacter == null)
            yield break;        

        // Overflow hits are dealt as SpellOverflow, so this exit stops them from causing further
        // overflow.
        if (damageParams.damageType == Damage.Type.SpellOverflow)
            yield break;

        // Applies only when damage exceeds HP. Example: 7 damage on a unit with 3 HP spreads 4. HP
        // is read before the hit lowers it, as ApplyDamage notifies before it updates HP.
        if (damageParams.targetCharacter.GetHP() >= damageParams.damage)
            yield break;

        int overflow = damageParams.damage - damageParams.targetCharacter.GetHP();
         
        if(overflow <= 0)
            yield break;

        // Overflow is dropped when the target is no longer in a room.
        RoomState room = damageParams.targetCharacter.GetCurrentRoom(allowLastKnownRoom: false);
        if (room == null)
            yield break;
        else
        {
            OverflowTargetType overflowTargetType = (OverflowTargetType)GetParamInt();
            Team.Type mainTargetTeam = damageParams.targetCharacter.GetTeamType();

            // Values outside the enum fall back to the hit character's team.
            Team.Type targetTeam = overflowTargetType switch
            {
                OverflowTargetType.FriendlyTeam => mainTargetTeam,
                OverflowTargetType.OpposingTeam => Team.GetOppositeTeam(mainTargetTeam),
                OverflowTargetType.HeroTeam => Team.Type.Heroes,
                OverflowTargetType.MonsterTeam => Team.Type.Monsters,
                _ => mainTargetTeam
            };            

            using (GenericPools.GetList(out List<CharacterState> targetsContext))
            {
                room.AddCharactersToList(targetsContext, onTeam: targetTeam, allowDead: false);
                
                // The character that took the original hit is removed so it is not hit again, and
                // dead characters are never collected.
                targetsContext.Remove(damageParams.targetCharacter);

                // Each remaining character takes the full overflow, not a share; for example, 4
                // overflow and three others deals 4 to each, one after another.
                foreach(var target in targetsContext)
                {
                    yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(overflow, target, parameters: new CombatManager.ApplyDamageToTargetParameters 
                    {                        
                        playedCard = damageParams.damageSourceCard,
                        selfTarget = damageParams.attacker,
                        damageType = Damage.Type.SpellOverflow
                    });
                }
            }
        }
    }

    public override string GetCardText()
    {
        string text = LocalizeTraitKey("CardTraitDamageOverflow_CardText");
        return text;
    }

    public override string GetCardTooltipTitle()
    {
        string text = LocalizeTraitKey("CardTraitDamageOverflow_TooltipTitle");
        return text;
    }

    public override string GetCardTooltipText()
    {
        string text = LocalizeTraitKey("CardTraitDamageOverflow_TooltipText");
        return text;
    }
}

/// <summary>
/// "Distinct - This card cannot be upgraded", no longer used but here for legacy reasons
/// Other cards in game may still contain this trait and we want it to not crash
/// </summary>
public sealed class CardTraitDistinct : CardTraitState
{
    /// <summary>
    /// Has no parameters to show, and the trait only contributes localized card text.
    /// </summary>
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public override string GetCardText()
    {
        string text = LocalizeTraitKey("CardTraitDistinct_CardText");
        return text;
    }
}
