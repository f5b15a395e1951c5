/*
 * Evaluates one authored condition against the player's saved progress. The condition's type picks
 * which of the clan, dialogue and integer parameters it uses, and its meaning is a minimum, an
 * exact match or a flag on the previous run. Unknown types are never met.
 */
using System;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Specific condition to meet in order for some Dialogue to be valid.
    /// </summary>
    [Serializable]
    public sealed class DialogueCondition
    {
        [SerializeField] private DialogueConditionType type = default;
        [SerializeField] private DialogueData paramDialogue = default;
        [SerializeField] private ClassData paramClan = default;
        [SerializeField] private int paramInt = default;

        public bool DoesMeetCondition(SaveManager saveManager, DLC dlc)
        {
            // Read up front for every type, even those that never use previous-run data.
            MetagameSaveData.PreviousRunTracking prevRunTrackingData = saveManager.GetMetagameSave().GetPreviousRunTracking();

            switch (type)
            {
                case DialogueConditionType.CompletedDialogue:
                    // A missing parameter asset makes the condition false rather than throwing.
                    // Completion is checked per DLC.
                    return paramDialogue != null && saveManager.GetMetagameSave().IsDialogueCompleted(paramDialogue.GetID(), dlc);
                case DialogueConditionType.UnlockedClan:
                    return paramClan != null && saveManager.GetMetagameSave().IsClassUnlocked(paramClan, saveManager);
                case DialogueConditionType.ClanLevel:
                    // paramInt is a minimum, so with paramInt 3 a clan at level 3 or higher
                    // passes.
                    return paramClan != null && saveManager.GetMetagameSave().GetLevel(paramClan.GetID()) >= paramInt;
                case DialogueConditionType.NumRunsPlayed:
                    return saveManager.GetTrackedValue(MetagameSaveData.TrackedValue.StartedRuns) >= paramInt;
                case DialogueConditionType.WonAtCovenantLevel:
                    // The tracked covenant value is compared as a minimum against paramInt.
                    return saveManager.GetTrackedValue(MetagameSaveData.TrackedValue.CovenantLevel) >= paramInt;
                case DialogueConditionType.PreviousRunWasVictory:
                    return prevRunTrackingData.isValid && prevRunTrackingData.wasVictory;
                case DialogueConditionType.PreviousRunWasDefeat:
                    // When no previous run is recorded (isValid false), this is false as well, so
                    // a defeat is never inferred from a missing record.
                    return prevRunTrackingData.isValid && !prevRunTrackingData.wasVictory;
                case DialogueConditionType.PreviousRunWasTrueFinalBossVictory:
                    return prevRunTrackingData.isValid && prevRunTrackingData.wasVictory && prevRunTrackingData.wasTrueFinalBoss;
                case DialogueConditionType.PreviousRunMainClan:
                    return prevRunTrackingData.isValid && paramClan != null && paramClan.GetID() == prevRunTrackingData.classId;
                case DialogueConditionType.PreviousRunMainClanChampion:
                    // The champion must match exactly: paramInt is compared for equality with the
                    // recorded champion index, and the clan id must also match.
                    return prevRunTrackingData.isValid && paramClan != null && paramClan.GetID() == prevRunTrackingData.classId && paramInt == prevRunTrackingData.championIndex;
                case DialogueConditionType.PreviousRunAlliedClan:
                    return prevRunTrackingData.isValid && paramClan != null && paramClan.GetID() == prevRunTrackingData.subClassId;
                default:
                    return false;
            }
        }
    }
}
