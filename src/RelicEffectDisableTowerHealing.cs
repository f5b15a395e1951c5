/// <summary>
/// On acquisition, switches tower healing off in the relic-modified rules passed in, and shows no
/// editable parameters in the inspector.
/// </summary>
public sealed class RelicEffectDisableTowerHealing : RelicEffectBase, IRuleModifyingRelicAcquiredRelicEffect
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }

    public void OnRelicAcquired(RuleModifyingRelicAcquiredRelicEffectParams relicParams)
    {
        relicParams.relicModifiedRules.SetTowerHealingDisabled(true);
    }
}
