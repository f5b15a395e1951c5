/*
 * Holds the run-setup clan picker: it builds the option list from the clans plus one or three
 * random entries, fills a RunSetupClanSelectionItemUI for each, and tracks a current index that
 * pointer hover moves and clicks commit. CurrentIndex and CurrentClanOptionData change together
 * through SetIndex, and only a committed click dispatches ClanSelectedSignal with the new and
 * previous options. SetAvailableClans creates the icons the other members index into, so it must
 * run first.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using LansaLix;

public sealed class RunSetupClanSelectionLayoutUI : NavigationGroup
{
    public const string RandomId = "random";
    public const string RandomIdLegacyEraOnly = "randomLegacyEra";
    public const string RandomIdYoungEraOnly = "randomYoungEra";

    /// <summary>
    /// Immutable description of one entry; a non-empty randomId marks it as a random pick, and the
    /// random entries built here carry null clanData.
    /// </summary>
    public sealed class ClanOptionData
    {
        public readonly ClassData clanData;
        public readonly bool isLocked;
        public readonly string randomId;

        public bool IsRandom => !string.IsNullOrEmpty(randomId);

        public ClanOptionData(ClassData setClanData, bool setIsLocked, string setRandomId = "")
        {
            clanData = setClanData;
            isLocked = setIsLocked;
            this.randomId = setRandomId;
        }

        public bool Matches(ClanOptionData other)
        {
            // Compares only clanData, so all random entries, which have null clan data, match one
            // another; a previously chosen random entry is relocated to the first entry with null
            // clan data, the plain random option.
            return this.clanData == other.clanData;
        }

        public string GetID()
        {
            // Returns the clan's id for a clan entry, the random id for a random entry, and falls
            // back to RandomId for a non-random entry with no clan data.
            return !this.IsRandom ? clanData != null ? clanData.GetID() : RunSetupClanSelectionLayoutUI.RandomId : randomId;
        }
    }

    public readonly Signal<ClanOptionData, ClanOptionData> ClanSelectedSignal = new Signal<ClanOptionData, ClanOptionData>();
    public Signal<ClanOptionData> PointerEnterSignal { get; } = new Signal<ClanOptionData>();

    public ClanOptionData CurrentClanOptionData { get; private set; }
    public int CurrentIndex { get; private set; }

    private readonly List<ClanOptionData> availableClans = new List<ClanOptionData>();
    private List<RunSetupClanSelectionItemUI> classIcons = new List<RunSetupClanSelectionItemUI>();
    public IReadOnlyList<RunSetupClanSelectionItemUI> ClassIcons => classIcons;

    public IGameUIComponent GetDefaultGameSelectable()
    {
        // Falls back to the first icon when no icon is found at the current index, e.g. after
        // pointer exit sets it to -1.
        var currentIcon = classIcons.GetValueOrDefault(CurrentIndex);
        if (currentIcon == null)
        {
            currentIcon = classIcons.GetValueOrDefault(0);
        }

        return currentIcon != null ? currentIcon.Button : null;
    }
    protected override IExplicitNavElement GetPriorityNavigationTarget()
    {
        // Unlike GetDefaultGameSelectable there is no fallback, so navigation gets no priority
        // target while the index has no icon.
        var currentIcon = classIcons.GetValueOrDefault(CurrentIndex);
        return currentIcon != null ? currentIcon.Button : null;
    }

    public void SetAvailableClans(IReadOnlyList<ClassData> clanDatas, SaveManager saveManager)
    {
        availableClans.Clear();

        int crewClans = 0;
        foreach (ClassData t in clanDatas)
        {
            // Clans that cannot be started are still listed, only flagged as locked.
            var isLocked = !saveManager.IsUnlockedAndAvailableWhenStartingRun(t);
            availableClans.Add(new ClanOptionData(t, isLocked));
            // Only unlocked crew clans count toward enabling the era-limited random options.
            if (isLocked == false && t.IsCrew())
                crewClans += 1;
        }
        availableClans.Add(new ClanOptionData(null, false, RandomId));

        // Example: with the crew feature unlocked and two unlocked crew clans the list ends
        // random, young-era random, legacy-era random; with one crew clan only the plain random
        // entry is added.
        bool useCrewRandom =
            saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew) && crewClans >= 2;
        if (useCrewRandom)
        {
            availableClans.Add(new ClanOptionData(null, false, RandomIdYoungEraOnly));
            availableClans.Add(new ClanOptionData(null, false, RandomIdLegacyEraOnly));
        }

        var index = -1;
        if (this.CurrentClanOptionData != null)
        {
            for (var i = 0; i < availableClans.Count; i++)
            {
                if (this.CurrentClanOptionData.Matches(availableClans[i]))
                {
                    index = i;
                    break;
                }
            }

        }

        // When nothing was chosen before, or the old choice is gone, the first entry is
        // highlighted.
        if (index == -1)
        {
            index = 0;
        }

        // Icons are rebuilt before SetIndex so RefreshSelectedClass activates the new views.
        RefreshClans(saveManager);
        SetIndex(index);
    }

    public void SetSelectedClan(string classID)
    {
        // An unknown id gives -1, which clears the current option and deactivates every icon.
        var setIndex = availableClans.FindIndex(cd => cd.GetID() == classID);
        RefreshSelectedClanIndicator(classID);
        SetIndex(setIndex);
    }

    private void SetIndex(int index, bool close = false)
    {
        var previousClanOptionData = CurrentClanOptionData;

        CurrentIndex = index;
        if (availableClans.HasIndex(index))
        {
            CurrentClanOptionData = availableClans[index];
        }
        else
        {
            CurrentClanOptionData = null;
        }

        RefreshSelectedClass();

        if (close)
        {
            // A null option is reported as RandomId, so the plain random entry's indicators light.
            RefreshSelectedClanIndicator(CurrentClanOptionData?.GetID() ?? RunSetupClanSelectionLayoutUI.RandomId);
            ClanSelectedSignal.Dispatch(this.CurrentClanOptionData, previousClanOptionData);
        }
    }

    private void RefreshClans(SaveManager saveManager)
    {
        classIcons = GameObjectUtil.PopulateViewList<ClanOptionData, RunSetupClanSelectionItemUI, SaveManager>(transform, availableClans, saveManager);
    }

    private void RefreshSelectedClass()
    {
        if (classIcons != null)
        {
            for (int i = 0; i < classIcons.Count; i++)
            {
                classIcons[i].SetActivated(i == CurrentIndex);
            }
        }
    }

    private void RefreshSelectedClanIndicator(string classID)
    {
        for (int i = 0; i < classIcons.Count; i++)
        {
            // A random entry can light both indicators, since its GetID equals its randomId; clan
            // entries light only the selected indicator.
            classIcons[i].SetRandomSelectedIndicator(classIcons[i].ClassOptionData?.randomId == classID);
            classIcons[i].SetSelectedIndicator(classIcons[i].ClassOptionData?.GetID() == classID);
        }
    }

    private bool TrySetIndexFromIcon(IGameUIComponent triggeredUI, bool fromClick)
    {
        if (classIcons != null && triggeredUI.component.TryGetComponent<RunSetupClanSelectionItemUI>(out var classIcon))
        {
            if (classIcon.ClassOptionData != null)
            {
                // Hover may highlight locked icons, but a click on a locked icon never commits; a
                // click on the current index still commits so the signal fires again.
                if (!fromClick || !classIcon.IsLocked)
                {
                    int index = classIcons.IndexOf(classIcon);
                    if (index > -1 && (index != CurrentIndex || fromClick == true))
                    {
                        SetIndex(index, fromClick);
                        return true;
                    }
                }
            }

            // A locked clan belonging to the Railforged DLC opens the platform's DLC info instead;
            // the call's result is ignored.
            if (classIcon.ClassOptionData != null && classIcon.IsLocked && classIcon.ClassOptionData.clanData != null)
            {
                if (classIcon.ClassOptionData.clanData.GetRequiredDlc() == DLC.Railforged)
                {
                    AppManager.PlatformServices.TryShowDlcInfo(DLC.Railforged, _ => { });
                }
            }
        }

        return false;
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (triggeredUI != null)
        {
            if (InputHelper.IsClickInput(triggeredMappingID, mapping) && TrySetIndexFromIcon(triggeredUI, true))
            {
                SoundManager.PlaySfxSignal.Dispatch("UI_Click");
                return true;
            }
            else if (triggeredMappingID == InputManager.Controls.PointerEnter && TrySetIndexFromIcon(triggeredUI, false))
            {
                PointerEnterSignal.Dispatch(this.CurrentClanOptionData);
                return true;
            }
            else if (triggeredMappingID == InputManager.Controls.PointerExit)
            {
                // Pointer exit clears the highlight, hiding every icon's unlock objective.
                SetIndex(-1);
                RefreshSelectedClass();
                return true;
            }
        }

        return false;
    }
}
