using UnityEngine;
using UnityEngine.UI;

/// <summary>A UI element that displays information about the boss battle of the current ScenarioData.</summary>
public sealed class BossTargetUI : MonoBehaviour
{
    [SerializeField] private Image bossTargetIcon;
    /// <summary>
    /// The shown code never reads this key; the tooltip title comes from the scenario's battle
    /// name.
    /// </summary>
    [SerializeField, LocalizedTextKey(false, true)] private string bossTargetTooltipTitleKey;

    private TooltipProviderComponent tooltipProvider;


    /// <summary>Sets the token icon and tooltip text.</summary>
    public void Set(ScenarioData bossScenario, bool isTitanTrialEnabled)
    {
        if (tooltipProvider == null)
        {
            // The provider is looked up lazily and cached, so Clear before any Set leaves it null
            // and skips clearing the tooltips.
            tooltipProvider = GetComponent<TooltipProviderComponent>();
        }

        // Don't display if scenario is null or there is no tooltip provider
        if (bossScenario == null || tooltipProvider == null)
        {
            // Returning early leaves the element's previous active state, icon and tooltips
            // untouched.
            return;
        }


        // Set tooltip text.
        gameObject.SetActive(true);
        bossTargetIcon.sprite = bossScenario.GetBossIcon();
        // Clearing before the sin tooltips are added keeps repeated Set calls from piling up
        // entries from earlier bosses.
        tooltipProvider.ClearTooltips();

        // If the boss has a sin, add its tooltips after the main tooltip.
        if (bossScenario.GetEnemyRelicData().Length > 0)
        {
            // Depending on whether our Titan Trial mod is enabled, use different data in the relic slot
            var relicData = isTitanTrialEnabled ? bossScenario.GetTitanTrialSin() : bossScenario.GetEnemyRelicData()[0];

            // Parse it into a usable relic state
            var sinToDisplay = new RelicState(relicData);

            // From the relic state, generate actual tooltips
            TooltipGenerator.GetRelicTooltips(tooltipProvider.Tooltips, sinToDisplay,                       // the relic itself
                StatusEffectManager.Instance, null,
                TooltipGenerator.OptionalFlags.DynamicInfo);
        }

        // We want the tooltip text to appear at the front of the tooltip, so insert it as the first entry.
        tooltipProvider.Tooltips.Insert(0, new TooltipContent(bossScenario.GetBattleName(), bossScenario.GetBattleDescription(), TooltipDesigner.TooltipDesignType.BossTitle));
    }

    /// <summary>Clears out the UI element, so it doesn't show anything.</summary>
    public void Clear()
    {
        if (tooltipProvider != null)
        {
            tooltipProvider.ClearTooltips();
        }
        // Clear does not null-check the icon; an unassigned bossTargetIcon throws here, just as it
        // would in Set.
        bossTargetIcon.sprite = null;
        gameObject.SetActive(false);
    }
}
