/*
 * Runs the eating step in combat: food units are those without the inedible status that carry an
 * OnEaten trigger, and feeders are non-food units without untouchable. RunFoodRules is a coroutine
 * that filters the given food units, picks one feeder, queues and runs the food units' OnEaten
 * triggers, resolves pre- and post-eaten status effects and removal for food that dies, then fires
 * the feeder's OnFeed triggers once per food unit per repetition. Outside preview mode,
 * monster-team feeding also updates run stats and unlock progress.
 */
using System.Collections.Generic;
using System.Collections;
using LansaLix;
public static class CombatFeederRules
{
    public static bool GetIsFoodUnit(CharacterState charState)
    {
        // The inedible status overrides an OnEaten trigger.
        if (charState.HasStatusEffect("inedible"))
        {
            return false;
        }

        foreach (var triggerState in charState.GetTriggers())
        {
            if (triggerState.GetTrigger() == CharacterTriggerData.Trigger.OnEaten)
            {
                return true;
            }
        }

        return false;
    }

    public static bool GetAnyFoodUnits(List<CharacterState> inList)
    {
        foreach (var charState in inList)
        {
            if (charState.IsAlive && GetIsFoodUnit(charState))
            {
                return true;
            }
        }

        return false;
    }

    public static bool GetAnyFeederUnits(List<CharacterState> inList)
    {
        foreach (var charState in inList)
        {
            if (!charState.HasStatusEffect("untouchable") &&
                charState.IsAlive &&
                !GetIsFoodUnit(charState))
            {
                return true;
            }
        }

        return false;
    }


    public static IEnumerator RunFoodRules(SaveManager saveManager, CombatManager combatManager,
        StatusEffectManager statusEffectManager, List<CharacterState> sourceFoodUnits,
        List<CharacterState> allTeamCharactersInRoom, int numTimesToTrigger = 1, RelicState srcRelicState = null,
        CharacterState overriddenFeederUnit = null, Team.Type teamType = Team.Type.Monsters)
    {
        if (combatManager == null)
        {
            yield break;
        }

        // No feeding happens while the turn count is zero.
        if (combatManager.GetTurnCount() == 0)
        {
            yield break;
        }

        // The static list is shared by every call and refilled at the start of each; removing
        // backwards keeps indices valid while non-food units are filtered out.
        foodUnits.Clear();
        foodUnits.AddRange(sourceFoodUnits);
        for (int i = foodUnits.Count - 1; i >= 0; i--)
        {
            if (!GetIsFoodUnit(foodUnits[i]))
            {
                foodUnits.RemoveAt(i);
            }
        }

        if (foodUnits.Count <= 0)
        {
            yield break;
        }

        // An overridden feeder replaces the search; otherwise the first non-food unit without
        // untouchable in list order is chosen, with no alive check.
        var frontFeederUnit = overriddenFeederUnit != null
            ? overriddenFeederUnit
            : GetFrontFeederUnit(allTeamCharactersInRoom);
        if (frontFeederUnit == null)
        {
            yield break;
        }

        foreach (var foodCharState in foodUnits)
        {
            foodCharState.ShowNotification("Feed_NotificationText".Localize(),
                PopupNotificationUI.Source.Trigger, srcRelicState);

            // Units that will die are marked before the trigger queue runs.
            if (foodCharState.WillDieIfEaten)
            {
                foodCharState.PlayDeathAnimation(true);
                foodCharState.SetWillDieFromEaten();
            }

            foodCharState.SetLastFeederCharacter(frontFeederUnit);

            // Each food unit gets numTimesToTrigger OnEaten triggers, all run together by the
            // RunTriggerQueue below.
            for (int i = 0; i < numTimesToTrigger; i++)
            {
                combatManager.QueueTrigger(foodCharState, CharacterTriggerData.Trigger.OnEaten);
            }

            foodCharState.SetWillBeEaten();
        }

        frontFeederUnit.GetCharacterUI().ShowEffectVFX(frontFeederUnit, combatManager.FeedingVFX);

        yield return combatManager.RunTriggerQueue();

        int foodUnitsEaten = 0;
        foreach (var foodCharState in foodUnits)
        {
            // Every filtered food unit counts, whether or not it dies.
            foodUnitsEaten++;

            StatusEffectState.InputTriggerParams foodTriggerInputParms = new StatusEffectState.InputTriggerParams();
            foodTriggerInputParms.associatedCharacter = foodCharState;
            foodTriggerInputParms.fromEaten = true;
            StatusEffectState.OutputTriggerParams foodTriggerOutputParams = new StatusEffectState.OutputTriggerParams();

            // Read before OnPreEaten runs, so the despawn decision follows the state set in the
            // first loop.
            bool foodWasKilled = foodCharState.WillDieIfEaten;

            yield return(statusEffectManager.TriggerStatusEffectOnUnit(StatusEffectData.TriggerStage.OnPreEaten,
                foodCharState, foodTriggerInputParms, foodTriggerOutputParams));

            if (foodWasKilled)
            {
                foodCharState.SetDespawned();
                yield return(statusEffectManager.TriggerStatusEffectOnUnit(
                    StatusEffectData.TriggerStage.OnPostEaten, foodCharState, foodTriggerInputParms,
                    foodTriggerOutputParams));
                yield return(foodCharState.GetCharacterManager().RemoveCharacter(foodCharState, false, true, true));
            }
        }

        // With 2 food units and numTimesToTrigger 3, the feeder gets 6 OnFeed triggers and 6 card
        // trigger passes.
        for (int i = 0; i < foodUnitsEaten * numTimesToTrigger; i++)
        {
            combatManager.QueueTrigger(frontFeederUnit, CharacterTriggerData.Trigger.OnFeed);
            yield return (combatManager.ApplyCardTriggers(CardTriggerType.OnFeed, frontFeederUnit.GetSpawnerCard(),
                false, -1, true, triggeredCharacter: frontFeederUnit));
        }

        // Preview mode and non-monster teams skip stats and unlock progress; the increment uses
        // the same eaten-times-repetitions product.
        if (!saveManager.PreviewMode && teamType == Team.Type.Monsters)
        {
            saveManager.IncrementRunStat(RunStat.StatType.FoodUnitsEaten, foodUnitsEaten * numTimesToTrigger);
            saveManager.IncrementTrackedValueForUnlocks(MetagameSaveData.TrackedValue.SoulUnitsEaten,
                foodUnitsEaten * numTimesToTrigger);
            saveManager.CheckForNewUnlocks();
        }

        // Runs the OnFeed triggers queued in the loop above.
        yield return combatManager.RunTriggerQueue();
    }


    private static List<CharacterState> foodUnits = new List<CharacterState>();

    private static CharacterState GetFrontFeederUnit(List<CharacterState> allTeamCharactersInRoom)
    {
        // Returns null when every unit is untouchable or food, which makes RunFoodRules stop
        // before feeding.
        for (int i = 0; i < allTeamCharactersInRoom.Count; i++)
        {
            var charState = allTeamCharactersInRoom[i];

            if (!charState.HasStatusEffect("untouchable") && !GetIsFoodUnit(charState))
            {
                return charState;
            }
        }

        return null;
    }
}
