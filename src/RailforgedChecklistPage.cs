/*
 * Builds a checklist page of clan sections for classes that are Wurmkin or require the Railforged
 * DLC. Railforged classes are always shown, while Wurmkin classes are shown only once the Crew
 * feature is unlocked. That unlock also chooses which of the two layouts hosts the sections and
 * has each section reparent its crew victory items. ApplyChanges collects change flags from the
 * page and its sections, and AnimateChangesCoroutine plays the sections one after another.
 */
using LansaLix;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public sealed class RailforgedChecklistPage : ChecklistPage
{
    [SerializeField] private LayoutGroup clanSectionsLayoutAllDlcClans = null;
    [SerializeField] private LayoutGroup clanSectionsLayoutStartingDlcClans = null;

    private List<ClanChecklistSection> clanChecklistSections = null;

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        // The first section supplies the default selection; ?. turns a missing first section into
        // null.
        return clanChecklistSections.GetValueOrDefault(0)?.GetDefaultGameUISelectable();
    }

    public override void Initialize(SaveManager saveManager) {
        List<ClassData> classDatas = saveManager.GetBalanceData().GetClassDatas()
            .Where(cd => cd.IsWurmkin || cd.GetRequiredDlc() == DLC.Railforged)
            .ToList();
        List<ClassData> classDatasToInit = new List<ClassData>();
        for (int i = 0; i < classDatas.Count; i++)
        {
            var data = classDatas[i];
            // A class that is both Wurmkin and Railforged is taken here, so it is shown even
            // without the Crew unlock.
            if (data.GetRequiredDlc() == DLC.Railforged)
            {
                classDatasToInit.Add(data);
                continue;
            }

            if (data.IsWurmkin)
            {
                if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
                {
                    classDatasToInit.Add(data);
                }
            }
        }

        if (!classDatasToInit.IsNullOrEmpty())
        {
            if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                this.clanSectionsLayoutAllDlcClans.gameObject.SetActive(true);
                this.clanSectionsLayoutStartingDlcClans.gameObject.SetActive(false);
                // With Crew unlocked the all-clans layout is used and the starting-clans layout is
                // hidden; otherwise the reverse. Only the visible layout is populated.
                this.clanChecklistSections = this.clanSectionsLayoutAllDlcClans.PopulateViewList<ClassData, ClanChecklistSection, SaveManager>(classDatasToInit, saveManager);
            }
            else
            {
                this.clanSectionsLayoutAllDlcClans.gameObject.SetActive(false);
                this.clanSectionsLayoutStartingDlcClans.gameObject.SetActive(true);
                this.clanChecklistSections = this.clanSectionsLayoutStartingDlcClans.PopulateViewList<ClassData, ClanChecklistSection, SaveManager>(classDatasToInit, saveManager);
            }

            if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                foreach (ClanChecklistSection clanChecklistSection in this.clanChecklistSections)
                {
                    // This runs after population so every section exists; without the Crew unlock
                    // no section is reparented.
                    clanChecklistSection.ReparentCrewVictoryItems();
                }
            }
        }
        else
        {
            // With no classes both layouts are hidden and clanChecklistSections is left as it was.
            this.clanSectionsLayoutAllDlcClans.gameObject.SetActive(false);
            this.clanSectionsLayoutStartingDlcClans.gameObject.SetActive(false);
        }
    }

    public override bool ApplyChanges(IReadOnlyList<ChecklistChangeData> changeDatas)
    {
        HasChanges = false;
        foreach(var change in changeDatas)
        {
            // Only a CardsMastered change with no main class and no DLC counts as a change for the
            // page itself.
            if (change.feature == ChecklistFeature.CardsMastered && change.mainClassId == null && change.dlc == DLC.None)
            {
                HasChanges = true;
            }
        }
        // If Initialize found no classes, clanChecklistSections stays null, and this loop is
        // skipped.
        if (clanChecklistSections != null)
        {
            foreach (var section in clanChecklistSections)
            {
                // Because |= always evaluates its right side, every section still receives the
                // change data after HasChanges is already true.
                HasChanges |= section.SetChangeData(changeDatas);
            }
        }
        return HasChanges;
    }

    public override IEnumerator AnimateChangesCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> handleChangeApplied) {
        if (!clanChecklistSections.IsNullOrEmpty())
        {
            foreach (var secton in clanChecklistSections)
            {
                // Each section's animation finishes before the next one starts.
                yield return secton.AnimateChangeCoroutine(timing, handleChangeApplied);
            }
        }
    }
}
