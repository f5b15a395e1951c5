/*
 * Awards a fixed gold amount when a character trigger matches. TestCharacterTriggerEffect requires
 * the configured trigger, the configured source team, and every listed status effect on the
 * character. ApplyCharacterTriggerEffect shows the applied VFX on the character, adjusts gold, and
 * notifies the relic manager. Initialize rebuilds the status list from the effect data each time
 * it runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class RelicEffectGoldOnTrigger : RelicEffectBase, ICharacterActionRelicEffect
{
  [SerializeField]
  private int goldAmount;

  [SerializeField]
  private CharacterTriggerData.Trigger trigger;
  
  [SerializeField]
  private Team.Type sourceTeam;

  private List<string> statusEffects = new List<string>();

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Gold Amount") },
    { RelicEffectFieldNames.ParamTrigger.GetFieldName(), new PropDescription("Trigger") },
    { RelicEffectFieldNames.ParamSourceTeam.GetFieldName(), new PropDescription("Source Team") },
    { RelicEffectFieldNames.ParamStatusEffects.GetFieldName(), new PropDescription("Status Effects") },
    { RelicEffectFieldNames.AppliedVfx.GetFieldName(), new PropDescription("Applied VFX") },
  };

  public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, srcRelicData, relicEffectData);
    this.goldAmount = relicEffectData.GetParamInt();
    this.trigger = relicEffectData.GetParamTrigger();
    this.sourceTeam = relicEffectData.GetParamSourceTeam();

    // Cleared first so that running Initialize again does not append duplicate status ids.
    this.statusEffects.Clear();
    foreach (var effect in relicEffectData.GetParamStatusEffects())
    {
      this.statusEffects.Add(effect.statusId);
    }
  }


  public bool TestCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams,
    ICoreGameManagers coreGameManagers)
  {
    // The team is compared with ==, so only an exact team value matches.
    if (relicEffectParams.trigger == this.trigger &&
        relicEffectParams.characterState.GetTeamType() == this.sourceTeam)
    {
      // An empty status list passes this loop, leaving only the trigger and team to decide.
      foreach (var effect in this.statusEffects)
      {
        if (!relicEffectParams.characterState.HasStatusEffect(effect))
        {
          return false;
        }
      }
      
      // For OnDeath, a character that is still alive is rejected unless paramInt is 1; a dead
      // character passes this check.
      if (this.trigger == CharacterTriggerData.Trigger.OnDeath &&
          relicEffectParams.characterState.IsAlive &&
          relicEffectParams.paramInt != 1)
      {
        return false;
      }

      return true;
    }

    return false;
  }
  
  public IEnumerator ApplyCharacterTriggerEffect(CharacterTriggerRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    // Show VFX
    CharacterState sourceCharacter = relicEffectParams.characterState;
    // Skipped when the trigger carries no character.
    sourceCharacter?.GetCharacterUI().ShowEffectVFX(sourceCharacter, this._srcRelicEffectData.GetAppliedVfx(), 0, CharacterUI.EffectVfxReason.None);

    
    // AdjustGold is yielded, so the notification waits until the gold change finishes.
    yield return coreGameManagers.GetPlayerManager().AdjustGold(this.goldAmount);
    this.NotifyRelicTriggered(coreGameManagers.GetRelicManager(), relicEffectParams.characterState);
  }
}
