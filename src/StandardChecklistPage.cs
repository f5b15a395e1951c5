/*
 * Checklist page with one section per clan plus a meter for clanless card mastery. Initialize
 * picks the clans and builds their sections in one of two layouts, chosen by whether the Crew
 * feature is unlocked. It must run before ApplyChanges or the animation. ApplyChanges hands
 * pending changes to the meter and the sections, and AnimateChangesCoroutine then plays them in
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public sealed class StandardChecklistPage : ChecklistPage
{
    [SerializeField] private LayoutGroup clanSectionsLayoutAllClans;
    [SerializeField] private LayoutGroup clanSectionsLayoutStartingClans;
    [SerializeField] private CardMasteryMeter clanlessCardMasteryMeter;

    private List<ClanChecklistSection> clanChecklistSections;

    public override IGameUIComponent GetDefaultGameUISelectable()
    {
        return clanChecklistSections.GetValueOrDefault(0)?.GetDefaultGameUISelectable();
    }

    public override void Initialize(SaveManager saveManager)
    {
        // Only classes needing no DLC are considered. Launch clans are kept, but crew launch clans
        // only once Crew is unlocked; classes that are not launch clans are never added.
        List<ClassData> allPlayableClans = saveManager.GetBalanceData().GetClassDatas().Where(cd => cd.GetRequiredDlc() == DLC.None).ToList();
        List<ClassData> relevantClanClasses = new();
        foreach (ClassData classData in allPlayableClans)
        {
            if (!classData.IsCrew() && classData.IsLaunchClan())
            {
                relevantClanClasses.Add(classData);
            }
            else if (classData.IsCrew() && classData.IsLaunchClan()
                     && saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
            {
                relevantClanClasses.Add(classData);
            }
        }

        // The unused layout is hidden, so only one set of sections is ever visible.
        if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
        {
            clanSectionsLayoutAllClans.gameObject.SetActive(true);
            clanSectionsLayoutStartingClans.gameObject.SetActive(false);
            clanChecklistSections = GameObjectUtil.PopulateViewList<ClassData, ClanChecklistSection, SaveManager>(
                clanSectionsLayoutAllClans, relevantClanClasses, saveManager);
        }
        else
        {
            clanSectionsLayoutAllClans.gameObject.SetActive(false);
            clanSectionsLayoutStartingClans.gameObject.SetActive(true);
            clanChecklistSections = GameObjectUtil.PopulateViewList<ClassData, ClanChecklistSection, SaveManager>(
                clanSectionsLayoutStartingClans, relevantClanClasses, saveManager);
        }

        // The clanless meter gets the collection data looked up with an empty class id and no DLC.
        clanlessCardMasteryMeter.Set(saveManager.GetClassCardCollectionData("", DLC.None));

        // Crew victory items are reparented only after every section exists, and only when Crew is
        // unlocked.
        if (saveManager.GetMetagameSave().IsFeatureUnlocked(MetagameSaveData.UnlockedFeature.Crew))
        {
            foreach (ClanChecklistSection clanChecklistSection in clanChecklistSections)
            {
                clanChecklistSection.ReparentCrewVictoryItems();
            }
        }
    }

    public override bool ApplyChanges(IReadOnlyList<ChecklistChangeData> changeDatas)
    {
        // The flag is recomputed on each call. Only a CardsMastered change with no main class and
        // no DLC goes to the clanless meter.
        HasChanges = false;
        foreach (ChecklistChangeData changeData in changeDatas)
        {
            if (changeData.feature == ChecklistFeature.CardsMastered && changeData.mainClassId == null
                                                                     && changeData.dlc == DLC.None)
            {
                clanlessCardMasteryMeter.SetChangeData(changeData);
                HasChanges = true;
            }
        }
        foreach (ClanChecklistSection clanChecklistSection in clanChecklistSections)
        {
            // Each section receives the full change list; the OR keeps the flag true once the
            // meter or any section reports a change.
            HasChanges |= clanChecklistSection.SetChangeData(changeDatas);
        }

        return HasChanges;
    }

    public override IEnumerator AnimateChangesCoroutine(BalanceData.ChecklistChangeAnimationTiming timing,
        Action<Vector3> handleChangeApplied)
    {
        // Sections animate one after another, each awaited before the next, and the clanless meter
        // goes last.
        if (!clanChecklistSections.IsNullOrEmpty())
        {
            foreach (ClanChecklistSection clanChecklistSection in clanChecklistSections)
            {
                yield return clanChecklistSection.AnimateChangeCoroutine(timing, handleChangeApplied);
            }
        }

        yield return clanlessCardMasteryMeter.AnimateChangeCoroutine(timing, handleChangeApplied);
    }
}
