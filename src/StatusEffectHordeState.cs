/*
 * Treats each stack of the horde status as one more copy of a unit folded into a single character.
 * Stack changes scale attack, health and max health by the source character data's base values,
 * then queue spawn or death triggers for the character and the others in its room. A hit that
 * drains a whole stack's worth of health is caught by TestTrigger, and OnTriggered then removes
 * the matching stacks, which runs OnStacksRemoved. Static helpers let other code react to max HP
 * debuffs and clones, and merge a horde unit into another horde unit of its team in a given room.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;
using TriggerType = CharacterTriggerData.Trigger;

[SearchWindowPath("Core")]
public sealed class StatusEffectHordeState : StatusEffectState
{
  public const string StatusId = "horde";

  /// <summary>
  /// For a dead character, floor-death triggers get stacks minus one extra fires; with 3 stacks
  /// this returns 2. Living characters and other triggers get 0.
  /// </summary>
  public override int GetAdditionalTriggerFireCountPerStack(CharacterState character, TriggerType trigger, int currentStacks)
  {
    if (character != null && character.IsDead)
    {
      if (trigger == TriggerType.OnAnyMonsterDeathOnFloor || trigger == TriggerType.OnAnyUnitDeathOnFloor)
      {
        // One death trigger already fires through the normal death flow, so only the remaining stacks are added.
        return UnityEngine.Mathf.Max(currentStacks - 1, 0);
      }
    }
    return 0;
  }

  public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    CharacterState attacked = inputTriggerParams.attacked;
    if (attacked == null)
    {
      Log.Warning(LogGroups.Gameplay, "[StatusEffectHordeState.OnHit] attacked character should not be null!");
      return false;
    }
    // True only when the health lost covers at least one whole stack; OnTriggered does the actual
    // removal.
    if (OnHealthChangedShouldRemoveStatusStacks(inputTriggerParams.attacked))
    {
      return true;
    }
    return false;
  }

  protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    OnHealthChangedRemoveStatusStacks(inputTriggerParams.attacked);
    yield break;
  }

  /// <summary>
  /// Stats change for every positive addition, but unit triggers are skipped when the stacks came
  /// from a CardEffectBump; MergeCharactersInRoom passes its source effect type for this check.
  /// </summary>
  public override void OnStacksAdded(CharacterState character, int numStacksAdded, CharacterState.AddStatusEffectParams addStatusEffectParams, ICoreGameManagers coreGameManagers)
  {
    if (character == null)
    {
      Log.Warning(LogGroups.Gameplay, "[StatusEffectHordeState.OnStackAdded] Could not add Troop because a NULL character was provided.");
      return;
    }
    if (numStacksAdded > 0)
    {
      // Read after the addition, so it equals numStacksAdded only when the status was newly
      // applied, which both helpers test for.
      int numStacks = character.GetStatusEffectStacks(StatusId);
      OnStacksChangedUpdateCharacterStats(character, numStacksAdded, numStacks);
      // The run stat is written only outside preview mode.
      if (!coreGameManagers.GetSaveManager().PreviewMode)
      {
        coreGameManagers.GetSaveManager().SetRunStat(RunStat.StatType.FunGuy, numStacks);
      }
      if (addStatusEffectParams.fromEffectType == typeof(CardEffectBump))
      {
        return;
      }
      OnStacksChangedFireUnitTriggers(character, numStacksAdded, numStacks, coreGameManagers);
    }
  }

  public override void OnStacksRemoved(CharacterState character, int numStacksRemoved, ICoreGameManagers coreGameManagers)
  {
    if (character == null)
    {
      Log.Warning(LogGroups.Gameplay, "[StatusEffectHordeState.OnStackRemoved] Could not remove buff because a NULL character was provided.");
      return;
    }
    if (numStacksRemoved > 0)
    {
      int curNumStacks = character.GetStatusEffectStacks(StatusId);
      // The negative delta sends both helpers into their removal branches.
      OnStacksChangedUpdateCharacterStats(character, -numStacksRemoved, curNumStacks);
      OnStacksChangedFireUnitTriggers(character, -numStacksRemoved, curNumStacks, coreGameManagers);
    }
  }

  /// <summary>
  /// Adds or subtracts the source data's base attack and health once per stack in the delta.
  /// </summary>
  private void OnStacksChangedUpdateCharacterStats(CharacterState character, int stacksDelta, int stacksTotal)
  {
    bool add = stacksDelta >= 0;
    stacksDelta = UnityEngine.Mathf.Abs(stacksDelta);

    CharacterData characterData = character.GetSourceCharacterData();
    int totalAttackToChange = characterData.GetAttackDamage() * stacksDelta;
    int baseHealth = characterData.GetHealth();
    int totalHealthToChange = baseHealth * stacksDelta;

    if (add)
    {
      int newAttack = totalAttackToChange;
      int newHealth = totalHealthToChange;
      int newMaxHealth = totalHealthToChange;

      // if all added stacks are newly applied, don't adjust
      if (stacksDelta != stacksTotal)
      {
        // Example: base attack 5, unbuffed attack 10, adding 1 stack to reach 3 gives 15. A fresh
        // application of 2 stacks instead sets attack to 10 from base values alone, discarding the
        // current value.
        newAttack += character.GetUnbuffedAttackDamage();
        newHealth += character.GetHP();
        newMaxHealth += character.GetMaxHP();
      }

      character.SetAttackDamage(newAttack);
      character.SetHealth(newHealth, newMaxHealth);
    }
    else
    {
      // Attack drops by base attack per removed stack, measured from the unbuffed value.
      int newAttack = character.GetUnbuffedAttackDamage() - totalAttackToChange;
      character.SetAttackDamage(newAttack);

      int currentHealth = character.GetHP();
      // The number of stacks the current health covers, rounded up and never below 1.
      int currentNumStacksEquivalent = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt((float)currentHealth / baseHealth));
      int currentMaxHealth = character.GetMaxHP();
      int currentMaxNumStacksEquivalent = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt((float)currentMaxHealth / baseHealth));

      // If health already matches the remaining stacks, it is left alone. With base health 10 and
      // a total of 2, HP 15 gives ceil(1.5) = 2 and stays 15, while max HP 30 gives 3 and drops to
      // 20. Both are clamped at 0.
      int newHealth = UnityEngine.Mathf.Max((currentNumStacksEquivalent == stacksTotal ? currentHealth : currentHealth - totalHealthToChange), 0);
      int newMaxHealth = UnityEngine.Mathf.Max((currentMaxNumStacksEquivalent == stacksTotal ? currentMaxHealth : currentMaxHealth - totalHealthToChange), 0);
      character.SetHealth(newHealth, newMaxHealth);
    }

    character.UpdateCharacterStateUI();
  }

  /// <summary>
  /// Adding to existing stacks spawns the character again, and removing stacks counts as deaths.
  /// Either way the other characters of both teams in the room hear about it once per changed
  /// stack.
  /// </summary>
  private void OnStacksChangedFireUnitTriggers(CharacterState character, int stacksDelta, int stacksTotal, ICoreGameManagers coreGameManagers)
  {
    CombatManager combatManager = coreGameManagers.GetCombatManager();
    CardStatistics cardStatistics = coreGameManagers.GetCardStatistics();

    bool add = stacksDelta > 0;
    stacksDelta = UnityEngine.Mathf.Abs(stacksDelta);
    if (add)
    {
      // do not trigger OnSpawn if it previously did not have any stacks and is therefore newly applied
      if (stacksDelta != stacksTotal)
      {
        combatManager.QueueTrigger(character, TriggerType.OnSpawn);
        combatManager.QueueTrigger(character, TriggerType.OnUnscaledSpawn);
        combatManager.QueueTrigger(character, TriggerType.OnSpawnNotFromCard);
      }
    }
    else
    {
      // record a simulated death for each removed stack
      cardStatistics.OnCharacterDeathSimulated(character, null, stacksDelta);
    }

    // Fire the room's spawn (AfterSpawnEnchant) or death (OnAny...DeathOnFloor) triggers
    TargetHelper.CollectTargetsData collectTargetsData = new TargetHelper.CollectTargetsData()
    {
      targetMode = TargetMode.Room,
      targetModeHealthFilter = CardEffectData.HealthFilter.Both,
      targetTeamType = Team.Type.Heroes | Team.Type.Monsters,
      targetSubtype = SubtypeData.None,
      includeUntouchable = true,
      roomIndex = character.GetCurrentRoomIndex()
    };

    // The pooled list is returned when the using block ends, so it must not be kept.
    using (GenericPools.GetList(out List<CharacterState> coreTargets))
    {
      TargetHelper.CollectTargets(collectTargetsData, coreGameManagers, ref coreTargets);

      CharacterState.FireTriggersData fireTriggersData = null;
      // Only a real respawn names this character as the last spawned unit; fresh applications and
      // removals pass null.
      if (add && stacksDelta != stacksTotal)
      {
        fireTriggersData = new CharacterState.FireTriggersData
        {
          overrideLastSpawnedCharacter = character
        };
      }

      foreach (CharacterState coreTarget in coreTargets)
      {
        // The character does not react to its own spawns or deaths.
        if (coreTarget == character)
        {
          continue;
        }

        if (add)
        {
          combatManager.QueueTrigger(coreTarget, TriggerType.AfterSpawnEnchant, null, true, true, fireTriggersData, stacksDelta);
        }
        else
        {
          // Each removed stack is reported both as a unit death and as a monster death, with the
          // status's associated character passed along.
          combatManager.QueueTrigger(coreTarget, TriggerType.OnAnyUnitDeathOnFloor, GetAssociatedCharacter(), true, true, null, stacksDelta);
          combatManager.QueueTrigger(coreTarget, TriggerType.OnAnyMonsterDeathOnFloor, GetAssociatedCharacter(), true, true, null, stacksDelta);
        }
      }
    }
  }

  /// <summary>
  /// Example: 3 stacks with base health 10 give a threshold of 20, so HP 20 or less returns true. A
  /// single stack never returns true, since ordinary death covers it.
  /// </summary>
  private static bool OnHealthChangedShouldRemoveStatusStacks(CharacterState character)
  {
    int numStacks = character.GetStatusEffectStacks(StatusId);
    if (numStacks > 1)
    {
      int baseHealth = character.GetSourceCharacterData().GetHealth();
      int totalHealthGain = (numStacks - 1) * baseHealth;
      if (character.GetHP() <= totalHealthGain)
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Keeps only the stacks the current health covers. With 3 stacks, base 10 and HP 20 it removes
  /// 1. At HP 0 it removes 2, leaving one stack for the normal death.
  /// </summary>
  private static void OnHealthChangedRemoveStatusStacks(CharacterState character)
  {
    int curNumStacks = character.GetStatusEffectStacks(StatusId);
    int baseHealth = character.GetSourceCharacterData().GetHealth();
    int currentHealth = character.GetHP();
    int currentNumStacksEquivalent = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt((float)currentHealth / baseHealth));
    int newNumStacks = curNumStacks - currentNumStacksEquivalent;
    if (newNumStacks > 0)
    {
      character.RemoveStatusEffect(StatusId, newNumStacks, true);
    }
  }

  /// <summary>
  /// Runs the same health check as a hit, so a lowered max HP that no longer covers the stacks also
  /// sheds them.
  /// </summary>
  public static void OnMaxHpDebuffed(CharacterState character)
  {
    if (character == null)
    {
      return;
    }

    if (!character.HasStatusEffect(StatusId))
    {
      return;
    }

    if (OnHealthChangedShouldRemoveStatusStacks(character))
    {
      OnHealthChangedRemoveStatusStacks(character);
    }
  }

  /// <summary>
  /// Looks only at characters of the same team in the target room and picks the first other one
  /// with the status. Teams other than heroes and monsters leave the list empty and return false.
  /// </summary>
  public static bool CanMergeCharactersInRoom(CharacterState character, RoomState targetRoom, ICoreGameManagers coreGameManagers, out CharacterState mergeWithCharacter)
  {
    mergeWithCharacter = null;

    if (character == null || targetRoom == null)
    {
      return false;
    }

    if (!character.HasStatusEffect(StatusId))
    {
      return false;
    }

    using (GenericPools.GetList(out List<CharacterState> charactersInRoom))
    {
      if (character.GetTeamType() == Team.Type.Heroes)
      {
        coreGameManagers.GetHeroManager().AddCharactersInRoomToList(charactersInRoom, targetRoom.GetRoomIndex());
      }
      else if (character.GetTeamType() == Team.Type.Monsters)
      {
        coreGameManagers.GetMonsterManager().AddCharactersInRoomToList(charactersInRoom, targetRoom.GetRoomIndex());
      }

      foreach (CharacterState charInRoom in charactersInRoom)
      {
        if (charInRoom == character)
        {
          continue;
        }

        if (charInRoom.HasStatusEffect(StatusId))
        {
          mergeWithCharacter = charInRoom;
          return true;
        }
      }
      return false;
    }
  }

  /// <summary>
  /// Stacks are added to the target before the source is despawned and removed, so the merged unit
  /// gains the stats and triggers first.
  /// </summary>
  public static IEnumerator MergeCharactersInRoom(
      CharacterState character,
      CharacterState mergeWithCharacter,
      ICardEffect fromCardEffect,
      ICoreGameManagers coreGameManagers)
  {
    if (character == null || mergeWithCharacter == null)
    {
      yield break;
    }

    int statusEffectStacks = character.GetStatusEffectStacks(StatusId);
    if (statusEffectStacks == 0)
    {
      yield break;
    }

    if (!mergeWithCharacter.HasStatusEffect(StatusId))
    {
      yield break;
    }

    using (GenericPools.Get(out CharacterState.AddStatusEffectParams addStatusEffectParams))
    {
      addStatusEffectParams.fromEffectType = fromCardEffect?.GetType();
      mergeWithCharacter.AddStatusEffect(StatusId, statusEffectStacks, addStatusEffectParams, null, true, false, true, false, false);

      character.SetDespawned();
      yield return character.GetCharacterManager().RemoveCharacter(character, false, true, true, false, false, false);
    }
  }

  /// <summary>
  /// A clone that already carries the status gains one more stack.
  /// </summary>
  public static void OnCharacterCloned(CharacterState character)
  {
    if (character != null && character.HasStatusEffect(StatusId))
    {
      character.AddStatusEffect(StatusId, 1, null, true);
    }
  }
}
