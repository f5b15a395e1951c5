/*
 * Gives each target the ability card stored in ParamCardData. Outside preview, if the first target
 * already has an ability, the combat manager's replacement coroutine runs on it before any ability
 * is set.
 */
using System.Collections;

[SearchWindowPath("Unit Abilities")]
public sealed class CardEffectSetUnitAbility : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardData), new PropDescription("Ability", "") }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // Only the first target is checked for an existing ability.
        if (!coreGameManagers.GetSaveManager().PreviewMode && cardEffectParams.targets.Count > 0
            && cardEffectParams.targets[0].GetUnitAbility() != null)
        {
            yield return coreGameManagers.GetCombatManager().TryUnitAbilityReplaceCoroutine(cardEffectParams.targets[0]);
        }

        // Assigns the ability from the last target to the first, passing false to each call.
        for (int i = cardEffectParams.targets.Count - 1; i >= 0; i--)
        {
            yield return cardEffectParams.targets[i].SetUnitAbility(cardEffectState.GetParamCardData(), false);
        }
    }
}
