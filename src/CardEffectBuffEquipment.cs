/*
 * Applies one card upgrade to the equipment each target holds. Without a parent equipment every
 * piece matches; with one, only that piece does. Each match gets its own new upgrade state.
 * Outside preview mode, the upgrade is made permanent on the equipment, and for a few known cards
 * and upgrades its attack gain is added to a run stat. The unit then receives the upgrade and a
 * notification.
 */
#region

using LansaLix.Loading;
using System.Collections;
using LansaLix;

#endregion

[SearchWindowPathAttribute("Equipment")]
public class CardEffectBuffEquipment : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardUpgradeData upgrade = cardEffectState.GetParamCardUpgradeData();

        foreach (CharacterState target in cardEffectParams.targets)
        {
            foreach (CardState equipment in target.GetEquipment())
            {
                // With no parent equipment, every piece of equipment on every target is upgraded.
                if (cardEffectState.GetParentEquipment() == null || cardEffectState.GetParentEquipment() == equipment)
                {
                    // A fresh state is made for each piece of equipment, so no two pieces share
                    // one upgrade state.
                    CardUpgradeState upgradeState = new CardUpgradeState();
                    upgradeState.Setup(upgrade, false, cardEffectParams.isFromHiddenTrigger);

                    if (!coreGameManagers.GetSaveManager().PreviewMode)
                    {
                        equipment.ApplyPermanentUpgrade(upgradeState, coreGameManagers.GetSaveManager());

                        RunStatsData saveStats = coreGameManagers.GetAllGameData().GetRunStatsData();

                        // These branches exclude each other. When the target was spawned by the
                        // champion card, its gain counts only toward that stat, even if the
                        // upgrade is also one of the two listed below.
                        if (target.GetSpawnerCard() != null && target.GetSpawnerCard().GetCardDataID() == saveStats.GetBaronGraelChampionCard().GetID())
                        {
                            coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.BaronGraelEquipmentAttackGain, upgradeState.GetAttackDamage());
                        }
                        else if (upgradeState.GetCardUpgradeDataId() == saveStats.GetAdvancedGrowthUpgrade().GetID())
                        {
                            coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.AdvancedGrowthAttackGain, upgradeState.GetAttackDamage());
                        }
                        else if (upgradeState.GetCardUpgradeDataId() == saveStats.GetBloodApexUpgrade().GetID())
                        {
                            coreGameManagers.GetSaveManager().IncrementRunStat(RunStat.StatType.BloodApexAttackGain, upgradeState.GetAttackDamage());
                        }
                    }

                    // This still runs in preview mode; only the permanent upgrade and the stats
                    // above are skipped there.
                    yield return target.ApplyCardUpgrade(upgradeState);
                    CardEffectAddCardUpgradeToUnits.ShowNotificationForUpgrade(upgradeState, target, coreGameManagers, sysManagers);
                }
            }
        }
    }

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamCardUpgradeData), new PropDescription("Upgrade", "")}
        };
    }
}
