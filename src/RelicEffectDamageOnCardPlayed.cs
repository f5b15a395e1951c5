/*
 * Damages characters when a played card passes a set of filters: card type, moon phase and
 * required traits. TestEffectOnCardPlayed checks the filters, collects targets in the played room
 * into the shared targets field and sorts them. ApplyEffectOnCardPlayed then walks that same list,
 * selecting each target's room before damaging it. The apply step depends on the test having just
 * run, since it does no collection of its own.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectDamageOnCardPlayed : RelicEffectBase, ICardPlayedRelicEffect
{
    /// <summary>
    /// Trait state names copied from the effect data. The list is cleared in Initialize so that
    /// reinitializing does not duplicate them.
    /// </summary>
    List<string> requiredTraits = new List<string>();
    /// <summary>
    /// Filled and sorted by the test method, then consumed by the apply coroutine.
    /// </summary>
    List<CharacterState> targets = new List<CharacterState>();

    int damageAmount;
    CardType cardTypeFilter;
    Team.Type targetTeam;
    TargetMode targetMode;
    int requiredMoonPhase;

    /// <summary>
    /// Preview is disabled when the target mode picks targets at random.
    /// </summary>
    public override bool CanApplyInPreviewMode => !targetMode.GetIsRandomTargeting();
    public override bool CanShowNotifications => false;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = new PropDescriptions();
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Damage");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamCardType)] = new PropDescription("Card Type");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamSourceTeam)] = new PropDescription("Team");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamTargetMode)] = new PropDescription("Target Mode");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.Traits)] = new PropDescription("Required Traits");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.AppliedVfx)] = new PropDescription("Applied VFX");
        propDescriptions[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt2)] = new PropDescription("Required Moon Phase");
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        damageAmount = relicEffectData.GetParamInt();
        cardTypeFilter = relicEffectData.GetParamCardType();
        // A None team widens targeting to both Heroes and Monsters.
        targetTeam = relicEffectData.GetParamSourceTeam() != Team.Type.None ? relicEffectData.GetParamSourceTeam() : (Team.Type.Heroes | Team.Type.Monsters);
        targetMode = relicEffectData.GetTargetMode();

        requiredTraits.Clear();
        // A required moon phase of 0 means no moon requirement, as checked in the test method.
        requiredMoonPhase = relicEffectData.GetParamInt2();
        foreach(var data in relicEffectData.GetTraits())
        {
            requiredTraits.Add(data.GetTraitStateName());
        }
    }

    public override string GetActivatedDescription()
    {
        string localizationKey = _srcRelicData.GetRelicActivatedKey();
        if (!localizationKey.HasTranslation())
        {
            return string.Empty;
        }

        return string.Format(localizationKey.Localize(), Mathf.Abs(damageAmount));
    }

    public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (relicEffectParams == null || relicEffectParams.cardState == null)
        {
            return false;
        }

        // CardType.Invalid acts as no type filter. Any other value must exactly match the played
        // card's type.
        if (cardTypeFilter != CardType.Invalid && relicEffectParams.cardState.GetCardType() != cardTypeFilter)
        {
            return false;
        }

        // Without a type filter, ability cards are still excluded.
        if(cardTypeFilter == CardType.Invalid && relicEffectParams.cardState.IsAnyAbility())
        {
            return false;
        }

        // With a nonzero required phase, the current phase must match under the additive modifier
        // mode.
        if(requiredMoonPhase != 0 && !coreGameManagers.GetPlayerManager().CurrentMoonPhaseMatches(requiredMoonPhase, PlayerManager.MoonPhaseModifierMode.Additive, -1, coreGameManagers))
        {
            return false;
        }

        // Each required trait must match at least one trait on the card by state name, and an
        // empty list passes.
        foreach(string requiredTrait in requiredTraits)
        {
            bool found = false;

            foreach (var cardTrait in relicEffectParams.cardState.GetTraits())
            {
                if(requiredTrait == cardTrait.GetTraitStateName())
                {
                    found = true;
                    break;
                }
            }

            if(!found)
            {
                return false;
            }
        }

        // Collects targets of the configured team in the room the card was played in.
        TargetHelper.CollectTargetsData targetData = new TargetHelper.CollectTargetsData
        {
            targetMode = targetMode,
            targetModeHealthFilter = CardEffectData.HealthFilter.Both,
            targetTeamType = targetTeam,
            roomIndex = relicEffectParams.roomIndex,
            inCombat = false,
            isTesting = false
        };

        targets.Clear();
        TargetHelper.CollectTargets(targetData, coreGameManagers, ref targets);

        // Make sure the order is always new (top) room -> old (bottom) room, and left -> right in each room
        targets.Sort((CharacterState a, CharacterState b) =>
        {
            int roomIndexA = a.GetCurrentRoomIndex();
            int roomIndexB = b.GetCurrentRoomIndex();
            int spawnPointA = a.GetSpawnPoint().GetIndexInRoom();
            int spawnPointB = b.GetSpawnPoint().GetIndexInRoom();

            if (roomIndexA == roomIndexB)
            {
                // Within one room, lower spawn indices come first, so index 0 sorts before 1.
                return spawnPointA.CompareTo(spawnPointB);
            }
            else
            {
                // The reversed comparison puts higher room indices first: A in room 2 against B in
                // room 0 returns 0.CompareTo(2) = -1, so A sorts first.
                return roomIndexB.CompareTo(roomIndexA);
            }
        });

        return targets.Count > 0;
    }

    public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
    {

        // Iterates the field directly, so the list must not be refilled by another test while
        // these yields are in progress.
        foreach (CharacterState target in targets)
        {
            NotifyRelicTriggered(coreGameManagers.GetRelicManager(), target);

            // Switches the selected room to the target's room before dealing damage to it.
            yield return coreGameManagers.GetRoomManager().GetRoomUI().SetSelectedRoom(target.GetCurrentRoomIndex());

            yield return coreGameManagers.GetCombatManager().ApplyDamageToTarget(damageAmount, target, new CombatManager.ApplyDamageToTargetParameters
            {
                relicState = _srcRelicState,
                appliedVfx = _srcRelicEffectData.GetAppliedVfx()
            });
        }
    }
}
