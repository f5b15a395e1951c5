/*
 * Removes a unit ability from every target character, unless a configured relic is active. The
 * skip check uses the relic that Setup caches from the effect state. ParamBool is passed to each
 * removal as the permanent flag, and the ability UI refresh runs once after all the removals.
 */
using System.Collections;
using UnityEngine;

[SearchWindowPath("Unit Abilities")]
public sealed class CardEffectRemoveAbility : CardEffectBase
{
    /// <summary>
    /// Null means no relic check, so the removal always proceeds.
    /// </summary>
    private RelicData skipIfRelicActive;

    public override PropDescriptions CreateEditorInspectorDescriptions() =>
        new PropDescriptions
        {
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool)] =
                new PropDescription("Permanent"),
            [CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamRelicData)] =
                new PropDescription("Skip if Relic Active"),
        };

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        this.skipIfRelicActive = cardEffectState.GetParamRelicData();
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers,
        ISystemManagers sysManagers)
    {
        MonsterManager monsterManager = coreGameManagers.GetMonsterManager();
        
        var relicManager = coreGameManagers.GetRelicManager();
        if (this.skipIfRelicActive != null && relicManager.HasRelicState(this.skipIfRelicActive.GetID()))
        {
            yield break;
        }

        var permanent = cardEffectState.GetParamBool();
        // Walks the targets from last to first and waits for each removal coroutine in turn.
        for (var index = cardEffectParams.targets.Count - 1; index >= 0; --index)
        {
            yield return cardEffectParams.targets[index].RemoveUnitAbility(permanent);
        }

        monsterManager.RefreshCharacterAbilityUI();
    }
}
