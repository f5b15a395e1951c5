/*
 * Awards gold scaled by how many stacks of the listed status effects a triggering character
 * carries. The test requires the configured trigger and team, rejects living characters on
 * OnDeath, and needs a positive stack total. The apply step shows the VFX, sums the stacks again,
 * and grants the multiplier times that total before notifying.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class RelicEffectGoldOnTriggerScaledByStatusCount : RelicEffectBase, ICharacterActionRelicEffect
{
  private int goldAmountMultiplier;

  private readonly List<string> statusEffects = new List<string>();

  private CharacterTriggerData.Trigger trigger;
  private Team.Type sourceTeam;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Gold Amount Multiplier") },
    { RelicEffectFieldNames.ParamTrigger.GetFieldName(), new PropDescription("Trigger") },
    { RelicEffectFieldNames.ParamSourceTeam.GetFieldName(), new PropDescription("Source Team") },
    { RelicEffectFieldNames.ParamStatusEffects.GetFieldName(), new PropDescription("Status Effects") },
    { RelicEffectFieldNames.AppliedVfx.GetFieldName(), new PropDescription("Applied VFX") },
  };

  public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, srcRelicData, relicEffectData);
    this.goldAmountMultiplier = relicEffectData.GetParamInt();
    this.trigger = relicEffectData.GetParamTrigger();
    this.sourceTeam = relicEffectData.GetParamSourceTeam();

    // Cleared first so that running Initialize again does not duplicate status ids, which would
    // double-count their stacks.
    this.statusEffects.Clear();
    foreach (var effect in relicEffectData.GetParamStatusEffects())
    {
      this.statusEffects.Add(effect.statusId);
    }
  }


  public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var stackCount = 0;
    if (relicEffectParams.trigger == this.trigger &&
        relicEffectParams.characterState.GetTeamType() == this.sourceTeam)
    {
      // There is no paramInt exception here: a living character always fails an OnDeath trigger.
      if (this.trigger == CharacterTriggerData.Trigger.OnDeath &&
          relicEffectParams.characterState.IsAlive)
      {
        return false;
      }

      // Stacks of every listed status are added together, so an empty list gives zero and the test
      // fails.
      foreach (var effect in this.statusEffects)
      {
        stackCount += relicEffectParams.characterState.GetStatusEffectStacks(effect);
      }

      return stackCount > 0;
    }

    return false;
  }

  public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    var sourceCharacter  = relicEffectParams.characterState;
    if (sourceCharacter != null)
    {
      sourceCharacter.GetCharacterUI().ShowEffectVFX(sourceCharacter, this._srcRelicEffectData.GetAppliedVfx(), 0, CharacterUI.EffectVfxReason.None);
    }
    
    // Stacks are recounted rather than carried over from the test, so they reflect the character's
    // state when the effect applies.
    var stackCount =0;
    foreach (var effect in this.statusEffects)
    {
      stackCount += relicEffectParams.characterState.GetStatusEffectStacks(effect);
    }
    
    // For example, a multiplier of 2 with 3 stacks of one status and 1 of another pays 2 * 4 = 8
    // gold.
    yield return coreGameManagers.GetPlayerManager().AdjustGold(this.goldAmountMultiplier * stackCount);
    this.NotifyRelicTriggered(coreGameManagers.GetRelicManager(), relicEffectParams.characterState);
  }
}
