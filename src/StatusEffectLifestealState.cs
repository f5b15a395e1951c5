/*
 * Heals the attacker by the unmodified damage of a direct attack that landed, was blocked or was
 * held back by life link.
 */
using LansaLix;
using LansaLix.Logging;
using System.Collections;
using System.Collections.Generic;

[SearchWindowPath("Core")]
public sealed class StatusEffectLifestealState : StatusEffectState
{
  public const string StatusId = "lifesteal";

  public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    if (inputTriggerParams.attacked == null)
    {
      return false;
    }
    outputTriggerParams.damage = inputTriggerParams.damage;
    // Damage passes through unchanged, and the trigger fires only for direct attacks.
    return inputTriggerParams.damageType == Damage.Type.DirectAttack;
  }

  protected override IEnumerator OnTriggered(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    if (inputTriggerParams.attacked == null)
    {
      Log.Warning(LogGroups.Gameplay, "StatusEffectLifestealState.OnTriggered() attacked character should not be null!");
      yield break;
    }
    // Example: an attack fully blocked for 6 still sums to 6, so the attacker heals.
    if (inputTriggerParams.damage + inputTriggerParams.damageBlocked + inputTriggerParams.damagePreventedByLifeLink > 0 && inputTriggerParams.damageType == Damage.Type.DirectAttack)
    {
      yield return inputTriggerParams.attacker.ApplyHeal(inputTriggerParams.unmodifiedDamage);
    }
  }
}
