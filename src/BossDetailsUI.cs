/*
 * Fills a boss panel from a scenario and an optional mutator: title, description, icon, portrait,
 * the first enemy relic's icon and a tooltip list. Most widgets are checked first and skipped when
 * unassigned. A null scenario hides the panel instead of filling it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Displays the specified boss details (icon, portrait, name, description)
/// </summary>
public class BossDetailsUI : MonoBehaviour, IDataView<ScenarioData, MutatorData>, IDataViewBase
{
    [SerializeField]
    TMP_Text titleLabel;

    [SerializeField]
    TMP_Text descriptionLabel;

    [SerializeField]
    Image bossIcon;

    [SerializeField]
    Image bossPortraitImage;

    [SerializeField]
    RelicIconUI sinIcon;
    
    [SerializeField]
    protected TooltipProviderComponent tooltipProvider;

    /// <summary>
    /// Optional localized format key; when set, its text is used as a format string with the boss
    /// name as argument 0.
    /// </summary>
    [SerializeField]
    [LocalizedTextKey]
    string titleFormatKey;

    public virtual void Set(ScenarioData scenario, MutatorData mutator, int index = 0)
    {
        if (scenario == null)
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);

        string localizedBossName = scenario.GetBattleName();
        if (!string.IsNullOrEmpty(titleFormatKey))
        {
            localizedBossName = string.Format(titleFormatKey.Localize(), localizedBossName);
        }

        TextMeshProHelper.SetTextSafe(titleLabel, localizedBossName);
        TMP_Text descriptionText = GameObjectUtil.OrNull(descriptionLabel);
        if (descriptionText != null)
        {
            TextMeshProHelper.SetTextSafe(descriptionText, scenario.GetBattleDescription());
        }

        if (tooltipProvider)
        {
            // Only the first enemy relic is used; with none, the provider's tooltips are cleared
            // instead.
            if (scenario.GetEnemyRelicData().Length > 0)
            {
                RelicState sinRelicState = new RelicState(scenario.GetEnemyRelicData()[0]);
                TooltipGenerator.GetRelicTooltips(tooltipProvider.Tooltips, sinRelicState, StatusEffectManager.Instance, null, TooltipGenerator.OptionalFlags.DynamicInfo, null);
            }
            else
            {
                tooltipProvider.ClearTooltips();
            }
            
            // The boss title is inserted at index 0 after the relic step, so it leads the list; a
            // mutator tooltip is appended later and ends it.
            tooltipProvider.Tooltips.Insert(0, new TooltipContent(scenario.GetBattleName(), scenario.GetBattleDescription(), TooltipDesigner.TooltipDesignType.BossTitle));
        }

        if (bossIcon)
        {
            bossIcon.sprite = scenario.GetBossIcon();
        }

        if (sinIcon)
        {
            if (scenario.GetEnemyRelicData().Length > 0)
            {
                sinIcon.SetStatusEffectManager(StatusEffectManager.Instance);
                sinIcon.Set(scenario.GetEnemyRelicData()[0], 0);
            }
            else
            {
                sinIcon.Clear();
            }
        }

        if (bossPortraitImage)
        {
            bossPortraitImage.sprite = scenario.GetBossPortrait();
        }

        if (mutator != null && tooltipProvider)
        {
            tooltipProvider.Tooltips.Add(new TooltipContent(mutator.GetName(), mutator.GetDescription(), TooltipDesigner.TooltipDesignType.Negative));
        }
    }

    /// <summary>
    /// Hides the panel only; the widgets keep their last values until the next Set.
    /// </summary>
    public virtual void Clear()
    {
        gameObject.SetActive(false);
    }
}
