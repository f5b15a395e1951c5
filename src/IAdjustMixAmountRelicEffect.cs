/// <summary>
/// Changes how many mixes a mix card makes and how many choices each offers.
/// </summary>
public interface IAdjustMixAmountRelicEffect : IRelicEffect
{
    bool CheckConditionsAndNotifyTriggered(ICoreGameManagers coreGameManagers);
    int GetAdditionalMixAmount();
    int GetAdditionalMixes();
    int GetMixAmountsForAdditionalMixes();
}
