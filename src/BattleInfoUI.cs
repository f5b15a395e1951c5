/*
 * Shows a battle's name, icon and description tooltip from its ScenarioData, or hides the panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BattleInfoUI : MonoBehaviour
{
    [SerializeField] private Image defaultIcon;
    [SerializeField] private Image bossIcon;
    [SerializeField] private TMP_Text label;
    [SerializeField] private TooltipProviderComponent battleDescriptionTooltipProvider;

    public void Show(ScenarioData scenarioData)
    {
        // Null data is logged, and the panel's visibility is left as it was.
        if (scenarioData == null)
        {
            LansaLix.Logging.Log.Error(LansaLix.Logging.LogGroups.UI, $"BattleInfoUI was passed null ScenarioData!");
            return;
        }
        gameObject.SetActive(true);
        
        // The boss icon is used only for boss difficulty with a sprite present; a boss without a
        // sprite falls back to the default icon.
        bool showBossIcon = scenarioData.GetDifficulty() == ScenarioDifficulty.Boss && scenarioData.GetBossIcon() != null;
        defaultIcon.gameObject.SetActive(!showBossIcon);
        bossIcon.gameObject.SetActive(showBossIcon);
        if (showBossIcon)
        {
            bossIcon.sprite = scenarioData.GetBossIcon();
        }

        label.SetTextSafe(scenarioData.GetBattleName());    
        
        // The tooltip has an empty title and carries only the battle description.
        battleDescriptionTooltipProvider.SetTooltipLocalized(
            string.Empty, 
            scenarioData.GetBattleDescription());
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
