/*
 * Drives a battle node on the map: it switches the enabled effects and the button, swaps in a
 * scenario-specific icon prefab, picks tooltip text by difficulty, and shows a button hint only
 * while the node is both hint-enabled and selected. Selection arrives through the base class's
 * select and deselect handlers, which call SetSelected. The two hint flags let either
 * ToggleButtonHint or a selection change refresh the hint.
 */
using LansaLix;
using UnityEngine;

public class MapBattleNodeUI : MapNodeUIBase
{
    [SerializeField]
    private BattleNodeIcon nodeIcon;
    [SerializeField]
    private GameObject enabledFxRoot;
    [SerializeField]
    private ParticleSystem activatedFx;
    [SerializeField] private TooltipProviderComponent tooltipProvider;
    [SerializeField] private GameUIControlMapping buttonHint;

    [Space]
    [SerializeField]
    [LocalizedTextKey]
    private string defaultTooltipTitle;
    [SerializeField]
    [LocalizedTextKey]
    private string defaultTooltipContent;
    
    private bool isBoss;
    private bool isSelected;

    private bool enableButtonHint;
    
    public void SetState(bool enabled, bool showTooltips)
    {
        enabledFxRoot.SetActive(enabled);
        nodeIcon.SetState(enabled);
            
        // A disabled node keeps its button interactable when tooltips are requested.
        SetButtonInteractable(enabled || showTooltips);
    }

    public void SetScenario(ScenarioData scenario, bool complete)
    {
        if(scenario?.GetMapNodePrefab() != null)
        {
            // The scenario's prefab replaces the serialized icon. It takes the old icon's parent
            // and local position, then the old icon is destroyed and nodeIcon points at the new
            // component, so later calls reach the replacement.
            GameObject battleNodeIconGameObject = Instantiate(scenario.GetMapNodePrefab());
            battleNodeIconGameObject.transform.SetParent(nodeIcon.transform.parent);
            battleNodeIconGameObject.transform.localPosition = nodeIcon.transform.localPosition;
            battleNodeIconGameObject.transform.localScale = Vector3.one;
            
            Destroy(nodeIcon.gameObject);
            nodeIcon = battleNodeIconGameObject.GetComponent<BattleNodeIcon>();
        }
        
        // A null scenario hides the icon, but SetComplete is still applied to it.
        nodeIcon.gameObject.SetActive(scenario != null);
        nodeIcon.SetComplete(complete);

        if (tooltipProvider && scenario != null)
        {
            // Boss scenarios show their own battle name and description; every other difficulty
            // uses the serialized default title and content.
            if (scenario.GetDifficulty() == ScenarioDifficulty.Boss)
            {
                tooltipProvider.SetTooltipLocalized(scenario.GetBattleName(), scenario.GetBattleDescription(), TooltipDesigner.TooltipDesignType.Default, false);
            }
            else
            {
                tooltipProvider.SetTooltip(defaultTooltipTitle, defaultTooltipContent);
            }
        }
    }

    public void SetHovered(bool hovered)
    {
        nodeIcon.SetHovered(hovered);
    }

    protected override void SetSelected(bool selected)
    {
        nodeIcon.SetSelected(selected);
        isSelected = selected;
        RefreshButtonHint();
    }

    public void Activate()
    {
        activatedFx.Play();
    }

    public void ToggleButtonHint(bool enable)
    {
        enableButtonHint = enable;
        RefreshButtonHint();
    }

    private void RefreshButtonHint()
    {
        buttonHint.OrNull()?.SetActive(enableButtonHint && isSelected);
    }

    internal void DisableInteractionWithoutChangingState()
    {
        SetButtonInteractable(false);
        enabledFxRoot.SetActive(false);
    }
}
