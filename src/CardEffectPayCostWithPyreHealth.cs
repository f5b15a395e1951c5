/*
 * Lets a card be paid for with pyre health instead of its normal cost. As a cost modifier it
 * records the cost left after other modifiers and reports a cost of 0. When applied, it damages
 * the pyre by that recorded cost minus a reduction taken from the integer parameter, then queues
 * an on-hit trigger on the pyre heart carrying that damage. GetModifiedCost has to run before
 * ApplyEffect; otherwise the recorded cost is still the 0 set in Setup.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Pyre")]
public class CardEffectPayCostWithPyreHealth : CardEffectBase, ICardEffectModifyCost
{
    private int _damageReduction;
    /// <summary>
    /// Written by GetModifiedCost and read by ApplyEffect; reset to 0 in Setup.
    /// </summary>
    private int _lastCostAfterOtherModifications;
    public override PropDescriptions CreateEditorInspectorDescriptions() => new PropDescriptions
        {
            {CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Damage Reduction")},
        };

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        _damageReduction = cardEffectState.GetParamInt();
        _lastCostAfterOtherModifications = 0;
    }

    public int GetModifiedCost(int originalCost, int costAfterOtherModifications)
    {
        _lastCostAfterOtherModifications = costAfterOtherModifications; // This calculation will only ever confirm the cost. cost fully will be set to 0
        return 0;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var saveManager = coreGameManagers.GetSaveManager();
        var playerManager = coreGameManagers.GetPlayerManager();

        // A recorded cost of 3 with a reduction of 1 deals 2; a reduction of 5 would give -2,
        // which is clamped to 0.
        var damageTotal = Mathf.Max(0, _lastCostAfterOtherModifications - _damageReduction); // Damage should not be negative (ex. damage of -2 would expand the pyre)
        playerManager.AdjustTowerHP(-damageTotal, true);
        var pyreHeart = coreGameManagers.GetRoomManager().GetPyreRoom().GetPyreHeart();
        
        // Queued rather than fired here, so on-hit reactions run when the combat manager processes
        // its trigger queue.
        coreGameManagers.GetCombatManager().QueueTrigger(pyreHeart, CharacterTriggerData.Trigger.OnHit, null, true, true, new CharacterState.FireTriggersData
        {
            paramInt = damageTotal,
            paramInt2 = 0, // armor damage
        });

        yield break;
    }
}
