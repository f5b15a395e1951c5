using System.Collections;

/// <summary>
/// Runs when gold changes. Test is called before Apply, which runs only if Test passed.
/// </summary>
public interface IAdjustGoldRelicEffect : IRelicEffect
{
    bool TestEffectAdjustGold(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
    IEnumerator ApplyEffectAdjustGold(RelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers);
}
