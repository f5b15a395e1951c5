/*
 * Fills a reward slot's icon and tooltip from either a map node or a relic. Both the icon and the
 * tooltip provider are optional and skipped when unassigned.
 */
using UnityEngine.UI;
using UnityEngine;
using TMPro;
using LansaLix;

public class RegionSelectionRewardDisplay : MonoBehaviour
{
    [SerializeField] private Image icon;
    [SerializeField] private TooltipProviderComponent tooltipProvider;
    [SerializeField] private GameUISelectableWithNavigation rewardSelectable;
    public GameUISelectableWithNavigation RewardSelectable => rewardSelectable;

    public void Setup(MapNodeData mapNodeData)
    {
        if (icon)
        {
            icon.sprite = mapNodeData.GetUIIcon();
        }

        if (tooltipProvider)
        {
            // Clearing first keeps a reused display from piling up tooltips from an earlier Setup.
            tooltipProvider.Tooltips.Clear();

            string tooltipTitle = mapNodeData.GetTooltipTitle();
            string tooltipBody = mapNodeData.GetTooltipBody();

            // One tooltip is added if either the title or the body has text; with neither, the
            // list stays empty.
            if (!tooltipTitle.IsNullOrEmpty() || !tooltipBody.IsNullOrEmpty())
            {
                tooltipProvider.Tooltips.Add(new TooltipContent(mapNodeData.GetTooltipTitle(), mapNodeData.GetTooltipBody(), TooltipDesigner.TooltipDesignType.Default));
            }
        }
    }

    public void Setup(RelicData relicData)
    {
        if (icon)
        {
            icon.sprite = relicData.GetIcon();
        }

        if (tooltipProvider)
        {
            tooltipProvider.Tooltips.Clear();

            // Relic tooltips come from a fresh state built around the data and are appended to the
            // provider's list with the dynamic-info flag.
            RelicState relicState = new RelicState(relicData);

            TooltipGenerator.GetRelicTooltips(tooltipProvider.Tooltips, relicState, StatusEffectManager.Instance, StatusEffectManager.Instance.GetRelicManager(), flags: TooltipGenerator.OptionalFlags.DynamicInfo);
        }
    }
}
