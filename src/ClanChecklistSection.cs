/*
 * Shows one clan's checklist entry: its icon and name, champion portraits, either a level meter or
 * unlock progress, a victory item for pairing with each other eligible class, and a card mastery
 * meter. Set fills all of these from the save and clears any pending change state. SetChangeData
 * then takes the changes that belong to this clan, rewinds the level display and hands the other
 * changes to the victory items and the card meter. AnimateChangeCoroutine plays the changes in a
 * fixed order: level steps, victories, card mastery, then newly earned champion mastery. Because
 * victoryItems, currentLevel and levelIndicatorsToChange carry state between these calls,
 * SetChangeData must come after Set and before the animation.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class ClanChecklistSection : MonoBehaviour, IDataView<ClassData, SaveManager>
{
    [SerializeField]
    private Image clanIcon;

    [SerializeField]
    private Image clanRibbon;

    [SerializeField]
    private TextMeshProUGUI clanNameLabel;

    [Space]
    [SerializeField]
    private LevelIndicator levelIndicator;

    [SerializeField]
    private LayoutGroup levelIndicatorLayout;

    [SerializeField]
    private GameObject unlockConditionsRoot;

    [SerializeField]
    private TextMeshProUGUI unlockConditionsLabel;

    [SerializeField]
    private MeterUI unlockConditionsMeter;
    
    [SerializeField]
    private UnityEngine.UI.Image secondChampionLockedImage;

    [Space]
    [SerializeField]
    private LayoutGroup subclanVictoryLayout;
    
    [SerializeField]
    private LayoutGroup subclanVictoryLayoutCrew;

    [SerializeField]
    private List<ClanChecklistChampionUI> championPortraits = new List<ClanChecklistChampionUI>();

    [SerializeField]
    private CardMasteryMeter cardMasteryMeter;
    
    [SerializeField]
    private bool includeDlcContent;


    /// <summary>
    /// Set to the class last passed to Set; SetChangeData matches changes against its ID, and
    /// matches nothing while it is null.
    /// </summary>
    private ClassData classData;
    
    private int maxLevel;
    /// <summary>
    /// Assigned in SetUpClanLevel; SetLevelChangeData rewinds it to a change's old value and
    /// AnimateChangeCoroutine steps it back up.
    /// </summary>
    private int currentLevel;
    
    /// <summary>
    /// Null until SetUpSubclanVictories runs, which is why most readers guard it with
    /// IsNullOrEmpty.
    /// </summary>
    private List<SubclanVictoryItem> victoryItems;

    private List<LevelIndicator> levelIndicators;
    /// <summary>
    /// Segments emptied by SetLevelChangeData that the animation refills one level at a time; Set
    /// clears it.
    /// </summary>
    private List<LevelIndicator> levelIndicatorsToChange = new List<LevelIndicator>();

    /// <summary>
    /// Set by SetChangeData; when it is false, AnimateChangeCoroutine ends at once.
    /// </summary>
    private bool hasChangesToShow;

    public void Set(ClassData classData, SaveManager saveManager, int index = 0)
    {
        // A null class hides the whole section instead of showing stale data.
        if (classData == null)
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);

        this.classData = classData;
        bool isUnlocked = saveManager.IsClassUnlockedInMetagame(classData);

        SetupClassPortraits(saveManager, classData);
        
        clanIcon.sprite = classData.GetIconLarge();
        clanRibbon.color = classData.GetUIColorDark();

        TextMeshProHelper.SetLocKey(clanNameLabel, classData.GetTitleKey());

        levelIndicator.gameObject.SetActive(isUnlocked);
        // The segmented level layout is populated in SetUpClanLevel but kept hidden here; only the
        // single level indicator shows, and only for unlocked clans.
        levelIndicatorLayout.gameObject.SetActive(false);

        unlockConditionsRoot.gameObject.SetActive(!isUnlocked);

        // Champion index 1 gets a lock overlay while it is not yet available at the start of a
        // run.
        secondChampionLockedImage.gameObject.SetActive(!saveManager.IsChampionUnlockedWhenStartingRun(classData, 1));

        if (isUnlocked)
        {
            SetUpClanLevel(saveManager, classData);
        }
        else
        {
            TextMeshProHelper.SetLocKey(unlockConditionsLabel, classData.GetClassUnlockConditionKey());
            int unlockParam = classData.GetClassUnlockParam();
            // A positive unlock parameter shows progress as tracked value out of that parameter,
            // for example 3 of 5; zero or less hides the meter.
            if (unlockParam > 0)
            {
                int progress = saveManager.GetTrackedValue(classData.GetClassUnlockCondition());
                unlockConditionsMeter.ShowValueOutOfTotal(progress, unlockParam);
            }
            else
            {
                unlockConditionsMeter.gameObject.SetActive(false);
            }
        }

        // Victories are shown unless the clan requires Railforged and that DLC is not installed.
        if (classData.GetRequiredDlc() != DLC.Railforged || 
            classData.GetRequiredDlc() == DLC.Railforged && saveManager.IsDlcInstalled(DLC.Railforged))
        {
            SetUpSubclanVictories(saveManager, classData);
            subclanVictoryLayout.gameObject.SetActive(true);
        }
        else
        {
            subclanVictoryLayout.gameObject.SetActive(false);    
        }

        // The filter argument is null when includeDlcContent is set, and DLC.None otherwise.
        DLC? dlcToShow = includeDlcContent ? null : DLC.None;
        cardMasteryMeter.Set(saveManager.GetClassCardCollectionData(classData.GetID(), dlcToShow));

        // Runs after the victories and the card meter are set, because portrait mastery is read
        // from both.
        RefreshClassMastery();

        // Drops change state from any earlier SetChangeData so that a re-set section does not
        // animate stale changes.
        levelIndicatorsToChange.Clear();
        hasChangesToShow = false;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }

    private void SetupClassPortraits(SaveManager saveManager, ClassData classData)
    {
        for (int i = 0; i < championPortraits.Count; i++)
        {
            bool isUnlocked = saveManager.IsChampionUnlockedWhenStartingRun(classData, i);
            championPortraits[i].Set(isUnlocked, classData.GetChampionIcon(i), classData.GetChampionLockedIcon(i));   
        }
    }

    private void SetUpClanLevel(SaveManager saveManager, ClassData classData)
    {
        BalanceData balanceData = saveManager.GetBalanceData();
        string classId = classData.GetID();
        
        maxLevel = balanceData.GetMaximumClassLevel();
        currentLevel = saveManager.GetClassLevelInMetagame(classId);

        List<float> levelFillValues = new List<float>();
        // One fill value per level. Example: maxLevel 5, currentLevel 2 and 30 of 120 XP give [1,
        // 1, 0.25, 0, 0]. At max level no index equals currentLevel, so every value is 1.
        for (int i = 0; i < maxLevel; ++i)
        {
            if (i == currentLevel && balanceData.HasNextClassLevel(currentLevel))
            {
                int currentXp = saveManager.GetClassXP(classId);
                int maxXp = balanceData.GetXPRequiredForNextClassLevel(currentLevel);
                // The float cast keeps the division from truncating to 0.
                float percentage = currentXp / (float) maxXp;
                levelFillValues.Add(percentage);
            }
            else
            {
                levelFillValues.Add(i > currentLevel ? 0 : 1);
            }
        }

        levelIndicator.SetLevel(saveManager.GetClassLevelInMetagame(classId));
        // levelIndicators[i] stands for level i; SetLevelChangeData relies on this index match.
        levelIndicators = GameObjectUtil.PopulateViewList<float, LevelIndicator>(levelIndicatorLayout, levelFillValues);
    }
    
    private void SetUpSubclanVictories(SaveManager saveManager, ClassData mainClassData)
    {
        MetagameSaveData metagameSave = saveManager.GetMetagameSave();
        
        //Reset parent if necessary
        if(metagameSave.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew) && 
            subclanVictoryLayoutCrew != null && 
            subclanVictoryLayoutCrew.transform.childCount > 0)
        {
            ResetParentOfCrewVictoryItems();
        }
        
        string classId = mainClassData.GetID();
        List<SubclanVictoryItem.Data> dataList = new List<SubclanVictoryItem.Data>();
        // The list skips this clan itself, DLC classes when includeDlcContent is off, Railforged
        // classes when that DLC is not installed, and crew classes while the crew feature is
        // locked.
        foreach (ClassData subClassData in saveManager.GetBalanceData().GetClassDatas())
        {
            if (subClassData.GetID() == classId)
            {
                continue;
            }
            
            if(!includeDlcContent && subClassData.GetRequiredDlc() != DLC.None)
            {
                continue;
            }

            if (subClassData.GetRequiredDlc() == DLC.Railforged && 
                !saveManager.IsDlcInstalled(DLC.Railforged))
            {
                continue;
            }
            
            if (!metagameSave.IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew) && subClassData.IsCrew())
            {
                continue;
            }

            dataList.Add(new SubclanVictoryItem.Data(mainClassData, subClassData, metagameSave));
        }

        victoryItems = GameObjectUtil.PopulateViewList<SubclanVictoryItem.Data, SubclanVictoryItem>(subclanVictoryLayout, dataList);
    }

    private void RefreshClassMastery()
    {
        for (int i = 0; i < championPortraits.Count; i++)
        {
            championPortraits[i].SetMastered(ShowingFullClanMastery(i));
        }
    }

    private bool ShowingFullClanMastery(int championIndex)
    {
        // Full mastery for a champion needs at least one victory item, the clan at maxLevel, every
        // victory item showing its max-level victory for that champion, and a full card meter.
        if (victoryItems.IsNullOrEmpty() || currentLevel < maxLevel)
        {
            return false;
        }

        foreach (SubclanVictoryItem victoryItem in victoryItems)
        {
            if (!victoryItem.ShowingMaxLevelVictory(championIndex))
            {
                return false;
            }
        }

        return cardMasteryMeter.ShowingFullMastery();
    }

    public bool SetChangeData(IReadOnlyList<ChecklistChangeData> changes)
    {
        hasChangesToShow = false;

        foreach (var change in changes)
        {
            // Only changes whose main class is this clan are used.
            if (classData != null && change.mainClassId == classData.GetID())
            {
                // DLC changes are ignored unless includeDlcContent is set.
                if (!includeDlcContent && change.dlc != DLC.None)
                {
                    continue;
                }
                
                switch (change.feature)
                {
                    case ChecklistFeature.CardsMastered:
                        if (includeDlcContent || change.dlc == DLC.None)
                        {
                            cardMasteryMeter.SetChangeData(change);
                            hasChangesToShow = true;
                        }
                        break;
                    case ChecklistFeature.ClassLevel:
                        // Rewinds the level display to the change's old value and queues the
                        // segments to refill.
                        SetLevelChangeData(change);
                        hasChangesToShow = true;
                        break;
                    case ChecklistFeature.ClanComboVictory:
                        if (!victoryItems.IsNullOrEmpty())
                        {
                            foreach (var victoryItem in victoryItems)
                            {
                                // The |= keeps the flag true once any victory item accepts the
                                // change.
                                hasChangesToShow |= victoryItem.TrySetChangeData(change);
                            }
                        }
                        break;
                }
            }
        }

        if (hasChangesToShow)
        {
            // Recomputes portrait mastery from the state the changes left, which is the baseline
            // AnimateChangeCoroutine compares against.
            RefreshClassMastery();
        }
        
        return hasChangesToShow;
    }

    //For the smooth transition to another parent to occur, it should reset its parent to the default parent set inside the editor first
    //If it isn't reset, there'll be a ghost of the victory item in the previously parented transform
    private void ResetParentOfCrewVictoryItems()
    {
        if (!victoryItems.IsNullOrEmpty())
        {
            foreach (SubclanVictoryItem victoryItem in victoryItems)
            {
                // Only crew items that currently sit under the crew layout are moved; other items
                // are not touched.
                if (victoryItem.data != null &&
                    victoryItem.data.subClassData.IsCrew() && 
                    subclanVictoryLayoutCrew != null &&
                    victoryItem.transform.parent == subclanVictoryLayoutCrew.transform)
                {
                    victoryItem.transform.SetParent(subclanVictoryLayout.transform);
                }
            }
        }
    }
    
    /// <summary>
    /// Moves each crew victory item under the crew layout; does nothing when there are no items or
    /// no crew layout.
    /// </summary>
    public void ReparentCrewVictoryItems()
    {
        if (!victoryItems.IsNullOrEmpty())
        {
            foreach (SubclanVictoryItem victoryItem in victoryItems)
            {
                if (victoryItem.data != null &&
                    victoryItem.data.subClassData.IsCrew() && 
                    subclanVictoryLayoutCrew != null &&
                    victoryItem.transform.parent != subclanVictoryLayoutCrew.transform)
                {
                    victoryItem.transform.SetParent(subclanVictoryLayoutCrew.transform);
                }
            }
        }
    }

    private void SetLevelChangeData(ChecklistChangeData change)
    {
        // Example: old 2, new 4 sets the level display to 2, then empties segments 2 and 3 and
        // queues them, so the animation raises currentLevel to 3 and then to 4. Indices out of
        // range are skipped, and a new value at or below the old one queues nothing.
        currentLevel = change.oldValue;
        levelIndicator.SetLevel(change.oldValue);

        levelIndicatorsToChange.Clear();
        for (int i = change.oldValue; i < change.newValue; i++)
        {
            if (levelIndicators.HasIndex(i))
            {
                levelIndicators[i].SetFilled(false);
                levelIndicatorsToChange.Add(levelIndicators[i]);
            }
        }
    }

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        // Null when there are no victory items.
        return victoryItems.FirstOrDefault()?.gameObject.GetComponent<IGameUIComponent>();
    }

    public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> changeAppliedCallback)
    {
        if (!hasChangesToShow)
        {
            yield break;
        }

        // Mastery is recorded before animating so that only portraits which become mastered during
        // this animation get the mastery effect.
        List<bool> wasShowingFullMastery = new List<bool>();
        for (int i = 0; i < championPortraits.Count; i++)
        {
            wasShowingFullMastery.Add(ShowingFullClanMastery(i));
        }

        if (!levelIndicatorsToChange.IsNullOrEmpty())
        {
            foreach (var levelIndicatorToChange in levelIndicatorsToChange)
            {
                //Hold internal level var until the object is updated
                currentLevel++; 
                // currentLevel goes up before each step, so each queued segment animates to the
                // next level.
                yield return levelIndicator.AnimateChangeLevelCoroutine(currentLevel, timing, changeAppliedCallback);
            }
        }

        foreach (var victoryItem in victoryItems)
        {
            yield return victoryItem.AnimateChangeCoroutine(timing, changeAppliedCallback);
        }

        yield return cardMasteryMeter.AnimateChangeCoroutine(timing, changeAppliedCallback);

        for (int i = 0; i < championPortraits.Count; i++)
        {
            if (!wasShowingFullMastery[i] && ShowingFullClanMastery(i))
            {
                // Plays only for portraits that went from not mastered to mastered.
                yield return championPortraits[i].AnimateMasteryCoroutine(timing, changeAppliedCallback);
            }
        }
        
        // Final pause so the next section's animation does not start at once.
        yield return CoreUtil.WaitForSecondsOrBreak(timing.changeAnimationSpacing);
    }
}
