/*
 * Kills each target by sacrificing it. The test fails if any target is invalid according to
 * IsTargetValid. When ParamBool3 is set, it also fails when there are no targets at all. That flag
 * is cached in Setup, so Setup must run before testing or applying.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[SearchWindowPath("Damage")]
public sealed class CardEffectKill : CardEffectBase
{
    /// <summary>
    /// Cached from ParamBool3 in Setup and false until Setup runs.
    /// </summary>
    private bool shouldFailWithNoTargets;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions()
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamSubtype), new PropDescription("Target Subtype") },
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool3), new PropDescription("Should Fail With No Valid Targets") },
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);
        shouldFailWithNoTargets = cardEffectState.GetParamBool3();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        if (shouldFailWithNoTargets && cardEffectParams.targets.Count == 0)
            return false;

        // A single invalid target blocks the whole effect. With the flag off, an empty target list
        // passes.
        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (!IsTargetValid(cardEffectState, target, true))
            {
                return false;
            }
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (shouldFailWithNoTargets && cardEffectParams.targets.Count == 0)
            yield break;

        foreach (CharacterState target in cardEffectParams.targets)
        {
            // Targets are sacrificed one at a time, in list order, each finishing before the next
            // begins.
            yield return target.Sacrifice(cardEffectParams.playedCard, false, false);
        }
    }
}
