/// <summary>
/// Scans every card in the saved deck, checking temporary upgrades before permanent ones. It passes
/// as soon as any upgrade's asset name equals the asset key of the upgrade stored by Setup, and
/// returns false for an empty deck or when nothing matches. Setup must run before testing, because
/// the key is read from the field it fills.
/// </summary>
public class FollowupConditionCardUpgradePresent : FollowupConditionBase
{
    private CardUpgradeData paramCardUpgradeData;
    public override bool IsConditionMet(ConditionParams conditionParams)
    {
        foreach (CardState card in conditionParams.saveManager.GetDeckState())
        {
            foreach (CardUpgradeState temporaryUpgrade in card.GetTemporaryCardStateModifiers().GetCardUpgrades())
            {
                if (temporaryUpgrade.GetAssetName() == paramCardUpgradeData.GetAssetKey())
                {
                    return true;
                }
            }
            foreach (CardUpgradeState permanentUpgrade in card.GetCardStateModifiers().GetCardUpgrades())
            {
                if (permanentUpgrade.GetAssetName() == paramCardUpgradeData.GetAssetKey())
                {
                    return true;
                }
            }
        }
        return false;
    }

    public override void Setup(FollowupConditionData data)
    {
        this.paramCardUpgradeData = data.ParamCardUpgradeData;
    }
}
