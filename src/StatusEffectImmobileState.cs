/*
 * Sets the movement speed to zero on every trigger test, which always succeeds.
 */
using LansaLix;
using LansaLix.Logging;

[SearchWindowPath("Core")]
public sealed class StatusEffectImmobileState : StatusEffectState
{
  public const string StatusId = "immobile";

  public override bool TestTrigger(InputTriggerParams inputTriggerParams, OutputTriggerParams outputTriggerParams, ICoreGameManagers coreGameManagers)
  {
    outputTriggerParams.movementSpeed = 0;
    return true;
  }
}
