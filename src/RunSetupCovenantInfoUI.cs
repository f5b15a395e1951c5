/*
 * Shows covenant rank information for the chosen class pair. Initialize copies the current
 * ascension level from the metagame save into the SaveManager. SetVisible then shows the object
 * only when that level is above 0. UpdateRankListings rereads the level from the SaveManager and
 * builds one rank item per covenant at that level, marking the disabled ones. It then lists, for
 * each of the main class's two champions, the highest covenant won with this main and sub
 * combination.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

public sealed class RunSetupCovenantInfoUI : MonoBehaviour
{
    [SerializeField, LocalizedTextKey] string                     tooltipTitleFormat = string.Empty;
    [SerializeField, LocalizedTextKey] string                     lockedTooltipTitleFormat = string.Empty;
    [SerializeField, LocalizedTextKey] string                       covenantRankFormat = string.Empty;
    [SerializeField, LansaLix.AssertNotNull] Component                          rankInfoRoot;
    [SerializeField, LansaLix.AssertNotNull] RectTransform demoContainer;
    [SerializeField, LansaLix.AssertNotNull] TextMeshProUGUI                    maxCovenantLabel;

    /// <summary>
    /// Reused across updates and cleared before each build.
    /// </summary>
    StringBuilder stringBuilder = new StringBuilder();
    /// <summary>
    /// A value of -1 counts as locked in UpdateRankListings; like 0, it keeps the object hidden in
    /// SetVisible.
    /// </summary>
    int covenantLevel;
    List<MetagameSaveData.ClassCombinationWinData> currentCovenantLevels = new List<MetagameSaveData.ClassCombinationWinData>();

    public void Initialize(SaveManager saveManager)
    {
        if (saveManager == null)
        {
            return;
        }
        var record = saveManager.GetMetagameSave();
        if (record == null)
        {
            return;
        }

        covenantLevel = record.GetCurrentAscensionLevel();
        // Pushes the saved level into the SaveManager, which UpdateRankListings reads later.
        saveManager.SetAscensionLevel(covenantLevel);
    }

    public void SetVisible(bool isVisible)
    {
        gameObject.SetActive(isVisible && covenantLevel > 0);
    }

    public void UpdateRankListings(SaveManager saveManager, RunSetupClassLevelInfoUI mainClassInfoUI, RunSetupClassLevelInfoUI subClassInfoUI)
    {
        var record = saveManager.GetMetagameSave();
        
        covenantLevel = saveManager.GetAscensionLevel();
        currentCovenantLevels.Clear();
        // A random slot uses its RandomId, a class uses its id, and anything else uses an empty
        // string.
        var mainClassID = mainClassInfoUI.IsRandom ? mainClassInfoUI.RandomId : mainClassInfoUI.ClassData != null ? mainClassInfoUI.ClassData.GetID() : string.Empty;
        
        var subClassID = subClassInfoUI.IsRandom ? subClassInfoUI.RandomId : subClassInfoUI.ClassData != null ? subClassInfoUI.ClassData.GetID() : string.Empty;
        // Entry 0 and entry 1 match the champion indices used in the label loop below.
        currentCovenantLevels = new List<MetagameSaveData.ClassCombinationWinData>
        {
            record.GetClassCombinationWinAscensionLevel(mainClassID, subClassID,0),
            record.GetClassCombinationWinAscensionLevel(mainClassID, subClassID,1),
        };

        var covenants = saveManager.GetAllGameData().GetAllCovenantsForLevel(covenantLevel, true);
        var disabledCovenants = saveManager.GetAllGameData().GetAllDisabledCovenantsForLevel(covenantLevel);
        
        var items = GameObjectUtil.PopulateViewList<CovenantData, CovenantRankItemUI>(rankInfoRoot, covenants);

        foreach (var item in items)
        {
            bool disabled = false;
            // Compares each item against every disabled covenant; for example, with two disabled
            // covenants each item makes up to two comparisons.
            foreach (var d in disabledCovenants)
            {
                if (item.CovenantData == d)
                {
                    disabled = true;
                    break;
                }
            }
            
            item.SetDisabled(disabled);
        }

        //Max Covenant text
        if (maxCovenantLabel != null)
        {
            
            // When the level is locked, the label keeps whatever text it had.
            var locked = covenantLevel == -1;
            if (!locked)
            {
                stringBuilder.Clear();
                
                for (int i = 0; i < currentCovenantLevels.Count; i++)
                {
                    var covenantLevelFound = currentCovenantLevels[i];                    
                    // Adds a line only for a champion with a level above 0 and a champion card.
                    // For example, level 3 for champion 0 and 0 for champion 1 gives one line.
                    if (covenantLevelFound.highestAscensionLevel > 0 && mainClassInfoUI.ClassData != null && mainClassInfoUI.ClassData.GetChampionData(i).championCardData != null)
                    {
                        stringBuilder.AppendFormat("TextFormat_Colon".Localize(), mainClassInfoUI.ClassData.GetChampionData(i).championCardData.GetName(), string.Format(covenantRankFormat.Localize(), covenantLevelFound.highestAscensionLevel));
                        stringBuilder.AppendLine();
                        
                    }
                }
                TextMeshProHelper.SetTextSafe(maxCovenantLabel, stringBuilder.ToString(), true);                
            }
        }
    }

}
