/*
 * Stops the character from attacking or healing while the status holds, unless it also has spark.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Clan")]
public sealed class StatusEffectInertState : StatusEffectState
{
  public const string StatusId = "inert";

  public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    // Returns true only when it actually turns the flag off.
    if (inputTriggerParams.canAttackOrHeal && !inputTriggerParams.associatedCharacter.HasStatusEffect("spark"))
    {
      outputTriggerParams.canAttackOrHeal = false;
      return true;
    }

    return false;
  }
}
