/*
 * Fills a challenge's detail panel from a StartingConditions record and turns the panel's edited
 * state back into a new StartingConditions. Set must run first: it fills the class and pyre-heart
 * dropdowns, initializes the main-class, subclass and pyre-heart panels, and decides whether the
 * mutator and covenant sections show. It also subscribes to the panels' edit buttons. Those open a
 * dropdown and remember which panel is being edited, so the dropdown's choice callback (SetClass
 * or SetPyreHeart) knows where to write. ClassChangedSignal and PyreHeartChangedSignal fire after
 * those writes so listeners can react. CreateStartingConditions reads the current panel state, and
 * OnDestroy drops the subscriptions Set made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeDetailsUI : MonoBehaviour
{
    [SerializeField, AssertNotNull] ClassLevelInfoUI mainClassInfo = default;
    [SerializeField, AssertNotNull] ClassLevelInfoUI subClassInfo = default;
    [SerializeField, AssertNotNull] PyreHeartInfoUI pyreHeartInfo = default;
    [SerializeField, AssertNotNull] MutatorSelectionUI mutatorRoot = default;
    [SerializeField, AssertNotNull] CovenantSelectionUI covenantSelection = default;
    [SerializeField, AssertNotNull] ClassSelectionDropdown classDropdown = default;
    [SerializeField, AssertNotNull] PyreHeartSelectionDropdown pyreHeartDropdown = default;
    [SerializeField, AssertNotNull] GameObject covenantRoot = default;

    /// <summary>
    /// Set by Set. When false, ApplyScreenInput stops before the dropdowns and covenant selector,
    /// and the panels are initialized read-only.
    /// </summary>
    private bool editable = false;

    /// <summary>
    /// Remembers which class panel opened the class dropdown, so SetClass knows which slot to
    /// write; it stays null until an edit button fires.
    /// </summary>
    private ClassLevelInfoUI editingClassUI = null;
    /// <summary>
    /// The pyre heart shown when the dropdown opened. SetPyreHeart falls back to it when the
    /// dropdown reports null, and ignores choices while it is null.
    /// </summary>
    private CharacterData editingPyreHeartCharacterData = null;
    
    public readonly Signal ClassChangedSignal = new Signal();
    public readonly Signal PyreHeartChangedSignal = new Signal();

    private SaveManager SaveManager => AllGameManagers.Instance.GetSaveManager();
    private AllGameData AllGameData => AllGameManagers.Instance.GetAllGameData();
    private BalanceData BalanceData => AllGameData.GetBalanceData();

    public IGameUIComponent GetDefaultGameUISelectable() => mainClassInfo.GetDefaultGameUISelectable();

    public void Set(StartingConditions data, RunType runType, bool editable,
        ScreenManager screenManager, StatusEffectManager statusEffectManager)
    {
        this.editable = editable;

        // Each call to Set adds its listeners again, so Set is expected to run once per panel
        // instance.
        IReadOnlyList<ClassData> classDatas = SaveManager.GetBalanceData().GetClassDatas();
        classDropdown.Initialize(classDatas);
        classDropdown.classChosenSignal.AddListener(SetClass);

        // With no stored class, the first two balance classes fill the main and sub slots at
        // champion index 0, which needs at least two class entries.
        if (string.IsNullOrEmpty(data.ClassId))
        {
            mainClassInfo.Initialize(classDatas[0], 0, editable, SaveManager, screenManager);
            subClassInfo.Initialize(classDatas[1], 0, editable, SaveManager, screenManager);
        }
        else
        {
            mainClassInfo.Initialize(AllGameData.FindClassData(data.ClassId), 
                data.MainChampionIndex, editable, SaveManager, screenManager);
            subClassInfo.Initialize(AllGameData.FindClassData(data.SubclassId), 
                data.SubChampionIndex, editable, SaveManager, screenManager);
        }

        List<CharacterData> pyreHeartList = BalanceData.GetPyreHeartCharacterDatas();
        pyreHeartDropdown.Initialize(pyreHeartList);
        pyreHeartDropdown.PyreHeartSelected.AddListener(SetPyreHeart);
        CharacterData pyreHeartCharacterData = AllGameData.FindCharacterData(data.PyreCharacterId);
        // Resolves to the character found by the stored pyre id, or to the save manager's default
        // pyre character when that id finds none.
        CharacterData resultPyreHeartCharacterData = editable && pyreHeartCharacterData == null
            ? SaveManager.GetDefaultPyreCharacterData()
            : pyreHeartCharacterData != null
                ? pyreHeartCharacterData
                : SaveManager.GetDefaultPyreCharacterData();
        InitializePyreHeartInfo(resultPyreHeartCharacterData);

        // Mutators show when the panel is editable or when the challenge carries at least one
        // mutator, so a read-only challenge with none hides the section.
        bool showMutatorRoot = editable || !data.Mutators.IsNullOrEmpty();
        mutatorRoot.gameObject.SetActive(showMutatorRoot);

        if (showMutatorRoot)
        {
            mutatorRoot.Set(data.Mutators, editable, runType, BalanceData.GetMaxMutatorCount(),
                AllGameData, SaveManager, statusEffectManager
            );
        }
        
        // Class runs that cannot be edited hide the covenant panel. When editable, the player's
        // own enabled DLCs decide the options; otherwise the DLCs stored with the challenge do.
        bool showCovenantRoot = editable || runType != RunType.Class;
        
        covenantRoot.SetActive(showCovenantRoot);

        if (showCovenantRoot)
            covenantSelection.SetLevel(data.AscensionLevel, editable ? SaveManager.GetInstalledAndMetagameEnabledDLCs() : data.EnabledDlcs, 
                10, editable);

        mainClassInfo.EditButtonTriggeredSignal.AddListener(ShowClassDropdown);
        subClassInfo.EditButtonTriggeredSignal.AddListener(ShowClassDropdown);
        pyreHeartInfo.EditButtonTriggeredSignal.AddListener(ShowPyreHeartDropdown);
        covenantSelection.StateChangedSignal.AddListener(CovenantStateChanged);
    }

    /// <summary>
    /// Feeds navigation arriving from the left: the subclass panel, then the last mutator entry, or
    /// the subclass panel again when mutators are hidden.
    /// </summary>
    public void GetNavTargetsFromLeft(List<IGameUIComponent> list)
    {
        list.Add(subClassInfo.GetDefaultGameUISelectable());
        list.Add(mutatorRoot.gameObject.activeSelf ? mutatorRoot.GetFinalEntry() : subClassInfo.GetDefaultGameUISelectable());
    }

    /// <summary>
    /// Builds a fresh record from the current UI state; the seed and version are newly set on each
    /// call, not copied from the challenge Set received.
    /// </summary>
    public StartingConditions CreateStartingConditions()
    {
        var startingConditions = new StartingConditions();

        // Range with int arguments excludes the upper bound, so the seed falls in 0 to
        // int.MaxValue - 1.
        startingConditions.SetSeed(UnityEngine.Random.Range(0, int.MaxValue));
        startingConditions.SetVersion(68.ToString());
        // An empty class slot is written as an empty id with its champion index kept.
        startingConditions.SetMainClass(mainClassInfo.ClassData != null ? mainClassInfo.ClassData.GetID() : string.Empty, mainClassInfo.ChampionIndex);
        startingConditions.SetSubClass(subClassInfo.ClassData != null ? subClassInfo.ClassData.GetID() : string.Empty, subClassInfo.ChampionIndex);

        // A null pyre heart is saved as an empty id plus the "random" marker; a chosen one is
        // saved as its id plus an empty marker.
        bool isRandomPyre = pyreHeartInfo.PyreHeartCharacterData == null;
        
        startingConditions.SetPyreCharacterId(
            isRandomPyre ? string.Empty : pyreHeartInfo.PyreHeartCharacterData.GetID(), 
            isRandomPyre ? "random" : string.Empty);

        startingConditions.SetClassLevelsAndUnlocks(BalanceData.CreateStartingConditionMaxClassLevels(true));
        
        startingConditions.AddRelicData(StartingConditions.RelicListType.Mutators, mutatorRoot.GetMutators());
        
        var covenantStates = new List<CovenantState>();

        // One CovenantState is created for every covenant the data reports for the selected
        // ascension level, so the list follows the level and is not picked one by one.
        foreach (CovenantData covenantData in AllGameData.GetAllCovenantsForLevel(covenantSelection.GetLevel()))
            covenantStates.Add(new CovenantState(covenantData));
        
        startingConditions.AddRelicData(StartingConditions.RelicListType.Covenants, covenantStates);
        
        startingConditions.SetAscensionLevel(covenantSelection.GetLevel());

        // Enabled DLCs come from the local save here, even when the panel showed the challenge's
        // stored DLC list.
        startingConditions.SetEnabledDlcs(SaveManager.GetInstalledAndMetagameEnabledDLCs());
        
        return startingConditions;
    }
    
    /// <summary>
    /// True only when both class slots and the pyre heart are set; CreateStartingConditions does
    /// not check this itself.
    /// </summary>
    public bool HasValidStartingConditions()
    {
        return mainClassInfo.ClassData != null && subClassInfo.ClassData != null && pyreHeartInfo.PyreHeartCharacterData != null;
    }

    
    public void InitializePyreHeartInfo(CharacterData pyreHeartCharacterData)
    {
        pyreHeartInfo.Initialize(pyreHeartCharacterData, editable);
    }

    public void RandomizeDetails()
    {
        GenerateRandomClasses();
        GenerateRandomPyreHeart();
        mutatorRoot.GenerateRandomMutators();
    }

    private void OnDestroy()
    {
        mainClassInfo.EditButtonTriggeredSignal.RemoveListener(ShowClassDropdown);
        subClassInfo.EditButtonTriggeredSignal.RemoveListener(ShowClassDropdown);
        classDropdown.classChosenSignal.RemoveListener(SetClass);
        
        pyreHeartInfo.EditButtonTriggeredSignal.RemoveListener(ShowPyreHeartDropdown);
        pyreHeartDropdown.PyreHeartSelected.RemoveListener(SetPyreHeart);

        covenantSelection.StateChangedSignal.RemoveListener(CovenantStateChanged);
    }

    /// <summary>
    /// Level 0 has no covenants to describe, so all tooltips are hidden; any other level pins the
    /// covenant tooltip persistently.
    /// </summary>
    private void CovenantStateChanged()
    {
        if (covenantSelection.CurrentLevel == 0)
        {
            CoreSignals.HideAllTooltips.Dispatch();
            return;
        }
        
        UIElementTooltipManager.ForceTooltipSignal.Dispatch(covenantSelection.CovenantUITooltipProvider, UIElementTooltipManager.ForcedDuration.Persistent);
    }

    /// <summary>
    /// The panels get first chance at the input, in this order, and the first to handle it ends the
    /// search. The dropdowns and covenant selector are asked only when editable.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        if (mainClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) 
         || subClassInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) 
         || pyreHeartInfo.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID)
         || mutatorRoot.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }
        
        if (!editable)
            return false;

        if (classDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) 
         || pyreHeartDropdown.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID) 
         || covenantSelection.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
        {
            return true;
        }

        return false;
    }

    private void ShowClassDropdown(ClassLevelInfoUI classUI)
    {
        editingClassUI = classUI;
        classDropdown.Show(classUI.IsMainClass, mainClassInfo.ClassData, subClassInfo.ClassData);
    }

    private void ShowPyreHeartDropdown(CharacterData pyreHeartCharacterData)
    {
        editingPyreHeartCharacterData = pyreHeartCharacterData;
        pyreHeartDropdown.Show(pyreHeartCharacterData);
    }

    /// <summary>
    /// When the chosen class already sits in the other slot, the two slots swap. Example: main A
    /// and sub B, editing main and picking B, gives main B and sub A, so the slots never hold the
    /// same class. A null choice skips the swap and clears the edited slot.
    /// </summary>
    private void SetClass(ClassData classData)
    {
        if (editingClassUI != null)
        {
            if (classData != null)
            {
                ClassLevelInfoUI otherClassUI = editingClassUI == mainClassInfo ? subClassInfo : mainClassInfo;
                if (otherClassUI.ClassData == classData)
                    otherClassUI.SetClass(editingClassUI.ClassData);
            }
            
            editingClassUI.SetClass(classData);
            
            ClassChangedSignal.Dispatch();
        }
    }

    private void SetPyreHeart(CharacterData pyreHeartData)
    {
        if (editingPyreHeartCharacterData != null)
        {
            if (pyreHeartData != null)
            {
                pyreHeartInfo.Set(pyreHeartData, editable);
            }
            else
            {
                pyreHeartInfo.Set(editingPyreHeartCharacterData, editable);
            }
            
            // Writes the dropdown's choice, or the pyre heart that was shown when the dropdown
            // opened if the choice is null.
            pyreHeartInfo.Set(pyreHeartData ?? editingPyreHeartCharacterData, editable);
            
            PyreHeartChangedSignal.Dispatch();
        }
    }

    /// <summary>
    /// The subclass draw excludes the main class's id, so the two randomized slots differ; champion
    /// indices are set before the classes are assigned.
    /// </summary>
    private void GenerateRandomClasses()
    {
        ClassData mainClass = GetRandomAvailableClass();
        ClassData subclass = GetRandomAvailableClass(mainClass.GetID());

        const int championIndexMax = 2;
        
        mainClassInfo.SetChampionIndex(RandomManager.Range(0, championIndexMax, RngId.NonDeterministic), false);
        subClassInfo.SetChampionIndex(RandomManager.Range(0, championIndexMax, RngId.NonDeterministic), false);

        mainClassInfo.SetClass(mainClass);
        subClassInfo.SetClass(subclass);
        
        ClassChangedSignal.Dispatch();
    }

    private void GenerateRandomPyreHeart()
    {
        List<CharacterData> allCharacters = BalanceData.GetPyreHeartCharacterDatas();
        CharacterData pyreHeart = allCharacters.RandomElement();
        
        pyreHeartInfo.Set(pyreHeart, editable);
        InitializePyreHeartInfo(pyreHeart);
        PyreHeartChangedSignal.Dispatch();
    }
    
    /// <summary>
    /// An empty excludeId disables the filter. Only classes the save manager reports as available
    /// for starting a run are drawn from.
    /// </summary>
    private ClassData GetRandomAvailableClass(string excludeId = "")
    {
        IReadOnlyList<ClassData> classDatas = SaveManager.GetClassDatasWithDlcAvailableWhenStartingRun();
        
        return classDatas.Where(c => System.String.IsNullOrEmpty(excludeId) || c.GetID() != excludeId).RandomElement();
    }
    
    public void ResolveSelectedUI() => mutatorRoot.ResolveSelectedUI();
    
    /// <summary>
    /// Only the two class panels' card previews are hidden; pyre-heart and covenant tooltips are
    /// left alone.
    /// </summary>
    public void HideChildTooltips()
    {
        mainClassInfo.HideCardPreview();
        subClassInfo.HideCardPreview();
    }
}
