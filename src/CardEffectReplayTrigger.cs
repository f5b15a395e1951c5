/*
 * Replays the configured battle trigger for the monster side through the combat manager, passing
 * along the selected room, the played card, the self target and the drop location. Both methods
 * fix the owner to monsters, so the random-target query checks the same triggers that a replay
 * would fire.
 */
using System.Collections;

[SearchWindowPath("Triggers")]
public sealed class CardEffectReplayTrigger : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamTrigger),
                new PropDescription("Trigger", "")
            }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Nothing is replayed without a self target.
        if(cardEffectState != null && cardEffectParams != null && cardEffectParams.selfTarget != null)
        {
            Team.Type triggerOwner = Team.Type.Monsters;
            CharacterTriggerData.Trigger trigger = cardEffectState.GetParamTrigger();

            yield return coreGameManagers.GetCombatManager().ReplayBattleTriggers(triggerOwner, trigger, cardEffectParams.selectedRoom, cardEffectParams.playedCard, cardEffectParams.selfTarget, cardEffectParams.dropLocation);
        }
    }
    public override bool HasRandomTarget(CardEffectState cardEffectState, CombatManager combatManager)
    {
        Team.Type triggerOwner = Team.Type.Monsters;
        CharacterTriggerData.Trigger trigger = cardEffectState.GetParamTrigger();

        // Reports a random target when any monster battle trigger of this kind has random effects.
        return combatManager.GetAnyBattleTriggerEffectsRandom(triggerOwner, trigger);
    }
}
