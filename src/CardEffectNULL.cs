/*
 * Performs no game action of its own. It validates targets and can hand its first target on
 * through the params. Setup copies three settings from the state into fields: ignore targeting, a
 * forwarding mode, and whether an empty target list is acceptable. TestEffect fails on any invalid
 * target, and with no targets it passes only when targetless is set. ApplyEffect may then replace
 * the params' self target with the first target.
 */
using System.Collections;

[SearchWindowPath("Misc")]
public sealed class CardEffectNULL : CardEffectBase
{
    /// <summary>
    /// Read from the additional integer parameter by a direct cast, so 0 is None and 1 is
    /// ForwardAsSelfTarget.
    /// </summary>
    public enum TargetForwarding
    {
        None,
        ForwardAsSelfTarget
    }

    /// <summary>
    /// Set only in Setup and read through ShouldIgnoreLastTarget.
    /// </summary>
    private bool shouldIgnoreTargeting;
    private TargetForwarding targetForwarding;
    private bool targetless;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool),
                new PropDescription("Ignore Targeting")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt),
                new PropDescription("Target Forwarding",
                    "Optionally pass target collected by this CardEffect to other CardEffects listed on card", typeof(TargetForwarding))
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamBool2),
                new PropDescription("Targetless",
                    "Doesn't need any targets. Used to play VFX in room for scourge cards." )
            }
        };
    }

    public override void Setup(CardEffectState cardEffectState)
    {
        base.Setup(cardEffectState);

        shouldIgnoreTargeting = cardEffectState.GetParamBool();
        targetForwarding = (TargetForwarding)cardEffectState.GetAdditionalParamInt();
        targetless = cardEffectState.GetParamBool2();
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers)
    {
        foreach (var target in cardEffectParams.targets)
        {
            if (!IsTargetValid(cardEffectState, target))
            {
                return false;
            }
        }

        // An empty list passes the loop above trivially, so for no targets the targetless flag
        // alone decides.
        if (cardEffectParams.targets.Count <= 0)
        {
            return targetless;
        }

        return true;
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        if (targetForwarding == TargetForwarding.ForwardAsSelfTarget)
        {
            // Writes into the params object passed in, replacing its self target with the first
            // collected target.
            cardEffectParams.selfTarget = cardEffectParams.targets[0];
        }

        yield return null;
    }

    public bool ShouldIgnoreLastTarget()
    {
        return shouldIgnoreTargeting;
    }
}
