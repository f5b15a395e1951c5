/*
 * Lets the player choose which player stat to view and how to filter it, and publishes each choice
 * through a shared PlayerStatFocus. Setup fills whichever optional controls are assigned: a class
 * dropdown, a class filter, and a covenant-level bucket filter. It then restores the default state
 * and subscribes to their change signals. The five stat buttons behave as a radio group, and the
 * win-streak button swaps the class filter for the covenant-level filter. Every change rewrites
 * PlayerStatFocus and raises SortOptionsChangedSignal, so listeners read the current choice from
 * that one object.
 */
using LansaLix;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StatsSortOptionsUI : MonoBehaviour
{
    /// <summary>
    /// One instance for this component's lifetime; listeners read it after SortOptionsChangedSignal
    /// fires.
    /// </summary>
    public PlayerStatFocus PlayerStatFocus { get; } = new PlayerStatFocus();

    [SerializeField] private GameUISelectableDropdown classDropdown;

    [SerializeField] private OptionsFilterUI classFilterUI;
    [SerializeField] private OptionsFilterUI covenantLevelFilterUI;

    [SerializeField] private GameUISelectableButton ascensionLevelButton;
    [SerializeField] private GameUISelectableButton scoreButton;
    [SerializeField] private GameUISelectableButton winCountButton;
    [SerializeField] private GameUISelectableButton winStreakButton;
    [SerializeField] private GameUISelectableButton endlessBattlesButton;

    [Space]
    [SerializeField] private float allClassesFilterOptionWidth;

    [Space]
    [SerializeField, LocalizedTextKey] private string allClassesOptionKey;

    /// <summary>
    /// Localized all-classes text, which is always entry 0 of the dropdown.
    /// </summary>
    private string _defaultClassOptionValue;
    private List<string> _classOptions = new List<string>();
    private IReadOnlyList<ClassData> _classDatas;
    private ClassFilter classFilter;
    private BucketFilter covenantLevelFilter;

    private bool isViewingWinStreak;
    /// <summary>
    /// Last dropdown index: 0 means all classes and index i means _classDatas[i - 1].
    /// </summary>
    private int classDropdownIndex;

    public IGameUIComponent GetDefaultGameUISelectable()
    {
        return ascensionLevelButton;
    }

    public Signal SortOptionsChangedSignal = new Signal();

    public void Setup(IReadOnlyList<ClassData> classDatas, SaveManager saveManager)
    {
        _defaultClassOptionValue = allClassesOptionKey.Localize();
        _classDatas = classDatas;

        if (classDropdown)
        {
            List<string> classOptions = new List<string>() { _defaultClassOptionValue };
            // Class titles follow the all-classes entry in _classDatas order, which is the offset
            // DispatchSortOptions undoes with classDropdownIndex - 1.
            classOptions.AddRange(_classDatas.Select((c) => { return c.GetTitle(); }));
            classDropdown.SetOptions(classOptions);
        }

        if (classFilterUI)
        {
            classFilter = new ClassFilter(classDatas, new OptionsFilter.OptionDisplay(allClassesOptionKey.Localize(), "", ""), saveManager);
            classFilterUI.SetUp(classFilter);

            // Make first filter option class wider
            var filterContainer = classFilterUI.transform.GetChild(0);
            // Requires the filter UI's first child to be the all-classes option container and to
            // carry a LayoutElement.
            filterContainer.GetComponent<UnityEngine.UI.LayoutElement>().preferredWidth = allClassesFilterOptionWidth;
            // Passing true also switches swappers on inactive children.
            SpriteSwapper[] spriteSwapperComponents = filterContainer.GetComponentsInChildren<SpriteSwapper>(true);
            foreach (SpriteSwapper spriteSwapperComponent in spriteSwapperComponents)
            {
                spriteSwapperComponent.SetAlternativeSprite(true);
            }
        }

        if (covenantLevelFilterUI)
        {
            List<(int, bool)> buckets = new List<(int, bool)>();

            // Each start level becomes one bucket with the flag false; with the true final boss
            // unlocked, three start levels yield four buckets, and the fourth repeats the third
            // level with the flag true.
            foreach(int bucketStartLevel in MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS)
            {
                buckets.Add((bucketStartLevel, false));
            }

            if(saveManager.IsTrueFinalBossFeatureUnlocked())
            {
                buckets.Add((MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS[MetagameSaveData.WINSTREAK_BUCKET_START_LEVELS.Count - 1], true));
            }

            covenantLevelFilter = new BucketFilter(buckets);
            covenantLevelFilterUI.SetUp(covenantLevelFilter);
        }

        // The reset runs before the listeners below are added, so it raises no dispatch through
        // these handlers.
        SetDefaultUIState();

        GameObjectUtil.OrNull(classDropdown)?.optionChosenSignal.AddListener(HandleClassChosen);
        GameObjectUtil.OrNull(classFilterUI)?.FilterChangedSignal.AddListener(HandleClassFilterChanged);
        GameObjectUtil.OrNull(covenantLevelFilterUI)?.FilterChangedSignal.AddListener(HandleCovenantLevelFilterChanged);
    }

    private void SetDefaultUIState()
    {
        GameObjectUtil.OrNull(classDropdown)?.SetValue(_defaultClassOptionValue);
        GameObjectUtil.OrNull(classFilterUI)?.Clear();
        GameObjectUtil.OrNull(covenantLevelFilterUI)?.Clear();
        SetButtonActivated(ascensionLevelButton, true);
        SetButtonActivated(scoreButton, false);
        SetButtonActivated(winCountButton, false);
        SetButtonActivated(winStreakButton, false);
        SetButtonActivated(endlessBattlesButton, false);

        // The default view is ascension level with the class filter shown; nothing is dispatched
        // here.
        isViewingWinStreak = false;
        ToggleFilter(isViewingWinStreak);

        PlayerStatFocus.StatType = PlayerStatFocus.PlayerStatType.AscensionLevel;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        // Dropdown and filter handle their own state
        if (classDropdown != null && classDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || classFilterUI != null && classFilterUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
            || covenantLevelFilterUI != null && covenantLevelFilterUI.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        // Buttons are tried in a fixed order and the first one whose TryTrigger succeeds handles
        // the input; returning false leaves the input to the caller.
        if(ascensionLevelButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleStatTypeButton(ascensionLevelButton, PlayerStatFocus.PlayerStatType.AscensionLevel);
            return true;
        }

        if (scoreButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleStatTypeButton(scoreButton, PlayerStatFocus.PlayerStatType.Score);
            return true;
        }

        if (winCountButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleStatTypeButton(winCountButton, PlayerStatFocus.PlayerStatType.WinCount);
            return true;
        }

        if (winStreakButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleStatTypeButton(winStreakButton, PlayerStatFocus.PlayerStatType.WinStreak);
            return true;
        }

        if (endlessBattlesButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            HandleStatTypeButton(endlessBattlesButton, PlayerStatFocus.PlayerStatType.EndlessBattlesWon);
            return true;
        }

        return false;
    }

    private void HandleStatTypeButton(GameUISelectableButton selectedButton, PlayerStatFocus.PlayerStatType statType)
    {
        // The stat type is set before DispatchSortOptions, so listeners see the new type together
        // with the filters.
        PlayerStatFocus.StatType = statType;

        // Only the pressed button becomes Active and the other four go Idle.
        SetButtonActivated(ascensionLevelButton, ascensionLevelButton == selectedButton);
        SetButtonActivated(scoreButton, scoreButton == selectedButton);
        SetButtonActivated(winCountButton, winCountButton == selectedButton);
        SetButtonActivated(winStreakButton, winStreakButton == selectedButton);
        SetButtonActivated(endlessBattlesButton, endlessBattlesButton == selectedButton);

        // Pressing the win-streak button sets this true, which shows the covenant-level filter and
        // makes the dispatch use bucket values instead of a class.
        isViewingWinStreak = selectedButton == winStreakButton;

        ToggleFilter(isViewingWinStreak);
        DispatchSortOptions();
    }

    private void SetButtonActivated(GameUISelectableButton button, bool activated)
    {
        button.SetState(activated ? GameUISelectableButton.State.Active : GameUISelectableButton.State.Idle, false);
    }

    /// <summary>
    /// Both filter UIs must be assigned here, and exactly one of them is active at a time.
    /// </summary>
    private void ToggleFilter(bool showCovenantLevelFilter)
    {
        classFilterUI.gameObject.SetActive(!showCovenantLevelFilter);
        covenantLevelFilterUI.gameObject.SetActive(showCovenantLevelFilter);
    }

    private void HandleClassChosen(int index, string value)
    {
        // Only the index is kept, because DispatchSortOptions maps it back to _classDatas.
        classDropdownIndex = index;
        DispatchSortOptions();
    }

    private void HandleClassFilterChanged()
    {
        DispatchSortOptions();
    }

    private void HandleCovenantLevelFilterChanged()
    {
        DispatchSortOptions();
    }

    private void DispatchSortOptions()
    {
        // In the win-streak view the class is cleared and the selected bucket's start level and
        // true-final-boss flag are used.
        if (isViewingWinStreak)
        {
            PlayerStatFocus.WinStreakBucketStartLevel = covenantLevelFilter.GetSelectedValue();
            PlayerStatFocus.WinStreakTrueFinalBoss = covenantLevelFilter.GetForTrueFinalBossStreak();
            PlayerStatFocus.ClassId = null;
        }
        else
        {
            // -1 and false mark that no win-streak bucket applies.
            PlayerStatFocus.WinStreakBucketStartLevel = -1;
            PlayerStatFocus.WinStreakTrueFinalBoss = false;

            // The class comes from the class filter when the covenant-level filter UI exists, and
            // otherwise from the dropdown, where index 0 gives null and index 2 gives
            // _classDatas[1].
            if (covenantLevelFilterUI)
            {
                PlayerStatFocus.ClassId = classFilter.GetSelectedClass()?.GetID();
            }
            else if (classDropdown)
            {
                PlayerStatFocus.ClassId = classDropdownIndex == 0 ? null : _classDatas[classDropdownIndex - 1].GetID();
            }
        }

        // Fires after every field is written, so listeners read a consistent focus.
        SortOptionsChangedSignal.Dispatch();
    }
}
